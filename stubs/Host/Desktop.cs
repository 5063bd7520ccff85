// Stand-in of the screen: the windows of a desktop file (see DESIGN), read by the host stand-in and the UI Automation stand-in.
using System.Globalization;
using System.Xml.Linq;

namespace Host;

public static class Desktop
{
    private static XElement[] _windows = [];

    public static IReadOnlyList<XElement> Windows => _windows;

    public static void Load(string path) => _windows = XDocument.Load(path).Root!.Elements("Window").ToArray();

    public static nint Handle(XElement window) =>
        (nint)long.Parse((string?)window.Attribute("Handle") ?? "0", CultureInfo.InvariantCulture);

    public static XElement? Window(nint handle) => _windows.FirstOrDefault(w => Handle(w) == handle);
}
