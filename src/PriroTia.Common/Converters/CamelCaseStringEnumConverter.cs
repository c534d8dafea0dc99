using System;
using Newtonsoft.Json;

namespace PriroTia.Common.Converters
{
    /// <summary>
    /// Writes an enum as its camelCase name and reads a name in any letter case.
    /// </summary>
    public class CamelCaseStringEnumConverter<T> : JsonConverter where T : struct, Enum
    {
        /// <summary>
        /// The nullable form of T is unwrapped, so it is accepted too.
        /// </summary>
        public override bool CanConvert(Type objectType) => (Nullable.GetUnderlyingType(objectType) ?? objectType) == typeof(T);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
            writer.WriteValue(((T)value).ToCamelCase());

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            // An integer token is converted directly, even if no member has that value.
            if (reader.TokenType == JsonToken.Integer) return Enum.ToObject(typeof(T), reader.Value);
            // Any other token is parsed as a member name, ignoring letter case; an unknown name
            // makes Enum.Parse throw.
            return Enum.Parse<T>(reader.Value.ToString(), true);
        }
    }
}
