using Plugins.Common;
using Microsoft.Extensions.Logging;
using UIAComWrapper;
using Uri = System.Uri;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace ManicTime.Client.Plugins.Brave;

public class Brave88Automation : IAutomationDocumentRetreiver
  {
    private readonly AutomationPath _path;
    private ILogger<Brave88Automation> _logger;

    public Brave88Automation( ILoggerFactory loggerFactory )
      {
        _logger = loggerFactory.CreateLogger< Brave88Automation >();
        _path = new AutomationPath( new AutomationNodeRule[]
          {
            new(ControlType.Pane),
            new(ControlType.Pane),
            new(ControlType.Pane),
            new(ControlType.Pane),
            new(ControlType.Group),
            new(ControlType.Edit)
          }, _logger, true );
      }

    public bool TestRules( nint windowHandle )
      {
        _logger.LogDebug( $"{nameof(Brave88Automation )} - Testing path" );

        return _path.TestPath( windowHandle );

      }

    public DocumentInfo GetDocumentFromProcess( nint windowHandle )
      {
        var urlValue = BraveHelpers.GetUrl( _path.GetTextValue( windowHandle ) );

        if ( urlValue != null )
          {
            return new DocumentInfo
              {
                DocumentGroupName = urlValue.Host,
                DocumentName = urlValue.ToString(),
                DocumentType = "Brave"
              };
          }

        return null;
      }
  }
