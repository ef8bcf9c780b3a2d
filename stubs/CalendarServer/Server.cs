// Stand-in for the calendar servers the plug-ins call (Google Calendar API v3, Microsoft Graph and
// Exchange Web Services): one small web server on 127.0.0.1 that serves what a JSON data file holds.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace CalendarServer;

public partial class Server : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly JsonNode _data;

    public string BaseAddress { get; }

    public Server(string dataFile, int port)
    {
        _data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        // Plain HTTP on the loopback address only, whereas the real services are reached over
        // HTTPS.
        BaseAddress = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseAddress);
        _listener.Start();
        _ = Task.Run(Loop);
    }

    /// <summary>Base addresses for the plug-ins' settings.</summary>
    public string GoogleCalendarApi => BaseAddress + "google/calendar/v3/";
    public string MicrosoftGraphApi => BaseAddress + "graph/v1.0/";
    public string ExchangeWebServices => BaseAddress + "EWS/Exchange.asmx";

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var path = context.Request.Url!.AbsolutePath;
            var (status, contentType, body) =
                path.StartsWith("/google/calendar/v3/") ? Google(context.Request, path["/google/calendar/v3/".Length..]) :
                path.StartsWith("/graph/v1.0/") ? Graph(context.Request, path["/graph/v1.0/".Length..]) :
                path.StartsWith("/EWS/Exchange.asmx") ? Ews(context.Request) :
                (404, "text/plain", "not found");
            Write(response, status, contentType, body);
        }
        catch (Exception ex)
        {
            // Any exception from a handler, such as a malformed date in the query, becomes a 500
            // whose plain-text body is the exception text, whereas the real services send
            // structured JSON or SOAP error bodies.
            Write(response, 500, "text/plain", ex.ToString());
        }
    }

    private static void Write(HttpListenerResponse response, int status, string contentType, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = status;
        response.ContentType = contentType + "; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    /// <summary>The data file's calendars as their lists answer them: without their events.</summary>
    private static JsonArray WithoutEvents(JsonArray calendars) => new(calendars.Select(c =>
    {
        var calendar = c!.DeepClone().AsObject();
        calendar.Remove("events");
        return (JsonNode)calendar;
    }).ToArray());

    private static string ReadBody(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
        return reader.ReadToEnd();
    }

    public void Dispose() => _listener.Close();
}
