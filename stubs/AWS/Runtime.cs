// Stand-in for the AWS SDK for Unity's core (Amazon, Amazon.Runtime, Amazon.CognitoIdentity): credentials, regions, results and errors in the SDK's callback form.
using System;
using System.Collections.Generic;
using System.Net;
using UnityEngine;

namespace Amazon
{
    public class RegionEndpoint
    {
        public static readonly RegionEndpoint USEast1 = new RegionEndpoint();
    }
}

namespace Amazon.CognitoIdentity
{
    public class CognitoAWSCredentials : Amazon.Runtime.AWSCredentials
    {
        /// <summary>
        /// Both arguments are ignored and Cognito is never called; the SDK's class uses them to get
        /// an identity and temporary keys.
        /// </summary>
        public CognitoAWSCredentials(string identityPoolId, RegionEndpoint region)
        {
        }
    }
}

namespace Amazon.Runtime
{
    public abstract class AWSCredentials
    {
    }

    public abstract class AmazonWebServiceRequest
    {
    }

    public abstract class AmazonWebServiceResponse
    {
        public HttpStatusCode HttpStatusCode { get; set; } = HttpStatusCode.OK;
    }

    public delegate void AmazonServiceCallback<TRequest, TResponse>(AmazonServiceResult<TRequest, TResponse> result);

    public class AmazonServiceResult<TRequest, TResponse>
    {
        public AmazonServiceResult(TRequest request, TResponse response, Exception exception)
        {
            Request = request;
            Response = response;
            Exception = exception;
        }

        public TRequest Request { get; }
        public TResponse Response { get; }
        public Exception Exception { get; }
    }

    public enum ErrorType
    {
        Sender
    }

    public class AmazonClientException : Exception
    {
    }

    public class AmazonServiceException : Exception
    {
        public AmazonServiceException(string message, string errorCode, HttpStatusCode statusCode) : base(message)
        {
            ErrorCode = errorCode;
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
        public string ErrorCode { get; }
        /// <summary>
        /// Always Sender here; the SDK sets it from the service's error response.
        /// </summary>
        public ErrorType ErrorType => ErrorType.Sender;
        /// <summary>
        /// A fresh GUID here; the SDK's comes from the service.
        /// </summary>
        public string RequestId { get; } = Guid.NewGuid().ToString();
    }
}

namespace Amazon.Runtime.Internal
{
    // The SDK hands its answers to the game on a later frame, from this component's Update, as they come back from the network.
    internal class UnityMainThreadDispatcher : MonoBehaviour
    {
        private static UnityMainThreadDispatcher s_instance;
        private readonly Queue<Action> m_answers = new Queue<Action>();

        internal static void post(Action answer)
        {
            if (s_instance == null)
            {
                var holder = new GameObject("UnityMainThreadDispatcher");
                DontDestroyOnLoad(holder);
                s_instance = holder.AddComponent<UnityMainThreadDispatcher>();
            }
            s_instance.m_answers.Enqueue(answer);
        }

        private void Update()
        {
            for (int count = m_answers.Count; count > 0; count--)
                m_answers.Dequeue()();
        }
    }
}
