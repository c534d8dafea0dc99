/*
 * Holds the outcome of running an RPC function: a status, plus either a return value with its type
 * or the exception that was thrown. RpcServer turns each status into a success reply or a failure
 * message for the caller.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace PriroTia.Client.Slim.RpcHandlers
{
    [SuppressMessage("Microsoft.Performance", "CA1815:Override equals and operator equals on value types", Justification = "This struct is soon replaced by a valuetuple.")]
    public struct ExecutionResult
    {
        public readonly ExecutionStatus Status;
        public readonly Type? ReturnType;
        public readonly object? ReturnValue;
        public readonly Exception? Exception;

        public ExecutionResult(ExecutionStatus status)
        {
            this.Status      = status;
            this.ReturnType  = null;
            this.ReturnValue = null;
            this.Exception   = null;
        }

        public ExecutionResult(Exception exception)
        {
            this.Status      = ExecutionStatus.ExceptionThrown;
            this.ReturnType  = null;
            this.ReturnValue = null;
            this.Exception   = exception;
        }

        /// <summary>
        /// ReturnValue may be null on success, and ReturnType is kept beside it so a null result
        /// still has a type attached.
        /// </summary>
        public ExecutionResult(object? returnValue, Type returnType)
        {
            this.Status      = ExecutionStatus.Success;
            this.ReturnType  = returnType;
            this.ReturnValue = returnValue;
            this.Exception   = null;
        }

        /// <summary>
        /// Shared instances for the two failure cases, which carry neither a value nor an
        /// exception.
        /// </summary>
        public static readonly ExecutionResult KeyNotFound = new ExecutionResult(ExecutionStatus.KeyNotFound);
        public static readonly ExecutionResult SignatureNotFound = new ExecutionResult(ExecutionStatus.SignatureNotFound);

        public enum ExecutionStatus
        {
            Success,
            KeyNotFound,
            SignatureNotFound,
            ExceptionThrown
        }
    }
}
