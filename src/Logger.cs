/*
 * Formats trace lines tagged with the calling method's name and writes each one to two sinks: the
 * CDF trace object when it is not null, and the PowerShellManager file logger under the module
 * name. The entry, exit, message and error methods differ only in their format string and in which
 * CDF trace call they use.
 */
using System;
using System.Globalization;

namespace Obrotro.Service
{
    public static class Logger
    {
        /// <summary>
        /// Built from the CdfTrace module type; each method reaches it through ?. so a null field
        /// skips the CDF output while the file log still receives the line.
        /// </summary>
        internal static Xaxd.Cdf.Net.Trace cdfTrace = new Xaxd.Cdf.Net.Trace(typeof(CdfTrace));
        /// <summary>
        /// CallerMemberName fills method with the caller's name, so a call made from Start writes
        /// "FUNCTION: Start &gt;&gt; Entered method".
        /// </summary>
        internal static void LogEntry([System.Runtime.CompilerServices.CallerMemberName] string method = "")
        {
            string message =
                String.Format(
                    CultureInfo.InvariantCulture,
                    "FUNCTION: {0} >> Entered method",
                    method);

            cdfTrace?.TraceEntryExit(message);
            VirtApp.Studio.PowerShellManager.FileLogger.TraceMessage(message, VirtApp.Studio.PowerShellManager.Globals.ModuleName);
        }

        internal static void LogExit([System.Runtime.CompilerServices.CallerMemberName] string method = "")
        {
            string message =
                String.Format(
                    CultureInfo.InvariantCulture,
                    "FUNCTION: {0} << Exit method",
                    method);

            cdfTrace?.TraceEntryExit(message);
            VirtApp.Studio.PowerShellManager.FileLogger.TraceMessage(message, VirtApp.Studio.PowerShellManager.Globals.ModuleName);
        }

        public static void LogMessage(string message, [System.Runtime.CompilerServices.CallerMemberName] string method = "")
        {
            message =
                String.Format(
                    CultureInfo.InvariantCulture,
                    "FUNCTION: {0} MESSAGE: {1}",
                    method,
                    message);

            cdfTrace?.TraceMsg(message);
            VirtApp.Studio.PowerShellManager.FileLogger.TraceMessage(message, VirtApp.Studio.PowerShellManager.Globals.ModuleName);
        }

        /// <summary>
        /// Uses the exception's type name as the message text, so ex must not be null here.
        /// </summary>
        internal static void LogError(Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string method = "")
        {
            LogError(ex.GetType().Name, ex, method);
        }

        internal static void LogError(string message, Exception ex = null, [System.Runtime.CompilerServices.CallerMemberName] string method = "")
        {
            message =
                String.Format(
                    CultureInfo.InvariantCulture,
                    "FUNCTION: {0} ERROR MESSAGE: {1}",
                    method,
                    message);

            // With an exception, its message and stack trace follow on separate lines:
            // LogError(new IOException("x")) called from Run writes "FUNCTION: Run ERROR MESSAGE:
            // IOException", then "EXCEPTION DETAILS:", then "x", then the trace.
            if (ex != null)
            {
                message =
                    String.Format(
                        CultureInfo.InvariantCulture,
                        "{0}\nEXCEPTION DETAILS:\n{1}\n{2}",
                        message,
                        ex.Message,
                        ex.StackTrace);
            }

            cdfTrace?.TraceErr(message);
            VirtApp.Studio.PowerShellManager.FileLogger.TraceMessage(message, VirtApp.Studio.PowerShellManager.Globals.ModuleName);
        }
    }
}
