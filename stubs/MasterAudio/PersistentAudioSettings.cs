// Stand-in for Master Audio's PersistentAudioSettings and DynamicSoundGroupCreator (DarkTonic.MasterAudio): mute settings kept in PlayerPrefs.
using UnityEngine;

namespace DarkTonic.MasterAudio
{
    public static class PersistentAudioSettings
    {
        public static bool? MixerMuted { get { return read("MA_mixerMute"); } set { write("MA_mixerMute", value); } }
        public static bool? MusicMuted { get { return read("MA_musicMute"); } set { write("MA_musicMute", value); } }

        static bool? read(string key) => PlayerPrefs.HasKey(key) ? PlayerPrefs.GetInt(key) != 0 : (bool?)null;

        static void write(string key, bool? value)
        {
            if (value.HasValue)
                PlayerPrefs.SetInt(key, value.Value ? 1 : 0);
            else
                PlayerPrefs.DeleteKey(key);
        }
    }

    /// <summary>
    /// Empty: it creates no sound groups, unlike Master Audio's, which adds groups at runtime.
    /// </summary>
    public class DynamicSoundGroupCreator : MonoBehaviour
    {
    }
}
