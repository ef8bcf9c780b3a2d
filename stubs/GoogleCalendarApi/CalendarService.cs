// Stands in for the Google Calendar v3 client library (CalendarService and its resources), which no
// package registry here serves. Built on the served Google.Apis packages, so every request goes over
// HTTP with the credential's Authorization header.
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3;

/// <summary>
/// Only the calendar list, colours and events resources exist here; the library's service also has
/// Acl, Calendars, Channels, Freebusy and Settings.
/// </summary>
public class CalendarService : BaseClientService
{
    public CalendarService(Initializer initializer) : base(initializer)
    {
        CalendarList = new CalendarListResource(this);
        Colors = new ColorsResource(this);
        Events = new EventsResource(this);
    }

    public override string Name => "calendar";

    /// <summary>The setting GOOGLE_CALENDAR_API points the service at another server.</summary>
    public override string BaseUri =>
        Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_API") ?? "https://www.googleapis.com/calendar/v3/";

    public override string BasePath => "calendar/v3/";

    public override IList<string> Features => new string[0];

    public virtual CalendarListResource CalendarList { get; }
    public virtual ColorsResource Colors { get; }
    public virtual EventsResource Events { get; }

    public class Scope
    {
        public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
    }
}

/// <summary>
/// The library's base request registers the standard query parameters, such as alt, fields, key,
/// prettyPrint and quotaUser; this one registers none, so only each request's own parameters are
/// sent.
/// </summary>
public abstract class CalendarBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
{
    protected CalendarBaseServiceRequest(IClientService service) : base(service)
    {
    }

    public override string HttpMethod => "GET";

    protected void AddParameter(string name, bool isPath) =>
        RequestParameters.Add(name, new Parameter
        {
            Name = name,
            IsRequired = isPath,
            ParameterType = isPath ? "path" : "query",
        });
}

public class CalendarListResource(IClientService service)
{
    public virtual ListRequest List() => new ListRequest(service);

    public class ListRequest : CalendarBaseServiceRequest<CalendarList>
    {
        public ListRequest(IClientService service) : base(service)
        {
            InitParameters();
        }

        public override string MethodName => "list";
        public override string RestPath => "users/me/calendarList";
    }
}

public class ColorsResource(IClientService service)
{
    public virtual GetRequest Get() => new GetRequest(service);

    public class GetRequest : CalendarBaseServiceRequest<Colors>
    {
        public GetRequest(IClientService service) : base(service)
        {
            InitParameters();
        }

        public override string MethodName => "get";
        public override string RestPath => "colors";
    }
}

public class EventsResource(IClientService service)
{
    public virtual ListRequest List(string calendarId) => new ListRequest(service, calendarId);

    /// <summary>
    /// The library's list request has many more options, such as MaxResults, OrderBy, Q and
    /// ShowDeleted; only these five parameters exist here.
    /// </summary>
    public class ListRequest : CalendarBaseServiceRequest<Events>
    {
        public ListRequest(IClientService service, string calendarId) : base(service)
        {
            CalendarId = calendarId;
            InitParameters();
        }

        [RequestParameter("calendarId", RequestParameterType.Path)]
        public virtual string CalendarId { get; private set; }

        /// <summary>Only events that end after this time.</summary>
        public virtual DateTimeOffset? TimeMin { get; set; }

        /// <summary>Only events that start before this time.</summary>
        public virtual DateTimeOffset? TimeMax { get; set; }

        [RequestParameter("timeMin", RequestParameterType.Query)]
        public virtual string TimeMinRaw => TimeMin?.ToString("yyyy-MM-dd'T'HH:mm:sszzz");

        [RequestParameter("timeMax", RequestParameterType.Query)]
        public virtual string TimeMaxRaw => TimeMax?.ToString("yyyy-MM-dd'T'HH:mm:sszzz");

        /// <summary>Whether recurring events come as their single instances.</summary>
        public virtual bool? SingleEvents { get; set; }

        [RequestParameter("singleEvents", RequestParameterType.Query)]
        public virtual string SingleEventsRaw => SingleEvents?.ToString().ToLowerInvariant();

        [RequestParameter("pageToken", RequestParameterType.Query)]
        public virtual string PageToken { get; set; }

        public override string MethodName => "list";
        public override string RestPath => "calendars/{calendarId}/events";

        protected override void InitParameters()
        {
            base.InitParameters();
            AddParameter("calendarId", true);
            AddParameter("timeMin", false);
            AddParameter("timeMax", false);
            AddParameter("singleEvents", false);
            AddParameter("pageToken", false);
        }
    }
}
