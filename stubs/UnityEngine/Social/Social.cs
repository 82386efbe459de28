// Stand-in for Unity's UnityEngine.Social and UnityEngine.SocialPlatforms: no platform account; not signed in unless a test signs in.
using System;
using UnityEngine.SocialPlatforms;
using UnityEngine.SocialPlatforms.Impl;

namespace UnityEngine
{
    public static class Social
    {
        internal static string s_testUserId, s_testUserName;

        /// <summary>Test hook: the platform account that the next Authenticate signs in; null signs out.</summary>
        public static void TestSignIn(string id, string userName)
        {
            s_testUserId = id;
            s_testUserName = userName;
        }

        public static ISocialPlatform Active { get; set; } = new Local();
        public static ILocalUser localUser => Active.localUser;
        public static void ReportProgress(string achievementID, double progress, Action<bool> callback) => Active.ReportProgress(achievementID, progress, callback);
        public static void ShowAchievementsUI() => Active.ShowAchievementsUI();
    }
}

namespace UnityEngine.SocialPlatforms
{
    public interface IUserProfile
    {
        string userName { get; }
        string id { get; }
    }

    public interface ILocalUser : IUserProfile
    {
        void Authenticate(Action<bool> callback);
        bool authenticated { get; }
    }

    public interface ISocialPlatform
    {
        ILocalUser localUser { get; }
        void ReportProgress(string achievementID, double progress, Action<bool> callback);
        void ShowAchievementsUI();
    }

    public class Local : ISocialPlatform
    {
        readonly LocalUser m_localUser = new LocalUser();
        public ILocalUser localUser => m_localUser;
        public void ReportProgress(string achievementID, double progress, Action<bool> callback) => callback?.Invoke(false);
        public void ShowAchievementsUI() { }
    }
}

namespace UnityEngine.SocialPlatforms.Impl
{
    public class LocalUser : ILocalUser
    {
        public string userName { get; private set; } = "";
        public string id { get; private set; } = "";
        public bool authenticated { get; private set; }

        public void Authenticate(Action<bool> callback)
        {
            authenticated = Social.s_testUserId != null;
            if (authenticated)
            {
                id = Social.s_testUserId;
                userName = Social.s_testUserName;
            }
            callback?.Invoke(authenticated);
        }
    }
}
