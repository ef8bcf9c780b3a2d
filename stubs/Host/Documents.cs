// Stand-in for the host's plug-in contract and document retrieval: the host asks each registered
// document retriever, in CallOrder, what document a window shows.
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IDocumentRetreiver
    {
        DocumentInfo? GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption { None, Always, KeepForAll }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }

    /// <summary>What the host knows of a window: its process, title and product.</summary>
    public class ApplicationInfo
    {
        public string? ProcessName { get; set; }
        public string WindowTitle { get; set; } = "";
        public int? ProcessId { get; set; }
        public nint WindowHandle { get; set; }
        public string? Product { get; set; }
        public int? ProductMajorPart { get; set; }
    }

    public class DocumentInfo
    {
        public string? DocumentGroupName { get; set; }
        public string? DocumentName { get; set; }
        public string? DocumentType { get; set; }
    }

    /// <summary>A document remembered for a window; it stays up to date for a minute.</summary>
    public class DocumentCache(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption cacheOption)
    {
        private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(1);
        private readonly DateTime _created = DateTime.UtcNow;

        public DocumentInfo Document { get; } = documentInfo;
        public DocumentCacheOption CacheOption { get; } = cacheOption;

        public bool IsUpToDate() => DateTime.UtcNow - _created < MaxAge;

        public bool IsMatch(ApplicationInfo application) =>
            string.Equals(application.ProcessName, applicationInfo.ProcessName, StringComparison.OrdinalIgnoreCase)
            && application.WindowTitle == applicationInfo.WindowTitle;
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo? GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo? GetDocumentInfo(ApplicationInfo application);
    }
}
