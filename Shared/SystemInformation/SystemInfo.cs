/*
 * Holds one process-wide WindowsSystemInfo in a settable static property. It is null until
 * something assigns it.
 */
namespace Oblatix.ManicTime.Shared.SystemInformation
{
    public static class SystemInfo
    {
        public static WindowsSystemInfo Current { get; set; }
    }
}
