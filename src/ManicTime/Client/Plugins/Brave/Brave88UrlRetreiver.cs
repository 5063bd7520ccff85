using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.Logging;

namespace ManicTime.Client.Plugins.Brave;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerWindow, CallOrder = 3)]
public class Brave88UrlRetreiver : IDocumentRetreiver
  {
    private Brave88Automation _automation;
    private readonly ILogger<Brave88UrlRetreiver> _logger;

    public Brave88UrlRetreiver( ILoggerFactory loggerFactory )
      {
        _logger = loggerFactory.CreateLogger< Brave88UrlRetreiver >();        
        _automation = new Brave88Automation(loggerFactory);
      }

    public DocumentInfo GetDocument( ApplicationInfo application )
      {
        if ( !IsSupportedVersion( application.ProcessName, application.ProductMajorPart, application.WindowTitle ) )
          {
            return null;
          }

        try
          {
            return _automation.GetDocumentFromProcess( application.WindowHandle );
          }
        catch ( Exception ex )
          {
            _logger.LogError( ex, $"{nameof( Brave88UrlRetreiver )} - Error while getting document" );
          }

        return null;
      }

    protected virtual bool IsSupportedVersion( string processName, int? majorVersion, string windowTitle )
      {
        if (!BraveHelpers.ProcessNameIsEqualBrave (processName))
            return false;
        if (!majorVersion.HasValue)
            return false;
        if (majorVersion > 88)
            return false;

        return true;
      }
  }
