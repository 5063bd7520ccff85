// Stand-in of the host's Win32 window functions: a window's text is its Title in the desktop file.
using System.Text;
using Host;

namespace Finkit.ManicTime.Common.Win32
{
    public class WindowsFunctions
    {
        public static int GetWindowTextLength(nint windowHandle) => WindowText(windowHandle).Length;

        public static int GetWindowText(nint windowHandle, StringBuilder text, int maxCount)
        {
            var windowText = WindowText(windowHandle);
            var length = Math.Min(windowText.Length, Math.Max(maxCount - 1, 0));
            text.Clear().Append(windowText, 0, length);
            return length;
        }

        private static string WindowText(nint windowHandle) => (string?)Desktop.Window(windowHandle)?.Attribute("Title") ?? "";
    }
}

namespace ManicTime.Client.Tracker.Win
{
    public class WindowsFunctions : Finkit.ManicTime.Common.Win32.WindowsFunctions
    {
    }
}
