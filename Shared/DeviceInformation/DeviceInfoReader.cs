/*
 * Returns this device's identity: a random environment id, created on the first call and then
 * reused from the settings, paired with the machine name. The reader checks a settings snapshot
 * first and opens an updater only when the key is absent. The whole call runs synchronously and
 * returns an already completed task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.DeviceInformation
{
    public interface IDeviceInfoReader
    {
        Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken);
    }

    public class DeviceInfo
    {
        public DeviceInfo(string environmentId, string deviceName)
        {
            EnvironmentId = environmentId;
            DeviceName = deviceName;
        }

        public string EnvironmentId { get; }
        public string DeviceName { get; }
    }

    /// <summary>
    /// This device's environment id is made once and kept in the settings key "device.environmentId".
    /// </summary>
    public class DeviceInfoReader : IDeviceInfoReader
    {
        const string EnvironmentIdKey = "device.environmentId";
        readonly GlobalAppSettings _appSettings;

        public DeviceInfoReader(GlobalAppSettings appSettings)
        {
            _appSettings = appSettings;
        }

        public Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken)
        {
            var environmentId = _appSettings.GetSnapshot().Get<string>(EnvironmentIdKey);
            if (environmentId == null)
            {
                using (var updater = _appSettings.GetUpdater())
                {
                    // The "N" format gives 32 hex digits without hyphens. UpdateDefault writes
                    // only when the updater's copy lacks the key.
                    updater.UpdateDefault(EnvironmentIdKey, Guid.NewGuid().ToString("N"));
                    updater.Commit();
                }
                // The id is read back from a new snapshot, so the value returned is the one the
                // settings hold after Commit.
                environmentId = _appSettings.GetSnapshot().Get<string>(EnvironmentIdKey);
            }
            return Task.FromResult(new DeviceInfo(environmentId, Environment.MachineName));
        }
    }
}
