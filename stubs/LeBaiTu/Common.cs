/*
 * Stand-in for the maker's LeBaiTu.Common (not served by any registry): the result types and the
 * descending comparer that the libraries call, nothing more.
 */
using System;
using System.Collections.Generic;

namespace LeBaiTu.Common
{
    public class ActionResultValue
    {
        public static readonly ActionResultValue OK = new ActionResultValue(true, 0, string.Empty);

        public ActionResultValue(bool success, int code, string message, Exception exception = null)
        {
            Success = success;
            Code = code;
            Message = message;
            Exception = exception;
        }

        public bool Success { get; }
        public int Code { get; }
        public string Message { get; }
        public Exception Exception { get; }

        public static ActionResultValue CreateFault(int code, string message, Exception exception = null) => new ActionResultValue(false, code, message, exception);
    }

    public class ActionResultValue<T> : ActionResultValue
    {
        public ActionResultValue(T data) : this(data, true, 0, string.Empty) { }

        public ActionResultValue(T data, bool success, int code, string message) : base(success, code, message)
        {
            Data = data;
        }

        public ActionResultValue(int code, string message, Exception exception) : base(false, code, message, exception) { }

        /// <summary>Carries another result's outcome over, without its data.</summary>
        public ActionResultValue(ActionResultValue other) : base(other.Success, other.Code, other.Message, other.Exception) { }

        public T Data { get; }

        public static ActionResultValue<T> CreateSuccess(T data) => new ActionResultValue<T>(data);

        public static new ActionResultValue<T> CreateFault(int code, string message, Exception exception = null) => new ActionResultValue<T>(code, message, exception);
    }

    public static class DefaultComparer<T> where T : IComparable<T>
    {
        /// <summary>Orders from the largest to the smallest.</summary>
        public static readonly IComparer<T> Desc = Comparer<T>.Create((a, b) => b.CompareTo(a));
    }
}
