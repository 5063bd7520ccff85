using Plugins.Common;
using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace ManicTime.Client.Plugins.Brave;

public class BraveUserProfileAutomation
  {
    private readonly ILogger< BraveUserProfileAutomation > _logger;

    public BraveUserProfileAutomation( ILoggerFactory loggerFactory )
      {
        _logger = loggerFactory.CreateLogger< BraveUserProfileAutomation >();

      }

    private AutomationPath GetAutomationPath( string user )
      {
        return new AutomationPath( new AutomationNodeRule[]
          { 
            new(ControlType.Pane),
            new(ControlType.Pane),
            new(ControlType.Pane),
            new(ControlType.Pane),
            new(ControlType.Button, element => IsProfileElement(element, user))

          }, _logger, true );
      }
    public bool TestRules( nint windowHandle, string user )
      {
        _logger.LogDebug( $"{nameof( BraveApplicationStatusProvider )} - Testing path" );

        var path = GetAutomationPath( user );

        return path.TestPath( windowHandle );

      }

    public string GetUserProfile( nint windowHandle, string user )
      {
        var path = GetAutomationPath( user );

        return path.GetNameValue( windowHandle );
      }

     bool IsProfileElement( AutomationElement element, string user )
            {
                if (element.Current.IsEnabled == false)
                {
                    return false;
                }
                return element.Current.Name == user
                       && AutomationHelpers.TryExtractPattern<LegacyIAccessiblePattern>(element,LegacyIAccessiblePattern.Pattern).Current.Description == ""
                       && AutomationHelpers.TryExtractPattern<LegacyIAccessiblePattern>(element,LegacyIAccessiblePattern.Pattern).Current.DefaultAction != ""
                    ;
            }
  }
