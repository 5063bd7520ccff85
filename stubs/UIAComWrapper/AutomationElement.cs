// Stand-in of UI Automation's element: one element of a window's tree in the desktop file.
using System.Xml.Linq;
using Host;

namespace UIAComWrapper;

public class AutomationElement
{
    public static readonly AutomationProperty ControlTypeProperty = new("ControlType");
    public static readonly AutomationProperty AutomationIdProperty = new("AutomationId");
    public static readonly AutomationProperty NameProperty = new("Name");

    private readonly XElement _node;
    private readonly Dictionary<AutomationProperty, object?>? _cache;

    private AutomationElement(XElement node, CacheRequest? cacheRequest)
    {
        _node = node;
        _cache = cacheRequest?.Properties.ToDictionary(p => p, GetPropertyValue);
    }

    public static AutomationElement? FromHandle(nint handle)
    {
        var window = Desktop.Window(handle);
        return window == null ? null : new AutomationElement(window, CacheRequest.Current);
    }

    public AutomationElementInformation Current
    {
        get
        {
            EnsureAvailable();
            return new AutomationElementInformation(GetPropertyValue);
        }
    }

    public AutomationElementInformation Cached =>
        new(property => _cache != null && _cache.TryGetValue(property, out var value)
            ? value
            : throw new InvalidOperationException($"Property {property.Name} was not cached."));

    public object? GetCachedPropertyValue(AutomationProperty property) => Cached.Get(property);

    public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
    {
        EnsureAvailable();
        var cacheRequest = CacheRequest.Current;
        var candidates = scope switch
        {
            TreeScope.Element => new[] { _node },
            TreeScope.Children => _node.Elements(),
            TreeScope.Descendants => _node.Descendants(),
            _ => _node.DescendantsAndSelf()
        };
        return new AutomationElementCollection(candidates
            .Select(node => new AutomationElement(node, cacheRequest))
            .Where(condition.Matches)
            .ToArray());
    }

    public AutomationElement? FindFirst(TreeScope scope, Condition condition) => FindAll(scope, condition).FirstOrDefault();

    public bool TryGetCurrentPattern(AutomationPattern pattern, out object? patternObject)
    {
        EnsureAvailable();
        patternObject = pattern == ValuePattern.Pattern && _node.Attribute("Value") != null
            ? new ValuePattern((string)_node.Attribute("Value")!)
            : pattern == LegacyIAccessiblePattern.Pattern
                ? new LegacyIAccessiblePattern((string?)_node.Attribute("Description") ?? "", (string?)_node.Attribute("DefaultAction") ?? "")
                : null;
        return patternObject != null;
    }

    internal object? GetPropertyValue(AutomationProperty property)
    {
        if (property == ControlTypeProperty)
            return ControlType.FromName(_node.Name.LocalName);
        if (property == NameProperty && _node.Name.LocalName == "Window")
            return (string?)_node.Attribute("Name") ?? (string?)_node.Attribute("Title") ?? "";
        if (property == AutomationElementInformation.IsEnabledProperty)
            return (bool?)_node.Attribute("IsEnabled") ?? true;
        return (string?)_node.Attribute(property.Name) ?? "";
    }

    /// <summary>An element whose window is no longer on the desktop (the file was read again) is gone, as on a real screen.</summary>
    private void EnsureAvailable()
    {
        if (!Desktop.Windows.Contains(_node.AncestorsAndSelf("Window").Last()))
            throw new ElementNotAvailableException();
    }
}

public class AutomationElementInformation
{
    internal static readonly AutomationProperty IsEnabledProperty = new("IsEnabled");

    private readonly Func<AutomationProperty, object?> _get;

    internal AutomationElementInformation(Func<AutomationProperty, object?> get) => _get = get;

    internal object? Get(AutomationProperty property) => _get(property);

    public string Name => (string)_get(AutomationElement.NameProperty)!;
    public string AutomationId => (string)_get(AutomationElement.AutomationIdProperty)!;
    public ControlType ControlType => (ControlType)_get(AutomationElement.ControlTypeProperty)!;
    public bool IsEnabled => (bool)_get(IsEnabledProperty)!;
}

public class AutomationElementCollection(AutomationElement[] elements) : IEnumerable<AutomationElement>
{
    public int Count => elements.Length;

    public AutomationElement this[int index] => elements[index];

    public IEnumerator<AutomationElement> GetEnumerator() => ((IEnumerable<AutomationElement>)elements).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// Derives straight from Exception in this stub, whereas UI Automation's managed
/// ElementNotAvailableException derives from InvalidOperationException, so a handler for
/// InvalidOperationException catches it there but not here.
/// </summary>
public class ElementNotAvailableException : Exception
{
}
