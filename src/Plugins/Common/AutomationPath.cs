using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace Plugins.Common;

/// <summary>
/// A path of rules walked down from a window's element, one level of children per rule.
/// </summary>
public class AutomationPath
  {
    private readonly AutomationNodeRule[] _rules;
    private readonly ILogger _logger;
    private readonly bool _searchAllBranches;

    /// <param name="searchAllBranches">
    /// True: every child that matches a level's rule is tried until one leads to the end of the path.
    /// False: only the first child that matches is followed.
    /// </param>
    public AutomationPath( AutomationNodeRule[] rules, ILogger logger, bool searchAllBranches )
      {
        _rules = rules;
        _logger = logger;
        _searchAllBranches = searchAllBranches;
      }

    public bool TestPath( nint windowHandle )
      {
        return Find( windowHandle ) != null;
      }

    /// <summary>The value of the element at the end of the path, or null when the path doesn't hold.</summary>
    public string GetTextValue( nint windowHandle )
      {
        var element = Find( windowHandle );
        return element == null
                 ? null
                 : AutomationHelpers.TryExtractPattern< ValuePattern >( element, ValuePattern.Pattern )?.Current.Value;
      }

    /// <summary>The name of the element at the end of the path, or null when the path doesn't hold.</summary>
    public string GetNameValue( nint windowHandle )
      {
        return Find( windowHandle )?.Current.Name;
      }

    private AutomationElement Find( nint windowHandle )
      {
        var window = AutomationElement.FromHandle( windowHandle );
        return window == null ? null : Walk( window, 0 );
      }

    private AutomationElement Walk( AutomationElement element, int level )
      {
        if ( level == _rules.Length )
            return element;

        var rule = _rules[ level ];
        var children = element.FindAll( TreeScope.Children,
          new PropertyCondition( AutomationElement.ControlTypeProperty, rule.ControlType ) );

        foreach ( AutomationElement child in children )
          {
            if ( !rule.Matches( child ) )
                continue;

            var found = Walk( child, level + 1 );
            if ( found != null || !_searchAllBranches )
                return found;
          }

        _logger.LogDebug( $"{nameof( AutomationPath )} - No {rule.ControlType} at level {level}" );
        return null;
      }
  }
