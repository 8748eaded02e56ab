using System;

namespace Oblatix.ManicTime.Shared.SystemInformation
{
    /// <summary>
    /// What the program was started with; values not given fall back to the running process.
    /// </summary>
    public class WindowsSystemInfo
    {
        public WindowsSystemInfo(string[] arguments, string applicationName, string applicationVersion, string deviceName)
        {
            Arguments = arguments ?? new string[0];
            ApplicationName = applicationName ?? AppDomain.CurrentDomain.FriendlyName;
            ApplicationVersion = applicationVersion ?? System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
            DeviceName = deviceName ?? Environment.MachineName;
        }

        public string[] Arguments { get; }
        public string ApplicationName { get; }
        public string ApplicationVersion { get; }
        public string DeviceName { get; }
    }
}
