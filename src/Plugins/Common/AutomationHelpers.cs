using UIAComWrapper;

namespace Plugins.Common;

public static class AutomationHelpers
  {
    /// <summary>The element's pattern, or null when the element doesn't support it.</summary>
    public static T TryExtractPattern< T >( AutomationElement element, AutomationPattern pattern ) where T : class
      {
        return element.TryGetCurrentPattern( pattern, out var patternObject ) ? patternObject as T : null;
      }
  }
