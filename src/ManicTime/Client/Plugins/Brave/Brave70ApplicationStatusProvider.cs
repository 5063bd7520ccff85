/*
 * Status provider for the process BraveHelpers recognises, at major version 70 or later,
 * registered with the Global cache option. A null version fails the comparison and is not
 * supported.
 */
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using Microsoft.Extensions.Logging;

namespace ManicTime.Client.Plugins.Brave;

[ApplicationStatusProvider( ApplicationStatusCacheOption = ApplicationStatusCacheOption.Global )]
public class Brave70ApplicationStatusProvider : BraveApplicationStatusProvider
  {
    public Brave70ApplicationStatusProvider( ILoggerFactory loggerFactory ) : base( loggerFactory )
      {
      }

    protected override bool IsSupportedVersion( string processName, int? majorVersion )
      {
        return BraveHelpers.ProcessNameIsEqualBrave( processName ) && majorVersion >= 70;
      }
  }
