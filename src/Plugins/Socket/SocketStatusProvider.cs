/*
 * Derives a window's status from the private flag last reported for its process: private gives
 * Geolocation, non-private gives Document, and null is returned when there is no report or no
 * flag.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;

namespace Plugins.Socket;

[ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Medium)]
public class SocketStatusProvider : IApplicationStatusProvider
{
    public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
    {
	    bool? isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);

	    if (isPrivate.HasValue)
	    {
		    return (isPrivate.Value ? ApplicationStatus.Geolocation : ApplicationStatus.Document);
	    }

	    return null;
    }
}
