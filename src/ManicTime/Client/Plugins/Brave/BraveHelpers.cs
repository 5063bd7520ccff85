namespace ManicTime.Client.Plugins.Brave;

internal static class BraveHelpers
  {
    public static bool ProcessNameIsEqualBrave(string processName) => string.Equals(processName,"Brave",StringComparison.OrdinalIgnoreCase);
    
    public static Uri GetUrl( string text )
      {
        if ( text == null )
        {
          return null;
        }

        try
          {
            if ( Uri.TryCreate( text, UriKind.Absolute, out var uri ) )
              {
                if ( !string.IsNullOrEmpty( uri.Host ) )
                    return uri;
              }

            var containsSpace = text.Contains(" ");
            var containsSlash = text.Contains( "/" );
            var containsDot = text.Contains( "." );

            if( containsSpace || containsSlash || containsDot )
              {
                return Uri.TryCreate( "http://" + text, UriKind.Absolute, out uri ) ? uri : null;
              }

            return uri;            
          }
        catch
          {
            return null;
          }
      }

    public static string GetWindowText( nint windowHandle )
      {
        var sb = new System.Text.StringBuilder( Finkit.ManicTime.Common.Win32.WindowsFunctions.GetWindowTextLength( windowHandle ) + 1 );
        return Finkit.ManicTime.Common.Win32.WindowsFunctions.GetWindowText( windowHandle, sb, sb.Capacity ) == 0
                 ? null
                 : sb.ToString();
      }

  }
