// Stand-in for the PlayFab SDK's PlayFab.ClientModels: the requests and results of the client calls the game makes.
using System.Collections.Generic;
using PlayFab.Internal;

namespace PlayFab.ClientModels
{
    public class GetCloudScriptUrlRequest
    {
        public bool Testing;
    }

    public class GetCloudScriptUrlResult : PlayFabResultCommon
    {
    }

    public class LoginWithCustomIDRequest
    {
        public string TitleId;
        public bool CreateAccount;
        public string CustomId;
    }

    public class LoginWithFacebookRequest
    {
        public string TitleId;
        public bool CreateAccount;
        public string AccessToken;
    }

    public class LoginWithGoogleAccountRequest
    {
        public bool CreateAccount;
        public string AccessToken;
    }

    public class LoginWithGameCenterRequest
    {
        public string TitleId;
        public bool CreateAccount;
        public string PlayerId;
    }

    public class LoginResult : PlayFabResultCommon
    {
        public string PlayFabId;
        public bool NewlyCreated;
    }

    public class LinkGoogleAccountRequest
    {
        public string AccessToken;
    }

    public class LinkGoogleAccountResult : PlayFabResultCommon
    {
    }

    public class UpdateUserDataRequest
    {
        public Dictionary<string, string> Data;
    }

    public class UpdateUserDataResult : PlayFabResultCommon
    {
    }

    public class GetUserDataRequest
    {
        public string PlayFabId;
        public List<string> Keys;
    }

    public class UserDataRecord
    {
        public string Value;
    }

    public class GetUserDataResult : PlayFabResultCommon
    {
        public Dictionary<string, UserDataRecord> Data;
    }

    public class UpdateUserStatisticsRequest
    {
        public Dictionary<string, int> UserStatistics;
    }

    public class UpdateUserStatisticsResult : PlayFabResultCommon
    {
    }

    public class GetUserStatisticsRequest
    {
    }

    public class GetUserStatisticsResult : PlayFabResultCommon
    {
        public Dictionary<string, int> UserStatistics;
    }

    public class RunCloudScriptRequest
    {
        public string ActionId;
        public object Params;
    }

    public class RunCloudScriptResult : PlayFabResultCommon
    {
        public object Results;
    }

    public class PlayerLeaderboardEntry
    {
        public string PlayFabId;
        public int StatValue;
        public int Position;
    }

    public class GetLeaderboardRequest
    {
        public string StatisticName;
        public int StartPosition;
        public int MaxResultsCount;
    }

    public class GetLeaderboardResult : PlayFabResultCommon
    {
        public List<PlayerLeaderboardEntry> Leaderboard;
    }

    public class GetLeaderboardAroundCurrentUserRequest
    {
        public string StatisticName;
        public int MaxResultsCount;
    }

    public class GetLeaderboardAroundCurrentUserResult : PlayFabResultCommon
    {
        public List<PlayerLeaderboardEntry> Leaderboard;
    }

    public class GetFriendLeaderboardAroundCurrentUserRequest
    {
        public string StatisticName;
        public int MaxResultsCount;
    }

    public class GetFriendLeaderboardAroundCurrentUserResult : PlayFabResultCommon
    {
        public List<PlayerLeaderboardEntry> Leaderboard;
    }
}
