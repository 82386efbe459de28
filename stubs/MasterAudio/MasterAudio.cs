// Stand-in for Dark Tonic's Master Audio (DarkTonic.MasterAudio): plays nothing; remembers which sounds play (each for its delay: no clips ship) and which playlist runs.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DarkTonic.MasterAudio
{
    // The scene's Master Audio object, made on first use; Engine.Reset drops it with its state.
    public class MasterAudio : MonoBehaviour
    {
        static MasterAudio s_instance;
        readonly List<SoundGroupVariation> m_playing = new List<SoundGroupVariation>();
        PlaylistController m_playlistController;
        float m_playlistMasterVolume = 1f;

        static MasterAudio Instance
        {
            get
            {
                if (s_instance == null)
                {
                    var go = new GameObject("MasterAudio");
                    DontDestroyOnLoad(go);
                    s_instance = go.AddComponent<MasterAudio>();
                    s_instance.m_playlistController = go.AddComponent<PlaylistController>();
                }
                return s_instance;
            }
        }

        void Update()
        {
            foreach (var variation in m_playing.Where(v => Time.time >= v.m_endTime).ToList())
                variation.stop();
        }

        internal static void finished(SoundGroupVariation variation) => Instance.m_playing.Remove(variation);

        // Every sound group the game names exists (the groups live in the Master Audio prefab, which does not ship).
        public static bool SoundGroupExists(string sType) => !string.IsNullOrEmpty(sType);

        /// <summary>
        /// Volume and pitch are ignored in every play call, as no sound is made; Master Audio
        /// applies them to the variation it plays.
        /// </summary>
        public static PlaySoundResult PlaySound(string sType, float volumePercentage = 1f, float? pitch = null, float delaySoundTime = 0f)
            => play(sType, null, delaySoundTime);

        public static PlaySoundResult PlaySound3DFollowTransform(string sType, Transform sourceTrans, float volumePercentage = 1f, float? pitch = null, float delaySoundTime = 0f)
            => play(sType, sourceTrans, delaySoundTime);

        public static bool PlaySoundAndForget(string sType, float volumePercentage = 1f, float? pitch = null, float delaySoundTime = 0f)
            => play(sType, null, delaySoundTime).SoundPlayed;

        /// <summary>
        /// sourcePosition is ignored; Master Audio plays the sound at that point.
        /// </summary>
        public static bool PlaySound3DAtVector3AndForget(string sType, Vector3 sourcePosition, float volumePercentage = 1f, float? pitch = null, float delaySoundTime = 0f)
            => play(sType, null, delaySoundTime).SoundPlayed;

        static PlaySoundResult play(string sType, Transform follow, float delay)
        {
            if (!SoundGroupExists(sType))
                return null;
            var variation = new SoundGroupVariation(sType, follow, Time.time + delay);
            Instance.m_playing.Add(variation);
            return new PlaySoundResult { SoundPlayed = true, ActingVariation = variation };
        }

        // No group is on a bus: the groups' buses are Master Audio prefab data, which does not ship.
        public static List<SoundGroupVariation> GetAllPlayingVariationsInBus(string busName) => new List<SoundGroupVariation>();

        /// <summary>
        /// Stops nothing, unlike Master Audio, which stops every sound playing on the named bus.
        /// </summary>
        public static void StopBus(string busName) { }

        public static void StopAllSoundsOfTransform(Transform sourceTrans) { foreach (var v in Instance.m_playing.Where(v => v.m_follow == sourceTrans).ToList()) v.stop(); }

        public static void FadeOutAllOfSound(string sType, float fadeTime) { foreach (var v in Instance.m_playing.Where(v => v.ResFileName == sType).ToList()) v.FadeOutNow(fadeTime); }

        public static PlaylistController OnlyPlaylistController => Instance.m_playlistController;

        public static void StartPlaylist(string playlistName) => OnlyPlaylistController.PlaylistName = playlistName;

        public static float PlaylistMasterVolume
        {
            get { return Instance.m_playlistMasterVolume; }
            set { Instance.m_playlistMasterVolume = value; }
        }
    }

    public class PlaylistController : MonoBehaviour
    {
        public string PlaylistName { get; internal set; }
        public bool HasPlaylist => PlaylistName != null;
    }

    public class PlaySoundResult
    {
        public bool SoundPlayed { get; set; }
        public SoundGroupVariation ActingVariation { get; set; }
    }

    public delegate void SoundFinishedEventHandler();

    public class SoundGroupVariation
    {
        internal readonly Transform m_follow;
        internal readonly float m_endTime;

        internal SoundGroupVariation(string sType, Transform follow, float endTime)
        {
            ResFileName = sType;
            m_follow = follow;
            m_endTime = endTime;
        }

        public string ResFileName { get; }
        public AudioSource VarAudio { get; } = new AudioSource();
        public bool IsPlaying { get; private set; } = true;
        public event SoundFinishedEventHandler SoundFinished;

        /// <summary>
        /// Stops at once, ignoring fadeTime, and raises SoundFinished; Master Audio lowers the
        /// volume over fadeTime before stopping.
        /// </summary>
        public void FadeOutNow(float fadeTime) => stop();

        internal void stop()
        {
            if (!IsPlaying)
                return;
            IsPlaying = false;
            MasterAudio.finished(this);
            SoundFinished?.Invoke();
        }
    }
}
