// Starts the calendar-service stand-in on 127.0.0.1 and runs until it is stopped.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: CalendarServer DATA.json [PORT]");
    return 2;
}
using var server = new CalendarServer.CalendarServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
Console.WriteLine($"listening on {server.BaseUrl}");
Console.WriteLine($"EXCHANGE_GRAPH_URL={server.BaseUrl}graph EXCHANGE_EWS_URL={server.BaseUrl}ews GOOGLE_CALENDAR_URL={server.BaseUrl}google/");
Thread.Sleep(Timeout.Infinite);
return 0;
