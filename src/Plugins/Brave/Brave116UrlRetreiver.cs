using ManicTime.Client.Plugins.Brave;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace Plugins.Brave;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerWindow, CallOrder = 3)]
public class Brave116UrlRetreiver : IDocumentRetreiver
  {
    private readonly ILogger< Brave116UrlRetreiver > _logger;
    private readonly Brave116Automation _automation;

    public Brave116UrlRetreiver( ILoggerFactory loggerFactory )
      {
        _logger = loggerFactory.CreateLogger< Brave116UrlRetreiver >();

        _automation = new Brave116Automation(loggerFactory);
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
            _logger.LogError( ex, $"{nameof(Brave116UrlRetreiver)} - Error while getting document" );
          }

        return null;
      }

    protected virtual bool IsSupportedVersion( string processName, int? majorVersion, string windowTitle )
      {
        if (!BraveHelpers.ProcessNameIsEqualBrave (processName))
        {
                return false;
        }
        if (!majorVersion.HasValue)
        {
                return false;
        }
        if (majorVersion < 116)    
           {
               return false;
           }

        return majorVersion < 142;
      }

  }
