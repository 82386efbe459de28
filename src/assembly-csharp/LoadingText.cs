/*
 * Shows "Loading" on its Text, adding one dot each quarter of duration and restarting the dots
 * after duration seconds.
 */
using UnityEngine;
using I2.Loc;

public class LoadingText : MonoBehaviour {

    UnityEngine.UI.Text text;
    float time;

    public float duration = 2f;


    void Awake () {
        text = GetComponent<UnityEngine.UI.Text>();
    }



	void Update () 
    {
        text.text = "Loading";
        for (int i = 0; i < (int)(time * 4f / duration); i++)
            text.text = text.text + ".";

        time += Time.deltaTime;

        if (time > duration)
            time = 0;


	    
	}
}
