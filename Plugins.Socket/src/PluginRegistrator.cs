/*
 * Registers the socket-backed document retriever and the privacy status provider. Both read the
 * same static page cache, which the server fills.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Plugins;
using Plugins.Socket;

namespace Plugins.Socket
{
	[Plugin]
	public class PluginRegistrator
	{
		public PluginRegistrator(IServiceRegistry serviceRegistry)
		{
			serviceRegistry.RegisterInstance<IDocumentRetreiver>(new SocketDocumentRetreiver());
			serviceRegistry.RegisterInstance<IApplicationStatusProvider>(new ChromeApplicationStatusProvider());
		}
	}

	public class SocketDocumentRetreiver : IDocumentRetreiver
	{
		private DocumentSocketServer _documentSocketServer;

		public SocketDocumentRetreiver()
		{
			// Constructing the retriever starts the socket server. Because the cache is static,
			// the status provider sees the same data without holding a reference to the server.
			_documentSocketServer = new DocumentSocketServer();
		}

		public DocumentInfo GetDocument(ApplicationInfo application)
		{
			var documentInfo = DocumentSocketServer.GetDocument(application.ProcessName);

			return documentInfo;
		}
	}
}
