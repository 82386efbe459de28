// Stand-in for the DynamoDB service behind the AWS SDK: the game's tables kept in process and saved as DynamoDB JSON to
// Application.persistentDataPath/dynamodb.json, loaded again whenever that path changes. Answers the calls, update and condition expressions the game sends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Amazon.DynamoDBv2
{
    internal static class DynamoDBServer
    {
        // The server's starting data: its tables with their key attributes (hash, then range), and the rows the game reads
        // before it writes any: the game version the server requires (GameController.GameVersion) and the player id counter.
        private static readonly string[][] s_tableKeys =
        {
            new[] { "NextPlayerID", "NextID" },
            new[] { "player", "username" },
            new[] { "playerprofile", "playerid" },
            new[] { "planet", "playerId", "planetId" },
            new[] { "events", "playerid" },
        };
        private const string StartingRows = @"{ ""NextPlayerID"": [
            { ""NextID"": { ""S"": ""Version"" }, ""ID"": { ""N"": ""1"" } },
            { ""NextID"": { ""S"": ""NextID"" }, ""ID"": { ""N"": ""0"" } } ] }";

        private static string s_loadedPath;
        private static Dictionary<string, Dictionary<string, JObject>> s_tables;

        internal static string[] keyNames(string tableName) => s_tableKeys.FirstOrDefault(table => table[0] == tableName)?.Skip(1).ToArray() ?? throw notFound(tableName);

        internal static Dictionary<string, AttributeValue> getItem(string tableName, Dictionary<string, AttributeValue> key)
        {
            JObject item;
            // Only the table's key attributes are read from the key here, so extra attributes are
            // ignored, while DynamoDB rejects a key that has attributes beyond its schema.
            return table(tableName).TryGetValue(keyOf(tableName, toJson(key)), out item) ? itemFromJson(item) : null;
        }

        internal static void saveItem(string tableName, Dictionary<string, AttributeValue> values, IEnumerable<string> removed)
        {
            var key = keyOf(tableName, toJson(values));
            JObject item;
            if (!table(tableName).TryGetValue(key, out item))
                item = new JObject();
            foreach (var value in values)
                item[value.Key] = toJson(value.Value);
            foreach (var name in removed)
                item.Remove(name);
            table(tableName)[key] = item;
            save();
        }

        internal static void deleteItem(string tableName, Dictionary<string, AttributeValue> key)
        {
            table(tableName).Remove(keyOf(tableName, toJson(key)));
            save();
        }

        internal static List<Dictionary<string, AttributeValue>> query(string tableName, Dictionary<string, Condition> keyConditions, int limit)
        {
            // Every key condition is tested as equality, whatever its ComparisonOperator, and
            // items come in stored order; DynamoDB also offers range operators on the range key
            // and returns items sorted by it.
            var items = table(tableName).Values.Where(item => keyConditions.All(condition => JToken.DeepEquals(item[condition.Key], toJson(condition.Value.AttributeValueList[0]))));
            return (limit > 0 ? items.Take(limit) : items).Select(itemFromJson).ToList();
        }

        internal static Dictionary<string, AttributeValue> updateItem(UpdateItemRequest request)
        {
            var key = toJson(request.Key);
            var keyString = keyOf(request.TableName, key);
            JObject stored;
            var item = itemFromJson(table(request.TableName).TryGetValue(keyString, out stored) ? stored : key);
            Func<string, AttributeValue> operand = name =>
            {
                if (!name.StartsWith(":"))
                    return item.TryGetValue(name, out var attribute) ? attribute : null;
                if (request.ExpressionAttributeValues == null || !request.ExpressionAttributeValues.ContainsKey(name))
                    throw invalid("An expression attribute value used in expression is not defined: " + name);
                return request.ExpressionAttributeValues[name];
            };

            if (request.ConditionExpression != null && !condition(request.ConditionExpression, operand))
                throw new ConditionalCheckFailedException("The conditional request failed");

            // Only SET, ADD and DELETE clauses are accepted here, and each action is read as a
            // name and one operand, so REMOVE is rejected, while #name placeholders and SET
            // arithmetic or functions such as if_not_exists, which DynamoDB accepts, are misread.
            const string clausePattern = @"(SET|ADD|DELETE)\s+(.+?)(?=\s+(?:SET|ADD|DELETE)\s|$)";
            if (Regex.Replace(request.UpdateExpression ?? "", clausePattern, "").Trim().Length > 0)
                throw invalid("Invalid UpdateExpression: " + request.UpdateExpression);
            var updated = new List<string>();
            foreach (Match clause in Regex.Matches(request.UpdateExpression, clausePattern))
                foreach (var action in clause.Groups[2].Value.Split(','))
                {
                    var parts = action.Split(new[] { ' ', '=' }, StringSplitOptions.RemoveEmptyEntries);
                    var name = parts[0];
                    var value = operand(parts[1]);
                    var old = operand(name);
                    if (clause.Groups[1].Value == "SET" || (old == null && clause.Groups[1].Value == "ADD"))
                        item[name] = value;
                    else if (old == null)
                        continue;
                    else if (old.N != null && value.N != null && clause.Groups[1].Value == "ADD")
                        item[name] = new AttributeValue { N = (number(old) + number(value)).ToString(CultureInfo.InvariantCulture) };
                    else if (old.BS != null && value.BS != null)
                    {
                        var set = old.BS.Select(toBase64).ToList();
                        foreach (var element in value.BS.Select(toBase64))
                            if (clause.Groups[1].Value == "DELETE")
                                set.Remove(element);
                            else if (!set.Contains(element))
                                set.Add(element);
                        item[name] = new AttributeValue { BS = set.Select(stream).ToList() };
                        if (set.Count == 0)
                            item.Remove(name);
                    }
                    else
                        throw invalid("An operand in the update expression has an incorrect data type");
                    updated.Add(name);
                }

            var saved = toJson(item);
            table(request.TableName)[keyString] = saved;
            save();
            var answer = itemFromJson(saved);
            return request.ReturnValues?.Value == "UPDATED_NEW"
                ? updated.Distinct().Where(answer.ContainsKey).ToDictionary(name => name, name => answer[name])
                : new Dictionary<string, AttributeValue>();
        }

        // Condition expressions: comparisons (=, <>, <) of attributes and :values joined by AND, OR and parentheses.
        private static bool condition(string expression, Func<string, AttributeValue> operand)
        {
            // Comparisons such as >, <=, >=, BETWEEN and IN, the NOT keyword and functions such as
            // attribute_not_exists, all of which DynamoDB accepts, are not understood by this
            // tokenizer and parser.
            var tokens = Regex.Matches(expression, @"[()]|<>|[=<]|[:\w.]+").Cast<Match>().Select(match => match.Value).ToList();
            int position = 0;
            Func<string> next = () => position < tokens.Count ? tokens[position++] : throw invalid("Invalid ConditionExpression: " + expression);
            Func<bool> any = null;
            Func<bool> primary = () =>
            {
                if (position < tokens.Count && tokens[position] == "(")
                {
                    position++;
                    var inner = any();
                    next();
                    return inner;
                }
                var left = operand(next());
                var comparison = next();
                return compare(left, comparison, operand(next()));
            };
            Func<bool> all = () =>
            {
                var value = primary();
                while (position < tokens.Count && tokens[position] == "AND")
                {
                    position++;
                    value = primary() && value;
                }
                return value;
            };
            any = () =>
            {
                var value = all();
                while (position < tokens.Count && tokens[position] == "OR")
                {
                    position++;
                    value = all() || value;
                }
                return value;
            };
            var result = any();
            if (position != tokens.Count)
                throw invalid("Invalid ConditionExpression: " + expression);
            return result;
        }

        // As in DynamoDB, a comparison with an attribute the item lacks is false.
        private static bool compare(AttributeValue left, string comparison, AttributeValue right)
        {
            if (left == null || right == null)
                return false;
            int order = left.N != null && right.N != null ? number(left).CompareTo(number(right))
                : string.CompareOrdinal(toJson(left).ToString(Formatting.None), toJson(right).ToString(Formatting.None));
            return comparison == "=" ? order == 0 : comparison == "<>" ? order != 0 : comparison == "<" ? order < 0 : throw invalid("Unsupported comparison " + comparison);
        }

        private static Dictionary<string, JObject> table(string tableName)
        {
            var path = Path.Combine(Application.persistentDataPath, "dynamodb.json");
            if (path != s_loadedPath)
            {
                s_loadedPath = path;
                s_tables = s_tableKeys.ToDictionary(keys => keys[0], keys => new Dictionary<string, JObject>());
                foreach (var rows in JObject.Parse(File.Exists(path) ? File.ReadAllText(path) : StartingRows).Properties())
                    foreach (JObject item in rows.Value)
                        s_tables[rows.Name][keyOf(rows.Name, item)] = item;
            }
            Dictionary<string, JObject> rowsOfTable;
            return s_tables.TryGetValue(tableName ?? "", out rowsOfTable) ? rowsOfTable : throw notFound(tableName);
        }

        private static void save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(s_loadedPath));
            File.WriteAllText(s_loadedPath, new JObject(s_tables.Select(rows => new JProperty(rows.Key, new JArray(rows.Value.Values)))).ToString());
        }

        private static string keyOf(string tableName, JObject item) =>
            string.Join("|", keyNames(tableName).Select(name => item[name]?.ToString(Formatting.None) ?? throw invalid("The provided key element does not match the schema: " + name)));

        private static AmazonServiceException invalid(string message) => new AmazonServiceException(message, "ValidationException", HttpStatusCode.BadRequest);

        private static AmazonServiceException notFound(string tableName) => new AmazonServiceException("Requested resource not found: Table: " + tableName + " not found", "ResourceNotFoundException", HttpStatusCode.BadRequest);

        private static decimal number(AttributeValue value) => decimal.Parse(value.N, CultureInfo.InvariantCulture);

        private static string toBase64(MemoryStream bytes) => Convert.ToBase64String(bytes.ToArray());

        private static MemoryStream stream(string base64)
        {
            var data = Convert.FromBase64String(base64);
            var bytes = new MemoryStream();
            bytes.Write(data, 0, data.Length);
            bytes.Position = 0;
            return bytes;
        }

        private static JObject toJson(Dictionary<string, AttributeValue> item) => new JObject(item.Select(attribute => new JProperty(attribute.Key, toJson(attribute.Value))));

        private static JObject toJson(AttributeValue value)
        {
            if (value.S != null) return new JObject { ["S"] = value.S };
            if (value.N != null) return new JObject { ["N"] = value.N };
            if (value.B != null) return new JObject { ["B"] = toBase64(value.B) };
            if (value.BS != null) return new JObject { ["BS"] = new JArray(value.BS.Select(toBase64)) };
            if (value.M != null) return new JObject { ["M"] = toJson(value.M) };
            if (value.L != null) return new JObject { ["L"] = new JArray(value.L.Select(toJson)) };
            throw invalid("Supplied AttributeValue is empty, must contain exactly one of the supported datatypes");
        }

        private static Dictionary<string, AttributeValue> itemFromJson(JObject item) => item.Properties().ToDictionary(attribute => attribute.Name, attribute => valueFromJson(attribute.Value));

        private static AttributeValue valueFromJson(JToken value)
        {
            var typed = ((JObject)value).Properties().Single();
            switch (typed.Name)
            {
                case "S": return new AttributeValue { S = (string)typed.Value };
                case "N": return new AttributeValue { N = (string)typed.Value };
                case "B": return new AttributeValue { B = stream((string)typed.Value) };
                case "BS": return new AttributeValue { BS = typed.Value.Select(element => stream((string)element)).ToList() };
                case "M": return new AttributeValue { M = itemFromJson((JObject)typed.Value) };
                default: return new AttributeValue { L = typed.Value.Select(valueFromJson).ToList() };
            }
        }
    }
}
