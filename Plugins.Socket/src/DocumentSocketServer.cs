/*
 * Runs a local WebSocket endpoint that browsers send page reports to. Reports are kept in a shared
 * static cache keyed by lowercased process name. The document and privacy lookups read that cache.
 * The constructor resets the cache, tries to bind immediately, and keeps retrying every five
 * minutes until a server is running.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.DocumentTracking;
using Finkit.ManicTime.Shared.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
	public class DocumentSocketServer
	{
		public static ConcurrentDictionary<string, BrowserMessageContainer> DocumentCache { get; private set; }
		private WebSocketServer _server;
		/// <summary>
		/// This is the first port tried. Binding attempts run upward from it, up to nine ports
		/// further.
		/// </summary>
		private int _startPort = 42870;

		public DocumentSocketServer()
		{
			DocumentCache = new ConcurrentDictionary<string, BrowserMessageContainer>();
			//server start retry timer
			var timer = new System.Timers.Timer();
			timer.AutoReset = true;
			timer.Interval = 300000; // 5 minute
			timer.Elapsed += Timer_Elapsed;
			timer.Start();

			SubscribeServer();
		}

		public static DocumentInfo GetDocument(string processName)
		{
			// Keys are lowercased both here and in OnMessage, so the process name is matched
			// without regard to case.
			var browserPage = DocumentCache.GetValueOrDefault(processName.ToLower());
			if (browserPage?.BrowserMessage.Url != null &&
				browserPage?.IsValid == true)
			{
				// The page's host becomes the group name, so all pages from one site are grouped
				// together.
				var url = UrlHelper.ExtractUrl(browserPage.BrowserMessage.Url);
				return new DocumentInfo
				{
					DocumentGroupName = url.Host,
					DocumentName = url.ToString(),
					DocumentType = DocumentTypes.WebSite,
					Title = browserPage.BrowserMessage.Title,
				};
			}
			return null;
		}

		public static bool IsPrivate(string processName)
		{
			var browserPage = DocumentCache.GetValueOrDefault(processName.ToLower());

			if (browserPage != null)
				if (browserPage.IsValid)
					return browserPage.BrowserMessage.IsPrivate == true;

			return false;
		}

		private void Timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			SubscribeServer();
		}

		void SubscribeServer()
		{
			// Once a server is running, later timer ticks do nothing. This makes the retry timer
			// harmless after a successful start.
			if (_server != null) return;

			// Tries ports 42870 to 42879 in order and keeps the first that starts. If all ten
			// fail, _server stays null and the next tick tries them all again.
			for (int i = 0; i < 10; i++)
			{
				try
				{
					_server = new WebSocketServer("ws://127.0.0.1:" + (_startPort + i));
					_server.AddWebSocketService<DocumentExtension>("/manictime-document");
					_server.Start();
					System.Console.WriteLine("Listening:" + (_startPort + i));
				}
				catch (Exception ex) when (ex is SocketException || ex is InvalidOperationException)
				{
					// The server is cleared so that a failed attempt is not mistaken for a running
					// server by the null check.
					_server = null;
					continue;
				}
				break;
			}
		}
	}

	public class DocumentExtension : WebSocketBehavior
	{
		public DocumentExtension()
		{
			IgnoreExtensions = true;
		}

		protected override void OnMessage(MessageEventArgs e)
		{
			var browserData = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);
			// Each report replaces the previous one for its process. Only the latest page per
			// browser process is kept, and its ten-minute validity window starts again.
			DocumentSocketServer.DocumentCache[browserData.ProcessName.ToLower()] = new BrowserMessageContainer(browserData);
		}

		protected override void OnOpen()
		{
		}

		protected override void OnClose(CloseEventArgs e)
		{
		}

		protected override void OnError(ErrorEventArgs e)
		{
		}
	}
}
