/*
 * Adds trace-level logging to log4net's ILog by calling the underlying ILogger directly with
 * Level.Trace.
 */
namespace Tallavel.Agent.Common
{
    using System;
    using System.Reflection;
    using log4net;
    using log4net.Core;

    public static class LogUtil
    {
        public static bool IsTraceEnabled(this ILog self)
        {
            return self.Logger.IsEnabledFor(Level.Trace);
        }

        public static void Trace(this ILog self, string message, Exception exception)
        {
            // Passing LogUtil as the boundary type lets log4net skip these wrapper frames when it
            // records the caller's location.
            self.Logger.Log(MethodBase.GetCurrentMethod().DeclaringType, Level.Trace, message, exception);
        }

        public static void Trace(this ILog self, string message)
        {
            self.Trace(message, null);
        }

        public static void TraceFormat(this ILog self, string format, params object[] args)
        {
            // The message is formatted even when trace is off; IsTraceEnabled lets callers check
            // first.
            var message = String.Format(format, args);
            self.Logger.Log(MethodBase.GetCurrentMethod().DeclaringType, Level.Trace, message, null);
        }
    }
}
