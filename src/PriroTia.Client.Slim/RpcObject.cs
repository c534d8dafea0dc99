/*
 * Defines the JSON messages exchanged over the RPC channel and their shared envelope. Each
 * concrete message class is tagged with RpcObjectAttribute; the static constructor of RpcObject
 * scans the assembly for these tags to map type names to classes, and installs process-wide
 * Json.NET defaults. Serialize writes an object's fields plus "type" and "client", and
 * TryDeserialize reads "type" back to pick the class and builds it through its JsonConstructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriroTia.Common;
using PriroTia.Common.Converters;
using static PriroTia.Common.TypeEx;

namespace PriroTia.Client.Slim
{
    public abstract class RpcObject
    {
        private static readonly JsonSerializerSettings DEFAULT_JSON_SETTINGS;

        static RpcObject()
        {
            // Duplicate TypeName values make ToDictionary throw, which fails the type initializer
            // and with it every later use of RpcObject.
            RPC_TYPES =
                Assembly.GetExecutingAssembly().GetTypesWithAttribute<RpcObjectAttribute>()
                        .Select(v => new KeyValuePair<string, Type>(v.GetCustomAttribute<RpcObjectAttribute>().TypeName, v))
                        .ToDictionary(v => v.Key, v => v.Value);

            // Assigned to JsonConvert.DefaultSettings below, so JObject.FromObject and ToObject
            // here, and any other default Json.NET call in the process, use them. Ignoring default
            // values drops Guid.Empty ids and enum zero values from the output.
            DEFAULT_JSON_SETTINGS = new JsonSerializerSettings
            {
                ContractResolver = new StandardNameResolver(),
                Formatting = Formatting.None,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore
            };
            JsonConvert.DefaultSettings = () => DEFAULT_JSON_SETTINGS;
        }

        [JsonProperty(PropertyName = "id")]
        public Guid ID;
        /// <summary>
        /// Random per process and stamped on every serialized message as "client"; unlike message
        /// ids it does not come from a ULID.
        /// </summary>
        protected static Guid ClientID = Guid.NewGuid();
        private static readonly Dictionary<string, Type> RPC_TYPES;

        protected static Guid NewID() => NUlid.Ulid.NewUlid().ToGuid();

        public string Serialize()
        {
            return GetJObject().ToString(Formatting.None);
        }

        protected virtual JObject GetJObject()
        {
            var json = JObject.FromObject(this);
            // A subclass without the attribute cannot be serialized; the exception is thrown here
            // instead of producing a message with no "type" for the receiver to route on.
            json["type"] = GetType().GetCustomAttribute<RpcObjectAttribute>()?.TypeName
                        ?? throw new SerializationException($"The type {GetType().AssemblyQualifiedName} does not contain an {nameof(RpcObjectAttribute)} attribute.");

            json["client"] = ClientID;

            return json;
        }

        /// <summary>
        /// Returns false when "type" is missing, not a string, blank or unregistered. Malformed
        /// JSON or a non-object root is not caught and throws from JObject.Parse. Example:
        /// {"id":"…","type":"ping"} yields an RpcPing with that id, and an extra "client" property
        /// is ignored.
        /// </summary>
        public static bool TryDeserialize(string json, out RpcObject result)
        {
            var obj = JObject.Parse(json);

            if (!obj.TryGetValue("type", out var typeVal)) {
                result = null;
                return false;
            }

            if (typeVal.Type != JTokenType.String) {
                result = null;
                return false;
            }

            var type = typeVal.Value<string>();
            if (string.IsNullOrWhiteSpace(type)) {
                result = null;
                return false;
            }

            if (!RPC_TYPES.TryGetValue(type, out var resultType)) {
                result = null;
                return false;
            }

            // ToObject uses the class's [JsonConstructor] and matches its parameters to JSON
            // properties by name, which is how the readonly fields get their values.
            result = (RpcObject)obj.ToObject(resultType);
            return true;
        }
    }

    public class RpcObjectAttribute : Attribute
    {
        public readonly string TypeName;

        public RpcObjectAttribute(string typeName)
        {
            TypeName = typeName;
        }
    }

    [RpcObject("call")]
    public class RpcCall : RpcObject
    {
        [JsonProperty(PropertyName = "method")]
        public readonly string Method;
        [JsonProperty(PropertyName = "args")]
        public readonly JArray Args;

        public RpcCall()
        {
            ID = NewID();
        }
        public RpcCall(Guid id)
        {
            ID = id;
        }
        [JsonConstructor]
        public RpcCall(Guid id, string method, JArray args)
        {
            ID = id;
            Method = method;
            Args = args;
        }
        public RpcCall(string method, JArray args)
        {
            ID = NewID();
            Method = method;
            Args = args;
        }
        /// <summary>
        /// Calling with no extra arguments gives an empty Args array; only an explicitly null array
        /// leaves Args null.
        /// </summary>
        public RpcCall(string method, params object[] args)
        {
            ID = NewID();
            Method = method;
            Args = args == null ? null : JArray.FromObject(args);
        }
    }

    [RpcObject("exception")]
    public class RpcException : RpcObject
    {
        [JsonProperty(PropertyName = "message")]
        public readonly string Message;

        public RpcException()
        {
            ID = NewID();
        }
        /// <summary>
        /// RpcException(id) binds here rather than to the constructor with a defaulted message, so
        /// Message stays null instead of empty.
        /// </summary>
        public RpcException(Guid id)
        {
            ID = id;
        }
        public RpcException(string message = "")
        {
            ID = NewID();
            Message = message;
        }
        [JsonConstructor]
        public RpcException(Guid id, string message = "")
        {
            ID = id;
            Message = message;
        }
    }

    [RpcObject("echo")]
    public class RpcEcho : RpcObject
    {
        /// <summary>
        /// JRaw keeps the value as unparsed JSON text and writes it out verbatim when serialized.
        /// </summary>
        [JsonProperty(PropertyName = "value")]
        public readonly JRaw Value;

        public RpcEcho()
        {
            ID = NewID();
        }
        public RpcEcho(Guid id)
        {
            ID = id;
        }
        [JsonConstructor]
        public RpcEcho(Guid id, JRaw value)
        {
            ID = id;
            Value = value;
        }
    }

    /// <summary>
    /// Carries only an id; together with "type" and "client" that is the whole message.
    /// </summary>
    [RpcObject("ping")]
    public class RpcPing : RpcObject
    {
        public RpcPing()
        {
            ID = NewID();
        }

        [JsonConstructor]
        public RpcPing(Guid id)
        {
            ID = id;
        }
    }

    [RpcObject("heartbeat")]
    public class RpcHeartbeat : RpcObject
    {
        public RpcHeartbeat()
        {
            ID = NewID();
        }
        [JsonConstructor]
        public RpcHeartbeat(Guid id)
        {
            ID = id;
        }
    }

    [RpcObject("log")]
    public class RpcLog : RpcObject
    {
        [JsonProperty(PropertyName = "message")]
        public readonly string Message;
        [JsonProperty(PropertyName = "logType")]
        [JsonConverter(typeof(CamelCaseStringEnumConverter<LogLevel>))]
        public readonly LogLevel LogType;

        public RpcLog()
        {
            ID = NewID();
        }
        public RpcLog(Guid id)
        {
            ID = id;
        }
        public RpcLog(string message, LogLevel type)
        {
            ID = NewID();
            Message = message;
            LogType = type;
        }
        [JsonConstructor]
        public RpcLog(Guid id, string message, LogLevel logType)
        {
            ID = id;
            Message = message;
            LogType = logType;
        }
    }
}
