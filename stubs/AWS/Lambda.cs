// Stand-in for the AWS SDK's Amazon.Lambda client: Lambda functions are the game's server code, which is not here; every call answers that the function is not found.
using System.Net;
using Amazon.Lambda.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal;

namespace Amazon.Lambda
{
    public interface IAmazonLambda
    {
        void InvokeAsync(InvokeRequest request, AmazonServiceCallback<InvokeRequest, InvokeResponse> callback);
    }

    public class AmazonLambdaClient : IAmazonLambda
    {
        public AmazonLambdaClient(AWSCredentials credentials, RegionEndpoint region)
        {
        }

        public void InvokeAsync(InvokeRequest request, AmazonServiceCallback<InvokeRequest, InvokeResponse> callback)
        {
            var missing = new AmazonServiceException("Function not found: Lambda functions are server code, not part of this build", "ResourceNotFoundException", HttpStatusCode.NotFound);
            UnityMainThreadDispatcher.post(() => callback?.Invoke(new AmazonServiceResult<InvokeRequest, InvokeResponse>(request, null, missing)));
        }
    }
}

namespace Amazon.Lambda.Model
{
    public class InvokeRequest : AmazonWebServiceRequest
    {
    }

    public class InvokeResponse : AmazonWebServiceResponse
    {
    }
}
