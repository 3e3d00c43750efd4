using System;

namespace DentalNesting
{
    /// <summary>
    /// Outcome of an operation that can fail without throwing: Success, or an error message (with
    /// the exception that caused it, if any).
    /// </summary>
    public class OpResult
    {
        public bool Success { get; protected set; }
        public Exception Exception { get; protected set; }
        protected string ErrorMessage;

        public string GetErrorMessage() => ErrorMessage ?? Exception?.Message;

        public static OpResult FromSuccess() => new OpResult { Success = true };
        public static OpResult FromError(string message) => new OpResult { ErrorMessage = message };
        public static OpResult FromError(Exception exception) => new OpResult { Exception = exception };
        public static OpResult<T> FromSuccess<T>(T value) => new OpResult<T>(value);
        public static OpResult<T> FromError<T>(string message) => new OpResult<T>(default(T)) { Success = false, ErrorMessage = message };
        public static OpResult<T> FromError<T>(Exception exception) => new OpResult<T>(default(T)) { Success = false, Exception = exception };
    }

    /// <summary>An OpResult that carries the operation's value when it succeeded.</summary>
    public class OpResult<T> : OpResult
    {
        public T Value { get; }

        internal OpResult(T value)
        {
            Value = value;
            Success = true;
        }
    }
}
