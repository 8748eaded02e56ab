namespace Oblatix.ManicTime.Shared.SystemInformation
{
    /// <summary>
    /// Describes where a timeline lives: the device and the program on it.
    /// </summary>
    public class SystemEnvironment
    {
        public string Application { get; set; }
        public string DeviceAddress { get; set; }
        public string DeviceName { get; set; }
        public string DeviceSystemName { get; set; }
        public string DotNet { get; set; }
        public string EnvironmentId { get; set; }
        public string OperatingSystem { get; set; }
    }
}
