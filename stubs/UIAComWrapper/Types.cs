// Stand-in of UI Automation's control types, properties, patterns, conditions and cache requests.
namespace UIAComWrapper;

public class AutomationProperty(string name)
{
    public string Name { get; } = name;
}

public class AutomationPattern(string name)
{
    public string Name { get; } = name;
}

public class ControlType
{
    private static readonly Dictionary<string, ControlType> ByName = new();

    public static readonly ControlType Window = new("Window");
    public static readonly ControlType Pane = new("Pane");
    public static readonly ControlType Group = new("Group");
    public static readonly ControlType ToolBar = new("ToolBar");
    public static readonly ControlType Edit = new("Edit");
    public static readonly ControlType Button = new("Button");
    public static readonly ControlType Text = new("Text");
    public static readonly ControlType Document = new("Document");

    private ControlType(string name)
    {
        ProgrammaticName = "ControlType." + name;
        ByName[name] = this;
    }

    public string ProgrammaticName { get; }

    internal static ControlType FromName(string name)
    {
        lock (ByName)
            return ByName.TryGetValue(name, out var type) ? type : new ControlType(name);
    }

    public override string ToString() => ProgrammaticName;
}

public enum TreeScope
{
    Element = 1,
    Children = 2,
    Descendants = 4,
    Subtree = 7
}

public abstract class Condition
{
    internal abstract bool Matches(AutomationElement element);
}

public class PropertyCondition(AutomationProperty property, object value) : Condition
{
    internal override bool Matches(AutomationElement element) => Equals(element.GetPropertyValue(property), value);
}

public class OrCondition(params Condition[] conditions) : Condition
{
    internal override bool Matches(AutomationElement element) => conditions.Any(c => c.Matches(element));
}

public enum AutomationElementMode
{
    None,
    Full
}

/// <summary>Properties to fetch with the elements found while the request is active on this thread.</summary>
public class CacheRequest
{
    [ThreadStatic]
    private static CacheRequest? _current;

    internal static CacheRequest? Current => _current;

    internal List<AutomationProperty> Properties { get; } = [];

    /// <summary>
    /// Stored but never read in this stub, so Current still works on elements found under a None
    /// request; in UI Automation, None gives elements that answer only cached properties and throw
    /// on Current.
    /// </summary>
    public AutomationElementMode AutomationElementMode { get; set; } = AutomationElementMode.Full;

    public void Add(AutomationProperty property) => Properties.Add(property);

    public IDisposable Activate()
    {
        var previous = _current;
        _current = this;
        return new Deactivation(() => _current = previous);
    }

    private sealed class Deactivation(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}

public class ValuePattern(string value)
{
    public static readonly AutomationPattern Pattern = new("Value");
    public static readonly AutomationProperty ValueProperty = new("Value");

    public ValuePatternInformation Current { get; } = new(value);

    public record ValuePatternInformation(string Value);
}

public class LegacyIAccessiblePattern(string description, string defaultAction)
{
    public static readonly AutomationPattern Pattern = new("LegacyIAccessible");

    public LegacyIAccessiblePatternInformation Current { get; } = new(description, defaultAction);

    public record LegacyIAccessiblePatternInformation(string Description, string DefaultAction);
}
