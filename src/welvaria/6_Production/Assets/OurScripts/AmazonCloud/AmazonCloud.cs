/*
 * Wraps the game's DynamoDB and Lambda access behind a singleton that creates its Cognito
 * credentials and AWS clients lazily on first use. Each public request method first calls
 * registerServerUsage. While the GameController reports a network error, that call is queued as a
 * closure that re-invokes the same method with the same arguments, and IncreaseServerCallAllowance
 * replays the queue later. Otherwise the server-call count goes up and the request is sent. Every
 * response is logged, and non-OK HTTP statuses are reported to the GameController before the
 * caller's callback runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using Amazon;
using Amazon.CognitoIdentity;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DataModel;
using Amazon.DynamoDBv2.Model;
using Amazon.Lambda;
using Amazon.Lambda.Model;
using Amazon.Runtime;
using UnityEngine;
using PlayerId = System.UInt32;

[Serializable]
[PrefabAttribute("managers/CWAmazonCloud", true, "Controllers")]
public class AmazonCloud : PrefabSingleton<AmazonCloud>
{
    // hmm, thats a heavily app-specific data
    public void IncreaseServerCallAllowance()
    {
        m_AskUser.SetActive(false);
        amazonServerMaxCallCount += amazonServerMaxCallInc;

        // Only the calls queued before the loop starts are replayed. A replayed call that hits a
        // network error appends itself to the end of savedActions again, so without this snapshot
        // the loop would never stop. Example: with 3 queued and the network still down, each call
        // re-queues itself and the loop ends after 3 attempts, leaving 3 queued.
        var pending = savedActions.Count;
        // The loop also stops once successful replays, each of which increments
        // amazonServerCallCount, push the count past the new limit.
        while (amazonServerCallCount <= amazonServerMaxCallCount && savedActions.Count > 0 && pending-- > 0)
        {
            // Calls are taken from the front, so they replay in the order they were queued.
            var act = savedActions[0];
            savedActions.RemoveAt(0);
            act();
        }
    }

    public void ShowWindow()
    {
        // The window object is created once, with its AskUserAboutAmazonCloudUsage component, and
        // is then only shown or hidden.
        if (m_AskUser == null)
        {
            m_AskUser = new GameObject();
            m_AskUser.AddComponent<AskUserAboutAmazonCloudUsage>();
        }
        if (!m_AskUser.activeInHierarchy)
            m_AskUser.SetActive(true);
    }

    /// <summary>
    /// The limit starts at one increment (50) and grows by 50 each time IncreaseServerCallAllowance
    /// runs.
    /// </summary>
    public const int amazonServerMaxCallInc = 50;
    /// <summary>
    /// Counts requests actually sent, and only registerServerUsage increments it. The limit is
    /// compared against it only in IncreaseServerCallAllowance.
    /// </summary>
    private int amazonServerCallCount = 0;
    public int amazonServerMaxCallCount = amazonServerMaxCallInc;

    /// <summary>
    /// Holds calls deferred during a network error, in FIFO order, and IncreaseServerCallAllowance
    /// drains it.
    /// </summary>
    private readonly List<Action> savedActions = new List<Action>();

    /// <summary>
    /// Logs the type and method name of each delegate in the invocation list, skipping any entry
    /// whose ReflectedType is null.
    /// </summary>
    public static void printAction(Action a)
    {
        foreach (var item in a.GetInvocationList())
        {
            if (item.Method.ReflectedType != null)
                PSLog.Log(PSLog.FileFlag.Network, PSLog.Level.Normal, "Starting AWS action " + item.Method.ReflectedType.FullName + "." + item.Method.Name);
        }
    }

    /// <summary>
    /// Returns false and queues saveAction when the GameController reports a network error.
    /// Otherwise it logs the action, counts it and returns true, and the caller then sends the
    /// request.
    /// </summary>
    bool registerServerUsage(Action saveAction)
    {
        if (Singleton<GameController>.instance.isNetworkError())
        {
            savedActions.Add(saveAction);
            return false;
        }
        printAction(saveAction);
        amazonServerCallCount++;
        return true;
    }

    /// <summary>
    /// Builds the typed batch on the shared DynamoDBContext. This does not count as a server call.
    /// </summary>
    public BatchGet<T> createBatchGet<T>()
    {
        return m_context.CreateBatchGet<T>();
    }

#region Boilerplate

    private const string IdentityPoolId = "us-east-1:00000000-0000-0000-0000-000000000000";
    private const string Servers = "LIVE SERVER";

    public AmazonCloud()
    {
        // Logs at Warning so the server label stays visible at stricter log levels.
        PSLog.Log(PSLog.FileFlag.Network, PSLog.Level.Warning, "%%%%% SERVER : " + Servers);    
    }

    /// <summary>
    /// The lazy properties are chained, so the first use of any client also creates the
    /// credentials. m_context in turn creates m_dynamo, using conversion schema V2.
    /// </summary>
    private AWSCredentials m_credentials => _credentials ?? (_credentials = new CognitoAWSCredentials(IdentityPoolId, RegionEndpoint.USEast1));
    private IAmazonDynamoDB m_dynamo => _dynamo ?? (_dynamo = new AmazonDynamoDBClient(m_credentials, RegionEndpoint.USEast1));
    private IAmazonLambda m_lambda => _lambda ?? (_lambda = new AmazonLambdaClient(m_credentials, RegionEndpoint.USEast1));
    private DynamoDBContext m_context => _context ?? (_context = new DynamoDBContext(m_dynamo, new DynamoDBContextConfig { Conversion = DynamoDBEntryConversion.V2 }));

    private AWSCredentials _credentials;
    private IAmazonDynamoDB _dynamo;
    private IAmazonLambda _lambda;
    private DynamoDBContext _context;
    private GameObject m_AskUser;

    #region logging boilerplate
    // Log Boilerplate

    private static void ExceptionInterpreter(Exception e)
    {
        // A null exception means there is nothing to log.
        if (e == null)
            return;

        PSLog.Log(PSLog.FileFlag.Network, PSLog.Level.Exception, "Amazon Web Service Exception [{1}] was thrown {0}", e.ToString(), e.GetType());

        // uhm, dunno if it's actually neccessary to list those exceptions here...
        var awsServiceException = e as AmazonServiceException;
        if (awsServiceException != null)
        {
            PSLog.Log(PSLog.FileFlag.Network, PSLog.Level.Exception, "AmazonServiceException error:\n" +
                "Error Message:  " + awsServiceException.Message + "\n" +
                "HTTP Status:    " + awsServiceException.StatusCode + "\n" +
                "AWS Error Code: " + awsServiceException.ErrorCode + "\n" +
                "Error Type:     " + awsServiceException.ErrorType + "\n" +
                "Request ID:     " + awsServiceException.RequestId);

            // Any non-OK service status except a conditional-check failure is passed to the
            // GameController as an HTTP error.
            if ((awsServiceException.StatusCode != HttpStatusCode.OK)
            && awsServiceException.ErrorCode != "ConditionalCheckFailedException") // skip "ConditionalCheckFailedException" its playerfriendly dynamodb behaviour
                Singleton<GameController>.instance.HttpErrorOccured(awsServiceException.StatusCode);
            }
            // Client-side exceptions are only logged and are never reported to the GameController.
            var clientException = e as AmazonClientException;
            if (clientException != null)
                PSLog.Log(PSLog.FileFlag.Network, PSLog.Level.Exception, "AmazonClientException error: message {0}", clientException.Message);
    }

    /// <summary>
    /// The log level rises to Error only when the result carries an exception. The callback is
    /// invoked even on failure, so callers must check a.Exception themselves.
    /// </summary>
    private static void ErrorHandlingAmazonServiceCallback<TAmazonWebServiceRequest, TAmazonWebServiceResponse>(AmazonServiceResult<TAmazonWebServiceRequest, TAmazonWebServiceResponse> a, // resp from aws
                                                                                                                AmazonServiceCallback<TAmazonWebServiceRequest, TAmazonWebServiceResponse> callback) // callback we want to call from here
        where TAmazonWebServiceRequest : AmazonWebServiceRequest
        where TAmazonWebServiceResponse : AmazonWebServiceResponse
    {
        var level = PSLog.Level.Normal;
        var result = string.Format("AWS call <{0}, {1}> returned", typeof(TAmazonWebServiceRequest), typeof(TAmazonWebServiceResponse));

        if (a.Response != null)
            result += " http status code " + a.Response.HttpStatusCode;

        if (a.Exception != null)
        {
            ExceptionInterpreter(a.Exception);
            level = PSLog.Level.Error;
        }

        // log
        PSLog.Log(PSLog.FileFlag.Network, level, result);

        // callback
        if (callback != null)
            callback(a);
    }
    /// <summary>
    /// A missing result and an exception each raise the level to Error. Only an exception goes
    /// through ExceptionInterpreter.
    /// </summary>
    private static void ErrorHandlingAmazonDynamoDB_General(Exception e, bool dataArrived, string dbgStr)
    {
        var level = PSLog.Level.Normal;
        var result = string.Format("AWS call {0} returned", dbgStr);
        if (!dataArrived)
        {
            result += " null result";
            level = PSLog.Level.Error;
        }

        if (e != null)
        {
            ExceptionInterpreter(e);
            level = PSLog.Level.Error;
        }

        // log
        PSLog.Log(PSLog.FileFlag.Network, level, result);
    }

    private static void ErrorHandlingAmazonDynamoDB(AmazonDynamoDBResult a, string dbgStr)
    {
        // Results without a payload, such as save and delete, pass dataArrived as true, so only an
        // exception raises the level to Error.
        ErrorHandlingAmazonDynamoDB_General(a.Exception, true, dbgStr);
    }
    private static void ErrorHandlingAmazonDynamoDB<T>(AmazonDynamoDBResult<T> a, string dbgStr)
    {
        ErrorHandlingAmazonDynamoDB_General(a.Exception, a.Result != null, dbgStr);
    }

    #endregion logging boilerplate

    #region awslibs

    // BatchGet
    public void executeBatchGetAsync<T>(BatchGet[] bg, AmazonDynamoDBCallback cb)
    {
        // The deferred closure repeats the whole call, including this check, when it is replayed.
        if (!registerServerUsage(() => executeBatchGetAsync<T>(bg, cb)))
            return;

        // fire request
        m_context.ExecuteBatchGetAsync<T>(bg, resp =>
        {
            // The log label records the number of BatchGet objects and the item type.
            ErrorHandlingAmazonDynamoDB(resp, string.Format("BatchGet<{1}> count {0}", bg.Length, typeof(T)));

            if (cb != null)
                cb(resp);
        });
    }

    // query and result only containes keyvalue due to restricted AttributesToGet
    public void batchGetWithAttribs(BatchGetItemRequest bgir, AmazonServiceCallback<BatchGetItemRequest, BatchGetItemResponse> callback)
    {
        if (!registerServerUsage(() => batchGetWithAttribs(bgir, callback)))
            return;

        // The low-level client is used here, so the response is neither converted nor
        // post-processed.
        m_context.Client.BatchGetItemAsync(bgir, resp =>
        {
            ErrorHandlingAmazonServiceCallback(resp, callback);
        });
    }

    // query
    public void queryAsync(QueryRequest qr, AmazonServiceCallback<QueryRequest, QueryResponse> asc)
    {
        if (!registerServerUsage(() => queryAsync(qr, asc)))
            return;

        m_context.Client.QueryAsync(qr, resp =>
        {
            ErrorHandlingAmazonServiceCallback(resp, asc);
        });
    }

    public void invokeAsync(InvokeRequest ir, AmazonServiceCallback<InvokeRequest, InvokeResponse> callback)
    {
        if (!registerServerUsage(() => invokeAsync(ir, callback)))
            return;

        // Lambda calls count toward the same allowance and queue as DynamoDB calls.
        m_lambda.InvokeAsync(ir, resp =>
        {
            ErrorHandlingAmazonServiceCallback(resp, callback);
        });
    }

    public void updateItem(UpdateItemRequest uir, AmazonServiceCallback<UpdateItemRequest, UpdateItemResponse> cb = null)
    {
        if (!registerServerUsage(() => updateItem(uir, cb)))
            return;

        // cb defaults to null, which allows fire-and-forget updates. The response is still logged.
        m_context.Client.UpdateItemAsync(uir, resp =>
        {
            ErrorHandlingAmazonServiceCallback(resp, cb);
        });
    }

    public void getItem(GetItemRequest gir, AmazonServiceCallback<GetItemRequest, GetItemResponse> cb = null)
    {
        if (!registerServerUsage(() => getItem(gir, cb)))
            return;

        m_context.Client.GetItemAsync(gir, resp =>
        {
            ErrorHandlingAmazonServiceCallback(resp, cb);
        });
    }

    // one key load
    public void loadAsync<T, U>(U id, Action<AmazonDynamoDBResult<T>, U> callback = null)
        where T : IAmazonFunctions
    {
        if (!registerServerUsage(() => loadAsync(id, callback)))
            return;

        m_context.LoadAsync<T>(id, resp =>
        {
            // PostLoad runs only for a successful, non-null load and before the callback, so the
            // callback sees the post-processed object.
            if (resp.Exception == null && resp.Result != null)
                resp.Result.PostLoad();

            ErrorHandlingAmazonDynamoDB<T>(resp, string.Format("loadAsync generic<{0}, {1}>({2})", typeof(T), typeof(U), id));

            if (callback != null)
                callback(resp, id);
        });
    }

    // two key load
    public void loadAsync<T, U, U2>(U id, U2 range, Action<AmazonDynamoDBResult<T>, U, U2> callback = null)
        where T : IAmazonFunctions
    {
        if (!registerServerUsage(() => loadAsync(id, range, callback)))
            return;

        m_context.LoadAsync<T>(id, range, resp =>
        {
            // This uses the same post-load rule as the single-key overload, with the range key
            // passed as well.
            if (resp.Exception == null && resp.Result != null)
                resp.Result.PostLoad();

            ErrorHandlingAmazonDynamoDB<T>(resp, string.Format("loadAsync generic<{0}, {1}, {2}>({3}, {4})", typeof(T), typeof(U), typeof(U2), id, range));

            if (callback != null)
                callback(resp, id, range);
        });
    }

    // save
    public void saveAsync<T>(T data, Action<AmazonDynamoDBResult> callback = null)
        where T : class, IAmazonFunctions
    {
        if (!registerServerUsage(() => saveAsync(data, callback)))
            return;

        // PreSave runs on the caller's object before the clone is taken, so both the object and
        // the clone carry its changes.
        data.PreSave();

        // copy before fire off save to better syncronize data in fire-and-forget case
        var dataCopy = data.Clone() as T;

        // The clone, not the original, is handed to the async save, so later edits by the caller
        // do not affect the data being written.
        m_context.SaveAsync<T>(dataCopy, resp =>
        {
            ErrorHandlingAmazonDynamoDB(resp, string.Format("saveAsync generic<{0}>", typeof(T)));

            if (callback != null)
                callback(resp);
        });
    }

    // delete
    public void deleteAsync<T, U, U2>(U id, U2 range, Action<AmazonDynamoDBResult, U, U2> callback = null)
        where T : class
    {
        if (!registerServerUsage(() => deleteAsync<T, U, U2>(id, range, callback)))
            return;

        // T only selects the table mapping, and no object instance is needed for the delete.
        m_context.DeleteAsync<T>(id, range, resp =>
        {
            ErrorHandlingAmazonDynamoDB(resp, string.Format("deleteAsync generic<{0}, {1}, {2}>({3}, {4})", typeof(T), typeof(U), typeof(U2), id, range));

            // The callback receives the original keys back so that it can tell which delete
            // finished.
            if (callback != null)
                callback(resp, id, range);
        });
    }

    #endregion awslibs

#endregion boilerplae
}
