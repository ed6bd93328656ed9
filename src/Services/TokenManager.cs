using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DokuSuche.Services;

/// <summary>
/// Verwaltet JWT-Tokens für API-Authentifizierung.
/// Speichert gesicherte Tokens im Dateisystem.
/// 
/// WICHTIG: Verwendet Windows DPAPI (ProtectedData) zur Verschlüsselung!
/// Tokens sind nur für den aktuellen Windows-Benutzer entschlüsselbar.
/// </summary>
public class TokenManager
{
    private readonly string _tokenFilePath;
    private TokenStorage? _currentTokens;
    private readonly JwtSecurityTokenHandler _jwtHandler;

    public TokenManager()
    {
        // Stored per Windows user under local app data; the folder is created up front so the
        // first save cannot fail on a missing directory.
        var appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DokuSuche");

        Directory.CreateDirectory(appDataPath);
        _tokenFilePath = Path.Combine(appDataPath, "tokens.dat");
        _jwtHandler = new JwtSecurityTokenHandler();
    }

    /// <summary>
    /// Speichert Access- und Refresh-Token verschlüsselt.
    /// </summary>
    public void SaveTokens(string accessToken, string refreshToken, int expiresIn)
    {
        var storage = new TokenStorage
        {
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            ExpiresAt = DateTime.UtcNow.AddSeconds(expiresIn),
            SavedAt = DateTime.UtcNow
        };

        var json = JsonSerializer.Serialize(storage);
        // CurrentUser scope means the file can only be decrypted by the same Windows account on
        // this machine.
        var encrypted = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(json),
            null,
            DataProtectionScope.CurrentUser);

        File.WriteAllBytes(_tokenFilePath, encrypted);
        _currentTokens = storage;
    }

    /// <summary>
    /// Aktualisiert nur den Access-Token (nach Refresh).
    /// </summary>
    public void UpdateAccessToken(string accessToken, int expiresIn)
    {
        // Without stored tokens there is nothing to update, so the new access token is dropped
        // silently.
        var current = LoadTokens();
        if (current is null) return;

        current.AccessToken = accessToken;
        // The refresh token and SavedAt are kept; only access token and expiry change.
        current.ExpiresAt = DateTime.UtcNow.AddSeconds(expiresIn);

        var json = JsonSerializer.Serialize(current);
        var encrypted = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(json),
            null,
            DataProtectionScope.CurrentUser);

        File.WriteAllBytes(_tokenFilePath, encrypted);
        _currentTokens = current;
    }

    /// <summary>
    /// Prüft ob ein gültiger Access-Token vorhanden ist.
    /// </summary>
    public bool HasValidAccessToken()
    {
        var token = GetAccessToken();
        if (string.IsNullOrEmpty(token)) return false;

        try
        {
            var jwtToken = _jwtHandler.ReadJwtToken(token);
            // Token muss noch mindestens 1 Minute gültig sein
            return jwtToken.ValidTo > DateTime.UtcNow.AddMinutes(1);
        }
        catch
        {
            // Fallback: prüfe gespeichertes Ablaufdatum
            var tokens = LoadTokens();
            // Used when the token is not a readable JWT; a null storage compares as false.
            return tokens?.ExpiresAt > DateTime.UtcNow.AddMinutes(1);
        }
    }

    /// <summary>
    /// Gibt den aktuellen Access-Token zurück.
    /// </summary>
    public string? GetAccessToken()
    {
        return LoadTokens()?.AccessToken;
    }

    /// <summary>
    /// Gibt den aktuellen Refresh-Token zurück.
    /// </summary>
    public string? GetRefreshToken()
    {
        return LoadTokens()?.RefreshToken;
    }

    /// <summary>
    /// Löscht alle gespeicherten Tokens (Logout).
    /// </summary>
    public void DeleteTokens()
    {
        if (File.Exists(_tokenFilePath))
        {
            File.Delete(_tokenFilePath);
        }
        _currentTokens = null;
    }

    private TokenStorage? LoadTokens()
    {
        // After the first load the cached copy is returned, so changes to the file by another
        // process are not seen.
        if (_currentTokens is not null) return _currentTokens;
        if (!File.Exists(_tokenFilePath)) return null;

        try
        {
            var encrypted = File.ReadAllBytes(_tokenFilePath);
            var decrypted = ProtectedData.Unprotect(
                encrypted,
                null,
                DataProtectionScope.CurrentUser);

            var json = Encoding.UTF8.GetString(decrypted);
            // A file holding "null" deserialises to null and is treated as no tokens without being
            // deleted.
            _currentTokens = JsonSerializer.Deserialize<TokenStorage>(json);
            return _currentTokens;
        }
        catch
        {
            // Datei korrupt oder anderer Benutzer
            DeleteTokens();
            return null;
        }
    }
}

/// <summary>
/// Interne Speicher-Klasse für Tokens.
/// </summary>
internal class TokenStorage
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
    public DateTime SavedAt { get; set; }
}
