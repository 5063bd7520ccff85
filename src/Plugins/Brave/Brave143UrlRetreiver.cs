/*
 * Serves Brave 143 windows with Brave116UrlRetreiver's retrieval, overriding only the version
 * test.
 */
using ManicTime.Client.Plugins.Brave;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;

namespace Plugins.Brave;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerWindow, CallOrder = 3)]
public class Brave143UrlRetreiver : Brave116UrlRetreiver
  {
    public Brave143UrlRetreiver( ILoggerFactory loggerFactory ) : base( loggerFactory )
      {
      }

    protected override bool IsSupportedVersion( string processName, int? majorVersion, string windowTitle )
      {
        // Only exactly 143 matches; a null major version compares unequal, so a Brave window of
        // unknown version is not claimed.
        return BraveHelpers.ProcessNameIsEqualBrave( processName ) && majorVersion == 143;
      }
  }
