using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    public static class Globals
    {
        public const string ModuleName = "MiteTo";
    }

    /// <summary>
    /// Appends trace messages to the module's log file, &lt;temp folder&gt;/&lt;module&gt;.log.
    /// </summary>
    public static class FileLogger
    {
        private static readonly object LogLock = new object();

        public static void TraceMessage(string message, string module)
        {
            // The lock orders writers within this process only; other processes can still
            // interleave lines.
            lock (LogLock)
            {
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), module + ".log"),
                    string.Format(CultureInfo.InvariantCulture, "{0:o} [{1}] {2}{3}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, message, Environment.NewLine));
            }
        }
    }
}
