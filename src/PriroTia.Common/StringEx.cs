using System;
using System.Text;

namespace PriroTia.Common
{
    public static class StringEx
    {
        /// <summary>
        /// Removes one leading occurrence of <paramref name="prefix"/>, if the string starts with it.
        /// </summary>
        public static string TrimStart(this string value, string prefix)
            => !string.IsNullOrEmpty(prefix) && value.StartsWith(prefix, StringComparison.Ordinal) ? value.Substring(prefix.Length) : value;

        public static string ToHexString(this byte[] bytes)
        {
            StringBuilder result = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) result.Append(b.ToString("x2"));
            return result.ToString();
        }
    }
}
