/*
 * Checks how the host names documents for olk windows from automation elements. Their ids are
 * MSG_, a message id, then _SUBJECT or _FROM. The helpers build a window whose handle and process
 * id share one number, and a subject and sender pair for one message id. A reading window gives
 * its subject plus the sender's address. A compose window's edit field gives the subject alone. A
 * window with neither gives no document.
 */
namespace Tests;

[Collection("Desktop")]
public class NewOutlookTests
{
    /// <summary>
    /// Handle and process id get the same number, so Name can find a window from a single argument.
    /// </summary>
    private static string Window(int handle, string elements) =>
        $"<Window Handle=\"{handle}\" Process=\"olk\" ProcessId=\"{handle}\" Title=\"Outlook\"><Pane><Document>{elements}</Document></Pane></Window>";

    /// <summary>
    /// The text goes into the XML unescaped, so callers write angle brackets and quotes as
    /// entities.
    /// </summary>
    private static string Message(string id, string subject, string from) =>
        $"<Text AutomationId=\"MSG_{id}_SUBJECT\" Name=\"{subject}\" /><Text AutomationId=\"MSG_{id}_FROM\" Name=\"{from}\" />";

    /// <summary>
    /// Looks up the window the way the host would and keeps only the document name, or null when
    /// there is no document.
    /// </summary>
    private static string? Name(int handle) => TestHost.Document("olk", "Outlook", handle: handle, processId: handle)?.DocumentName;

    [Fact]
    public void ReadingComposingAndEmptyWindows()
    {
        TestHost.LoadDesktop(
            Window(1, Message("a1", "Quarterly report", "Ann Lee &lt;ann@example.com&gt;")) +
            Window(2, Message("b2", "Lunch", "Bob Stone")) +
            Window(3, "<Edit AutomationId=\"MSG_new_SUBJECT\" Value=\"Team offsite\" />") +
            Window(4, "<Text Name=\"Inbox is empty\" />"));

        // Upper-case OLK still matches; the outlook lookup at the end gives null, so only the olk
        // process is read.
        var reading = TestHost.Document("OLK", "Outlook", handle: 1, processId: 1);
        Assert.Equal("Subject_Recipients:ann@example.com - Subject:Quarterly report", reading?.DocumentName);
        Assert.Equal("Message", reading?.DocumentGroupName);
        // A sender with no separator is used whole as the recipient text.
        Assert.Equal("Subject_Recipients:Bob Stone - Subject:Lunch", Name(2));

        // A compose window is read from an edit field's value, which gives a different group and
        // no recipients part.
        var composing = TestHost.Document("olk", "Outlook", handle: 3, processId: 3);
        Assert.Equal("Subject:Team offsite", composing?.DocumentName);
        Assert.Equal("New_Message_Composition", composing?.DocumentGroupName);

        Assert.Null(Name(4));
        Assert.Null(TestHost.Document("outlook", "Outlook", handle: 1, processId: 1));
    }

    [Fact]
    public void SenderIsMatchedToTheSubjectByRootId()
    {
        TestHost.LoadDesktop(
            Window(1, "<Text AutomationId=\"MSG_old_FROM\" Name=\"Old &lt;old@example.com&gt;\" />" +
                      Message("new", "Re: plan", "New &lt;new@example.com&gt;") +
                      Message("later", "Other", "Later &lt;later@example.com&gt;")) +
            Window(2, Message("x", "Alone", "") + "<Text AutomationId=\"MSG_y_FROM\" Name=\"y@example.com\" />"));

        // The address comes from the sender whose id matches the subject's, not the window's first
        // sender or a later message's.
        Assert.Equal("Subject_Recipients:new@example.com - Subject:Re: plan", Name(1));
        // An empty sender leaves only the subject, and a sender under another id is not used.
        Assert.Equal("Subject:Alone", Name(2));
    }

    [Fact]
    public void EmailIsTakenAfterTheFirstSeparator()
    {
        TestHost.LoadDesktop(
            Window(1, Message("a", "S", "Ann &quot;ann@example.com&quot;")) +
            Window(2, Message("b", "S", "&lt;")) +
            Window(3, Message("c", "S", "  &lt;  c@example.com &gt;")));

        // A quote also counts as a separator. A separator with nothing after it gives no address,
        // and spaces around the address are trimmed.
        Assert.Equal("Subject_Recipients:ann@example.com - Subject:S", Name(1));
        Assert.Equal("Subject:S", Name(2));
        Assert.Equal("Subject_Recipients:c@example.com - Subject:S", Name(3));
    }

    [Fact]
    public void CachedWindowIsFoundAgainWhenItsElementsAreGone()
    {
        TestHost.LoadDesktop(Window(7, Message("a", "First", "a@example.com")));
        Assert.Equal("Subject_Recipients:a@example.com - Subject:First", Name(7));

        // The second load replaces the elements the first lookup read, yet the name follows the
        // new message, so what is kept for the handle does not pin the old elements.
        TestHost.LoadDesktop(Window(7, Message("b", "Second", "b@example.com")));
        Assert.Equal("Subject_Recipients:b@example.com - Subject:Second", Name(7));
    }
}
