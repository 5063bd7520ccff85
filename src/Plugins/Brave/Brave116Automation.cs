using Plugins.Common;
using ManicTime.Client.Plugins.Brave;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.Logging;
using UIAComWrapper;
using Uri = System.Uri;

namespace Plugins.Brave;

public class Brave116Automation : IAutomationDocumentRetreiver
  {
    private readonly AutomationPath _path;
    private readonly ILogger< Brave116Automation > _logger;

    public Brave116Automation( ILoggerFactory loggerFactory )
      {
        _logger = loggerFactory.CreateLogger< Brave116Automation >();
        _path = new AutomationPath( new AutomationNodeRule[]
         {
            new(ControlType.Pane),
            new(ControlType.Pane),
            new(ControlType.Pane),
            new(ControlType.Pane),
            new(ControlType.ToolBar),
            new(ControlType.Pane),
            new(ControlType.Group),
            new(ControlType.Edit)
         }, _logger, true );
      }

    public bool TestRules( nint windowHandle )
      {
        _logger.LogDebug( $"{nameof(Brave116Automation )} - Testing path" );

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
