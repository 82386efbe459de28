using UnityEngine;

// The window AmazonCloud.ShowWindow opens: asks the player to allow more server calls.
public class AskUserAboutAmazonCloudUsage : MonoBehaviour
{
    void OnEnable()
    {
        Debug.LogWarning("Amazon cloud: the server call allowance is used up. Allow more calls?");
    }

    // the window's "allow" answer
    public void onAllowClicked()
    {
        PrefabSingleton<AmazonCloud>.instance.IncreaseServerCallAllowance();
    }
}
