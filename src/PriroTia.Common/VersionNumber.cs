/*
 * Wraps System.Version so a version travels in JSON as its dotted string and compares by value. A
 * null Version becomes 0.0, so Value is never null after construction.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;

namespace PriroTia.Common
{
    /// <summary>
    /// A dotted version number ("1.2.3.4"); in JSON it is that string.
    /// </summary>
    [JsonConverter(typeof(VersionNumberConverter))]
    public class VersionNumber
    {
        public Version Value { get; }

        public VersionNumber(Version value) => Value = value ?? new Version(0, 0);

        /// <summary>
        /// The version of the given assembly; null means the program's entry assembly.
        /// </summary>
        public static VersionNumber GetPackVersion(Assembly assembly = null)
        {
            // Falls back to the assembly holding this code when GetEntryAssembly returns null.
            assembly ??= Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return new VersionNumber(assembly.GetName().Version);
        }

        /// <summary>
        /// Version.Parse needs two to four numeric parts, so "1.2" parses while "1" or blank text
        /// throws.
        /// </summary>
        public static VersionNumber Parse(string text) => new VersionNumber(Version.Parse(text));

        public override string ToString() => Value.ToString();

        public override bool Equals(object obj) => obj is VersionNumber other && Value.Equals(other.Value);

        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>
        /// A null VersionNumber converts to a null string instead of throwing.
        /// </summary>
        public static implicit operator string(VersionNumber version) => version?.ToString();

        private class VersionNumberConverter : JsonConverter<VersionNumber>
        {
            public override void WriteJson(JsonWriter writer, VersionNumber value, JsonSerializer serializer)
                => writer.WriteValue(value.ToString());

            /// <summary>
            /// A JSON null gives a null VersionNumber; any other value is turned into text and
            /// parsed.
            /// </summary>
            public override VersionNumber ReadJson(JsonReader reader, Type objectType, VersionNumber existingValue, bool hasExistingValue, JsonSerializer serializer)
                => reader.Value == null ? null : Parse(reader.Value.ToString());
        }
    }
}
