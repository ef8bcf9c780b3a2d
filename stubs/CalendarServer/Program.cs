// Starts the stand-in calendar server: dotnet run --project stubs/CalendarServer -- DATA.json [PORT]
var port = args.Length > 1 ? int.Parse(args[1]) : 5080;
using var server = new CalendarServer.Server(args[0], port);
Console.WriteLine($"GOOGLE_CALENDAR_API={server.GoogleCalendarApi}");
Console.WriteLine($"MICROSOFT_GRAPH_API={server.MicrosoftGraphApi}");
Console.WriteLine($"EXCHANGE_WEB_SERVICES={server.ExchangeWebServices}");
await Task.Delay(Timeout.Infinite);
