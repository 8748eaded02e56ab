// Stand-in of the plug-in host's application tracking types: the members that plug-ins call, nothing more.
using System;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
    }

    public class ActiveProcess
    {
        public string ProcessName { get; set; }
    }

    public enum ApplicationStatus
    {
        Track,
        Private
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public Finkit.ManicTime.Shared.DocumentTracking.DocumentTypes DocumentType { get; set; }
        public string Title { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle);
    }
}
