/*
 * Wraps one HttpClient for the licence server's login, registration, user-info, OCR and balance
 * endpoints. Login stores the access and refresh tokens through the token manager. Each protected
 * call first runs EnsureAuthenticatedAsync, which uses a still-valid access token or else tries a
 * refresh, and then puts the bearer token into the client's default headers, so it is sent with
 * every later request. A failed response becomes an ApiException that carries the HTTP status and
 * a message taken from the response body; status 0 marks an answer that could not be read.
 */
using DokuSuche.Models;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DokuSuche.Services;

/// <summary>
/// Client für den DokuSuche Lizenzserver API
/// </summary>
public class ApiClient : IDisposable
{
    /// <summary>
    /// Created once per ApiClient and released in Dispose. Its default headers (Accept and
    /// Authorization) are state shared by all calls.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly TokenManager _tokenManager;
    private readonly string _baseUrl;

    public ApiClient(string baseUrl, TokenManager tokenManager)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _tokenManager = tokenManager;

        // The 120-second timeout applies to every request, not only OCR.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(_baseUrl),
            Timeout = TimeSpan.FromSeconds(120) // OCR kann lange dauern
        };

        // Set once here and then sent with each request.
        _httpClient.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// Einloggen mit E-Mail und Passwort
    /// </summary>
    public async Task<LoginResponse> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        var request = new LoginRequest
        {
            Email = email,
            Password = password
        };

        // PostAsJsonAsync serializes with the web defaults, so the properties go out in camelCase.
        var response = await _httpClient.PostAsJsonAsync("/api/auth/login", request, ct);

        // On a non-2xx status the error text comes from the body, and the status code is kept on
        // the exception.
        if (!response.IsSuccessStatusCode)
        {
            string errorMsg = await TryParseErrorAsync(response);
            throw new ApiException($"Login fehlgeschlagen: {errorMsg}", (int)response.StatusCode);
        }

        var responseBody = await response.Content.ReadAsStringAsync();
        // Case-insensitive matching lets the model's PascalCase properties bind to camelCase JSON.
        // A body of literal null gives null, which is reported with status 0.
        var loginResponse = JsonSerializer.Deserialize<LoginResponse>(responseBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new ApiException("Ungültige Server-Antwort", 0);

        // A 2xx answer can still report failure. That case is raised as 401 with the server's
        // message.
        if (!loginResponse.Success)
        {
            throw new ApiException(loginResponse.Message ?? "Login fehlgeschlagen", 401);
        }

        // Tokens speichern
        _tokenManager.SaveTokens(loginResponse.AccessToken, loginResponse.RefreshToken, loginResponse.ExpiresIn);

        // The tokens are stored before the response is returned, so protected calls made
        // afterwards find them.
        return loginResponse;
    }

    /// <summary>
    /// Benutzer registrieren
    /// </summary>
    public async Task<RegisterResponse> RegisterAsync(
        string email,
        string password,
        string vorname,
        string nachname,
        string language = "de",
        CancellationToken ct = default)
    {
        var request = new RegisterRequest
        {
            Email = email,
            Password = password,
            Vorname = vorname,
            Nachname = nachname,
            Language = language
        };

        // Unlike login, no tokens are stored here.
        var response = await _httpClient.PostAsJsonAsync("/api/auth/register", request, ct);

        // Only a non-2xx status throws. A 2xx body with Success false is returned as it is, and
        // the caller must check Success.
        if (!response.IsSuccessStatusCode)
        {
            string errorMsg = await TryParseErrorAsync(response);
            throw new ApiException($"Registrierung fehlgeschlagen: {errorMsg}", (int)response.StatusCode);
        }

        var responseBody = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<RegisterResponse>(responseBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new ApiException("Ungültige Server-Antwort", 0);
    }

    /// <summary>
    /// Refresh-Token → neuer Access-Token
    /// </summary>
    public async Task<bool> RefreshTokenAsync(CancellationToken ct = default)
    {
        // With no stored refresh token the method returns false without any network call.
        var refreshToken = _tokenManager.GetRefreshToken();
        if (string.IsNullOrEmpty(refreshToken)) return false;

        try
        {
            var request = new RefreshTokenRequest { RefreshToken = refreshToken };
            var response = await _httpClient.PostAsJsonAsync("/api/auth/refresh", request, ct);

            // Any rejected refresh yields false. EnsureAuthenticatedAsync then turns that into a
            // 401 ApiException.
            if (!response.IsSuccessStatusCode) return false;

            // ReadFromJsonAsync uses the web defaults, which also match property names
            // case-insensitively.
            var loginResponse = await response.Content.ReadFromJsonAsync<LoginResponse>(ct);
            if (loginResponse == null || !loginResponse.Success) return false;

            // Only the access token and its lifetime change; the stored refresh token stays as it
            // was.
            _tokenManager.UpdateAccessToken(loginResponse.AccessToken, loginResponse.ExpiresIn);
            return true;
        }
        // A connection error or a cancellation reaches the caller as it is.
        catch (Exception ex) when (ex is not HttpRequestException and not OperationCanceledException)
        {
            // For example, a malformed JSON body (JsonException) ends up here as false.
            return false;
        }
    }

    /// <summary>
    /// Aktuelle Benutzerinfo abrufen
    /// </summary>
    public async Task<UserInfo> GetUserInfoAsync(CancellationToken ct = default)
    {
        // This must run before the request so that the Authorization header is set. It throws a
        // 401 ApiException if no token can be obtained.
        await EnsureAuthenticatedAsync(ct);

        var response = await _httpClient.GetAsync("/api/auth/me", ct);
        if (!response.IsSuccessStatusCode)
        {
            string errorMsg = await TryParseErrorAsync(response);
            throw new ApiException($"Benutzerinfo konnte nicht geladen werden: {errorMsg}", (int)response.StatusCode);
        }

        var responseBody = await response.Content.ReadAsStringAsync();
        var meResponse = JsonSerializer.Deserialize<GetMeResponse>(responseBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new ApiException("Ungültige Server-Antwort", 0);

        return meResponse.User;
    }

    /// <summary>
    /// OCR-Analyse: PDF an Lizenzserver senden
    /// </summary>
    public async Task<OcrAnalyzeResponse> AnalyzeDocumentAsync(
        byte[] fileContent,
        string filename,
        CancellationToken ct = default)
    {
        await EnsureAuthenticatedAsync(ct);

        // The multipart body and its file part are disposed when the method returns, after the
        // request has completed.
        using var content = new MultipartFormDataContent();
        using var fileStreamContent = new ByteArrayContent(fileContent);
        // The part is always labelled application/pdf, whatever the filename. The server reads it
        // from the form field "file".
        fileStreamContent.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        content.Add(fileStreamContent, "file", filename);

        var response = await _httpClient.PostAsync("/api/ocr/analyze", content, ct);

        // The body is read before the status check, so the same string serves both the error path
        // and the success path.
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            string errorMsg = TryParseErrorFromContent(responseBody);
            throw new ApiException($"OCR-Analyse fehlgeschlagen: {errorMsg}", (int)response.StatusCode);
        }

        return JsonSerializer.Deserialize<OcrAnalyzeResponse>(responseBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new ApiException("Ungültige Server-Antwort", 0);
    }

    /// <summary>
    /// Guthaben-Info abrufen
    /// </summary>
    public async Task<GuthabenInfo> GetGuthabenAsync(CancellationToken ct = default)
    {
        await EnsureAuthenticatedAsync(ct);

        var response = await _httpClient.GetAsync("/api/guthaben", ct);
        if (!response.IsSuccessStatusCode)
        {
            string errorMsg = await TryParseErrorAsync(response);
            throw new ApiException($"Guthaben konnte nicht geladen werden: {errorMsg}", (int)response.StatusCode);
        }

        // Here the body is read straight from the stream instead of through a string.
        return await response.Content.ReadFromJsonAsync<GuthabenInfo>(ct)
            ?? throw new ApiException("Ungültige Server-Antwort", 0);
    }

    /// <summary>
    /// Prüft Verbindung zum Server
    /// </summary>
    public async Task<bool> HealthCheckAsync(CancellationToken ct = default)
    {
        try
        {
            // No authentication is needed. A timeout, cancellation or connection error all yield
            // false through the catch below.
            var response = await _httpClient.GetAsync("/health", ct);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tokens löschen (Logout)
    /// </summary>
    public void Logout()
    {
        // Only the stored tokens are removed. Nothing is sent to the server.
        _tokenManager.DeleteTokens();
    }

    /// <summary>
    /// Prüft ob User eingeloggt ist (valider Access-Token oder Refresh-Token vorhanden)
    /// </summary>
    public bool IsAuthenticated()
    {
        // This counts a stored refresh token even when the access token has expired, and it does
        // not check with the server whether that token still works.
        return _tokenManager.HasValidAccessToken() || _tokenManager.GetRefreshToken() != null;
    }

    // ===========================================================================
    // Privat
    // ===========================================================================

    private async Task EnsureAuthenticatedAsync(CancellationToken ct)
    {
        // A valid access token skips the network entirely. Otherwise one refresh attempt decides
        // whether the call may go ahead.
        if (_tokenManager.HasValidAccessToken())
        {
            SetAuthorizationHeader();
            return;
        }

        var refreshed = await RefreshTokenAsync(ct);
        if (!refreshed)
        {
            throw new ApiException("Nicht angemeldet. Bitte erneut einloggen.", 401);
        }

        SetAuthorizationHeader();
    }

    private void SetAuthorizationHeader()
    {
        // If there is no access token, the existing header is left unchanged.
        var token = _tokenManager.GetAccessToken();
        if (token != null)
        {
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }

    /// <summary>
    /// If reading the body fails, the status line is used instead, for example "HTTP 500 Internal
    /// Server Error".
    /// </summary>
    private async Task<string> TryParseErrorAsync(HttpResponseMessage response)
    {
        try
        {
            var content = await response.Content.ReadAsStringAsync();
            return TryParseErrorFromContent(content);
        }
        catch
        {
            return $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
        }
    }

    /// <summary>
    /// First tries ApiErrorResponse.Message, then ValidationErrorResponse.Title, both with default
    /// case-sensitive options. Otherwise it returns the raw body, cut to 200 characters plus "..."
    /// (a 250-character HTML page gives its first 200 characters followed by "..."). An empty body
    /// returns "".
    /// </summary>
    private string TryParseErrorFromContent(string content)
    {
        try
        {
            // Versuche beide Formate
            try
            {
                var apiErr = JsonSerializer.Deserialize<ApiErrorResponse>(content);
                if (!string.IsNullOrEmpty(apiErr?.Message)) return apiErr.Message;
            }
            catch { }

            try
            {
                var valErr = JsonSerializer.Deserialize<ValidationErrorResponse>(content);
                if (!string.IsNullOrEmpty(valErr?.Title)) return valErr.Title;
            }
            catch { }

            // A null content has already passed through both inner catches and throws here. The
            // outer catch then returns the fixed text.
            return content.Length > 200 ? content.Substring(0, 200) + "..." : content;
        }
        catch
        {
            return "Fehler beim Parsen der Fehlermeldung";
        }
    }

    /// <summary>
    /// Releases the HttpClient. The ApiClient can't send requests after this.
    /// </summary>
    public void Dispose()
    {
        _httpClient?.Dispose();
    }
}

/// <summary>
/// API-Fehler mit HTTP-Statuscode
/// </summary>
public class ApiException : Exception
{
    /// <summary>
    /// The HTTP status of the failed call, 401 for a rejected login or missing authentication, or 0
    /// when the server's answer could not be read.
    /// </summary>
    public int StatusCode { get; }

    public ApiException(string message, int statusCode = 0) : base(message)
    {
        StatusCode = statusCode;
    }
}
