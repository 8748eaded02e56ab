// Stand-in of the desktop tracker's plug-in loading: loads the plug-in assemblies named on the command line, constructs
// each [Plugin] class with a service registry, then for each process name read from standard input prints what the
// registered document retrievers and application status providers answer.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace PluginHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var registry = new ServiceRegistry();
            foreach (var path in args)
            {
                var plugins = Assembly.LoadFrom(Path.GetFullPath(path)).GetExportedTypes().Where(t => t.GetCustomAttribute<PluginAttribute>() != null);
                foreach (var plugin in plugins)
                    Activator.CreateInstance(plugin, registry);
            }

            string processName;
            while ((processName = Console.ReadLine()) != null)
            {
                foreach (var retriever in registry.GetAll<IDocumentRetreiver>())
                {
                    var document = retriever.GetDocument(new ApplicationInfo { ProcessName = processName });
                    Console.WriteLine(document == null ? "document: none"
                        : string.Format("document: group={0} name={1} type={2} title={3}", document.DocumentGroupName, document.DocumentName, document.DocumentType, document.Title));
                }
                foreach (var provider in registry.GetAll<IApplicationStatusProvider>())
                    Console.WriteLine("status: {0}", provider.GetApplicationStatus(new ActiveProcess { ProcessName = processName }, IntPtr.Zero));
            }
        }
    }
}
