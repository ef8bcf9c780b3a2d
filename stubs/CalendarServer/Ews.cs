// Stand-in server: the Exchange Web Services part (see Server.cs). Answers a SOAP FindItem with a
// CalendarView by the calendar items of the data file's "ews" section that overlap the view, to a
// request whose HTTP basic authentication names the section's user and password.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace CalendarServer;

public partial class Server
{
    private (int Status, string ContentType, string Body) Ews(HttpListenerRequest request)
    {
        var ews = _data["ews"]!;
        var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{(string)ews["user"]!}:{(string)ews["password"]!}"));
        if (request.Headers["Authorization"] != "Basic " + credentials)
            return (401, "text/plain", "unauthorized");

        // Of the request, only the CalendarView's two dates are read. The ParentFolderIds folder
        // and the BaseShape are ignored, and every overlapping item of the data file is returned.
        // Exchange Web Services instead takes items from the named folder and shapes them as
        // requested.
        var view = XDocument.Parse(ReadBody(request)).Descendants().FirstOrDefault(e => e.Name.LocalName == "CalendarView");
        if (view == null)
            return (400, "text/plain", "FindItem with a CalendarView expected");
        var viewStart = DateTimeOffset.Parse((string)view.Attribute("StartDate")!);
        var viewEnd = DateTimeOffset.Parse((string)view.Attribute("EndDate")!);

        XNamespace s = "http://schemas.xmlsoap.org/soap/envelope/";
        XNamespace m = "http://schemas.microsoft.com/exchange/services/2006/messages";
        XNamespace t = "http://schemas.microsoft.com/exchange/services/2006/types";
        var items = ews["items"]!.AsArray()
            .Where(i => DateTimeOffset.Parse((string)i!["start"]!) < viewEnd && DateTimeOffset.Parse((string)i!["end"]!) > viewStart)
            .Select(i => new XElement(t + "CalendarItem",
                new XElement(t + "ItemId", new XAttribute("Id", (string)i!["id"]!)),
                new XElement(t + "Subject", (string?)i!["subject"]),
                i["categories"] == null ? null : new XElement(t + "Categories", i["categories"]!.AsArray().Select(c => new XElement(t + "String", (string?)c))),
                new XElement(t + "Start", (string)i["start"]!),
                new XElement(t + "End", (string)i["end"]!),
                new XElement(t + "IsAllDayEvent", (bool?)i["isAllDay"] ?? false),
                i["location"] == null ? null : new XElement(t + "Location", (string?)i["location"])))
            .ToList();
        var response = new XElement(s + "Envelope", new XAttribute(XNamespace.Xmlns + "s", s),
            new XElement(s + "Body",
                new XElement(m + "FindItemResponse", new XAttribute(XNamespace.Xmlns + "m", m), new XAttribute(XNamespace.Xmlns + "t", t),
                    new XElement(m + "ResponseMessages",
                        new XElement(m + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                            new XElement(m + "ResponseCode", "NoError"),
                            new XElement(m + "RootFolder", new XAttribute("TotalItemsInView", items.Count), new XAttribute("IncludesLastItemInRange", true),
                                new XElement(t + "Items", items)))))));
        return (200, "text/xml", response.ToString(SaveOptions.DisableFormatting));
    }
}
