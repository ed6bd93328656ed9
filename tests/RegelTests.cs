/*
 * Unit tests for the search parser, in-memory search and sorting, the SQLite archive search and
 * its full-text index, the API client's error handling, the supported file types, computed display
 * texts and the nullable date handler. The database tests build an Umgebung, which joins a
 * temporary archive, an API client and the view model, and dispose it so the folder and pooled
 * SQLite connections are released. IndexTreffer opens its own connection to the same database file
 * and queries the full-text table directly. The culture test restores CurrentCulture in finally,
 * because later assertions in the process read it.
 */
using System.Globalization;
using DokuSuche.Models;
using DokuSuche.Services;
using DokuSuche.ViewModels;
using Microsoft.Data.Sqlite;
using Xunit;
using static DokuSuche.Services.SuchKriteriumTyp;

namespace DokuSuche.Tests;

/// <summary>Die Regeln, auf denen die Aufgaben ruhen.</summary>
public class RegelTests
{
    [Fact]
    public void ParseSuchtext_OperatorenAnfuehrungszeichenUndPfade()
    {
        var suche = new SuchService();
        // Leading spaces are skipped, "+" and "-" mark required and excluded terms, and backslash
        // or slash paths become path filters with slashes turned into backslashes. A quoted "-alt"
        // still excludes "alt", while a lone "-" stays a required term.
        var kriterien = suche.ParseSuchtext(@"  +Rechnung -entwurf \\Server\2024 /2025/Mai ""Frau Schmidt"" ""-alt"" - ");

        Assert.Equal(new[]
        {
            (MussEnthalten, "Rechnung"), (DarfNichtEnthalten, "entwurf"), (PfadFilter, @"\\Server\2024"),
            (PfadFilter, @"\2025\Mai"), (MussEnthalten, "Frau Schmidt"), (DarfNichtEnthalten, "alt"), (MussEnthalten, "-")
        }, kriterien.Select(k => (k.Typ, k.Begriff)));
        // Judging by the expected join, a required term prints without its "+", an excluded one
        // keeps "-" and a path prints as is.
        Assert.Equal(@"Rechnung -entwurf \\Server\2024", string.Join(" ", kriterien.Take(3)));
        Assert.Empty(suche.ParseSuchtext("   "));
    }

    [Fact]
    public void SucheUndSortiere_InDerListe()
    {
        // c has a null Ordnerpfad and b has no OCR text and no modification date, so these tests
        // also cover missing fields.
        var a = new Dokument { Dateiname = "b.pdf", Ordnerpfad = @"C:\2025", OcrText = "Rechnung", DateiGeaendertAm = new DateTime(2026, 2, 1) };
        var b = new Dokument { Dateiname = "A.pdf", Ordnerpfad = @"C:\2024", PfadSuchtext = "2024 A", Vorlagetermin = new DateTime(2026, 5, 1) };
        var c = new Dokument { Dateiname = "c.txt", Ordnerpfad = null!, OcrText = "rechnung entwurf", DateiGeaendertAm = new DateTime(2026, 3, 1) };
        var alle = new[] { a, b, c };
        var suche = new SuchService();

        // Matching ignores case, and hits keep the input order.
        Assert.Equal(new[] { a, c }, suche.Suche(alle, "RECHNUNG"));
        Assert.Equal(new[] { a }, suche.Suche(alle, "rechnung -entwurf"));
        // With only an exclusion, b matches because it has no text at all.
        Assert.Equal(new[] { b }, suche.Suche(alle, "-rechnung"));
        Assert.Equal(new[] { a }, suche.Suche(alle, @"\2025"));
        // A blank query returns the very same array, not a copy.
        Assert.Same(alle, suche.Suche(alle, " "));

        // "A.pdf" sorts before "b.pdf", so name order ignores case.
        Assert.Equal(new[] { b, a, c }, suche.Sortiere(alle, SortierReihenfolge.NameAufsteigend));
        // By default the newest modification date comes first (c in March, then a in February),
        // and b, which has no date, comes last.
        Assert.Equal(new[] { c, a, b }, suche.Sortiere(alle));
        // a and c have no Vorlagetermin and come before b's date, keeping their input order.
        Assert.Equal(new[] { a, c, b }, suche.Sortiere(alle, SortierReihenfolge.VorlageAufsteigend));
        // An unknown sort value leaves the input order unchanged.
        Assert.Equal(alle, suche.Sortiere(alle, (SortierReihenfolge)99));
    }

    [Fact]
    public async Task SucheAsync_NurAusschluesseHoechstzahlGeloeschteUndAbbruch()
    {
        using var u = new Umgebung();
        await u.Archiviere(@"C:\A\Rechnung.pdf");
        await u.Archiviere(@"C:\A\Brief.pdf");
        await u.Archiviere(@"C:\A\Notiz.pdf");

        // Order() is applied because the database's result order is not part of the rule.
        Assert.Equal(new[] { "Brief.pdf", "Notiz.pdf" }, (await u.Db.SucheAsync("-rechnung")).Select(d => d.Dateiname).Order());
        Assert.Single(await u.Db.SucheAsync("pdf", maxErgebnisse: 1));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => u.Db.SucheAsync("pdf", ct: new CancellationToken(true)));

        // Die Pfade gibt es auf diesem Rechner nicht: alle werden als gelöscht markiert.
        Assert.Equal(3, await u.Db.BereinigeFehlendeDateienAsync());
        // After cleanup, deleted documents match neither an included term nor an exclusion-only
        // query.
        Assert.Empty(await u.Db.SucheAsync("rechnung"));
        Assert.Empty(await u.Db.SucheAsync("-rechnung"));
    }

    [Fact]
    public async Task Volltextindex_FolgtAenderungUndLoeschung()
    {
        using var u = new Umgebung();
        var dokument = await u.Archiviere(@"C:\A\Angebot.pdf", text: "Kostenvoranschlag");
        // Storing a new OCR result replaces the earlier text.
        await u.Db.OcrErgebnisSpeichernAsync(dokument.Id, "Lieferschein", 1, "Verarbeitet");

        Assert.Empty(await u.Db.SucheAsync("kostenvoranschlag"));
        // The full-text row id equals the document id, which lets deletion remove the matching
        // index entry.
        Assert.Equal(new long[] { dokument.Id }, IndexTreffer(u, "lieferschein"));
        await u.Db.DokumentLoeschenAsync(dokument.Id);
        Assert.Empty(IndexTreffer(u, "lieferschein"));
    }

    private static long[] IndexTreffer(Umgebung u, string begriff)
    {
        using var verbindung = new SqliteConnection($"Data Source={Path.Combine(u.Ordner, "archiv.db")}");
        verbindung.Open();
        using var befehl = verbindung.CreateCommand();
        befehl.CommandText = "SELECT rowid FROM DokumentArchiv_fts WHERE DokumentArchiv_fts MATCH $begriff";
        befehl.Parameters.AddWithValue("$begriff", begriff);
        using var leser = befehl.ExecuteReader();
        var ids = new List<long>();
        while (leser.Read()) ids.Add(leser.GetInt64(0));
        return ids.ToArray();
    }

    [Fact]
    public async Task Datenbank_UebernimmtOrdnerEinesAltenArchivs()
    {
        using var u = new Umgebung();
        await u.Archiviere(@"C:\A\x.pdf");
        await u.Archiviere(@"C:\A\y.pdf");
        await u.Archiviere(@"C:\B\z.pdf");

        // A second service on the same file lists each folder once, even though C:\A holds two
        // documents, and marks it without subfolders.
        var wieder = new DatenbankService(Path.Combine(u.Ordner, "archiv.db"));

        Assert.Equal(new[] { (@"C:\A", false), (@"C:\B", false) },
            (await wieder.HoleGescannteVerzeichnisseAsync()).Select(v => (v.Pfad, v.MitUnterverzeichnissen)));
    }

    [Fact]
    public async Task ApiClient_FehlertextAusDerServerantwort()
    {
        var lang = new string('x', 250);
        // Message or Title is taken as the error text, a lowercase "message" is shown as the raw
        // body, and bodies longer than 200 characters are cut to 200 plus "...".
        foreach (var (inhalt, text) in new[]
        {
            ("{\"Message\":\"Konto gesperrt\"}", "Konto gesperrt"),
            ("{\"Title\":\"Eingabe ungültig\",\"Status\":400}", "Eingabe ungültig"),
            ("{\"message\":\"klein\"}", "{\"message\":\"klein\"}"),
            (lang, new string('x', 200) + "..."),
        })
        {
            using var server = new TestServer(400, inhalt);
            var fehler = await Assert.ThrowsAsync<ApiException>(
                () => new ApiClient(server.BaseUrl, new TokenManager()).RegisterAsync("a@b.de", "passwort1", "Eva", "Muster"));
            Assert.Equal(("Registrierung fehlgeschlagen: " + text, 400), (fehler.Message, fehler.StatusCode));
        }

        // 200 mit success=false gilt als falsche Anmeldung.
        using var unbestaetigt = new TestServer(200, "{\"success\":false,\"message\":\"Nicht bestätigt\"}");
        var login = await Assert.ThrowsAsync<ApiException>(
            () => new ApiClient(unbestaetigt.BaseUrl, new TokenManager()).LoginAsync("a@b.de", "passwort1"));
        // A 200 response with success=false becomes a 401 carrying the server's message.
        Assert.Equal(("Nicht bestätigt", 401), (login.Message, login.StatusCode));
    }

    [Fact]
    public async Task ApiClient_OhneTokenKeineAnfrage()
    {
        using var server = new TestServer();
        var client = new ApiClient(server.BaseUrl, new TokenManager());

        var fehler = await Assert.ThrowsAsync<ApiException>(() => client.AnalyzeDocumentAsync(new byte[] { 1 }, "scan.pdf"));

        Assert.Equal(("Nicht angemeldet. Bitte erneut einloggen.", 401), (fehler.Message, fehler.StatusCode));
        Assert.False(await client.RefreshTokenAsync());
        // Without a token, the client sends no request at all, not even to /health.
        Assert.Empty(server.Pfade);
    }

    [Fact]
    public void OcrService_LokaleUndBezahlteDateitypen()
    {
        // The upper-case extensions are accepted, so the check ignores case.
        Assert.All(Umgebung.Endungen, e => Assert.True(OcrService.IstUnterstuetzt("datei" + e.ToUpperInvariant())));
        // Only the PDF and image types need credit, while .docx, .xls, .xlsx and .txt are read
        // locally.
        Assert.Equal(new[] { ".pdf", ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp" },
            Umgebung.Endungen.Where(e => OcrService.BrauchtGuthaben("datei" + e)));
        Assert.False(OcrService.IstUnterstuetzt("setup.exe"));
        Assert.False(OcrService.IstUnterstuetzt("ohne-endung"));
    }

    [Fact]
    public void Dokument_UndStatistik_BerechneteTexte()
    {
        var kultur = CultureInfo.CurrentCulture;
        // The invariant culture makes the decimal separator a dot.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal(new[] { "", "512 B", "1 KB", "2.0 MB" },
                new long?[] { null, 512, 1536, 3_000_000 }.Select(g => new Dokument { DateiGroesse = g }.DateiGroesseFormatiert));
        }
        finally { CultureInfo.CurrentCulture = kultur; }

        Assert.Equal(new[] { "✓", "○", "✗", "–", "?", "?" },
            new[] { "Verarbeitet", "Ausstehend", "Fehler", "Übersprungen", "unbekannt", null }
                .Select(s => new Dokument { OcrStatus = s! }.OcrStatusIcon));
        // A new Dokument shows the pending icon, unlike one whose status is set to null.
        Assert.Equal("○", new Dokument().OcrStatusIcon);

        // With no documents, the progress is 0 rather than a division by zero; 30 of 120 then
        // gives 25.
        Assert.Equal(0, new ArchivStatistik().OcrFortschrittProzent);
        Assert.Equal(25, new ArchivStatistik { GesamtDokumente = 120, MitOcr = 30 }.OcrFortschrittProzent);
    }

    [Fact]
    public void DateTimeNullableHandler_LesenUndSchreiben()
    {
        var handler = new DateTimeNullableHandler();
        Assert.Null(handler.Parse(null));
        Assert.Null(handler.Parse(DBNull.Value));
        // Unparseable text gives null instead of throwing.
        Assert.Null(handler.Parse("kein Datum"));
        Assert.Equal(new DateTime(2026, 5, 4, 3, 2, 1), handler.Parse("2026-05-04 03:02:01"));

        var parameter = new SqliteParameter();
        // Milliseconds are dropped, and the value is written as text in "yyyy-MM-dd HH:mm:ss"
        // form.
        handler.SetValue(parameter, new DateTime(2026, 5, 4, 3, 2, 1, 999));
        Assert.Equal("2026-05-04 03:02:01", parameter.Value);
        handler.SetValue(parameter, null);
        Assert.Equal(DBNull.Value, parameter.Value);
    }
}
