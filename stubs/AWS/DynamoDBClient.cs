// Stand-in for the AWS SDK's Amazon.DynamoDBv2 client and its .Model requests: the calls go to the in-process DynamoDBServer, answers come on a later frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal;

namespace Amazon.DynamoDBv2
{
    public class ReturnValue
    {
        public static readonly ReturnValue NONE = "NONE", UPDATED_NEW = "UPDATED_NEW";
        internal string Value;

        public static implicit operator ReturnValue(string value) => new ReturnValue { Value = value };
    }

    public class ComparisonOperator
    {
        public static readonly ComparisonOperator EQ = new ComparisonOperator();
    }

    public interface IAmazonDynamoDB
    {
        void GetItemAsync(GetItemRequest request, AmazonServiceCallback<GetItemRequest, GetItemResponse> callback);
        void UpdateItemAsync(UpdateItemRequest request, AmazonServiceCallback<UpdateItemRequest, UpdateItemResponse> callback);
        void QueryAsync(QueryRequest request, AmazonServiceCallback<QueryRequest, QueryResponse> callback);
        void BatchGetItemAsync(BatchGetItemRequest request, AmazonServiceCallback<BatchGetItemRequest, BatchGetItemResponse> callback);
    }

    public class AmazonDynamoDBClient : IAmazonDynamoDB
    {
        /// <summary>
        /// Credentials and region are ignored in this stub, since every call goes to the in-process
        /// DynamoDBServer; the SDK client uses them to sign and route each request.
        /// </summary>
        public AmazonDynamoDBClient(AWSCredentials credentials, RegionEndpoint region)
        {
        }

        public void GetItemAsync(GetItemRequest request, AmazonServiceCallback<GetItemRequest, GetItemResponse> callback)
        {
            answer(request, () =>
            {
                var item = DynamoDBServer.getItem(request.TableName, request.Key) ?? new Dictionary<string, AttributeValue>();
                if (request.AttributesToGet != null && request.AttributesToGet.Count > 0)
                    item = item.Where(attribute => request.AttributesToGet.Contains(attribute.Key)).ToDictionary(attribute => attribute.Key, attribute => attribute.Value);
                return new GetItemResponse { Item = item };
            }, callback);
        }

        public void UpdateItemAsync(UpdateItemRequest request, AmazonServiceCallback<UpdateItemRequest, UpdateItemResponse> callback)
        {
            answer(request, () => new UpdateItemResponse { Attributes = DynamoDBServer.updateItem(request) }, callback);
        }

        public void QueryAsync(QueryRequest request, AmazonServiceCallback<QueryRequest, QueryResponse> callback)
        {
            answer(request, () => new QueryResponse { Items = DynamoDBServer.query(request.TableName, request.KeyConditions, request.Limit) }, callback);
        }

        public void BatchGetItemAsync(BatchGetItemRequest request, AmazonServiceCallback<BatchGetItemRequest, BatchGetItemResponse> callback)
        {
            answer(request, () => new BatchGetItemResponse
            {
                Responses = request.RequestItems.ToDictionary(table => table.Key,
                    table => table.Value.Keys.Select(key => DynamoDBServer.getItem(table.Key, key)).Where(item => item != null).ToList())
            }, callback);
        }

        private static void answer<TRequest, TResponse>(TRequest request, Func<TResponse> operation, AmazonServiceCallback<TRequest, TResponse> callback)
            where TResponse : class
        {
            TResponse response = null;
            Exception exception = null;
            try
            {
                response = operation();
            }
            catch (AmazonServiceException e)
            {
                exception = e;
            }
            UnityMainThreadDispatcher.post(() => callback?.Invoke(new AmazonServiceResult<TRequest, TResponse>(request, response, exception)));
        }
    }
}

namespace Amazon.DynamoDBv2.Model
{
    // The game names it from Amazon.DynamoDBv2.Model (BatchGetHelper.cs), so it lives here.
    public class ReturnConsumedCapacity
    {
        public static readonly ReturnConsumedCapacity TOTAL = "TOTAL";

        /// <summary>
        /// The string is dropped here, so every ReturnConsumedCapacity is an empty object and TOTAL
        /// carries no name, unlike the SDK constant, which keeps its value.
        /// </summary>
        public static implicit operator ReturnConsumedCapacity(string value) => new ReturnConsumedCapacity();
    }

    public class AttributeValue
    {
        public string S { get; set; }
        public string N { get; set; }
        public MemoryStream B { get; set; }
        public List<MemoryStream> BS { get; set; }
        public Dictionary<string, AttributeValue> M { get; set; }
        public List<AttributeValue> L { get; set; }
    }

    public class ConditionalCheckFailedException : AmazonServiceException
    {
        public ConditionalCheckFailedException(string message) : base(message, "ConditionalCheckFailedException", HttpStatusCode.BadRequest)
        {
        }
    }

    public class GetItemRequest : AmazonWebServiceRequest
    {
        public string TableName { get; set; }
        public bool ConsistentRead { get; set; }
        public Dictionary<string, AttributeValue> Key { get; set; }
        public List<string> AttributesToGet { get; set; }
    }

    public class GetItemResponse : AmazonWebServiceResponse
    {
        public Dictionary<string, AttributeValue> Item { get; set; }
    }

    public class UpdateItemRequest : AmazonWebServiceRequest
    {
        public string TableName { get; set; }
        public Dictionary<string, AttributeValue> Key { get; set; }
        public Dictionary<string, AttributeValue> ExpressionAttributeValues { get; set; }
        public string UpdateExpression { get; set; }
        public string ConditionExpression { get; set; }
        public ReturnValue ReturnValues { get; set; }
    }

    public class UpdateItemResponse : AmazonWebServiceResponse
    {
        public Dictionary<string, AttributeValue> Attributes { get; set; }
    }

    public class Condition
    {
        public ComparisonOperator ComparisonOperator { get; set; }
        public List<AttributeValue> AttributeValueList { get; set; }
    }

    public class QueryRequest : AmazonWebServiceRequest
    {
        public string TableName { get; set; }
        public ReturnConsumedCapacity ReturnConsumedCapacity { get; set; }
        public Dictionary<string, Condition> KeyConditions { get; set; }
        public int Limit { get; set; }
    }

    public class QueryResponse : AmazonWebServiceResponse
    {
        public List<Dictionary<string, AttributeValue>> Items { get; set; }
    }

    public class KeysAndAttributes
    {
        public List<Dictionary<string, AttributeValue>> Keys { get; set; }
        public bool ConsistentRead { get; set; }
    }

    public class BatchGetItemRequest : AmazonWebServiceRequest
    {
        public Dictionary<string, KeysAndAttributes> RequestItems { get; set; }
        public ReturnConsumedCapacity ReturnConsumedCapacity { get; set; }
    }

    public class BatchGetItemResponse : AmazonWebServiceResponse
    {
        public Dictionary<string, List<Dictionary<string, AttributeValue>>> Responses { get; set; }
    }
}
