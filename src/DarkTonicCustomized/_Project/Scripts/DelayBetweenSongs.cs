/*
 * StartPlaylistDelayed lazily makes one host object that survives scene loads and runs
 * startPlaylist on it. startPlaylist waits the delay before starting the playlist.
 */
using System.Collections;
using DarkTonic.MasterAudio;
using UnityEngine;

// Starts a MasterAudio playlist after a pause; a newer request replaces the one still waiting.
public class DelayBetweenSongs : MonoBehaviour
{
    private static DelayBetweenSongs m_instance;

    public static void StartPlaylistDelayed(string playlistName, float delay)
    {
        if (m_instance == null)
        {
            GameObject go = new GameObject("DelayBetweenSongs");
            DontDestroyOnLoad(go);
            m_instance = go.AddComponent<DelayBetweenSongs>();
        }

        // Cancels any earlier wait, so only the latest request's playlist starts.
        m_instance.StopAllCoroutines();
        m_instance.StartCoroutine(m_instance.startPlaylist(playlistName, delay));
    }

    private IEnumerator startPlaylist(string playlistName, float delay)
    {
        yield return new WaitForSeconds(delay);
        MasterAudio.StartPlaylist(playlistName);
    }
}
