/*
 * Wraps the PlayFab client calls for a Unity game in a singleton: signing in through a custom id,
 * Facebook, Google or Game Center, then writing and reading user data and statistics, running
 * cloud script actions for matchmaking and conquest, and fetching leaderboards. Each login path
 * sets the title id, calls the matching PlayfabCall login and, on success, goes through
 * onLoginSuccess. That method stores PlayFabId, calls Init, seeds data and stats for new accounts
 * and then calls the caller's callback with null; failures pass a PlayFabError instead. The Medals
 * field caches the last known medal value so UploadMedals only sends stats when it changes. All
 * results come back through callbacks, never as return values.
 */
using System.Collections.Generic;
using UnityEngine;
using PlayFab;
using PlayFab.ClientModels;
using PlayFab.Json;
using PlayFab.Internal;
using Facebook.Unity;
using UnityEngine.Networking;
using System;
using Appboy.Models;

public class Playfab : Singleton<Playfab>
{
    public const int NoUID = 0;     // Default "no user id" value, which means "is not logged into the game" essentially.

    /// <summary>
    /// UploadMedals compares the Radar special building level with this value; at level 2 or higher
    /// it uploads "vp" and "pdr" as well as "rvp".
    /// </summary>
    private const int PVPEnabledAtRadarLevel = 2;

    /// <summary>
    /// Last medal value known on this client, written by UploadMedals and GetUserStats. The
    /// starting value of -1 makes the first UploadMedals call upload, unless the profile value is
    /// itself -1.
    /// </summary>
    protected int Medals = -1;

    /// <summary>
    /// Set by onLoginSuccess from the login result; empty until a login succeeds.
    /// </summary>
    public string PlayFabId;
    /// <summary>
    /// Filled only when a Facebook login creates a new account, from the Graph "name" field.
    /// </summary>
    public string FacebookName;

    /// <summary>
    /// Holds the caller's callback so the Google login lambdas can reach it. A second Google login
    /// started before the first answers replaces it, and both answers then go to the newer
    /// callback.
    /// </summary>
    private Action<PlayFabError> mGoogleCallback;

    /// <summary>
    /// When true, the next onLoginSuccess seeds user data and stats as if the account were new,
    /// then resets this to false.
    /// </summary>
    public bool ForceNewUser;

    /// <summary>
    /// Shape of the JSON that the matchmaking cloud scripts return; LeaderboardMatchmaking treats
    /// err == 0 as success.
    /// </summary>
    public class MMAnswer
    {
        public string pfid;
        public uint uid;
        public int err;
    }

    public Playfab()
    {
    }

    /// <summary>
    /// Copied into PlayFabSettings.TitleId at the start of every login method, before any request
    /// is built.
    /// </summary>
    static public string PrefabGameTitleId = "YOUR_TITLE_ID";

    /// <summary>
    /// Requests the cloud script URL and reports only whether the request succeeded: true on
    /// success, false on error; the returned URL is discarded.
    /// </summary>
    public void Init(Action<bool> cb)
    {
        PlayfabCall.GetCloudScriptUrl(new GetCloudScriptUrlRequest { Testing = false }, success =>
        {
            cb(true);
        }, error =>
        {
            cb(false);
        });
    }

    /// <summary>
    /// playerName is used as the PlayFab custom id, and CreateAccount makes the first login with a
    /// new name create the account. playerid is not sent to PlayFab here; onLoginSuccess stores it
    /// as "uid" user data, and only for new accounts.
    /// </summary>
    public void LoginWithCustomId(string playerName, uint playerid, Action<PlayFabError> callback)
    {
        PlayFabSettings.TitleId = PrefabGameTitleId;

        var request = new LoginWithCustomIDRequest
        {
            TitleId = PlayFabSettings.TitleId,
            CreateAccount = true,
            CustomId = playerName
        };

        PlayfabCall.LoginWithCustomID(request, result =>
        {
            onLoginSuccess(result, playerid,
            ()=>
            {
                callback(null);
            });

        }, error =>
        {
            Debug.Log("Error logging in player with custom ID: " + error.ErrorMessage);
            // The PlayFab error is passed on unchanged, unlike the Google and Game Center paths,
            // which replace it with AccountNotFound.
            callback(error);
        });
    }

    public void LoginWithFacebook (Action<PlayFabError> callback)
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "LoginWithFacebook called");

        PlayFabSettings.TitleId = PrefabGameTitleId;

        // These read permissions are requested in the Facebook dialog before any PlayFab call is
        // made.
        var perms = new List<string>() { "public_profile", "email", "user_friends","user_location"};
        FB.LogInWithReadPermissions(perms, fbres =>
        {
            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "LogInWithReadPermissions returned FB.IsLoggedIn {0}", FB.IsLoggedIn);

            // If the user cancels or declines, no PlayFab request is made and the caller gets an
            // AccountNotFound error from the else branch.
            if(FB.IsLoggedIn)
            {
                var request = new LoginWithFacebookRequest { TitleId = PlayFabSettings.TitleId, CreateAccount = true, AccessToken = global::Facebook.Unity.AccessToken.CurrentAccessToken.TokenString };
                PlayfabCall.LoginWithFacebook(request, result2=> {
                    PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "LoginWithFacebook returned. Newly created {0}", result2.NewlyCreated);

                    // New accounts wait for the Graph profile request before finishing the login;
                    // existing accounts go straight to onLoginSuccess.
                    if (result2.NewlyCreated)
                    {
                        FB.API("me?fields=id,name,first_name,last_name,email,hometown,location,gender,birthday,picture", HttpMethod.GET, delegate (IGraphResult result)
                        {
                            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "FB.API returned");

                            FacebookName = result.ResultDictionary["name"].ToString();
                            object facebookId, first_name, last_name, email, bio;

                            result.ResultDictionary.TryGetValue("id", out facebookId);
                            result.ResultDictionary.TryGetValue("first_name", out first_name);
                            result.ResultDictionary.TryGetValue("last_name", out last_name);
                            result.ResultDictionary.TryGetValue("email", out email);
                            result.ResultDictionary.TryGetValue("bio", out bio);

                            // TryGetValue overwrites this empty-string default with null when
                            // "gender" is missing, which is why the switch below applies ??
                            // string.Empty again.
                            object genderValue = string.Empty;
                            object location;
                            result.ResultDictionary.TryGetValue("user_location", out location);
                            result.ResultDictionary.TryGetValue("gender", out genderValue);

                            object birthday;
                            result.ResultDictionary.TryGetValue("birthday", out birthday);

                            string bd = (bio ?? string.Empty).ToString();
                            string block = (facebookId ?? string.Empty).ToString();

                            Gender? gender = null;
                            // "male" and "female" map to the Appboy genders; any other value,
                            // including a missing one, leaves gender null.
                            switch((genderValue ?? string.Empty).ToString())
                            {
                                case "male":
                                    gender = Appboy.Models.Gender.Male;
                                    break;
                                case "female":
                                    gender = Appboy.Models.Gender.Female;
                                    break;
                                default:
                                    break;
                            }

                            int? homeClubNumber = null;

                            string dateOfBirth = (birthday ?? string.Empty).ToString();

                            object profilePicDict = null;
                            result.ResultDictionary.TryGetValue("picture", out profilePicDict);
                            // A missing picture gives a null object, and casting null yields null,
                            // so the null check below covers that case.
                            Dictionary<string, object> profilePic = (Dictionary<string, object>)profilePicDict;
                            if(profilePicDict != null)
                            {
                                Dictionary<string, object> data;
                                Facebook.Unity.Utilities.TryGetValue<Dictionary<string,object>>(profilePic, "data", out data);
                                if (data != null)
                                    {
                                        object photoURL = null;
                                        data.TryGetValue("url", out photoURL);
                                    }

                            }

                            // Social logins have no numeric player id, so 0 is passed; for a new
                            // account the stored "uid" becomes "0".
                            onLoginSuccess(result2, 0, ()=> { callback(null); });
                        });
                    }
                    else
                    {
                        onLoginSuccess(result2, 0, () => { callback(null); });
                    }

                }, error =>
                {
                    PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Error, "Error logging in player with custom ID: " + error.ErrorMessage);
                    Debug.Log("Error logging in player with custom ID: " + error.ErrorMessage);
                    callback(error);
                });
            }
            else
            {
                PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Error, "Not logged in");
                callback(new PlayFabError { Error = PlayFabErrorCode.AccountNotFound });
            }
        });
    }

    /// <summary>
    /// The same token is used for both the login and, after it succeeds, the request that links the
    /// Google account.
    /// </summary>
    public void LoginWithGoogleAccount (string token, Action<PlayFabError> callback)
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "LoginWithGoogleAccount fn entry");

        PlayFabSettings.TitleId = PrefabGameTitleId;
        mGoogleCallback = callback;
        var request = new LoginWithGoogleAccountRequest();
        request.AccessToken = token;
        request.CreateAccount = true;
        LoginWithGoogleAccountWithAccessToken(request);
    }

    private void LoginWithGoogleAccountWithAccessToken(LoginWithGoogleAccountRequest request)
    {
        // On success, the link request is sent and onLoginSuccess starts without waiting for it;
        // the link result is only logged. On failure, the caller gets AccountNotFound instead of
        // the PlayFab error.
        PlayfabCall.LoginWithGoogleAccount(request, result =>
        {
            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "LoginWithGoogleAccount callback called has result {0}", result != null);
            var linkRequest = new LinkGoogleAccountRequest();
            linkRequest.AccessToken = request.AccessToken;
            PlayfabCall.LinkGoogleAccount(linkRequest,
                result2 =>
                {
                    PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "LinkGoogleAccount account linked");
                    Debug.Log("Account linked");
                },
                error2 =>
                {
                    PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Error, "LinkGoogleAccount account not linked");
                    Debug.Log("Account not linked");
                });

            onLoginSuccess(result, 0, ()=> {
                mGoogleCallback(null);
            });

            Debug.Log("Success!");
        }, error => {
            mGoogleCallback(new PlayFabError { Error = PlayFabErrorCode.AccountNotFound });
            Debug.Log("Fail!");
        });

    }

    /// <summary>
    /// Social.localUser must authenticate first; its id is then sent as the Game Center player id,
    /// with CreateAccount so a first login creates the account.
    /// </summary>
    public void LoginWithGameCenter(Action<PlayFabError> callback)
    {
        PlayFabSettings.TitleId = PrefabGameTitleId;

        Social.localUser.Authenticate((bool success) => {
            if (success)
            {
                Debug.Log("Authentication successful");

                PlayfabCall.LoginWithGameCenter(new LoginWithGameCenterRequest() { PlayerId = Social.localUser.id, TitleId = PlayFabSettings.TitleId, CreateAccount = true }, result =>
                {
                    // Both branches make the same call; the new-account work happens in
                    // onLoginSuccess, which checks NewlyCreated itself.
                    if (result.NewlyCreated)
                    {
                        onLoginSuccess(result, 0, ()=> {
                            callback(null);
                        });                       
                    }
                    else
                    {
                        onLoginSuccess(result, 0, ()=> {
                            callback(null);
                        });
                    }

                    Debug.Log("Success!");
                }, error => {
                    callback(new PlayFabError { Error = PlayFabErrorCode.AccountNotFound });
                    Debug.Log("Fail!");
                });
            }
            else
            {
                Debug.Log("Authentication failed");
                callback(new PlayFabError { Error = PlayFabErrorCode.AccountNotFound });
                           
            }

        });

    }

    /// <summary>
    /// Shared end of every login path. finished runs once Init answers, whether or not Init
    /// succeeded, and before the data and stats writes for a new account complete.
    /// </summary>
    protected void onLoginSuccess(LoginResult result, uint playerid, Action finished)
    {
        PlayFabId = result.PlayFabId;
        // Keeps the last 8 characters of the id, so an id "0123456789ABCDEF" gives "89ABCDEF"; the
        // id needs at least 8 characters or Substring throws.
        LoadingScreen.playerId = PlayFabId.Substring(PlayFabId.Length - 8);

        Debug.Log("Got PlayFabID: " + PlayFabId);

        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "onLoginSuccess: Logged in playerid {0}, playfabid {1}", playerid, result.PlayFabId);

        Init(
        res =>
        {
            // ForceNewUser lets an existing account be seeded again; it is cleared right away so
            // only one login is affected.
            if (result.NewlyCreated || ForceNewUser)
            {
                ForceNewUser = false;

                PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "New (or forced new) account");
                Debug.Log("(new account)");

                var data = new Dictionary<string, string>();
                // "uid" holds the player id passed in (0 for social logins) and "ls" the current
                // Unix time, both as strings, because user data values are strings.
                data.Add("uid", playerid.ToString());
                data.Add("ls", TimeUtil.UtcNowInUnix().ToString());                      // Time of last-save.

                UpdateUserData(data);

                // The medal stat starts at 0. No callback is passed, so a failure goes unnoticed.
                UpdateUserStats(new Dictionary<string, int> { { "rvp", 0 } }, null);     // 0 Medals
            }
            else
            {
                PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Existing account");
                Debug.Log("(existing account)");
            }

            finished();
        });
    }

    /// <summary>
    /// Sends the given key/value pairs as user data without reporting back: both handlers are
    /// empty, so callers cannot learn the outcome.
    /// </summary>
    public void UpdateUserData(Dictionary<string, string> data)
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "UpdateUserData started");

        var request = new UpdateUserDataRequest();
        request.Data = data;

        PlayfabCall.UpdateUserData(request, success =>
        {
        }, err =>
        {
        });
    }

    /// <summary>
    /// Keys = null asks for every key. cb gets null both on a request error and when the player has
    /// no data, so callers cannot tell the two apart.
    /// </summary>
    public void GetUserData (string playfabid, Action<Dictionary<string, UserDataRecord>> cb)
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "GetUserData started");

        var request = new GetUserDataRequest() { PlayFabId = playfabid, Keys = null };
        PlayfabCall.GetUserData(request, result =>
        {
            Debug.Log("Got user data:");
            if ((result.Data == null) || (result.Data.Count == 0))
            {
                PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "  GetUserData returned: No user data available");
                Debug.Log("No user data available");
                cb(null);
            }
            else
            {
                foreach (var item in result.Data)
                {
                    Debug.Log("    " + item.Key + " == " + item.Value.Value);
                }
                cb(result.Data);

            }
        }, error =>
        {
            Debug.Log("Got error retrieving user data:" + error.ErrorMessage);
            cb(null);
        });
    }


    /// <summary>
    /// Uploads the given user statistics.
    /// </summary>
    public void UpdateUserStats(Dictionary<string, int> data, System.Action<bool>cb = null)
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "UpdateUserStats started");

        // cb is optional: it gets true on success and false on error, and nothing happens when it
        // is null.
        PlayfabCall.UpdateUserStatistics(new UpdateUserStatisticsRequest {
            UserStatistics = data
        }, r2 =>
        {
            if(cb != null)
            {
                cb(true);
            }
        }, err =>
        {
            if(cb != null)
            {
                cb(false);
            }
        });

    }

    /// <summary>
    /// Requests the user's stats from the server and stores the `rvp` stat locally.
    /// </summary>
    public void GetUserStats()
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "GetUserStatistics started");

        // Medals is set to the raw "rvp" value only when that stat exists; if the stat is missing
        // or the request fails, Medals keeps its old value.
        PlayfabCall.GetUserStatistics(new GetUserStatisticsRequest ( ), result =>
         {
             if (result.UserStatistics.ContainsKey( "rvp")) {
                 Medals =   result.UserStatistics[ "rvp"];
             } else {
                PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Warning, "User had no `rvp` stat initialized");
             }
         }, error =>
         {
             Debug.Log("Got error retrieving user stats:" + error.ErrorMessage);
         });
    }

    /// <summary>
    /// Runs the "GetUserID" cloud script for the given PlayFab id and parses its result text as a
    /// uint. A request error gives 0, the same value as NoUID; a result that is not a number makes
    /// uint.Parse throw.
    /// </summary>
    public void GetUserId(string pfabname, Action<uint> cb)
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "GetUserId started for pfabid {0}", pfabname);

        var request = new RunCloudScriptRequest()
            {
                ActionId = "GetUserID",
                Params = new { pfid = pfabname }
            };

        PlayfabCall.RunCloudScript(request,
               result =>
               {
                   cb(uint.Parse(result.Results.ToString()));
               },
               error =>
               {
                   Debug.Log("Error calling Cloud Script:" + error.ErrorMessage);
                   cb((uint) 0);
               }
           );
    }

    /// <summary>
    /// Request the server select a valid `planetid` to attack (either resource base or Opponent).
    /// </summary>
    /// <param name="resbase">True if the goal is to find a Resource base to attack, false if to find an Opponent base.</param>
    /// <param name="CallbackResult">Success/Fail callback. Will be gived an argument that has data if Success, null if Fail.</param>
    public void LeaderboardMatchmaking(string statname, bool resbase, Action<MMAnswer> CallbackResult, string previousPlayer = "")
    {
        // Picks the action: resource base with a previous player gives "FindNewOpponentResource",
        // resource base without one gives "MatchmakingResource", otherwise "MatchmakingColony".
        // The default "" means a first search; null also counts as different from string.Empty.
        RunCloudScriptRequest request = new RunCloudScriptRequest
        {
            ActionId = resbase ? ((previousPlayer != string.Empty) ? "FindNewOpponentResource" : "MatchmakingResource") : "MatchmakingColony"
        };

        // Stays empty for resource base requests; only the PvP branch fills it.
        List<string> currentOpponents = new List<string>();

        if (resbase)      // Resource Base Matchmaking (Scavenger)
        {
            if (previousPlayer != string.Empty)
            {
                request.Params = new { stat = statname, opponents = currentOpponents, prevopp = previousPlayer };
            }
            else
            {
                request.Params = new { stat = statname, opponents = currentOpponents };
            }
        }
        else        // Base Matchmaking (PvP)
        {
            // Collects the PlayFab ids of known enemy planets that are colonies, so the server can
            // tell which opponents are already listed.
            foreach (GalaxyData.Opponent opp in PrefabSingleton<Player>.instance.galaxyData.enemyPlanets)
            {
                if (PlanetController.instance.getPlanet(opp.planetId).isColony() && (!string.IsNullOrEmpty(opp.opponentPlayfabId)))
                {
                    // Only non-empty, not yet listed opponent ids are sent.
                    if (!(currentOpponents.Contains(opp.opponentPlayfabId)))
                        currentOpponents.Add(opp.opponentPlayfabId);
                }
            }

            var pr = PrefabSingleton<Player>.instance.m_playerProfile;
            // The server gets two rating bounds; for example medals 1000, attackRating 200 and
            // defenseRating 50 give high = 1200 and low = 1050.
            request.Params = new { opponents = currentOpponents, high = (pr.medals + pr.attackRating), low = (pr.medals + pr.defenseRating) };
        }

        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "LeaderboardMatchmaking running PlayfabCall.RunCloudScript.{0}", request.ActionId);

        PlayfabCall.RunCloudScript(request,
               result =>
               {
                   // The cloud script result is read as JSON text; a non-zero err is reported to
                   // the caller as null, the same as a request error.
                   MMAnswer ans = JsonConvert.DeserializeObject<MMAnswer>(result.Results.ToString());

                   Debug.Log("Return value: " + result.Results.ToString());
                   if (ans.err == 0)
                   {
                       // Results are handed to Scheduler.instance.DelayAction with a 0 delay
                       // rather than given to the caller directly; a null CallbackResult skips
                       // this.
                       if (CallbackResult != null)
                       {
                           //OK
                           Scheduler.instance.DelayAction(() => { CallbackResult(ans); }, 0.0f);
                       }
                   }
                   else
                   {
                       if (CallbackResult != null)
                       {
                           //ERROR
                           Scheduler.instance.DelayAction(() => { CallbackResult(null); }, 0.0f);
                       }
                   }
               },
               error =>
               {
                   Debug.Log("Error calling Cloud Script: " + error.ErrorMessage);
                   if (CallbackResult != null)
                   {
                       //ERROR
                       Scheduler.instance.DelayAction(() => { CallbackResult(null); }, 0.0f);
                   }
               }
           );
    }

    /// <summary>
    /// Calls cloud script to change the victory points of the resource base I conquered.
    /// </summary>
    /// <param name="planetid">This planetid just conquered ResBase's.</param>
    public void IHaveConqueredAResourcebaseFromScavenger(short planetid, int medals)
    {
        // The stat key is built from the planet id, so planetid 12 gives "vp_12". Both handlers
        // are empty, so the outcome is never reported.
        RunCloudScriptRequest request = new RunCloudScriptRequest
        {
            ActionId = "ScavengerResbaseConquered",
            Params = new { medalKey = "vp_" + planetid, newMedal = medals}
        };
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "IHaveConqueredAResourcebaseFromScavenger running PlayfabCall.RunCloudScript.{0}", request.ActionId);

        PlayfabCall.RunCloudScript(request,
               result =>
               {
                
               },
               error =>
               {
                   
               }
           );
    }

    public void OpponentOnResbaseInactive()
    { }

    // Uploads the medals stats when they differ from the last known value.
    public void UploadMedals(Action<bool> cb = null)
    {
        // The profile medal count is the value compared with the cached Medals and uploaded as
        // "vp".
        int vp = PrefabSingleton<Player>.instance.m_playerProfile.medals;

        // The defense rating value is medals plus the defense rating, so 350 medals and a rating
        // of 40 give 390.
        int pdef = vp + PrefabSingleton<Player>.instance.m_playerProfile.defenseRating;

        bool pvpenabled = (PrefabSingleton<Player>.instance.getSpecialBuildingLevel(Building.eSpecialBuildingType.Radar) >= PVPEnabledAtRadarLevel);

        // Only a change in medals causes an upload; a change in rank or defense rating alone does
        // not.
        if (vp != Medals)
        {
            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "UploadMedals running UpdateUserStats");

            // The cache is updated before the upload answers, so a later call with the same value
            // skips the upload even if this one failed.
            Medals = vp;

            if (pvpenabled)
            {
                // "rvp" = (currentRank + 1) * 100000 + vp, so rank 2 with 350 medals gives 300350.
                // This sorts the "rvp" leaderboard by rank first, while vp stays below 100000.
                UpdateUserStats(new Dictionary<string, int> { { "vp", vp }, { "pdr", pdef }, { "rvp", ((PrefabSingleton<Player>.instance.m_playerProfile.currentRank + 1) * 100000) + vp } }, cb);
            }
            else
            {
                UpdateUserStats(new Dictionary<string, int> { { "rvp", ((PrefabSingleton<Player>.instance.m_playerProfile.currentRank + 1) * 100000) + vp} }, cb);
            }
        }
        else
        {
            // With no change, cb gets true at once and nothing is sent.
            if (cb != null)
            {
                cb(true);
            }
        }
    }

    // Single-row leaderboard of my info.
    public void GetMyLeaderboardInfo(Action<PlayFab.ClientModels.PlayerLeaderboardEntry> cb)
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "GetMyLeaderboardInfo running GetLeaderboardAroundCurrentUser");

        // One result around the current user is the player's own row; cb gets null on error or
        // when the list is empty.
        var request = new GetLeaderboardAroundCurrentUserRequest()
        {
            StatisticName = "rvp",
            MaxResultsCount = 1
        };

        PlayfabCall.GetLeaderboardAroundCurrentUser(request,
               result =>
               {
                   //an array with a single entry (the current user row)

                   cb((result.Leaderboard != null && result.Leaderboard.Count > 0) ? result.Leaderboard[0] : null);
               },
               err =>
               {
                    cb(null);
               }
           );


    }

    /// <summary>
    /// Gets the top 50 records.
    /// Async gives list of PlayerLeaderboardEntry.
    /// </summary>
    public void GetGlobalLeaderboard (Action<List<PlayerLeaderboardEntry>> cb)
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "GetGlobalLeaderboard running GetLeaderboard");

        // Asks for the first 50 rows of "rvp" from position 0. The list is passed on as is, and cb
        // gets null on error.
        var request = new GetLeaderboardRequest()
        {
            StatisticName = "rvp",
            MaxResultsCount = 50,
            StartPosition = 0
        };

        PlayfabCall.GetLeaderboard(request,
               result =>
               {
                    cb(result.Leaderboard);
               },
               err =>
               {
                    cb(null);
               }
           );
    }

    public void GetFriendLeaderboard (Action<List<PlayerLeaderboardEntry>> cb)
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "GetFriendLeaderboard running GetFriendLeaderboardAroundCurrentUserRequest");

        // Asks for up to 50 "rvp" rows of the player's friends around the current user; cb gets
        // null on error.
        var request = new GetFriendLeaderboardAroundCurrentUserRequest()
        {
            StatisticName = "rvp",
            MaxResultsCount = 50
        };

        PlayfabCall.GetFriendLeaderboardAroundCurrentUser(request,
               result =>
               {
                    cb(result.Leaderboard);
               },
               err =>
               {
                    cb(null);
               }
        );
    }

    public void VisitHomebase(GalaxyData.Opponent opponent, GameController.ScoutFrom scoutFrom)
    {
        // A new GameObject is created on each call and not destroyed here. Its VisitPlanet gets
        // planetid -1 and the opponent's data before scoutPlanet receives it.
        GameObject go = new GameObject();
        VisitPlanet visit = go.AddComponent<VisitPlanet>();
        visit.planetid = -1;

        visit.set(opponent);

        GameController.instance.scoutPlanet(visit, scoutFrom);
    }

}
