/*
 * Writes the platform's warnings and errors to System.Diagnostics.Trace through one shared
 * Instance. The overloads that take an Exception append its ToString text after a colon, so the
 * exception type and stack trace reach the trace listeners.
 */
using System;

namespace QWPlatform.SystemLibrary.LogManager
{
    /// <summary>
    /// The platform's log, written through System.Diagnostics.Trace.
    /// </summary>
    public class Logger
    {
        public static Logger Instance { get; } = new Logger();

        public void Warn(string message)
        {
            global::System.Diagnostics.Trace.TraceWarning(message);
        }

        public void Warn(string message, Exception exception)
        {
            global::System.Diagnostics.Trace.TraceWarning(message + ": " + exception);
        }

        public void Error(string message)
        {
            global::System.Diagnostics.Trace.TraceError(message);
        }

        public void Error(string message, Exception exception)
        {
            global::System.Diagnostics.Trace.TraceError(message + ": " + exception);
        }
    }
}
