/*
 * Checks that Revu windows become documents through a binary Repository.idx index kept under
 * AppData for each major version. As the expectations show, the title's part between the first " -
 * " and " - Bluebeam Revu", plus ".pdf", is matched against the indexed file names. Other tests
 * cover the accepted process names and titles, and how the index is cached per version and read
 * again once its file changes.
 */
using System.Text;

namespace Tests;

public class BluebeamRevuTests
{
    /// <summary>
    /// Writes the index as it is laid out here: a uint 1 and a long 0 as header, then the entry
    /// count. Each entry is a long 0, true, the folder and the file name as BinaryWriter's
    /// length-prefixed UTF-8 strings, the ticks, an int 1 and two more strings.
    /// </summary>
    private static void WriteIndex(int version, params (string Folder, string File, long Ticks)[] documents)
    {
        var folder = Path.Combine(TestHost.AppData, "Bluebeam Software", "Revu", $"{version}.0");
        Directory.CreateDirectory(folder);
        using var writer = new BinaryWriter(File.Create(Path.Combine(folder, "Repository.idx")), Encoding.UTF8);
        writer.Write(1u);
        writer.Write(0L);
        writer.Write((uint)documents.Length);
        foreach (var (documentFolder, file, ticks) in documents)
        {
            writer.Write(0L);
            writer.Write(true);
            writer.Write(documentFolder);
            writer.Write(file);
            writer.Write(ticks);
            writer.Write(1);
            writer.Write("label");
            writer.Write(" tag ");
        }
    }

    [Fact]
    public void RevuWindowGivesTheIndexedDocument()
    {
        WriteIndex(20, (@"C:\Tower", "A-101 - Plan.pdf", 1), (@"C:\Bridge", "B-300 - Deck.pdf", 2));

        var document = TestHost.Document("Revu", "Tower.pdf - A-101 - Plan - Bluebeam Revu", 20);

        Assert.Equal("A-101 - Plan.pdf", document?.DocumentGroupName);
        Assert.Equal(Path.Combine(@"C:\Tower", "A-101 - Plan.pdf"), document?.DocumentName);
        Assert.Equal("Bluebeam file", document?.DocumentType);
    }

    [Fact]
    public void TitlePatternsAndProcessNames()
    {
        WriteIndex(21, (@"C:\Bridge", "B-300 - Deck.pdf", 2));

        Assert.Equal("B-300 - Deck.pdf", TestHost.Document("RevuExt64", "Bridge.pdf - B-300 - Deck - Bluebeam Revu Extreme", 21)?.DocumentGroupName);
        Assert.Equal("B-300 - Deck.pdf", TestHost.Document("REVU", "Bridge.pdf - B-300 - Deck - Bluebeam Revu", 21)?.DocumentGroupName);
        // A title with no document part, a name missing from the index, no version, and a process
        // outside Revu's names all give null.
        Assert.Null(TestHost.Document("Revu", "Bluebeam Revu", 21));
        Assert.Null(TestHost.Document("Revu", "Bridge.pdf - B-301 - Rail - Bluebeam Revu", 21));
        Assert.Null(TestHost.Document("Revu", "Bridge.pdf - B-300 - Deck - Bluebeam Revu", null));
        Assert.Null(TestHost.Document("notepad", "Bridge.pdf - B-300 - Deck - Bluebeam Revu", 21));
    }

    [Fact]
    public void IndexIsCachedPerVersionAndReadAgainWhenItChanges()
    {
        WriteIndex(22, (@"C:\Old", "C-1 - Roof.pdf", 1));
        const string title = "Tower.pdf - C-1 - Roof - Bluebeam Revu";
        Assert.Equal(Path.Combine(@"C:\Old", "C-1 - Roof.pdf"), TestHost.Document("Revu", title, 22)?.DocumentName);
        // No index is written for version 23, so the same title gives nothing there.
        Assert.Null(TestHost.Document("Revu", title, 23));

        WriteIndex(22, (@"C:\Old", "C-1 - Roof.pdf", 1), (@"C:\New", "C-1 - Roof.pdf", 5));
        // The write time is pushed a minute ahead so the rewrite counts as a change even if both
        // writes fall on the same timestamp.
        File.SetLastWriteTimeUtc(Path.Combine(TestHost.AppData, "Bluebeam Software", "Revu", "22.0", "Repository.idx"), DateTime.UtcNow.AddMinutes(1));

        // Two entries now share the file name; the expected one is the second, which also has the
        // larger ticks (5 against 1).
        Assert.Equal(Path.Combine(@"C:\New", "C-1 - Roof.pdf"), TestHost.Document("Revu", title, 22)?.DocumentName);
    }
}
