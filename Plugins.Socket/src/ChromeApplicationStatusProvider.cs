/*
 * Marks a browser process's activity as private or tracked, based on the latest cached page report
 * for that process.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Helpers;
using Newtonsoft.Json;
using System;

namespace Plugins.Socket
{
	public class ChromeApplicationStatusProvider : IApplicationStatusProvider
	{
		public ChromeApplicationStatusProvider()
		{
		}

		public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
		{
			// A missing or expired report, or an IsPrivate that is null, all give Track. Only a
			// fresh report with IsPrivate set to true gives Private.
			return DocumentSocketServer.IsPrivate(process.ProcessName) ? ApplicationStatus.Private : ApplicationStatus.Track;
		}
	}
}
