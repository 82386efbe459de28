using UnityEngine;

public class LayoutElementBackgroundParity : MonoBehaviour
{
    private int childCount = -1;

    private void Update()
    {
        if (childCount != transform.childCount)
        {
            childCount = transform.childCount;

            for (int i = 0; i < childCount; ++i)
            {
                //for our elements (the components we want to modify) :
                Transform current = transform.GetChild(i);

                if (!current) continue;

                //for a component this is a prefab with at least two gameobjects
                if (current.childCount < 2) continue;
                for (int j = 0; j < 2; ++j)
                {
                    //get the actual background gameobject
                    var bg = current.GetChild(j);

                    if (!bg) continue;

                    //the same as loops before
                    if (bg.gameObject)
                    {
                        //activate even, deactivate odd ones
                        bg.gameObject.SetActive((i + j) % 2 == 0);
                    }
                }
            }
        }
    }
}
