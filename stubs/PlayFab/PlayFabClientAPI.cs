// Stand-in for PlayFab's client API (PlayFab.PlayFabClientAPI): an in-process PlayFab title kept in Application.persistentDataPath/playfab.json,
// loaded again whenever that path changes: accounts found or created by login id, user data, statistics, leaderboards sorted from the statistics.
// Facebook, Google and Game Center logins need the id that a signed-in user brings; with none the answer is "not signed in".
// CloudScript, the title's server code, is not rebuilt: RunCloudScript answers each handler the game calls from the stored accounts, user data and
// statistics, computed from the request; any other handler answers CloudScriptNotFound (the service itself answered, HTTP 200).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PlayFab.ClientModels;
using PlayFab.Internal;
using UnityEngine;

namespace PlayFab
{
    public static class PlayFabClientAPI
    {
        public delegate void ProcessApiCallback<in TResult>(TResult result) where TResult : PlayFabResultCommon;

        private class Title
        {
            public Dictionary<string, string> Logins = new Dictionary<string, string>();
            public Dictionary<string, User> Users = new Dictionary<string, User>();
        }

        private class User
        {
            public Dictionary<string, string> Data = new Dictionary<string, string>();
            public Dictionary<string, int> Statistics = new Dictionary<string, int>();
        }

        private class Failure : Exception
        {
            public PlayFabError Error;
        }

        private static string s_loadedPath;
        private static Title s_title;
        private static string s_currentUser;

        public static void LoginWithCustomID(LoginWithCustomIDRequest request, ProcessApiCallback<LoginResult> resultCallback, ErrorCallback errorCallback, object customData = null)
        {
            answer(() => login("CustomId", request.CustomId, request.CreateAccount), resultCallback, errorCallback);
        }

        public static void LoginWithFacebook(LoginWithFacebookRequest request, ProcessApiCallback<LoginResult> resultCallback, ErrorCallback errorCallback, object customData = null)
        {
            // The Facebook token itself keys the account here, unchecked; PlayFab verifies the
            // token with Facebook and keys the account on the Facebook user, so a changed token
            // still finds the same player there but not here.
            answer(() => login("Facebook", request.AccessToken, request.CreateAccount), resultCallback, errorCallback);
        }

        public static void LoginWithGoogleAccount(LoginWithGoogleAccountRequest request, ProcessApiCallback<LoginResult> resultCallback, ErrorCallback errorCallback, object customData = null)
        {
            // As with Facebook, the access token is the key and is not checked with Google.
            answer(() => login("Google", request.AccessToken, request.CreateAccount), resultCallback, errorCallback);
        }

        public static void LoginWithGameCenter(LoginWithGameCenterRequest request, ProcessApiCallback<LoginResult> resultCallback, ErrorCallback errorCallback, object customData = null)
        {
            answer(() => login("GameCenter", request.PlayerId, request.CreateAccount), resultCallback, errorCallback);
        }

        public static void LinkGoogleAccount(LinkGoogleAccountRequest request, ProcessApiCallback<LinkGoogleAccountResult> resultCallback, ErrorCallback errorCallback, object customData = null)
        {
            answer(() =>
            {
                var user = currentUser();
                if (string.IsNullOrEmpty(request.AccessToken))
                    throw failure(PlayFabErrorCode.NotAuthenticated, 401, "Google sign-in: not signed in");
                string owner;
                if (s_title.Logins.TryGetValue("Google:" + request.AccessToken, out owner) && owner != user)
                    throw failure(PlayFabErrorCode.LinkedAccountAlreadyClaimed, 400, "This Google account is already linked to another player");
                s_title.Logins["Google:" + request.AccessToken] = user;
                save();
                return new LinkGoogleAccountResult();
            }, resultCallback, errorCallback);
        }

        public static void GetCloudScriptUrl(GetCloudScriptUrlRequest request, ProcessApiCallback<GetCloudScriptUrlResult> resultCallback, ErrorCallback errorCallback, object customData = null)
        {
            answer(() =>
            {
                currentUser();
                return new GetCloudScriptUrlResult();
            }, resultCallback, errorCallback);
        }

        public static void RunCloudScript(RunCloudScriptRequest request, ProcessApiCallback<RunCloudScriptResult> resultCallback, ErrorCallback errorCallback, object customData = null)
        {
            answer(() => new RunCloudScriptResult { Results = cloudScript(currentUser(), request.ActionId, JObject.FromObject(request.Params ?? new object())) }, resultCallback, errorCallback);
        }

        private static JToken cloudScript(string caller, string handler, JObject args)
        {
            switch (handler)
            {
                case "GetUserID":
                    User user;
                    string uid = null;
                    if (!s_title.Users.TryGetValue((string)args["pfid"] ?? "", out user) || !user.Data.TryGetValue("uid", out uid))
                        throw failure(PlayFabErrorCode.AccountNotFound, 200, "CloudScript " + handler + ": no uid for " + args["pfid"]);
                    return uid;
                case "MatchmakingColony":
                    return opponent(caller, "vp", args);
                case "MatchmakingResource":
                case "FindNewOpponentResource":
                    return opponent(caller, (string)args["stat"], args);
                case "ScavengerResbaseConquered":
                    s_title.Users[caller].Statistics[(string)args["medalKey"]] = (int)args["newMedal"];
                    save();
                    return null;
                default:
                    throw failure(PlayFabErrorCode.CloudScriptNotFound, 200, "CloudScript handler " + handler + " not found");
            }
        }

        // A player with a "uid" on the statistic, not the caller, the listed opponents nor prevopp: the nearest to the range between high and
        // low when asked, then by PlayFab id. MMAnswer {pfid, uid, err = 0}, or err 1 when there is none.
        private static JObject opponent(string caller, string statistic, JObject args)
        {
            var excluded = args["opponents"].Values<string>().Concat(new[] { caller, (string)args["prevopp"] }).ToList();
            int? high = (int?)args["high"], low = (int?)args["low"];
            Func<int, int> distance = value => high == null ? 0 : Math.Max(0, Math.Max(Math.Min(high.Value, low.Value) - value, value - Math.Max(high.Value, low.Value)));
            var found = s_title.Users.Where(user => !excluded.Contains(user.Key) && user.Value.Data.ContainsKey("uid") && user.Value.Statistics.ContainsKey(statistic))
                .OrderBy(user => distance(user.Value.Statistics[statistic]))
                .ThenBy(user => user.Key, StringComparer.Ordinal).FirstOrDefault();
            return found.Key == null ? new JObject { ["err"] = 1 } : new JObject { ["pfid"] = found.Key, ["uid"] = uint.Parse(found.Value.Data["uid"]), ["err"] = 0 };
        }

        public static void UpdateUserData(UpdateUserDataRequest request, ProcessApiCallback<UpdateUserDataResult> resultCallback, ErrorCallback errorCallback, object customData = null)
        {
            answer(() =>
            {
                var user = s_title.Users[currentUser()];
                foreach (var entry in request.Data)
                    user.Data[entry.Key] = entry.Value;
                save();
                return new UpdateUserDataResult();
            }, resultCallback, errorCallback);
        }

        public static void GetUserData(GetUserDataRequest request, ProcessApiCallback<GetUserDataResult> resultCallback, ErrorCallback errorCallback, object customData = null)
        {
            answer(() =>
            {
                User user;
                if (!s_title.Users.TryGetValue(request.PlayFabId ?? currentUser(), out user))
                    throw failure(PlayFabErrorCode.AccountNotFound, 400, "User not found");
                // Any player's entries come back in full, with only Value set, as no permission or
                // update time is kept; for another player PlayFab returns only entries marked
                // Public.
                return new GetUserDataResult
                {
                    Data = user.Data.Where(entry => request.Keys == null || request.Keys.Contains(entry.Key))
                        .ToDictionary(entry => entry.Key, entry => new UserDataRecord { Value = entry.Value })
                };
            }, resultCallback, errorCallback);
        }

        public static void UpdateUserStatistics(UpdateUserStatisticsRequest request, ProcessApiCallback<UpdateUserStatisticsResult> resultCallback, ErrorCallback errorCallback, object customData = null)
        {
            answer(() =>
            {
                var user = s_title.Users[currentUser()];
                foreach (var statistic in request.UserStatistics)
                    user.Statistics[statistic.Key] = statistic.Value;
                save();
                return new UpdateUserStatisticsResult();
            }, resultCallback, errorCallback);
        }

        public static void GetUserStatistics(GetUserStatisticsRequest request, ProcessApiCallback<GetUserStatisticsResult> resultCallback, ErrorCallback errorCallback, object customData = null)
        {
            answer(() => new GetUserStatisticsResult { UserStatistics = new Dictionary<string, int>(s_title.Users[currentUser()].Statistics) }, resultCallback, errorCallback);
        }

        public static void GetLeaderboard(GetLeaderboardRequest request, ProcessApiCallback<GetLeaderboardResult> resultCallback, ErrorCallback errorCallback, object customData = null)
        {
            answer(() =>
            {
                currentUser();
                return new GetLeaderboardResult { Leaderboard = leaderboard(request.StatisticName, user => true).Skip(request.StartPosition).Take(request.MaxResultsCount).ToList() };
            }, resultCallback, errorCallback);
        }

        public static void GetLeaderboardAroundCurrentUser(GetLeaderboardAroundCurrentUserRequest request, ProcessApiCallback<GetLeaderboardAroundCurrentUserResult> resultCallback, ErrorCallback errorCallback, object customData = null)
        {
            answer(() => new GetLeaderboardAroundCurrentUserResult { Leaderboard = aroundCurrentUser(leaderboard(request.StatisticName, user => true), request.MaxResultsCount) }, resultCallback, errorCallback);
        }

        // Nobody adds friends in this game, so the friend leaderboard holds the current user alone.
        public static void GetFriendLeaderboardAroundCurrentUser(GetFriendLeaderboardAroundCurrentUserRequest request, ProcessApiCallback<GetFriendLeaderboardAroundCurrentUserResult> resultCallback, ErrorCallback errorCallback, object customData = null)
        {
            answer(() => new GetFriendLeaderboardAroundCurrentUserResult { Leaderboard = aroundCurrentUser(leaderboard(request.StatisticName, user => user == s_currentUser), request.MaxResultsCount) }, resultCallback, errorCallback);
        }

        private static void answer<TResult>(Func<TResult> operation, ProcessApiCallback<TResult> resultCallback, ErrorCallback errorCallback) where TResult : PlayFabResultCommon
        {
            TResult result = null;
            PlayFabError error = null;
            try
            {
                title();
                result = operation();
            }
            catch (Failure e)
            {
                error = e.Error;
            }
            PlayFabHttp.post(() =>
            {
                if (error != null)
                    errorCallback?.Invoke(error);
                else
                    resultCallback?.Invoke(result);
            });
        }

        private static Failure failure(PlayFabErrorCode code, int httpCode, string message) => new Failure { Error = new PlayFabError { Error = code, HttpCode = httpCode, ErrorMessage = message } };

        private static Title title()
        {
            var path = Path.Combine(Application.persistentDataPath, "playfab.json");
            if (path != s_loadedPath)
            {
                s_loadedPath = path;
                s_currentUser = null;
                s_title = File.Exists(path) ? JsonConvert.DeserializeObject<Title>(File.ReadAllText(path)) : new Title();
            }
            return s_title;
        }

        private static void save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(s_loadedPath));
            File.WriteAllText(s_loadedPath, JsonConvert.SerializeObject(s_title, Formatting.Indented));
        }

        private static string currentUser() => s_currentUser ?? throw failure(PlayFabErrorCode.NotAuthenticated, 401, "Must be logged in to call this method");

        private static LoginResult login(string kind, string id, bool createAccount)
        {
            if (string.IsNullOrEmpty(id))
                throw failure(PlayFabErrorCode.NotAuthenticated, 401, kind + " sign-in: not signed in");
            string playFabId;
            bool created = false;
            if (!s_title.Logins.TryGetValue(kind + ":" + id, out playFabId))
            {
                if (!createAccount)
                    throw failure(PlayFabErrorCode.AccountNotFound, 400, "User not found");
                // Ids here are the account count in 16 uppercase hex digits, so the third account
                // gets 0000000000000003; PlayFab issues its own ids.
                playFabId = (s_title.Users.Count + 1).ToString("X16");
                s_title.Users[playFabId] = new User();
                s_title.Logins[kind + ":" + id] = playFabId;
                created = true;
                save();
            }
            s_currentUser = playFabId;
            return new LoginResult { PlayFabId = playFabId, NewlyCreated = created };
        }

        private static List<PlayerLeaderboardEntry> leaderboard(string statisticName, Func<string, bool> among) =>
            s_title.Users.Where(user => among(user.Key) && user.Value.Statistics.ContainsKey(statisticName))
                .OrderByDescending(user => user.Value.Statistics[statisticName]).ThenBy(user => user.Key, StringComparer.Ordinal)
                .Select((user, position) => new PlayerLeaderboardEntry { PlayFabId = user.Key, StatValue = user.Value.Statistics[statisticName], Position = position }).ToList();

        private static List<PlayerLeaderboardEntry> aroundCurrentUser(List<PlayerLeaderboardEntry> board, int maxResultsCount)
        {
            int index = board.FindIndex(entry => entry.PlayFabId == currentUser());
            if (index < 0)
                return new List<PlayerLeaderboardEntry>();
            return board.Skip(Math.Max(0, Math.Min(index - maxResultsCount / 2, board.Count - maxResultsCount))).Take(maxResultsCount).ToList();
        }
    }
}
