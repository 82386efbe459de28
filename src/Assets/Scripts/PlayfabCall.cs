/*
 * Wraps PlayFab client API calls so that each one logs its outcome, reports non-200 HTTP errors to
 * the GameController and keeps failed calls for a later retry. Each public method passes its own
 * name, request, callbacks and the matching PlayFabClientAPI method to the generic call. call
 * packs the request into an ActionHolder. Calls whose name appears in the mutex table are handed
 * to the Scheduler under a shared lock key, and that key is reported completed on both success and
 * failure before the caller's callback runs. Other calls are sent at once. While the
 * GameController reports a network error, a call is neither sent nor stored.
 */
using System.Collections.Generic;
using PlayFab;
using PlayFab.ClientModels;
using PlayFab.Internal;

 
using UnityEngine;
using UnityEngine.SocialPlatforms;
using System.Net;


public static class PlayfabCall 
{
    /// <summary>
    /// The single lock key shared by every entry in m_PlayfabMutex, so all three write calls reach
    /// the Scheduler under the same key.
    /// </summary>
    const string PlayfabDBWrite="PlayfabDBWrite";
    /// <summary>
    /// Pairs a deferred PlayFab request with its lock key. The same instance is what gets retried,
    /// so its callbacks keep referring to it.
    /// </summary>
    private class ActionHolder
    {
        public System.Action action;
        public string writeLock;
    
        public ActionHolder() {}
        public void Setup(System.Action a, string wl)
        {
            action = a;
            writeLock = wl;
        }
    }    
    
    /// <summary>
    /// Holders are added on each failure and drained by RetryFailedActions. A holder that fails
    /// again is added again.
    /// </summary>
    private static List<ActionHolder> m_FailedActions = new List<ActionHolder>();

    /// <summary>
    /// Keys are wrapper method names as returned by reflection in each public method. Names not
    /// listed get a null lock and run immediately.
    /// </summary>
    private static readonly Dictionary<string, string> m_PlayfabMutex = new Dictionary<string, string>
    {
        {"UpdateUserData", PlayfabDBWrite},
        {"UpdateUserStatistics", PlayfabDBWrite},
        {"RunCloudScript", PlayfabDBWrite},
    };

	private static void checkPlayfabError(PlayFabError e) 
	{
		// Only the HTTP code is checked. An error carrying code 200 is still logged and retried by
		// onFailure, but it is not reported to the GameController.
		if (e.HttpCode != 200) {
			PSLog.Log (PSLog.FileFlag.Network, PSLog.Level.Exception, "Playfab http error {0}", 
   			                     e.HttpCode);
			Singleton<GameController>.instance.HttpErrorOccured ((System.Net.HttpStatusCode)e.HttpCode);
		}
	}

    private static void onSuccess(System.Action succ, string fnName, ActionHolder actionHolder)
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "{0} returned OK",fnName);
        // A lock-bearing call reports completion under the same key it was enqueued with, before
        // succ runs.
        if (!string.IsNullOrEmpty(actionHolder.writeLock))
        {
            Singleton<Scheduler>.instance.CompletedAction(actionHolder.writeLock);
        }
        
        succ();
    }

    private static void onFailure(System.Action<PlayFabError> fail, string fnName, PlayFabError e, ActionHolder actionHolder)
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Error, "{0} returned error {1}", fnName, e.ErrorMessage);

        // The stored holder keeps the original request and callbacks, so a retry resends the
        // identical request.
        m_FailedActions.Add(actionHolder);
        checkPlayfabError(e);
        if (!string.IsNullOrEmpty(actionHolder.writeLock))
        {
            Singleton<Scheduler>.instance.CompletedAction(actionHolder.writeLock);
        }
        
        fail(e);
    }

    static void RetryFailedActions()
    {
        // Iterating a copy keeps the loop valid if a retried call fails and re-adds itself to
        // m_FailedActions.
        List<ActionHolder> t = new List<ActionHolder>(m_FailedActions);
        m_FailedActions.Clear();
        foreach (ActionHolder a in t)
        {
            call_impl(a);
        }
    }

    static void call_impl(ActionHolder a)
    {
        // With a network error flagged, the action is dropped: it is not run, not queued and not
        // added to m_FailedActions.
        if (Singleton<GameController>.instance.isNetworkError())
        {
            return;
        }

        if (!string.IsNullOrEmpty(a.writeLock))
        {
            Singleton<Scheduler>.instance.EnqueueAction(a.writeLock, a.action);
        }
        else
        {
            a.action();
        }
    }
    
	/// <summary>
	/// Matches the shape of the PlayFabClientAPI methods so they can be passed in as method groups.
	/// </summary>
	public delegate void pfDel<in REQ, out RESP>(REQ request, PlayFabClientAPI.ProcessApiCallback<RESP> resultCallback, ErrorCallback errorCallback, object customData = null)
		where RESP : PlayFabResultCommon;

	private static void call<REQ, RESP>(string fname, REQ req, System.Action<RESP> succ, System.Action<PlayFabError> fail,
		pfDel<REQ, RESP> pfCall) 
		where RESP : PlayFabResultCommon
	{

        // For example, "UpdateUserData" gives txnLock PlayfabDBWrite and goes through the
        // Scheduler, while "GetUserData" leaves it null and the request is sent directly.
        string txnLock = null;
        if (m_PlayfabMutex.ContainsKey(fname))
        {
            txnLock = m_PlayfabMutex[fname];
        }

        ActionHolder ah = new ActionHolder();
        // The closure captures ah itself, so onSuccess and onFailure see the holder's writeLock
        // and can store it for retry.
        ah.Setup (delegate
                  {
            pfCall(req,
                   result => onSuccess(() => succ(result), fname, ah),
                   error => onFailure(fail, fname, error, ah),
                   null);
        }, txnLock);

        call_impl(ah); 
    }

    public static void GetCloudScriptUrl(GetCloudScriptUrlRequest req,
        System.Action<GetCloudScriptUrlResult> succ, System.Action<PlayFabError> fail)
    {
        // GetCurrentMethod().Name yields the wrapper's own name, here "GetCloudScriptUrl".
        // Renaming UpdateUserData, UpdateUserStatistics or RunCloudScript would break their match
        // in m_PlayfabMutex and drop their lock.
        call(System.Reflection.MethodBase.GetCurrentMethod().Name, req, succ, fail, PlayFabClientAPI.GetCloudScriptUrl);
    }

    public static void LoginWithCustomID(LoginWithCustomIDRequest req,
        System.Action<LoginResult> succ, System.Action<PlayFabError> fail)
    {  
        call(System.Reflection.MethodBase.GetCurrentMethod().Name, req, succ, fail, PlayFabClientAPI.LoginWithCustomID);
    }

    public static void LoginWithFacebook(LoginWithFacebookRequest req, 
   		System.Action<LoginResult> succ, System.Action<PlayFabError> fail)
    {
    	call(System.Reflection.MethodBase.GetCurrentMethod().Name, req, succ, fail, PlayFabClientAPI.LoginWithFacebook);
    }

    public static void LoginWithGoogleAccount(LoginWithGoogleAccountRequest req, 
   		System.Action<LoginResult> succ, System.Action<PlayFabError> fail)
    {
    	call(System.Reflection.MethodBase.GetCurrentMethod().Name, req, succ, fail, PlayFabClientAPI.LoginWithGoogleAccount);
    }

    public static void LinkGoogleAccount(LinkGoogleAccountRequest req, 
   		System.Action<LinkGoogleAccountResult> succ, System.Action<PlayFabError> fail)
    {
    	call(System.Reflection.MethodBase.GetCurrentMethod().Name, req, succ, fail, PlayFabClientAPI.LinkGoogleAccount);
    }

    public static void LoginWithGameCenter(LoginWithGameCenterRequest req,
        System.Action<LoginResult> succ, System.Action<PlayFabError> fail)
    {
        call(System.Reflection.MethodBase.GetCurrentMethod().Name, req, succ, fail, PlayFabClientAPI.LoginWithGameCenter);
    }

    public static void UpdateUserData(UpdateUserDataRequest req, 
   		System.Action<UpdateUserDataResult> succ, System.Action<PlayFabError> fail)
    {
    	call(System.Reflection.MethodBase.GetCurrentMethod().Name, req, succ, fail, PlayFabClientAPI.UpdateUserData);
    }

    public static void GetUserData(GetUserDataRequest req, 
   		System.Action<GetUserDataResult> succ, System.Action<PlayFabError> fail)
    {
    	call(System.Reflection.MethodBase.GetCurrentMethod().Name, req, succ, fail, PlayFabClientAPI.GetUserData);
    }

    public static void UpdateUserStatistics(UpdateUserStatisticsRequest req, 
   		System.Action<UpdateUserStatisticsResult> succ, System.Action<PlayFabError> fail)
    {
    	call(System.Reflection.MethodBase.GetCurrentMethod().Name, req, succ, fail, PlayFabClientAPI.UpdateUserStatistics);
    }

    public static void GetUserStatistics(GetUserStatisticsRequest req, 
   		System.Action<GetUserStatisticsResult> succ, System.Action<PlayFabError> fail)
    {
    	call(System.Reflection.MethodBase.GetCurrentMethod().Name, req, succ, fail, PlayFabClientAPI.GetUserStatistics);
    }

    public static void RunCloudScript(RunCloudScriptRequest req, 
   		System.Action<RunCloudScriptResult> succ, System.Action<PlayFabError> fail)
    {
    	// Listed in m_PlayfabMutex, so it is queued under PlayfabDBWrite alongside user data and
    	// statistics updates.
    	call(System.Reflection.MethodBase.GetCurrentMethod().Name, req, succ, fail, PlayFabClientAPI.RunCloudScript); 
    }

    public static void GetLeaderboardAroundCurrentUser(GetLeaderboardAroundCurrentUserRequest req, 
   		System.Action<GetLeaderboardAroundCurrentUserResult> succ, System.Action<PlayFabError> fail)
    {
    	call(System.Reflection.MethodBase.GetCurrentMethod().Name, req, succ, fail, 
   			PlayFabClientAPI.GetLeaderboardAroundCurrentUser);
    }

    public static void GetLeaderboard(GetLeaderboardRequest req, 
   		System.Action<GetLeaderboardResult> succ, System.Action<PlayFabError> fail)
    {
    	call(System.Reflection.MethodBase.GetCurrentMethod().Name, req, succ, fail, 
   			PlayFabClientAPI.GetLeaderboard);
    }
    /// <summary>
    /// Not in m_PlayfabMutex, so it gets a null lock and is sent straight away unless a network
    /// error is flagged.
    /// </summary>
    public static void GetFriendLeaderboardAroundCurrentUser(GetFriendLeaderboardAroundCurrentUserRequest req, 
   		System.Action<GetFriendLeaderboardAroundCurrentUserResult> succ, System.Action<PlayFabError> fail)
    {
    	call(System.Reflection.MethodBase.GetCurrentMethod().Name, req, succ, fail, 
   			PlayFabClientAPI.GetFriendLeaderboardAroundCurrentUser);
    }

}
