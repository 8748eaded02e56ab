/*
 * A process-wide text log: Initialize fixes the file path under the data directory, and every
 * write after that appends one formatted line under a lock.
 */
using System;
using System.IO;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Logging
{
    /// <summary>
    /// Appends timestamped lines to one file in the data dir; before Initialize nothing is written.
    /// </summary>
    public static class ApplicationLog
    {
        static readonly object Sync = new object();

        public static string FilePath { get; private set; }

        public static void Initialize(GlobalAppSettingsSnapshot settings, string logFileName)
        {
            var dataDir = settings.DataDir();
            // Creates the directory so that the first append can create the file in it.
            Directory.CreateDirectory(dataDir);
            FilePath = Path.Combine(dataDir, logFileName);
        }

        public static void WriteStartupInfo()
        {
            var info = SystemInfo.Current;
            // Nothing is logged when no system information is available.
            if (info == null)
                return;
            WriteInfo("Started {0} {1} on {2} ({3}), arguments: {4}", info.ApplicationName, info.ApplicationVersion,
                info.DeviceName, Environment.OSVersion, string.Join(" ", info.Arguments));
        }

        public static void WriteInfo(string format, params object[] args)
        {
            // Without arguments the text is used as it is, so braces in a plain message cannot
            // make string.Format throw.
            Write("INFO", args.Length == 0 ? format : string.Format(format, args));
        }

        public static void WriteError(Exception ex)
        {
            Write("ERROR", ex.ToString());
        }

        static void Write(string level, string message)
        {
            if (FilePath == null)
                return;
            // The lock keeps concurrent appends within this process from interleaving. Each line
            // holds the local time to the millisecond, then the level, then the message.
            lock (Sync)
                File.AppendAllText(FilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level, message, Environment.NewLine));
        }
    }
}
