/*
 * Singleton holding serialized Android and iOS game IDs, with a ShowAd entry point taking an
 * optional zone.
 */
using UnityEngine;

public class AdManager : Singleton<AdManager>
{
    [SerializeField] private string androidGameID = "ANDROID_GAME_ID";
    [SerializeField] private string iosGameID = "IOS_GAME_ID";

    public void ShowAd(string zone = "")
    {
    }

}
