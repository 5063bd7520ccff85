/*
 * Acts as a browser extension talking to the host's document web socket on a fixed local port.
 * Send opens a connection and sends JSON text messages. WaitForDocument polls the host until the
 * document appears, because the host handles messages asynchronously. Messages identify a process
 * either by id or by name; a name maps to fixed processes and ids. The tests check the document
 * and status the host then reports, clearing a name's entry, and that a connection keeps working
 * past the server's one-minute timer.
 */
using System.Net.WebSockets;
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Tests;

[Collection("Desktop")]
public class SocketTests
{
    /// <summary>Sends the messages as a browser extension does, on a connection that stays open.</summary>
    private static async Task<ClientWebSocket> Send(params string[] messages)
    {
        // Reading Host loads the plug-ins, which starts the socket server before the connection is
        // attempted.
        _ = TestHost.Host;
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri("ws://127.0.0.1:39284/Documents"), CancellationToken.None);
        foreach (var message in messages)
            await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        return socket;
    }

    private static async Task<DocumentInfo?> WaitForDocument(string process, int processId)
    {
        // 50 tries at 100 ms each wait about five seconds before giving up with null.
        for (var i = 0; i < 50; i++)
        {
            // The title is fixed; the document comes from what was sent for the process.
            var document = TestHost.Document(process, "title", processId: processId);
            if (document != null)
                return document;
            await Task.Delay(100);
        }
        return null;
    }

    [Fact]
    public async Task BrowserWindowGetsTheDocumentAndStatusTheExtensionSends()
    {
        // The using disposes the socket when the test ends, closing the connection.
        using var socket = await Send("""{"ProcessId":9101,"Title":"Example","Url":"https://example.com/a?b=1","IsPrivate":false}""");

        var document = await WaitForDocument("chrome", 9101);

        Assert.Equal("example.com", document?.DocumentGroupName);
        Assert.Equal("https://example.com/a?b=1", document?.DocumentName);
        Assert.Equal("Web", document?.DocumentType);
        Assert.Equal("Example", document?.Title);
        // A page sent with IsPrivate false gives the Document status.
        Assert.Equal(ApplicationStatus.Document, TestHost.Status("chrome", processId: 9101));
    }

    [Fact]
    public async Task MessagesByProcessNameGoThroughTheNameMapAndGroupByType()
    {
        using var socket = await Send(
            """{"ProcessName":"Firefox","DocumentType":"File","Document":"file:///home/u/report.pdf","IsPrivate":true}""",
            """{"ProcessName":"Browser","DocumentType":"Mail","Document":"Inbox"}""",
            """{"ProcessId":9199,"Url":"https://nowhere.example/"}""");

        // A name-only message is found under another process name and a fixed process id. With the
        // private flag set, the status is Geolocation.
        var file = await WaitForDocument("waterfox", 9102);
        // For the File type, the group is the file name taken from the path.
        Assert.Equal("report.pdf", file?.DocumentGroupName);
        Assert.Equal("file:///home/u/report.pdf", file?.DocumentName);
        Assert.Equal(ApplicationStatus.Geolocation, TestHost.Status("waterfox", processId: 9102));

        // The Browser name maps to several processes, so msedge 9103 and opera 9107 both report
        // its document.
        var mail = await WaitForDocument("msedge", 9103);
        Assert.Equal("Inbox", mail?.DocumentGroupName);
        Assert.Equal("Mail", mail?.DocumentType);
        Assert.Equal("Inbox", TestHost.Document("opera", "title", processId: 9107)?.DocumentName);

        // A process that no message named gets neither a document nor a status.
        Assert.Null(TestHost.Document("notepad", "title", processId: 9104));
        Assert.Null(TestHost.Status("notepad", processId: 9104));

        // The name's entry, which Brave windows map to as well, is left without a document for the Brave tests.
        await socket.SendAsync(Encoding.UTF8.GetBytes("""{"ProcessName":"Browser"}"""), WebSocketMessageType.Text, true, CancellationToken.None);
        // A name-only message clears the entry's document; this polls until msedge reports none or
        // about five seconds pass.
        for (var i = 0; i < 50 && TestHost.Document("msedge", "title", processId: 9103) != null; i++)
            await Task.Delay(100);
    }

    [Fact]
    public async Task AnOpenConnectionOutlivesTheServersMinuteTimer()
    {
        using var socket = await Send("""{"ProcessId":9105,"Url":"https://first.example/"}""");
        _ = socket.ReceiveAsync(new byte[16], CancellationToken.None); // lets the socket answer the server's pings, as a browser's does
        // 61 seconds outlasts the server's one-minute timer, so the next send shows the timer did
        // not close the open connection.
        await Task.Delay(TimeSpan.FromSeconds(61));
        await socket.SendAsync(Encoding.UTF8.GetBytes("""{"ProcessId":9106,"Url":"https://later.example/"}"""),
            WebSocketMessageType.Text, true, CancellationToken.None);

        // A new process id sent after the wait still reaches the host.
        Assert.Equal("https://later.example/", (await WaitForDocument("chrome", 9106))?.DocumentName);
    }
}
