// Stand-in for Google Play Games plugin for Unity (GooglePlayGames): a social platform that is not signed in unless a test signs in (UnityEngine.Social.TestSignIn).
using System;
using GooglePlayGames.BasicApi;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using UnityEngine.SocialPlatforms.Impl;

namespace GooglePlayGames
{
    public class PlayGamesLocalUser : LocalUser
    {
        public string Email { get; }
    }

    public class PlayGamesPlatform : ISocialPlatform
    {
        readonly PlayGamesLocalUser m_localUser = new PlayGamesLocalUser();

        public static PlayGamesPlatform Instance { get; private set; }

        public static void InitializeInstance(PlayGamesClientConfiguration configuration)
        {
            Instance = new PlayGamesPlatform();
        }

        public static PlayGamesPlatform Activate()
        {
            if (Instance == null)
                Instance = new PlayGamesPlatform();
            Social.Active = Instance;
            return Instance;
        }

        public ILocalUser localUser => m_localUser;
        public string GetAccessToken() => m_localUser.authenticated ? "google-access-" + m_localUser.id : null;
        public string GetToken() => m_localUser.authenticated ? "google-id-" + m_localUser.id : null;
        /// <summary>
        /// Reports failure and records nothing, where the plugin sends progress to Play Games.
        /// </summary>
        public void ReportProgress(string achievementID, double progress, Action<bool> callback) => callback?.Invoke(false);
        public void ShowAchievementsUI() { }
    }
}

namespace GooglePlayGames.BasicApi
{
    public struct PlayGamesClientConfiguration
    {
        public class Builder
        {
            public PlayGamesClientConfiguration Build() => new PlayGamesClientConfiguration();
        }
    }
}

namespace GooglePlayGames.OurUtils
{
    public static class PlayGamesHelperObject
    {
        /// <summary>
        /// Runs at once on the calling thread; the plugin queues the action for Unity's game
        /// thread.
        /// </summary>
        public static void RunOnGameThread(Action action) => action();
    }
}
