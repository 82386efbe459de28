// Stand-in for the Facebook SDK for Unity (Facebook.Unity): Init completes; nobody is logged in unless a test logs in.
using System.Collections.Generic;

namespace Facebook.Unity
{
    public delegate void InitDelegate();
    public delegate void FacebookDelegate<T>(T result) where T : IResult;

    public enum HttpMethod { GET, POST, DELETE }

    public interface IResult
    {
        string Error { get; }
        IDictionary<string, object> ResultDictionary { get; }
    }

    public interface ILoginResult : IResult { }

    public interface IGraphResult : IResult { }

    class Result : ILoginResult, IGraphResult
    {
        public string Error { get; set; }
        public IDictionary<string, object> ResultDictionary { get; set; } = new Dictionary<string, object>();
    }

    public class AccessToken
    {
        public static AccessToken CurrentAccessToken { get; internal set; }
        public string TokenString { get; internal set; }
        public string UserId { get; internal set; }
    }

    public static class FB
    {
        static IDictionary<string, object> s_profile;

        public static bool IsInitialized { get; private set; }
        public static bool IsLoggedIn => AccessToken.CurrentAccessToken != null;

        /// <summary>Test hook: the Facebook user (id and the fields "me" answers with) has logged in; null logs out.</summary>
        public static void TestLogIn(string userId, IDictionary<string, object> profile)
        {
            AccessToken.CurrentAccessToken = userId == null ? null : new AccessToken { UserId = userId, TokenString = "fb-token-" + userId };
            s_profile = profile;
        }

        public static void Init(InitDelegate onInitComplete = null)
        {
            IsInitialized = true;
            onInitComplete?.Invoke();
        }

        public static void ActivateApp() { }

        /// <summary>
        /// Permissions are ignored and no dialog shows, unlike the SDK; it succeeds only after
        /// TestLogIn, else the result has an error.
        /// </summary>
        public static void LogInWithReadPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
        {
            callback?.Invoke(new Result { Error = IsLoggedIn ? null : "User cancelled login" });
        }

        /// <summary>
        /// Query, method and form data are ignored instead of going to the Graph API: every query
        /// answers with a copy of the TestLogIn profile.
        /// </summary>
        public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback = null, IDictionary<string, string> formData = null)
        {
            if (!IsLoggedIn)
                callback?.Invoke(new Result { Error = "An active access token must be used to query information about the current user." });
            else
                callback?.Invoke(new Result { ResultDictionary = new Dictionary<string, object>(s_profile ?? new Dictionary<string, object>()) });
        }
    }

    public static class Utilities
    {
        public static bool TryGetValue<T>(IDictionary<string, object> dictionary, string key, out T value)
        {
            if (dictionary.TryGetValue(key, out object found) && found is T typed)
            {
                value = typed;
                return true;
            }
            value = default(T);
            return false;
        }
    }
}
