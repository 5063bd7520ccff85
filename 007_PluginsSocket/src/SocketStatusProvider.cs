using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;

namespace Plugins.Socket;

[ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Medium)]
public class SocketStatusProvider : IApplicationStatusProvider
{
    public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
    {
	    bool? done = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);

	    if (done.HasValue)
	    {
		    return (done.Value ? ApplicationStatus.Geolocation : ApplicationStatus.Document);
	    }

	    return null;
    }
}
