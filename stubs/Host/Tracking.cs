// Stand-in of the host's application tracking types that the tracker parts implement and call.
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
    using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;

    public class ApplicationInfo
    {
        public string? ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public string? WindowTitle { get; set; }
        public nint WindowHandle { get; set; }
        public int? ProductMajorPart { get; set; }
    }

    public class DocumentInfo
    {
        public string? DocumentGroupName { get; set; }
        public string? DocumentName { get; set; }
        public string? DocumentType { get; set; }
        public string? Title { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo? GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption
    {
        PerWindow,
        CachePerProcess,
        NoCache
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }

    public static class CommonDocumentType
    {
        public const string Web = "Web";
        public const string File = "File";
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

    public interface IAutomationDocumentRetreiver
    {
        bool TestRules(nint windowHandle);

        DocumentInfo? GetDocumentFromProcess(nint windowHandle);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public class ActiveProcess
    {
        public string? ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public int? ProductMajorPart { get; set; }
    }

    public enum ApplicationStatus
    {
        Active,
        Inactive,
        Document,
        Geolocation
    }

    public enum ApplicationStatusPriority
    {
        Low,
        Medium,
        High
    }

    public enum ApplicationStatusCacheOption
    {
        PerWindow,
        Global
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; } = ApplicationStatusPriority.Medium;
        public ApplicationStatusCacheOption ApplicationStatusCacheOption { get; set; }
    }
}
