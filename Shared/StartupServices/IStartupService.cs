using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.StartupServices
{
    /// <summary>
    /// A service that the program starts in registration order and stops in reverse order.
    /// </summary>
    public interface IStartupService
    {
        Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);
        Task StopAsync(CancellationToken cancellationToken);
    }

    public enum StartupServiceStartResult
    {
        None,
        Ok,
        Success,
        Started
    }
}
