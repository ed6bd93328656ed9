/*
 * Creates one-hour events with one popup reminder in the primary Google Calendar of the signed-in
 * user. The constructor reads the OAuth client id and secret from configuration and fixes a
 * per-user token folder; each insert runs the installed-app authorization against that folder,
 * which holds the stored token. IstVerbunden only checks whether token files exist there, and
 * Trennen deletes the folder so the next insert asks for sign-in again.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Microsoft.Extensions.Configuration;
using System.IO;

namespace DokuSuche.Services;

public class GoogleCalendarService
{
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _tokenPfad;

    public GoogleCalendarService(IConfiguration configuration)
    {
        // A missing key throws here, so the service cannot be built without both values.
        _clientId = configuration["Google:ClientId"]
            ?? throw new InvalidOperationException("Google ClientId fehlt");
        _clientSecret = configuration["Google:ClientSecret"]
            ?? throw new InvalidOperationException("Google ClientSecret fehlt");
        _tokenPfad = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DokuSuche", "GoogleToken");
    }

    public async Task<bool> TerminErstellenAsync(TerminDaten termin)
    {
        try
        {
            // A new service and authorization run are made for every call and disposed after the
            // single insert.
            using var service = await ErstelleCalendarServiceAsync();

            // End is always StartZeit plus one hour, e.g. 14:00 gives 15:00; UseDefault false lets
            // the single popup replace the calendar's default reminders.
            var kalenderEvent = new Event
            {
                Summary = termin.Betreff,
                Description = termin.Beschreibung,
                Start = new EventDateTime
                {
                    DateTime = termin.StartZeit,
                    TimeZone = "Europe/Berlin"
                },
                End = new EventDateTime
                {
                    DateTime = termin.StartZeit.AddHours(1),
                    TimeZone = "Europe/Berlin"
                },
                Reminders = new Event.RemindersData
                {
                    UseDefault = false,
                    Overrides = new[]
                    {
                        new EventReminder
                        {
                            Method = "popup",
                            Minutes = termin.ErinnerungMinuten
                        }
                    }
                }
            };

            await service.Events.Insert(kalenderEvent, "primary").ExecuteAsync();
            return true;
        }
        catch (Exception)
        {
            // Any failure, including authorization or network errors, is reported only as false.
            return false;
        }
    }

    public bool IstVerbunden()
    {
        // An existing but empty folder counts as not connected.
        return Directory.Exists(_tokenPfad) &&
               Directory.GetFiles(_tokenPfad).Length > 0;
    }

    public void Trennen()
    {
        if (Directory.Exists(_tokenPfad))
            Directory.Delete(_tokenPfad, true);
    }

    private async Task<CalendarService> ErstelleCalendarServiceAsync()
    {
        // The fixed key "user" makes every call reuse the same token stored in _tokenPfad.
        var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
            new ClientSecrets
            {
                ClientId = _clientId,
                ClientSecret = _clientSecret
            },
            new[] { CalendarService.Scope.CalendarEvents },
            "user",
            CancellationToken.None,
            new FileDataStore(_tokenPfad, true));

        return new CalendarService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "DokuSuche"
        });
    }
}
