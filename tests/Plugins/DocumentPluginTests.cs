/*
 * Tests the websocket plug-in that receives browser messages. Each test loads the plug-in through
 * its registrator, reads the port it prints, sends JSON messages to it, and checks the document
 * retriever and application status provider it registers. The message cache is a static on
 * DocumentSocketServer, so it is shared by every test and is keyed by the lower-case process name.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Finkit.ManicTime.Shared.DocumentTracking;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;
using Xunit;

namespace Tests.Plugins
{
    /// <summary>
    /// Loads the plug-in as the host does and talks to it with a websocket client on 127.0.0.1. Each test starts one
    /// more server (the plug-in keeps them all), so they run in turn in one class.
    /// </summary>
    public class DocumentPluginTests
    {
        /// <summary>
        /// Braces are doubled for string.Format; {0} is the URL and {1} a JSON boolean.
        /// </summary>
        const string Message = "{{\"ProcessName\":\"Chrome\",\"Title\":\"Example\",\"Url\":\"{0}\",\"IsPrivate\":{1}}}";

        static (ServiceRegistry Registry, int Port) StartPlugin()
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            var registry = new ServiceRegistry();
            try
            {
                new PluginRegistrator(registry);
            }
            finally
            {
                Console.SetOut(console);
            }
            // The registrator prints its port as the last colon-separated field; the console is
            // restored in finally so a failing registration does not leave output redirected.
            return (registry, int.Parse(output.ToString().Trim().Split(':').Last()));
        }

        /// <summary>
        /// Sends until the plug-in has taken the message: a session that gets a message before it is fully open is
        /// dropped by the websocket package.
        /// </summary>
        static void Send(int port, string url, bool isPrivate)
        {
            var message = string.Format(Message, url, isPrivate ? "true" : "false");
            // The message counts as taken once the cache entry for the lower-case process name
            // holds this exact URL and privacy flag.
            Func<bool> taken = () => DocumentSocketServer.DocumentCache.TryGetValue("chrome", out var cached)
                && cached.BrowserMessage.Url == url && cached.BrowserMessage.IsPrivate == isPrivate;
            // There are up to five attempts, each on a new connection, with a 200 ms pause before
            // sending and up to two seconds of polling for the cache to change.
            for (var attempt = 0; attempt < 5 && !taken(); attempt++)
            {
                using var client = new ClientWebSocket();
                client.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/manictime-document"), CancellationToken.None).Wait();
                Thread.Sleep(200);
                client.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                for (var wait = 0; wait < 20 && !taken(); wait++)
                    Thread.Sleep(100);
            }
        }

        static DocumentInfo GetDocument(ServiceRegistry registry, string processName)
        {
            return registry.GetAll<IDocumentRetreiver>().Single().GetDocument(new ApplicationInfo { ProcessName = processName });
        }

        static ApplicationStatus? GetStatus(ServiceRegistry registry, string processName)
        {
            // The test passes a zero window handle; only the process name is set on the
            // ActiveProcess.
            return registry.GetAll<IApplicationStatusProvider>().Single().GetApplicationStatus(new ActiveProcess { ProcessName = processName }, IntPtr.Zero);
        }

        [Fact]
        public void BrowserMessageBecomesAWebSiteDocumentOfItsProcess()
        {
            var plugin = StartPlugin();
            Send(plugin.Port, "https://example.com/a?b=1", false);
            var document = GetDocument(plugin.Registry, "chrome");
            // A website document is grouped by host and named by the full URL.
            Assert.Equal("example.com", document.DocumentGroupName);
            Assert.Equal("https://example.com/a?b=1", document.DocumentName);
            Assert.Equal(DocumentTypes.WebSite, document.DocumentType);
            Assert.Equal("Example", document.Title);
            Assert.Null(GetDocument(plugin.Registry, "firefox"));
        }

        [Fact]
        public void StatusIsPrivateOnlyWhileTheLastMessageSaysSo()
        {
            var plugin = StartPlugin();
            Assert.Equal(ApplicationStatus.Track, GetStatus(plugin.Registry, "chrome"));
            Send(plugin.Port, "example.com", true);
            Assert.Equal(ApplicationStatus.Private, GetStatus(plugin.Registry, "chrome"));
            // A URL without a scheme is stored as http with a trailing slash.
            Assert.Equal("http://example.com/", GetDocument(plugin.Registry, "chrome").DocumentName);
            Send(plugin.Port, "example.com", false);
            Assert.Equal(ApplicationStatus.Track, GetStatus(plugin.Registry, "chrome"));
        }

        [Fact]
        public void MessageOlderThanTenMinutesNoLongerCounts()
        {
            var plugin = StartPlugin();
            Send(plugin.Port, "https://example.com/", true);
            var container = DocumentSocketServer.DocumentCache["chrome"];
            // Moving the private creation time back 11 minutes puts the message past the
            // ten-minute limit, so no document is returned and the status falls back to Track.
            typeof(BrowserMessageContainer).GetField("_createdAt", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(container, DateTime.Now.AddMinutes(-11));
            Assert.Null(GetDocument(plugin.Registry, "chrome"));
            Assert.Equal(ApplicationStatus.Track, GetStatus(plugin.Registry, "chrome"));
        }

        [Fact]
        public void BusyPortIsSkipped()
        {
            // Select is lazy, so ports are tried from 42870 upward only until one binds; TryListen
            // returns null for ports already in use.
            var busy = Enumerable.Range(42870, 10).Select(TryListen).First(l => l != null);
            try
            {
                var plugin = StartPlugin();
                // The plug-in skips the busy port and ends up on a higher one.
                Assert.True(plugin.Port > ((IPEndPoint)busy.LocalEndpoint).Port);
                Send(plugin.Port, "https://example.com/", false);
                Assert.NotNull(GetDocument(plugin.Registry, "chrome"));
            }
            finally
            {
                busy.Stop();
            }
        }

        static TcpListener TryListen(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
                return listener;
            }
            catch (SocketException)
            {
                return null;
            }
        }
    }
}
