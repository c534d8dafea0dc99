/*
 * Maps the public instance methods marked with RpcFunction on one handler object to wire names,
 * and invokes them for incoming calls. The constructor groups overloads under one name, adding a
 * named handler's prefix. TryExecute looks the name up and tries each overload until
 * TryConvertArguments can bind the JSON arguments. It then invokes that overload and unwraps any
 * Task result. An unknown name and an unbindable argument list give distinct results, and an
 * exception from the invoked method is returned as a result rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PriroTia.Client.Slim.RpcHandlers
{
    /// <summary>
    /// Calls the [RpcFunction] methods of one handler object by their wire names.
    /// </summary>
    public class RpcHandler
    {
        private readonly object _handler;
        private readonly Dictionary<string, MethodInfo[]> _functions;

        public IEnumerable<string> ProvidedFunctions => _functions.Keys;

        public RpcHandler(object handler)
        {
            _handler = handler;

            // A named handler prefixes its functions ("sd2snes.info"); the default handler does not.
            var attribute = handler.GetType().GetCustomAttribute<RpcHandlerAttribute>();
            // A missing attribute, a Default flag or an empty name all give an empty prefix.
            string prefix = attribute == null || attribute.Default || string.IsNullOrEmpty(attribute.Name) ? string.Empty : attribute.Name + ".";

            // Methods without RpcFunction are dropped. Because GroupBy has already merged equal
            // names, ToDictionary sees each key once, and the overloads share one array.
            _functions = handler.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Select(m => (method: m, function: m.GetCustomAttribute<RpcFunctionAttribute>()))
                .Where(f => f.function != null)
                .GroupBy(f => prefix + f.function.Name, f => f.method)
                .ToDictionary(g => g.Key, g => g.ToArray());
        }

        public async Task<ExecutionResult> TryExecute(RpcCall call)
        {
            if (!_functions.TryGetValue(call.Method, out MethodInfo[]? methods))
                return ExecutionResult.KeyNotFound;

            // A call with no args is treated as an empty array, so it matches only parameterless
            // overloads.
            JArray args = call.Args ?? new JArray();
            // The first overload whose arguments convert is invoked, and the loop returns whatever
            // that call does, so a later overload is not tried after a failure inside the call.
            foreach (MethodInfo method in methods)
            {
                if (!TryConvertArguments(args, method.GetParameters(), out object?[] values))
                    continue;

                try
                {
                    object? result = method.Invoke(_handler, values);
                    Type type = method.ReturnType;

                    // Task results are awaited; the declared type tells whether there is a value.
                    if (result is Task task)
                    {
                        await task;
                        if (type.IsGenericType)
                        {
                            // Result is read by reflection because the task's type argument is
                            // only known at run time. The reported type becomes that argument, so
                            // Task<int> reports int.
                            result = type.GetProperty(nameof(Task<object>.Result))!.GetValue(task);
                            type = type.GetGenericArguments()[0];
                        }
                        else
                        {
                            // A plain Task carries no value, so it is reported as void.
                            result = null;
                            type = typeof(void);
                        }
                    }

                    return new ExecutionResult(result, type);
                }
                catch (TargetInvocationException e)
                {
                    // Invoke wraps exceptions the method throws, so the inner one is returned to
                    // give the caller the original error.
                    return new ExecutionResult(e.InnerException ?? e);
                }
                catch (Exception e)
                {
                    // This catches exceptions from Invoke itself and those rethrown by await task,
                    // which are not wrapped.
                    return new ExecutionResult(e);
                }
            }

            // Reached when the name exists but no overload accepted the arguments.
            return ExecutionResult.SignatureNotFound;
        }

        /// <summary>
        /// Converts JSON arguments to the parameter types. A JSON array binds only to a collection
        /// parameter, and JSON null only to a reference or Nullable type.
        /// </summary>
        internal static bool TryConvertArguments(JArray args, ParameterInfo[] parameters, out object?[] values)
        {
            values = new object?[parameters.Length];
            // Optional parameters still need an argument, since only an exact count proceeds.
            if (args.Count != parameters.Length)
                return false;

            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                JToken arg = args[i];

                // JToken parameters take the raw token, including nulls and arrays, and skip the
                // checks below.
                if (typeof(JToken).IsAssignableFrom(type))
                {
                    values[i] = arg;
                    continue;
                }

                if (arg.Type == JTokenType.Null)
                {
                    // For a reference or Nullable parameter the slot keeps its default null. A
                    // plain value type such as int rejects the overload.
                    if (type.IsValueType && Nullable.GetUnderlyingType(type) == null)
                        return false;
                    continue;
                }

                // string is excluded even though it implements IEnumerable, so a JSON string binds
                // to a string parameter and a JSON array does not.
                bool isCollection = type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type);
                // For example, [1,2] to int[] passes, while [1,2] to int or 5 to List<int> fails.
                if ((arg.Type == JTokenType.Array) != isCollection)
                    return false;

                try
                {
                    values[i] = arg.ToObject(type);
                }
                catch
                {
                    // Any conversion error, such as "abc" to int, rejects this overload instead of
                    // throwing.
                    return false;
                }
            }

            return true;
        }
    }
}
