/*
 * Data shapes exchanged as JSON with a server for registration, login, token refresh, the current
 * user, OCR analysis, page credit with its transactions, and error bodies. Requests are filled in
 * by the client, and responses are filled in by System.Text.Json when they are deserialized.
 * Properties carrying JsonPropertyName match exactly that JSON key, whatever the C# name is.
 * String properties default to empty strings, so an omitted key still leaves a non-null value;
 * optional fields are nullable instead.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DokuSuche.Models
{
    // ╔══════════════════════════════════════════════════════════════════════════╗
    // ║  REGISTRATION                                                           ║
    // ╚══════════════════════════════════════════════════════════════════════════╝
    public class RegisterRequest
    {
        public string Email    { get; set; } = "";
        public string Password { get; set; } = "";
        public string Vorname  { get; set; } = "";
        public string Nachname { get; set; } = "";
        /// <summary>
        /// Defaults to "de" when the caller never sets a language, so the request always carries
        /// one of the two codes noted.
        /// </summary>
        public string Language { get; set; } = "de"; // "de" or "en"
    }

    public class RegisterResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public string? Email { get; set; }
    }

    // ╔══════════════════════════════════════════════════════════════════════════╗
    // ║  LOGIN                                                                  ║
    // ╚══════════════════════════════════════════════════════════════════════════╝
    public class LoginRequest
    {
        public string Email    { get; set; } = "";
        public string Password { get; set; } = "";
    }

    public class LoginResponse
    {
        public bool   Success      { get; set; }
        /// <summary>
        /// Nullable, so a response that omits the tokens still deserializes; Success tells the
        /// caller whether they are there to read.
        /// </summary>
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        /// <summary>
        /// Preset to "Bearer"; a JSON body that omits this key keeps the preset value.
        /// </summary>
        public string  TokenType    { get; set; } = "Bearer";
        public int     ExpiresIn   { get; set; }
        public string? Message     { get; set; }
        public UserInfo? User      { get; set; }
    }

    // ╔══════════════════════════════════════════════════════════════════════════╗
    // ║  REFRESH TOKEN                                                          ║
    // ╚══════════════════════════════════════════════════════════════════════════╝
    public class RefreshTokenRequest
    {
        public string RefreshToken { get; set; } = "";
    }

    // ╔══════════════════════════════════════════════════════════════════════════╗
    // ║  USER INFO                                                              ║
    // ╚══════════════════════════════════════════════════════════════════════════╝
    public class UserInfo
    {
        public int Id { get; set; }
        public string Email { get; set; } = "";

        // JSON-Namen vom Server (camelCase)
        [JsonPropertyName("vorname")]
        public string Vorname { get; set; } = "";

        [JsonPropertyName("nachname")]
        public string Nachname { get; set; } = "";

        [JsonPropertyName("seitenGuthaben")]
        public int SeitenGuthaben { get; set; }

        [JsonPropertyName("seitenVerbraucht")]
        public int SeitenVerbraucht { get; set; }

        /// <summary>Berechnet: verfuegbare = Guthaben - verbraucht</summary>
        [JsonIgnore]
        public int VerfuegbareSeiten => SeitenGuthaben - SeitenVerbraucht;

        [JsonPropertyName("isAdmin")]
        public bool IsAdmin { get; set; }
    }

    public class GetMeResponse
    {
        /// <summary>
        /// Initialized so User is non-null even when the JSON has no matching key; an explicit null
        /// in the JSON still overrides it.
        /// </summary>
        public UserInfo User { get; set; } = new();
    }

    // ╔══════════════════════════════════════════════════════════════════════════╗
    // ║  OCR ANALYZE                                                            ║
    // ╚══════════════════════════════════════════════════════════════════════════╝
    public class OcrAnalyzeRequest
    {
        /// <summary>
        /// Base64 lets binary file content travel inside a plain JSON string property.
        /// </summary>
        public string Base64Content { get; set; } = ""; // Datei als Base64
        public string Dateiname { get; set; } = "";
    }

    public class OcrAnalyzeResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        // Server liefert "extractedText", nicht "Text"
        [JsonPropertyName("extractedText")]
        public string? Text { get; set; }

        [JsonPropertyName("seitenVerarbeitet")]
        public int Seitenanzahl { get; set; }

        // Server liefert "seitenGuthabenNeu", nicht "VerfuegbareSeiten"
        [JsonPropertyName("seitenGuthabenNeu")]
        public int VerfuegbareSeiten { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    // ╔══════════════════════════════════════════════════════════════════════════╗
    // ║  GUTHABEN                                                               ║
    // ╚══════════════════════════════════════════════════════════════════════════╝
    public class GuthabenInfo
    {
        public int VerfuegbareSeiten { get; set; }
        public int VerbrauchteSeiten { get; set; }
        /// <summary>
        /// decimal rather than double keeps monetary amounts exact in base 10; Transaktion.Betrag
        /// uses decimal as well.
        /// </summary>
        public decimal Kosten { get; set; }
    }

    public class Transaktion
    {
        public int Id { get; set; }
        public string Typ { get; set; } = ""; // "Kauf" oder "Verbrauch"
        public int Seiten { get; set; }
        public decimal Betrag { get; set; }
        public string? Beschreibung { get; set; }
        public DateTime ErstelltAm { get; set; }
    }

    // ╔══════════════════════════════════════════════════════════════════════════╗
    // ║  ERROR RESPONSE                                                         ║
    // ╚══════════════════════════════════════════════════════════════════════════╝
    public class ApiErrorResponse
    {
        public string Message { get; set; } = "";
        public string? Detail { get; set; }
        public int StatusCode { get; set; }
    }

    public class ValidationErrorResponse
    {
        public string Type { get; set; } = "";
        public string Title { get; set; } = "";
        public int Status { get; set; }
        /// <summary>
        /// Keyed by field name, each key holding one or more messages; it starts empty so lookups
        /// work when the body has no errors.
        /// </summary>
        public Dictionary<string, string[]> Errors { get; set; } = new();
    }
}
