// Stand-in for the game's AppsFlyer analytics wrapper (AppsFlyerController): sends nothing; keeps the events it is given.
using System.Collections.Generic;
using UnityEngine;

public class AppsFlyerController : MonoBehaviour
{
    static AppsFlyerController s_instance;

    public static AppsFlyerController instance
    {
        get
        {
            if (s_instance == null)
                s_instance = FindObjectOfType<AppsFlyerController>();
            if (s_instance == null)
                s_instance = new GameObject("AppsFlyerController").AddComponent<AppsFlyerController>();
            return s_instance;
        }
    }

    // Each event: its name, then its values.
    public readonly List<string[]> trackedEvents = new List<string[]>();

    public void Purchase(string price, string type, string productId, string currency)
    {
        trackedEvents.Add(new[] { "af_purchase", price, type, productId, currency });
    }

    public void TutorialCompleted()
    {
        trackedEvents.Add(new[] { "af_tutorial_completion" });
    }
}
