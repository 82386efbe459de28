// Stand-in for the AWS SDK's Amazon.DynamoDBv2.DataModel: DynamoDBContext maps the classes marked DynamoDBTable to items of the in-process DynamoDBServer
// by reflection (public properties and fields not marked DynamoDBIgnore; numbers as N, strings as S, MemoryStream as B, lists as L, other classes as M).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Amazon.DynamoDBv2.DataModel;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime.Internal;

namespace Amazon.DynamoDBv2
{
    public delegate void AmazonDynamoDBCallback(AmazonDynamoDBResult result);

    public delegate void AmazonDynamoDBCallback<T>(AmazonDynamoDBResult<T> result);

    public class AmazonDynamoDBResult
    {
        public AmazonDynamoDBResult(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class AmazonDynamoDBResult<T>
    {
        public AmazonDynamoDBResult(T result, Exception exception = null, object state = null)
        {
            Result = result;
            Exception = exception;
            State = state;
        }

        public T Result { get; }
        public Exception Exception { get; }
        public object State { get; }
    }

    public class DynamoDBEntryConversion
    {
        public static readonly DynamoDBEntryConversion V2 = new DynamoDBEntryConversion();
    }
}

namespace Amazon.DynamoDBv2.DataModel
{
    public class DynamoDBTableAttribute : Attribute
    {
        public DynamoDBTableAttribute(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; }
    }

    public class DynamoDBHashKeyAttribute : Attribute
    {
    }

    public class DynamoDBRangeKeyAttribute : Attribute
    {
    }

    public class DynamoDBPropertyAttribute : Attribute
    {
    }

    public class DynamoDBIgnoreAttribute : Attribute
    {
    }

    public class DynamoDBContextConfig
    {
        public DynamoDBEntryConversion Conversion { get; set; }
    }

    public abstract class BatchGet
    {
        public List<object> Results { get; } = new List<object>();

        internal abstract void execute();
    }

    public class BatchGet<T> : BatchGet
    {
        public List<object> Keys { get; } = new List<object>();

        public void AddKey(object hashKey)
        {
            Keys.Add(hashKey);
        }

        internal override void execute()
        {
            Results.Clear();
            Results.AddRange(Keys.Select(key => DynamoDBContext.load(typeof(T), key, null)).Where(loaded => loaded != null));
        }
    }

    public class DynamoDBContext
    {
        public DynamoDBContext(IAmazonDynamoDB client, DynamoDBContextConfig config)
        {
            // The config is ignored in this stub, so its Conversion setting changes nothing,
            // whereas the SDK's DynamoDBContext applies the configured conversion when it maps
            // values.
            Client = client;
        }

        public IAmazonDynamoDB Client { get; }

        public void LoadAsync<T>(object hashKey, AmazonDynamoDBCallback<T> callback)
        {
            LoadAsync<T>(hashKey, null, callback);
        }

        public void LoadAsync<T>(object hashKey, object rangeKey, AmazonDynamoDBCallback<T> callback)
        {
            T result = default(T);
            run(() => result = (T)load(typeof(T), hashKey, rangeKey), exception => callback(new AmazonDynamoDBResult<T>(result, exception)));
        }

        public void SaveAsync<T>(T value, AmazonDynamoDBCallback callback)
        {
            run(() =>
            {
                var members = mapped(value.GetType()).Select(member => new { Name = member.Name, Value = read(member, value) }).ToList();
                DynamoDBServer.saveItem(tableOf(value.GetType()),
                    members.Where(member => member.Value != null).ToDictionary(member => member.Name, member => toAttribute(member.Value)),
                    members.Where(member => member.Value == null).Select(member => member.Name));
            }, exception => callback(new AmazonDynamoDBResult(exception)));
        }

        public void DeleteAsync<T>(object hashKey, object rangeKey, AmazonDynamoDBCallback callback)
        {
            run(() => DynamoDBServer.deleteItem(tableOf(typeof(T)), key(typeof(T), hashKey, rangeKey)), exception => callback(new AmazonDynamoDBResult(exception)));
        }

        public BatchGet<T> CreateBatchGet<T>()
        {
            return new BatchGet<T>();
        }

        public void ExecuteBatchGetAsync<T>(BatchGet[] batches, AmazonDynamoDBCallback callback)
        {
            run(() =>
            {
                foreach (var batch in batches)
                    batch.execute();
            }, exception => callback(new AmazonDynamoDBResult(exception)));
        }

        /// <summary>
        /// The operation runs at once on the calling thread and only the callback waits for
        /// UnityMainThreadDispatcher, unlike the SDK, which sends the request in the background and
        /// reports when the service answers.
        /// </summary>
        private static void run(Action operation, Action<Exception> answer)
        {
            Exception exception = null;
            try
            {
                operation();
            }
            catch (Exception e)
            {
                exception = e;
            }
            UnityMainThreadDispatcher.post(() => answer(exception));
        }

        internal static object load(Type type, object hashKey, object rangeKey)
        {
            var item = DynamoDBServer.getItem(tableOf(type), key(type, hashKey, rangeKey));
            return item == null ? null : fromMap(item, type);
        }

        private static string tableOf(Type type) => type.GetCustomAttribute<DynamoDBTableAttribute>(true)?.TableName ?? throw new InvalidOperationException("Type " + type.Name + " is not marked DynamoDBTable");

        /// <summary>
        /// The key attribute names come from DynamoDBServer's table list rather than from the
        /// type's DynamoDBHashKey and DynamoDBRangeKey marks, which the SDK reads to build the key.
        /// </summary>
        private static Dictionary<string, AttributeValue> key(Type type, object hashKey, object rangeKey)
        {
            var names = DynamoDBServer.keyNames(tableOf(type));
            var key = new Dictionary<string, AttributeValue> { { names[0], toAttribute(hashKey) } };
            if (rangeKey != null)
                key[names[1]] = toAttribute(rangeKey);
            return key;
        }

        private static IEnumerable<MemberInfo> mapped(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(property => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0).Cast<MemberInfo>()
                .Concat(type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                .Where(member => !member.IsDefined(typeof(DynamoDBIgnoreAttribute), true));

        private static object read(MemberInfo member, object target) => member is PropertyInfo property ? property.GetValue(target) : ((FieldInfo)member).GetValue(target);

        private static AttributeValue toAttribute(object value)
        {
            if (value is string text)
                return new AttributeValue { S = text };
            if (value is MemoryStream bytes)
                return new AttributeValue { B = new MemoryStream(bytes.ToArray()) };
            if (value.GetType().IsPrimitive)
                return new AttributeValue { N = Convert.ToString(value, CultureInfo.InvariantCulture) };
            if (value is IList list)
                return new AttributeValue { L = list.Cast<object>().Select(toAttribute).ToList() };
            return new AttributeValue { M = mapped(value.GetType()).Select(member => new { member.Name, Value = read(member, value) }).Where(member => member.Value != null)
                .ToDictionary(member => member.Name, member => toAttribute(member.Value)) };
        }

        private static object fromAttribute(AttributeValue value, Type type)
        {
            if (type == typeof(string))
                return value.S;
            if (type == typeof(MemoryStream))
            {
                var bytes = new MemoryStream();
                value.B.WriteTo(bytes);
                bytes.Position = 0;
                return bytes;
            }
            if (type.IsPrimitive)
                return Convert.ChangeType(decimal.Parse(value.N, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
            if (typeof(IList).IsAssignableFrom(type))
            {
                var list = (IList)Activator.CreateInstance(type);
                var elements = value.L ?? value.BS.Select(element => new AttributeValue { B = element }).ToList();
                foreach (var element in elements)
                    list.Add(fromAttribute(element, type.GetGenericArguments()[0]));
                return list;
            }
            return fromMap(value.M, type);
        }

        private static object fromMap(Dictionary<string, AttributeValue> item, Type type)
        {
            var target = Activator.CreateInstance(type);
            foreach (var member in mapped(type))
            {
                AttributeValue value;
                if (!item.TryGetValue(member.Name, out value))
                    continue;
                if (member is PropertyInfo property)
                    property.SetValue(target, fromAttribute(value, property.PropertyType));
                else
                    ((FieldInfo)member).SetValue(target, fromAttribute(value, ((FieldInfo)member).FieldType));
            }
            return target;
        }
    }
}
