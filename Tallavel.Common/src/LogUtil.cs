/*
 * Extension methods give an ILog a Trace level: each write goes straight to the underlying ILogger
 * at Level.Trace, with LogUtil as the declaring type.
 */
using System;
using System.Reflection;
using log4net;
using log4net.Core;

namespace Tallavel.Common {
  public static class LogUtil {
    public static bool IsTraceEnabled(this ILog self) {
      return self.Logger.IsEnabledFor(Level.Trace);
    }

    public static void Trace(this ILog self, string message, Exception exception) {
      self.Logger.Log(MethodBase.GetCurrentMethod().DeclaringType, Level.Trace, message, exception);
    }

    public static void Trace(this ILog self, string message) {
      self.Trace(message, null);
    }

    /// <summary>
    /// string.Format runs before the logger is asked, so callers who want to skip formatting when
    /// Trace is off check IsTraceEnabled first.
    /// </summary>
    public static void TraceFormat(this ILog self, string format, params object[] args) {
      string message = string.Format(format, args);
      self.Logger.Log(MethodBase.GetCurrentMethod().DeclaringType, Level.Trace, message, null);
    }
  }
}
