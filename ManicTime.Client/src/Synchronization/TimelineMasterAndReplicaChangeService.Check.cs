using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;

namespace ManicTime.Client.Synchronization
{
	public partial class TimelineMasterAndReplicaChangeService
	{
		/// <summary>
		/// Starts a change of masters and replicas; _checkCount counts the ones running, so stopping can wait for them.
		/// </summary>
		private void CheckTimelines()
		{
			Interlocked.Increment(ref this._checkCount);
			this._changer.ChangeTimelinesAsync(this._cancellationTokenSource.Token).ContinueWith(t =>
			{
				if (t.IsFaulted)
					ApplicationLog.WriteError(t.Exception);
				Interlocked.Decrement(ref this._checkCount);
			}, TaskScheduler.Default);
		}
	}
}
