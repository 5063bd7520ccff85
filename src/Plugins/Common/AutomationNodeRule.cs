using UIAComWrapper;

namespace Plugins.Common;

/// <summary>
/// One level of an <see cref="AutomationPath"/>: a child of this control type that, when a predicate is given, also satisfies it.
/// </summary>
public class AutomationNodeRule
  {
    public AutomationNodeRule( ControlType controlType, Func< AutomationElement, bool > predicate = null )
      {
        ControlType = controlType;
        Predicate = predicate;
      }

    public ControlType ControlType { get; }

    public Func< AutomationElement, bool > Predicate { get; }

    public bool Matches( AutomationElement element )
      {
        return element.Current.ControlType == ControlType && ( Predicate == null || Predicate( element ) );
      }
  }
