/*
 * Wraps a TimeSpan so that seconds are the unit both in code and in JSON. A double converts
 * implicitly into it as seconds, and it converts both ways with TimeSpan. Its nested converter
 * writes and reads it as a bare number of seconds. Comparisons, equality and hashing all defer to
 * the wrapped TimeSpan, so a value built from 1.5 equals one built from
 * TimeSpan.FromMilliseconds(1500).
 */
using System;
using Newtonsoft.Json;

namespace PriroTia.Common
{
    /// <summary>
    /// A time span counted in seconds (SI unit); a plain number converts to it, and JSON holds it as seconds.
    /// </summary>
    [JsonConverter(typeof(SITimeSpanConverter))]
    public readonly struct SITimeSpan : IEquatable<SITimeSpan>
    {
        public static readonly SITimeSpan Zero = new SITimeSpan(TimeSpan.Zero);

        private readonly TimeSpan _value;

        public SITimeSpan(TimeSpan value) => _value = value;

        public double TotalHours => _value.TotalHours;
        public double TotalSeconds => _value.TotalSeconds;
        /// <summary>
        /// Minutes, Seconds and Milliseconds are components of the span, not totals: for 90.25
        /// seconds they give 1, 30 and 250, while TotalSeconds gives 90.25.
        /// </summary>
        public int Minutes => _value.Minutes;
        public int Seconds => _value.Seconds;
        public int Milliseconds => _value.Milliseconds;

        /// <summary>
        /// Lets a plain number such as 2.5 stand wherever an SITimeSpan is expected, meaning two
        /// and a half seconds.
        /// </summary>
        public static implicit operator SITimeSpan(double seconds) => new SITimeSpan(TimeSpan.FromSeconds(seconds));
        public static implicit operator SITimeSpan(TimeSpan value) => new SITimeSpan(value);
        public static implicit operator TimeSpan(SITimeSpan value) => value._value;

        public static bool operator ==(SITimeSpan a, SITimeSpan b) => a._value == b._value;
        public static bool operator !=(SITimeSpan a, SITimeSpan b) => a._value != b._value;
        public static bool operator <(SITimeSpan a, SITimeSpan b) => a._value < b._value;
        public static bool operator >(SITimeSpan a, SITimeSpan b) => a._value > b._value;
        public static bool operator <=(SITimeSpan a, SITimeSpan b) => a._value <= b._value;
        public static bool operator >=(SITimeSpan a, SITimeSpan b) => a._value >= b._value;

        public bool Equals(SITimeSpan other) => _value == other._value;
        public override bool Equals(object obj) => obj is SITimeSpan other && Equals(other);
        public override int GetHashCode() => _value.GetHashCode();

        private class SITimeSpanConverter : JsonConverter
        {
            /// <summary>
            /// Unwraps Nullable so the same converter also handles SITimeSpan? members such as a
            /// request's Duration.
            /// </summary>
            public override bool CanConvert(Type objectType) => (Nullable.GetUnderlyingType(objectType) ?? objectType) == typeof(SITimeSpan);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
                => writer.WriteValue(((SITimeSpan)value).TotalSeconds);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
                => reader.TokenType == JsonToken.Null ? null : (SITimeSpan)Convert.ToDouble(reader.Value);
        }
    }
}
