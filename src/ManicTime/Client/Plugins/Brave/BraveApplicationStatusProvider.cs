using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.RegularExpressions;
using UIAComWrapper;
using static ManicTime.Client.Plugins.Brave.BraveUserProfileAutomation;

namespace ManicTime.Client.Plugins.Brave;

[ApplicationStatusProvider( ApplicationStatusCacheOption = ApplicationStatusCacheOption.Global )]
public class BraveApplicationStatusProvider : IApplicationStatusProvider
  {
    private readonly BraveUserProfileAutomation _profile;
    private readonly ILogger< BraveApplicationStatusProvider > _logger;

    public BraveApplicationStatusProvider( ILoggerFactory loggerFactory )
      {
        _logger = loggerFactory.CreateLogger< BraveApplicationStatusProvider >();
        _profile = new BraveUserProfileAutomation(loggerFactory);
      }

    private bool IsProfileWindow( nint windowHandle )
      {
        var window = AutomationElement.FromHandle(windowHandle);

        if(window == null || string.IsNullOrEmpty( window.Current.Name) )
          {
            return false;
          }

        try
          {
            return IsProfileWindowRegistered( windowHandle, window.Current.Name );
          }
        catch( Exception ex )
          {
            _logger.LogError( ex, $"{nameof( BraveApplicationStatusProvider )} - Error while checking title window" );
            return false;
          }
      }

    public ApplicationStatus? GetApplicationStatus( ActiveProcess process, nint windowHandle )
      {
        if ( !IsSupportedVersion( process.ProcessName, process.ProductMajorPart ) ) 
          {
            return null;
          }

        return IsProfileWindow( windowHandle ) ? ApplicationStatus.Inactive : ApplicationStatus.Active;
      }

    protected virtual bool IsSupportedVersion( string processName, int? majorVersion )
      {
        if ( !BraveHelpers.ProcessNameIsEqualBrave( processName ) )
            return false;
        if ( majorVersion >= 70 )
            return false;

        return true;
      }

    private bool IsProfileWindowRegistered( nint windowHandle, string windowTitle )
      {
        var cefWindowTitle = GetCefWindowTitle( windowHandle );
        if ( !windowTitle.StartsWith( cefWindowTitle, StringComparison.OrdinalIgnoreCase ) ) 
          {
            return windowTitle.EndsWith( "profiles", StringComparison.OrdinalIgnoreCase );
          }
        var userMatch = Regex.Match(windowTitle.Substring( cefWindowTitle.Length ).Trim(), @"(.+) - Brave");

        if ( userMatch.Success ) 
          {
            var userName = userMatch.Groups[ 1 ].ToString().Trim().TrimStart('(').TrimEnd(')');
            return !_profile.TestRules( windowHandle, userName ) || _profile.GetUserProfile( windowHandle, userName ) == null;
          }
        return false;
      }

    private static string GetCefWindowTitle( nint windowHandle )
      {
        var sb = new StringBuilder( Tracker.Win.WindowsFunctions.GetWindowTextLength( windowHandle ) + 1 );
        return Tracker.Win.WindowsFunctions.GetWindowText( windowHandle, sb, sb.Capacity ) == 0
                 ? null
                 : sb.ToString();

      }
  }
