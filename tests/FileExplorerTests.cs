/*
 * Checks how the host turns explorer windows into folder documents. The address toolbar's text
 * after its prefix becomes the document name, and the window title becomes the group. The process
 * name matches in any case. A window with no address toolbar, or a lookup under another process
 * name, gives no document.
 */
namespace Tests;

/// <summary>
/// Shares the Desktop collection with the other tests that replace the loaded desktop, so xUnit
/// runs them one at a time.
/// </summary>
[Collection("Desktop")]
public class FileExplorerTests
{
    [Fact]
    public void ExplorerWindowGivesTheFolderInItsAddressBar()
    {
        TestHost.LoadDesktop(
            """
            <Window Handle="1" Process="explorer" Title="Documents"><Pane><ToolBar Name="Address: C:\Users\ann\Documents" /></Pane></Window>
            <Window Handle="2" Process="explorer" Title="Projects"><Pane><ToolBar Name="Tools" /><Pane><ToolBar Name="Address: D:\Work\Projects\" /></Pane></Pane></Window>
            <Window Handle="3" Process="explorer" Title="Home"><Pane><ToolBar Name="Tools" /></Pane></Window>
            """);

        var documents = TestHost.Document("explorer", "Documents", handle: 1);
        Assert.Equal("Documents", documents?.DocumentGroupName);
        Assert.Equal(@"C:\Users\ann\Documents", documents?.DocumentName);
        Assert.Equal("Folder", documents?.DocumentType);

        // Here the address toolbar sits in a nested pane after another toolbar, and the process
        // name is capitalised; both are still found.
        var projects = TestHost.Document("Explorer", "Projects", handle: 2);
        Assert.Equal("Projects", projects?.DocumentGroupName);
        Assert.Equal(@"D:\Work\Projects\", projects?.DocumentName);

        Assert.Null(TestHost.Document("explorer", "Home", handle: 3));
        Assert.Null(TestHost.Document("notepad", "Documents", handle: 1));
    }
}
