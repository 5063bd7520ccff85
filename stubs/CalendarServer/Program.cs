// Starts the calendar web services stand-in: CalendarServer DATA.json [PORT]
if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: CalendarServer DATA.json [PORT]");
    return 2;
}

using var server = new CalendarServer.CalendarServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 5080);
server.Start();
Console.WriteLine($"Microsoft Graph: {server.GraphAddress}");
Console.WriteLine($"Google Calendar: {server.GoogleAddress}");
Console.WriteLine("Ctrl+C stops the server.");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Set();
};
stop.Wait();
return 0;
