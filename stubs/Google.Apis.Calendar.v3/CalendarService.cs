// Stand-in for the NuGet package Google.Apis.Calendar.v3, which no registry here serves.
// Only the members that GoogleCalendarService calls: a CalendarService on the served Google.Apis
// BaseClientService and Events.Insert, which posts an event to the Calendar REST path.
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3;

public class CalendarService : BaseClientService
{
    /// <summary>
    /// Only the calendar.events scope is defined here; the library's Scope class also holds the
    /// wider calendar scopes.
    /// </summary>
    public static class Scope
    {
        public const string CalendarEvents = "https://www.googleapis.com/auth/calendar.events";
    }

    public CalendarService(Initializer initializer) : base(initializer)
    {
        Events = new EventsResource(this);
    }

    public EventsResource Events { get; }

    public override string Name => "calendar";
    public override string BaseUri => "https://www.googleapis.com/calendar/v3/";
    public override string BasePath => "calendar/v3/";
    public override IList<string> Features => Array.Empty<string>();
}

public class EventsResource
{
    private readonly IClientService _service;

    public EventsResource(IClientService service) => _service = service;

    public InsertRequest Insert(Event body, string calendarId) => new(_service, body, calendarId);

    public class InsertRequest : ClientServiceRequest<Event>
    {
        private readonly Event _body;

        public InsertRequest(IClientService service, Event body, string calendarId) : base(service)
        {
            _body = body;
            CalendarId = calendarId;
            InitParameters();
        }

        [RequestParameter("calendarId", RequestParameterType.Path)]
        public string CalendarId { get; }

        public override string MethodName => "insert";
        public override string HttpMethod => "POST";
        public override string RestPath => "calendars/{calendarId}/events";

        protected override object GetBody() => _body;

        /// <summary>
        /// Registers only calendarId; the library's InsertRequest also registers optional query
        /// parameters such as sendUpdates, which this stub cannot send.
        /// </summary>
        protected override void InitParameters()
        {
            base.InitParameters();
            RequestParameters.Add("calendarId", new Parameter
            {
                Name = "calendarId",
                IsRequired = true,
                ParameterType = "path"
            });
        }
    }
}
