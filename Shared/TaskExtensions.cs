using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets a task run on without waiting for it; a failure is written to the log.
        /// </summary>
        public static void Forget(this Task task)
        {
            task.ContinueWith(t => ApplicationLog.WriteError(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
