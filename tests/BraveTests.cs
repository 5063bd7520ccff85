/*
 * Checks that Brave windows on a fake desktop, described as XML trees, give the address bar's text
 * as the document. The Edit holding the URL sits under four Panes and a Group before version 116,
 * and under four Panes, a ToolBar, a Pane and a Group from 116 on. The tests also cover versions
 * and trees that must give nothing, turning bar text into a URL, a path walk that must back out of
 * a dead end, and which windows count as active.
 */
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;

namespace Tests;

[Collection("Desktop")]
public class BraveTests
{
    private const string OldBar = "<Pane><Pane><Pane><Pane><Group><Edit Value=\"{0}\" /></Group></Pane></Pane></Pane></Pane>";
    private const string NewBar = "<Pane><Pane><Pane><Pane><ToolBar><Pane><Group><Edit Value=\"{0}\" /></Group></Pane></ToolBar></Pane></Pane></Pane></Pane>";

    /// <summary>
    /// Name falls back to the title, so only the windows that pass a name get a different
    /// accessible name.
    /// </summary>
    private static string Window(int handle, int? version, string tree, string title = "Page - Brave", string? name = null) =>
        $"<Window Handle=\"{handle}\" Process=\"brave\" ProcessId=\"{handle}\" Version=\"{version}\" Title=\"{title}\" Name=\"{name ?? title}\">{tree}</Window>";

    /// <summary>
    /// Looks the window up with the handle number in both of the last two places, matching the
    /// Handle and ProcessId that Window writes.
    /// </summary>
    private static string? Url(int handle, int? version) => TestHost.Document("Brave", "Page - Brave", version, handle, handle)?.DocumentName;

    [Fact]
    public void EachVersionRangeReadsItsAddressBar()
    {
        var versions = new[] { 70, 88, 89, 91, 92, 115, 116, 141, 142, 143, 144, 145, 146, 200 };
        // NewBar is picked for every version from 116 up and OldBar below it, so 115 gets OldBar
        // and 116 gets NewBar; each URL's host is expected as the group.
        TestHost.LoadDesktop(string.Concat(versions.Select(v =>
            Window(v, v, string.Format(v is >= 116 and < 142 || v >= 142 ? NewBar : OldBar, $"https://v{v}.example/page")))));

        foreach (var version in versions)
        {
            var document = TestHost.Document("brave", "Page - Brave", version, version, version);
            Assert.Equal($"https://v{version}.example/page", document?.DocumentName);
            Assert.Equal($"v{version}.example", document?.DocumentGroupName);
            Assert.Equal("Brave", document?.DocumentType);
        }
    }

    [Fact]
    public void VersionsAndTreesOutsideTheRangesGiveNothing()
    {
        // Window 1 is a new version with the old bar, 2 an old version with the new bar, 3 has no
        // version and 4 has only three Panes; each must give null, and so must a process other
        // than Brave.
        TestHost.LoadDesktop(
            Window(1, 120, string.Format(OldBar, "https://a.example/")) +
            Window(2, 80, string.Format(NewBar, "https://b.example/")) +
            Window(3, null, string.Format(OldBar, "https://c.example/")) +
            Window(4, 80, "<Pane><Pane><Pane><Group><Edit Value=\"https://d.example/\" /></Group></Pane></Pane></Pane>"));

        Assert.Null(Url(1, 120));
        Assert.Null(Url(2, 80));
        Assert.Null(Url(3, null));
        Assert.Null(Url(4, 80));
        Assert.Null(TestHost.Document("notepad", "Page - Brave", 80, 2, 2));
    }

    [Fact]
    public void AddressBarTextIsReadAsAUrl()
    {
        string[] texts = ["example.org/page", "news.example.net", "how to cook", "cats"];
        TestHost.LoadDesktop(string.Concat(texts.Select((t, i) => Window(i + 1, 80, string.Format(OldBar, t)))));

        Assert.Equal("http://example.org/page", Url(1, 80));
        Assert.Equal("http://news.example.net/", Url(2, 80));
        Assert.Null(Url(3, 80));
        Assert.Null(Url(4, 80));
    }

    [Fact]
    public void PathWalkTriesEveryMatchingBranch()
    {
        // The first inner Pane leads only to an Edit, a dead end for the four-Pane path, so the
        // walk has to go back and try its sibling Pane, which reaches the real bar.
        TestHost.LoadDesktop(Window(1, 80,
            "<Pane><Pane><Edit Value=\"wrong.example\" /></Pane><Pane><Pane><Pane><Group><Edit Value=\"right.example\" /></Group></Pane></Pane></Pane></Pane>"));

        Assert.Equal("http://right.example/", Url(1, 80));
    }

    [Fact]
    public void ProfilePickerIsInactiveAndBrowserWindowsActive()
    {
        const string button = "<Pane><Pane><Pane><Pane><Button Name=\"Jane\" DefaultAction=\"{0}\" /></Pane></Pane></Pane></Pane>";
        // Windows titled just "Brave" are told apart by their Name. The profile picker is Inactive
        // at both versions, and a window with a profile Button under four Panes is Active only
        // while the button has a DefaultAction. A process other than Brave gives no status at all.
        TestHost.LoadDesktop(
            Window(1, 65, "", "Brave", "Who is using Brave - profiles") +
            Window(2, 65, string.Format(OldBar, "https://a.example/")) +
            Window(3, 80, "", "Brave", "Who is using Brave - profiles") +
            Window(4, 80, string.Format(NewBar, "https://a.example/")) +
            Window(5, 80, string.Format(button, "Press"), "Brave", "Brave Jane - Brave") +
            Window(6, 80, string.Format(button, ""), "Brave", "Brave Jane - Brave"));

        Assert.Equal(ApplicationStatus.Inactive, TestHost.Status("brave", 65, 1, 1));
        Assert.Equal(ApplicationStatus.Active, TestHost.Status("brave", 65, 2, 2));
        Assert.Equal(ApplicationStatus.Inactive, TestHost.Status("brave", 80, 3, 3));
        Assert.Equal(ApplicationStatus.Active, TestHost.Status("brave", 80, 4, 4));
        Assert.Equal(ApplicationStatus.Active, TestHost.Status("brave", 80, 5, 5));
        Assert.Equal(ApplicationStatus.Inactive, TestHost.Status("brave", 80, 6, 6));
        Assert.Null(TestHost.Status("notepad", 80, 4, 4));
    }
}
