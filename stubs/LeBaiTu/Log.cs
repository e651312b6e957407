/*
 * Stand-in for the maker's LeBaiTu.Log (not served by any registry): errors go to the trace
 * listeners.
 */
using System.Diagnostics;

namespace LeBaiTu.Log
{
    public sealed class LoggerHelper
    {
        public static LoggerHelper Default { get; } = new LoggerHelper();

        public void Error(string message) => Trace.TraceError(message);
    }
}
