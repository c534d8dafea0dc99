using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PriroTia.Common
{
    public static class TypeEx
    {
        public static IEnumerable<Type> GetTypesWithAttribute<T>(this Assembly assembly) where T : Attribute =>
            assembly.GetTypes().Where(t => t.IsDefined(typeof(T), true));

        /// <summary>Whether the type is, or derives from, a closed form of the open generic class.</summary>
        public static bool InheritsOpenGeneric(this Type type, Type openGeneric)
        {
            for (Type t = type; t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition() == openGeneric) return true;
            return false;
        }
    }

    public static class Extensions
    {
        /// <summary>The enum value's name with a lower-case first letter.</summary>
        public static string ToCamelCase<T>(this T value) where T : struct, Enum
        {
            string name = value.ToString();
            return name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        /// <summary>Lets the task run on; an exception it ends with is logged.</summary>
        public static void Forget(this Task task) =>
            task.ContinueWith(t => Log.Error(t.Exception?.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);

        public static bool TryGetValue<T>(this JToken token, out T value)
        {
            try
            {
                value = token.ToObject<T>();
                return true;
            }
            catch
            {
                value = default;
                return false;
            }
        }

        public static string Repeat(this string value, int count) => string.Concat(Enumerable.Repeat(value, count));

        public static string ToPaddedHexDigits(this ulong value) => value.ToString("X16");

        /// <summary>The sequences in which any element matches.</summary>
        public static IEnumerable<IEnumerable<T>> WhereAny<T>(this IEnumerable<IEnumerable<T>> source, Func<T, bool> predicate) =>
            source.Where(s => s.Any(predicate));

        /// <summary>The sequences in which every element matches.</summary>
        public static IEnumerable<IEnumerable<T>> WhereAll<T>(this IEnumerable<IEnumerable<T>> source, Func<T, bool> predicate) =>
            source.Where(s => s.All(predicate));
    }
}
