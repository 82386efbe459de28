/*
 * Builds a DynamoDB batch-get request for the table named by T's DynamoDBTable attribute, sends it
 * through the AmazonCloud singleton, and logs every attribute of each returned item. fn stores the
 * callback in a field that the response handler reads later, so a second fn call before the first
 * response arrives replaces the callback the first response will use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Amazon.DynamoDBv2.DataModel;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using UnityEngine;

public class BatchGetHelper
{
    public void fn<T>(List<Dictionary<string, AttributeValue>> items,
                      Action<bool> callback,
                      string projectionExpression)
        where T : class, new()
    {
        m_callback = callback;

        // When T has no DynamoDBTable attribute, fn returns here: nothing is sent and the callback
        // is never invoked.
        var tableName = typeof(T).GetCustomAttributes(typeof(DynamoDBTableAttribute), true).FirstOrDefault() as DynamoDBTableAttribute;
        if (tableName == null)
            return;

        // Each dictionary in items is one item's key attributes, and ConsistentRead asks for
        // strongly consistent reads.
        var kANDa = new KeysAndAttributes
        {
            Keys = items,
            ConsistentRead = true
        };

        var rit = new Dictionary<string, KeysAndAttributes>
        {
            { tableName.TableName, kANDa },
        };

        var bgir = new BatchGetItemRequest
        {
            RequestItems = rit,
            ReturnConsumedCapacity = ReturnConsumedCapacity.TOTAL
        };

        PrefabSingleton<AmazonCloud>.instance.batchGetWithAttribs(bgir, result<T>);
    }

    private void result<T>(AmazonServiceResult<BatchGetItemRequest, BatchGetItemResponse> result)
        where T : class, new()
    {
        var ps = typeof(T).GetProperties();
        // Responses maps each table name to a list of items, and each item maps attribute names to
        // values.
        var tables = result.Response.Responses;

        foreach (var table in tables.Keys)
        {
            var newObject = new T();
            var lols = tables[table];

            foreach (var lol in lols)
            {
                var ignoreAttr = typeof(T).GetCustomAttributes(typeof(DynamoDBIgnoreAttribute), true).FirstOrDefault() as DynamoDBIgnoreAttribute;

                Debug.Log("Item:");
                foreach (var kvp in lol)
                    Debug.Log(kvp.Key + " : S=" + kvp.Value.S + " , N=" + kvp.Value.N);
            }
        }
        // The callback reports true once every returned table has been logged.
        m_callback(true);
    }

    private Action<bool> m_callback;
}
