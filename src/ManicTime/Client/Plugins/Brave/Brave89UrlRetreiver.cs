/*
 * Keeps the Brave88UrlRetreiver behaviour for major versions 89 through 91 of the process
 * BraveHelpers recognises, with per-window caching and call order 3. A null version never matches,
 * and the window title is not used.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;

namespace ManicTime.Client.Plugins.Brave;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerWindow, CallOrder = 3)]
public class Brave89UrlRetreiver : Brave88UrlRetreiver
  {
    public Brave89UrlRetreiver( ILoggerFactory loggerFactory ) : base( loggerFactory )
      {
      }

    protected override bool IsSupportedVersion( string processName, int? majorVersion, string windowTitle )
      {
        return BraveHelpers.ProcessNameIsEqualBrave( processName ) && majorVersion is >= 89 and < 92;
      }
  }
