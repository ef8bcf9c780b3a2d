/*
 * Asks one mailbox's calendar folder for the items in a time range and turns the reply into
 * CalendarItemType objects. GetCalendarItems builds the FindItem envelope as text and posts it
 * once with basic credentials on a shared HttpClient. It blocks until the reply arrives, then
 * reads every CalendarItem element in the reply with LINQ to XML.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

/// <summary>
/// Reads the calendar items of an older Exchange timeline through Exchange Web Services, at the
/// address the EXCHANGE_WEB_SERVICES setting names (the public address when unset): a SOAP
/// FindItem over a CalendarView, signed in by HTTP basic authentication.
/// </summary>
public static class ExchangeCalendarService
{
    private const string MessagesNamespace = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private const string TypesNamespace = "http://schemas.microsoft.com/exchange/services/2006/types";
    /// <summary>
    /// One client serves every call, so connections are reused rather than opened per request.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    public static CalendarItemType[] GetCalendarItems(string email, string password, DateTime from, DateTime to)
    {
        var address = Environment.GetEnvironmentVariable("EXCHANGE_WEB_SERVICES") ?? "https://outlook.office365.com/EWS/Exchange.asmx";
        // Both ends are written as UTC with a Z suffix, so a local midnight in a UTC+2 zone is
        // sent as 22:00 of the day before.
        var findItem = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:m=""{MessagesNamespace}"" xmlns:t=""{TypesNamespace}"">
  <soap:Body>
    <m:FindItem Traversal=""Shallow"">
      <m:ItemShape><t:BaseShape>AllProperties</t:BaseShape></m:ItemShape>
      <m:CalendarView StartDate=""{XmlConvert.ToString(from, XmlDateTimeSerializationMode.Utc)}"" EndDate=""{XmlConvert.ToString(to, XmlDateTimeSerializationMode.Utc)}"" />
      <m:ParentFolderIds><t:DistinguishedFolderId Id=""calendar"" /></m:ParentFolderIds>
    </m:FindItem>
  </soap:Body>
</soap:Envelope>";
        using var request = new HttpRequestMessage(HttpMethod.Post, address) { Content = new StringContent(findItem, Encoding.UTF8, "text/xml") };
        // Credentials travel as the Base64 of the UTF-8 text email:password.
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{email}:{password}")));
        using var response = HttpClient.Send(request);
        // A non-success status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();

        XNamespace t = TypesNamespace;
        // A missing Subject, Location or Categories element leaves null rather than an empty
        // value, a missing Start or End makes its cast throw, and a missing IsAllDayEvent reads as
        // false.
        return XDocument.Load(response.Content.ReadAsStream()).Descendants(t + "CalendarItem").Select(item => new CalendarItemType
        {
            ItemId = new ItemIdType { Id = (string)item.Element(t + "ItemId")?.Attribute("Id") },
            Subject = (string)item.Element(t + "Subject"),
            Location = (string)item.Element(t + "Location"),
            Categories = item.Element(t + "Categories")?.Elements(t + "String").Select(c => c.Value).ToArray(),
            Start = (DateTime)item.Element(t + "Start"),
            End = (DateTime)item.Element(t + "End"),
            IsAllDayEvent = (bool?)item.Element(t + "IsAllDayEvent") ?? false,
        }).ToArray();
    }
}
