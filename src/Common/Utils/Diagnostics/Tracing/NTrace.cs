using System;
using System.Diagnostics;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Extensions;

namespace ZENMETRA.Common.Utils.Diagnostics.Tracing
{
    /// <summary>
    /// Writes log messages through System.Diagnostics.Trace, so the application decides where they
    /// go by its trace listeners.
    /// </summary>
    public class NTrace : NSingleton<NTrace>
    {
        /// <summary>
        /// Writes an error that the program cannot go on from.
        /// </summary>
        /// <param name="message">message text</param>
        public void Fatal(string message)
        {
            Trace.TraceError("FATAL " + message);
        }

        /// <summary>
        /// Writes an exception with its messages and stack traces.
        /// </summary>
        /// <param name="ex">the exception</param>
        public void Error(Exception ex)
        {
            Error(string.Empty, ex, true);
        }

        /// <summary>
        /// Writes a message followed by the exception's messages and stack traces.
        /// </summary>
        /// <param name="message">message text</param>
        /// <param name="ex">the exception</param>
        public void Error(string message, Exception ex)
        {
            Error(message, ex, true);
        }

        /// <summary>
        /// Writes a message, followed by the exception's messages and stack traces when
        /// withStackTrace is set. Callers whose message already holds them pass false.
        /// </summary>
        /// <param name="message">message text</param>
        /// <param name="ex">the exception</param>
        /// <param name="withStackTrace">whether the exception's details are appended</param>
        public void Error(string message, Exception ex, bool withStackTrace)
        {
            if (withStackTrace && ex.Assigned())
                message = (message + " " + ex.GetExceptionMessageWithStackTrace()).Trim();

            Trace.TraceError(message);
        }

        /// <summary>
        /// Writes an information message, followed by the current stack trace when withStackTrace
        /// is set.
        /// </summary>
        /// <param name="message">message text</param>
        /// <param name="withStackTrace">whether the current stack trace is appended</param>
        public void Info(string message, bool withStackTrace)
        {
            Trace.TraceInformation(withStackTrace ? message + Environment.NewLine + Environment.StackTrace : message);
        }

        /// <summary>
        /// Writes a warning.
        /// </summary>
        /// <param name="message">message text</param>
        public void Warn(string message)
        {
            Trace.TraceWarning(message);
        }
    }
}
