// Stand-in for the data classes of the NuGet package Google.Apis.Calendar.v3 (see CalendarService.cs),
// with the members GoogleCalendarService sets, under the Calendar API's JSON names.
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data;

public class Event : IDirectResponseSchema
{
    [JsonProperty("summary")] public string? Summary { get; set; }
    [JsonProperty("description")] public string? Description { get; set; }
    [JsonProperty("start")] public EventDateTime? Start { get; set; }
    [JsonProperty("end")] public EventDateTime? End { get; set; }
    [JsonProperty("reminders")] public RemindersData? Reminders { get; set; }
    [JsonProperty("etag")] public string? ETag { get; set; }

    public class RemindersData
    {
        [JsonProperty("useDefault")] public bool? UseDefault { get; set; }
        [JsonProperty("overrides")] public IList<EventReminder>? Overrides { get; set; }
    }
}

public class EventDateTime
{
    /// <summary>Local wall-clock time; the zone comes from <see cref="TimeZone"/>, so no offset is sent.</summary>
    [JsonIgnore] public DateTime? DateTime { get; set; }

    [JsonProperty("dateTime")]
    public string? DateTimeRaw => DateTime?.ToString("yyyy-MM-dd'T'HH:mm:ss");

    [JsonProperty("timeZone")] public string? TimeZone { get; set; }
}

public class EventReminder
{
    [JsonProperty("method")] public string? Method { get; set; }
    [JsonProperty("minutes")] public int? Minutes { get; set; }
}
