/*
 * Holds a page report sent by a browser, which the socket handler deserializes from JSON and
 * timestamps so that lookups can ignore stale pages.
 */
using Finkit.ManicTime.Shared.Helpers;
using Newtonsoft.Json;
using System;
using System.Net.WebSockets;

namespace Plugins.Socket
{
	public class BrowserMessage
	{
		public BrowserMessage()
		{
		}
		public string ProcessName { get; set; }
		public string Title { get; set; }
		public string Url { get; set; }

		public bool? IsPrivate { get; set; }
	}

	public class BrowserMessageContainer
	{
		private DateTime _createdAt;

		public BrowserMessageContainer(BrowserMessage browserMessage)
		{
			this.BrowserMessage = browserMessage;
			_createdAt = DateTime.Now;
		}

		public BrowserMessage BrowserMessage { get; set; }

		/// <summary>
		/// A report counts only for 10 minutes after it is wrapped. Older entries stay in the
		/// cache, but lookups treat them as absent.
		/// </summary>
		public bool IsValid => (DateTime.Now - _createdAt) < TimeSpan.FromMinutes(10);
	}
}
