/*
 * Tests the program's services and view models without opening a window, one test per task:
 * scanning, refresh, search syntax, sorting, text extraction, OCR, notes, dates, statistics,
 * sign-in, registration, language, credit, preview, multi-selection and direct service calls. Most
 * tests build an Umgebung and work through its members. TestServer's Pfade lists the paths it was
 * asked for, so a test can show that an input check stopped a call before any request. Warte polls
 * for results that arrive after the awaited call has returned.
 */
using System.ComponentModel;
using DokuSuche.Helpers;
using DokuSuche.Services;
using DokuSuche.ViewModels;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace DokuSuche.Tests;

/// <summary>Ein kurzer Test je Aufgabe aus JOBS.md, so weit sie ohne Fenster läuft.</summary>
public class JobTests
{
    /// <summary>
    /// Checks the condition up to 100 times, 50 ms apart (about 5 seconds), then asserts it once
    /// more, so a timeout fails the test instead of hanging.
    /// </summary>
    private static async Task Warte(Func<bool> bedingung)
    {
        for (var i = 0; i < 100 && !bedingung(); i++) await Task.Delay(50);
        Assert.True(bedingung());
    }

    [Fact]
    public async Task Job01_Scanner_NeuUnveraendertGeaendertGeloeschtWiederbelebt()
    {
        using var u = new Umgebung();
        var ordner = u.Pfad("akten/");
        var datei = u.Datei("akten/rechnung.txt", "Rechnung 42");
        // The .exe must not be counted: the first scan expects exactly one found file out of the
        // two on disk.
        u.Datei("akten/setup.exe", "kein Dokument");
        // Ein eigener Scanner ohne MainViewModel: dessen Fortschritt läuft über den WPF-Dispatcher.
        var scanner = new DateiScannerService(u.Db, Umgebung.Endungen, "");

        var ergebnis = await scanner.ScanneVerzeichnisAsync(ordner);
        Assert.Equal((1, 1, 0), (ergebnis.GefundeneDateien, ergebnis.NeuHinzugefuegt, ergebnis.Uebersprungen));
        // A second scan of an unchanged file skips it and does not add it again.
        Assert.Equal(1, (await scanner.ScanneVerzeichnisAsync(ordner)).Uebersprungen);

        var dokument = Assert.Single(await u.Db.SchnellSucheAsync("rechnung"));
        // OCR text and keywords are stored now, so the later steps can check what is kept through
        // a change, a delete and a return.
        await u.Db.OcrErgebnisSpeichernAsync(dokument.Id, "Rechnung 42", 1, "Verarbeitet");
        await u.Db.KeywordsSpeichernAsync(dokument.Id, "wichtig");
        // Bis 2 Sekunden Abweichung gilt die Datei als unverändert.
        File.SetLastWriteTime(datei, File.GetLastWriteTime(datei).AddSeconds(1));
        Assert.Equal(1, (await scanner.ScanneVerzeichnisAsync(ordner)).Uebersprungen);
        // The index still holds the first time, so adding 3 more seconds puts the file 4 seconds
        // away, past the 2-second tolerance, and it counts as changed.
        File.SetLastWriteTime(datei, File.GetLastWriteTime(datei).AddSeconds(3));
        Assert.Equal(1, (await scanner.ScanneVerzeichnisAsync(ordner)).Aktualisiert);
        // A changed file goes back to pending OCR and keeps its Id.
        Assert.Equal(dokument.Id, Assert.Single(await u.Db.HoleAusstehendeOcrDokumenteAsync()).Id);

        File.Delete(datei);
        // After the file is deleted on disk, the next scan removes it from the index and from the
        // quick search.
        Assert.Equal(1, (await scanner.ScanneVerzeichnisAsync(ordner)).GeloeschtAusIndex);
        Assert.False(await u.Db.ExistiertAsync(datei));
        Assert.Empty(await u.Db.SchnellSucheAsync("rechnung"));

        File.WriteAllText(datei, "Rechnung 42");
        // The recreated file counts as new, yet the asserts below show it gets the old Id and
        // keywords back.
        Assert.Equal(1, (await scanner.ScanneVerzeichnisAsync(ordner)).NeuHinzugefuegt);
        var wieder = Assert.Single(await u.Db.SchnellSucheAsync("rechnung"));
        Assert.Equal((dokument.Id, "wichtig"), (wieder.Id, wieder.Keywords));
    }

    [Fact]
    public async Task Job01_VerzeichnisScannenCommand_MerktSichDenOrdner()
    {
        using var u = new Umgebung();
        var ordner = u.Pfad("nur-programme");
        u.Datei("nur-programme/setup.exe", "kein Dokument");
        // With only an .exe in it the folder yields no document, but the scan still stores the
        // folder with this flag and a scan time.
        u.Vm.MitUnterverzeichnissen = false;

        await u.Vm.VerzeichnisScannenCommand.ExecuteAsync(ordner);

        Assert.StartsWith("Scan abgeschlossen: 0 neu", u.Vm.StatusMeldung);
        var verzeichnis = Assert.Single(await u.Db.HoleGescannteVerzeichnisseAsync());
        Assert.Equal((ordner, false), (verzeichnis.Pfad, verzeichnis.MitUnterverzeichnissen));
        Assert.NotNull(verzeichnis.LetzterScanAm);
    }

    [Fact]
    public async Task Job02_AlleAktualisieren_OhneOrdnerUndMitFehlendemOrdner()
    {
        using var u = new Umgebung();
        // With no stored folders the command only reports that nothing has been read in yet.
        await u.Vm.AlleVerzeichnisseAktualisierenCommand.ExecuteAsync(null);
        Assert.StartsWith("Noch keine Verzeichnisse eingelesen", u.Vm.StatusMeldung);

        u.Datei("a/brief.txt", "Hallo");
        await u.Db.VerzeichnisSpeichernAsync(u.Pfad("a"), true);
        // One folder exists and one does not: the missing one counts as an error, while the run
        // goes on and reports totals for both.
        await u.Db.VerzeichnisSpeichernAsync(u.Pfad("fehlt"), true);
        await u.Vm.AlleVerzeichnisseAktualisierenCommand.ExecuteAsync(null);

        Assert.Equal("⚠️ 2 Verzeichnisse – 1 neu, 0 geändert, 0 gelöscht, 1 Fehler", u.Vm.StatusMeldung);
        // The statistics already include the new document when the command returns, and
        // IstBeschaeftigt is false again.
        Assert.Equal(1, u.Vm.Statistik.GesamtDokumente);
        Assert.False(u.Vm.IstBeschaeftigt);
    }

    [Fact]
    public async Task Job03_Suche_MitOperatorenNotizenUndLikeFallback()
    {
        using var u = new Umgebung();
        await u.Archiviere(@"C:\Akten\2025\Rechnung_Mueller.pdf", text: "Zahlbar bis Ende Mai");
        await u.Archiviere(@"C:\Akten\2024\Rechnung_Entwurf.docx", text: "Entwurf");
        await u.Archiviere(@"C:\Akten\2025\Brief_Schmidt.txt", text: "Sehr geehrte Frau Schmidt", notiz: "Rückruf");

        Assert.Equal(new[] { "Rechnung_Entwurf.docx", "Rechnung_Mueller.pdf" }, await u.Suche("rechnung"));
        Assert.StartsWith("2 Treffer in", u.Vm.StatusMeldung);
        // A plus marks a required term and a minus an excluded one; here the excluded word removes
        // the draft file.
        Assert.Equal(new[] { "Rechnung_Mueller.pdf" }, await u.Suche("+rechnung -entwurf"));
        // A leading backslash matches a path part: \2025 keeps the two files in that folder, and
        // -rechnung drops the invoice.
        Assert.Equal(new[] { "Brief_Schmidt.txt" }, await u.Suche(@"\2025 -rechnung"));
        // A quoted phrase is matched as a whole in the extracted text.
        Assert.Equal(new[] { "Brief_Schmidt.txt" }, await u.Suche("\"Frau Schmidt\""));
        // nurNotizen limits the search to notes: the note word is found, while a word that only
        // appears in the text or the name is not.
        Assert.Equal(new[] { "Brief_Schmidt.txt" }, await u.Suche("rückruf", nurNotizen: true));
        Assert.Empty(await u.Suche("schmidt", nurNotizen: true));
        // "ahlbar" steht mitten im Wort: der Präfix-Index findet es nicht, nur LIKE im OCR-Text.
        Assert.Equal(new[] { "Rechnung_Mueller.pdf" }, await u.Suche("ahlbar"));

        // Input made only of spaces clears the results and leaves no search to cancel.
        await u.Suche("   ");
        Assert.Empty(u.Vm.Suchergebnisse);
        Assert.False(u.Vm.SucheAbbrechenCommand.CanExecute(null));
    }

    [Fact]
    public async Task Job04_Sortierung_UndVorlagemodiListenTermine()
    {
        using var u = new Umgebung();
        await u.Archiviere(@"C:\A\beta.pdf", termin: new DateTime(2026, 3, 1));
        await u.Archiviere(@"C:\A\Alpha.pdf");
        await u.Archiviere(@"C:\B\gamma.pdf", termin: new DateTime(2026, 1, 15));
        // The pdf term under \A gives the two files in folder A; gamma lies in folder B and is not
        // a hit.
        await u.Suche(@"pdf \A");

        // Name modes reorder the current hits at once, so the asserts need no waiting.
        u.Vm.AktuellerSortierModus = SortierReihenfolge.NameAbsteigend;
        Assert.Equal(new[] { "beta.pdf", "Alpha.pdf" }, u.Treffer());
        u.Vm.AktuellerSortierModus = SortierReihenfolge.NameAufsteigend;
        Assert.Equal(new[] { "Alpha.pdf", "beta.pdf" }, u.Treffer());

        // Die Vorlagemodi ersetzen die Trefferliste durch alle Dokumente mit Termin.
        u.Vm.AktuellerSortierModus = SortierReihenfolge.VorlageAbsteigend;
        // These modes load in the background, so the test polls the status text; both dated
        // documents appear, including gamma from folder B.
        await Warte(() => u.Vm.StatusMeldung == "2 Dokument(e) auf Termin");
        Assert.Equal(new[] { "beta.pdf", "gamma.pdf" }, u.Treffer());
        u.Vm.AktuellerSortierModus = SortierReihenfolge.VorlageAufsteigend;
        // Ascending brings the earlier date, gamma, to the front.
        await Warte(() => u.Treffer().First() == "gamma.pdf");
    }

    [Fact]
    public async Task Job05_Textextraktion_LokalUndHinterDerAnmeldung()
    {
        using var u = new Umgebung();
        var ocr = new OcrService(u.Api);
        var nl = Environment.NewLine;

        // Plain text comes back as read.
        Assert.Equal("Hallo Welt", (await ocr.ExtrahiereTextAsync(u.Datei("a.txt", "Hallo Welt"))).Text);
        // The DOCX heading, paragraph and table cell come out one per line, joined with
        // Environment.NewLine, and angle brackets stay as plain characters.
        Assert.Equal($"Angebot{nl}Preis <netto>{nl}Pos 1{nl}12 €", (await ocr.ExtrahiereTextAsync(u.Docx("b.docx"))).Text);
        var xlsx = await ocr.ExtrahiereTextAsync(u.Xlsx("c.xlsx"));
        // An XLSX counts as one page and uses no OCR pages.
        Assert.Equal(($"Kunde Betrag{nl}Meier 12", 1, 0), (xlsx.Text, xlsx.Seitenanzahl, xlsx.VerbrauchteSeiten));
        Assert.Equal($"Artikel Lager{nl}Schraube Ja", (await ocr.ExtrahiereTextAsync(u.Xls("d.xls"))).Text);
        // A file with the .xls extension but no Excel content gives an error text instead of an
        // exception.
        Assert.StartsWith("Excel-Fehler (XLS)", (await ocr.ExtrahiereTextAsync(u.Datei("kaputt.xls", "kein Excel"))).Fehler);

        var pdf = u.Datei("scan.pdf", "%PDF-1.4");
        // Without a reachable API the PDF is not processed, and the message says OCR will be done
        // later.
        var offline = await ocr.ExtrahiereTextAsync(pdf);
        Assert.Equal((false, "API nicht erreichbar - OCR wird später nachgeholt"), (offline.Erfolgreich, offline.Fehler));

        using var server = new TestServer();
        var mitServer = new OcrService(new ApiClient(server.BaseUrl, new TokenManager()));
        // With a reachable server but no token, only /health is requested before the not-signed-in
        // error.
        Assert.Equal("Nicht angemeldet - bitte einloggen für OCR", (await mitServer.ExtrahiereTextAsync(pdf)).Fehler);
        Assert.Equal(new[] { "/health" }, server.Pfade);
    }

    [Fact]
    public async Task Job06_OcrWiederholen_OhneAnmeldung()
    {
        using var u = new Umgebung();
        var dokument = await u.Archiviere(@"C:\A\scan.pdf", text: "alt");
        u.Vm.AusgewaehltesDokument = dokument;

        // Without sign-in the command refuses, and the stored OCR status stays Verarbeitet.
        await u.Vm.OcrWiederholenCommand.ExecuteAsync(null);

        Assert.Equal("OCR erfordert eine Anmeldung.", u.Vm.StatusMeldung);
        Assert.Equal("Verarbeitet", (await u.Db.SchnellSucheAsync("scan")).Single().OcrStatus);
    }

    [Fact]
    public async Task Job07_Notiz_GespeichertUndGefunden()
    {
        using var u = new Umgebung();
        var dokument = await u.Archiviere(@"C:\A\brief.pdf");
        u.Vm.AusgewaehltesDokument = dokument;
        // The keywords carry spaces on both sides; the asserts below show they are stored trimmed
        // and found by the notes search.
        dokument.Keywords = "  Steuer 2025 ";

        await u.Vm.KeywordsSpeichernCommand.ExecuteAsync(null);

        Assert.Equal("Keywords gespeichert", u.Vm.StatusMeldung);
        Assert.Equal(new[] { "brief.pdf" }, await u.Suche("steuer", nurNotizen: true));
        Assert.Equal("Steuer 2025", u.Vm.Suchergebnisse.Single().Keywords);
    }

    [Fact]
    public async Task Job08_Vorlagetermin_GespeichertGelistetUndKalenderOhneGoogle()
    {
        using var u = new Umgebung();
        var dokument = await u.Archiviere(@"C:\A\vertrag.pdf");
        u.Vm.AusgewaehltesDokument = dokument;
        dokument.Vorlagetermin = new DateTime(2027, 1, 5);

        await u.Vm.VorlageterminSpeichernCommand.ExecuteAsync(null);

        Assert.Equal("Vorlagetermin gespeichert", u.Vm.StatusMeldung);
        Assert.Equal(new DateTime(2027, 1, 5), Assert.Single(await u.Db.HoleVorlageterminDokumenteAsync()).Vorlagetermin);

        // The test expects false from TerminErstellenAsync with this appsettings.json, so no
        // Google Calendar event is created.
        var konfiguration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
        var kalender = new GoogleCalendarService(konfiguration);
        Assert.False(await kalender.TerminErstellenAsync(new TerminDaten
        {
            Betreff = "Vorlage: vertrag.pdf", Beschreibung = dokument.Dateipfad,
            StartZeit = dokument.Vorlagetermin.Value, ErinnerungMinuten = 60
        }));
    }

    [Fact]
    public async Task Job10_Archivzahlen()
    {
        using var u = new Umgebung();
        // Worked numbers: the deleted d.pdf leaves 3 documents, one each processed, pending and
        // failed; 3 MB plus 1 MB gives 4 MB; a.pdf's 4 pages and the other two give 6 pages.
        await u.Archiviere(@"C:\A\a.pdf", text: "x", groesse: 3 * 1024 * 1024, seiten: 4);
        await u.Archiviere(@"C:\A\b.pdf", status: "Ausstehend", groesse: 1024 * 1024);
        await u.Archiviere(@"C:\A\c.pdf", status: "Fehler");
        var geloescht = await u.Archiviere(@"C:\A\d.pdf");
        await u.Db.DokumentLoeschenAsync(geloescht.Id);

        await u.Vm.LadeStatistikCommand.ExecuteAsync(null);

        var s = u.Vm.Statistik;
        Assert.Equal((3, 1, 1, 1, 4L, 6), (s.GesamtDokumente, s.MitOcr, s.OcrAusstehend, s.OcrFehler, s.GesamtGroesseMB, s.GesamtSeiten));
    }

    [Fact]
    public async Task Job11_Anmeldung_PrueftEingabenUndZeigtDieAblehnung()
    {
        static async Task<string> Login(string url, string email = "a@b.de", string passwort = "geheim")
        {
            var vm = new LoginViewModel(new ApiClient(url, new TokenManager())) { Email = email, Password = passwort };
            await vm.LoginCommand.ExecuteAsync(null);
            Assert.False(vm.LoginErfolgreich);
            return vm.Fehlermeldung;
        }

        using var ablehnend = new TestServer();
        using var falschesPasswort = new TestServer(401, "{\"Message\":\"Falsch\"}");
        // A blank e-mail and an empty password fail before any request, as the empty Pfade
        // confirms.
        Assert.Equal("Bitte E-Mail eingeben", await Login(ablehnend.BaseUrl, email: " "));
        Assert.Equal("Bitte Passwort eingeben", await Login(ablehnend.BaseUrl, passwort: ""));
        Assert.Empty(ablehnend.Pfade);
        // A refusal with a status other than 401 shows the error prefix and the server's message;
        // a 401 shows the fixed credentials text; an unreachable URL shows the connection text.
        Assert.Equal("Fehler: Login fehlgeschlagen: Abgelehnt", await Login(ablehnend.BaseUrl));
        Assert.Equal("E-Mail oder Passwort falsch", await Login(falschesPasswort.BaseUrl));
        Assert.Equal("Verbindungsfehler", await Login(TestServer.UnerreichbareUrl()));
    }

    [Fact]
    public async Task Job11_Registrierung_PrueftEingabenUndZeigtDieAblehnung()
    {
        using var server = new TestServer();
        async Task<string> Registriere(string email = "neu@firma.de", string vorname = "Eva", string passwort = "sicher123",
            string wiederholung = "sicher123", string? url = null)
        {
            var vm = new RegisterViewModel(new ApiClient(url ?? server.BaseUrl, new TokenManager()))
            {
                Email = email, Vorname = vorname, Nachname = "Muster", Password = passwort, PasswordWiederholen = wiederholung
            };
            await vm.RegisterCommand.ExecuteAsync(null);
            Assert.False(vm.RegistrierungErfolgreich);
            return vm.Fehlermeldung;
        }

        // Each input check fails on its own while the other fields are valid, and none of them
        // sends a request.
        Assert.Equal("Bitte eine gültige E-Mail-Adresse eingeben.", await Registriere(email: "keine-adresse"));
        Assert.Equal("Bitte Vor- und Nachnamen eingeben.", await Registriere(vorname: " "));
        Assert.Equal("Das Passwort muss mindestens 8 Zeichen lang sein.", await Registriere(passwort: "kurz", wiederholung: "kurz"));
        Assert.Equal("Die Passwörter stimmen nicht überein.", await Registriere(wiederholung: "anders123"));
        Assert.Empty(server.Pfade);
        // The server's refusal is shown with its message; an unreachable server gets only the
        // general error text, unlike login's connection text.
        Assert.Equal("Registrierung fehlgeschlagen: Abgelehnt", await Registriere());
        Assert.Equal("Ein unerwarteter Fehler ist aufgetreten.", await Registriere(url: TestServer.UnerreichbareUrl()));
    }

    [Fact]
    public void Job11_Sprache_WechselSpeicherungUndRueckfall()
    {
        var lm = LanguageManager.Instance;
        var datei = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DokuSuche", "language.txt");
        var gemeldet = new List<string>();
        Action<string> beiWechsel = gemeldet.Add;
        LanguageManager.LanguageChanged += beiWechsel;
        try
        {
            // "en" is applied and reported once; the unknown "xx" is refused, leaving "en" current
            // and in language.txt, and raises no second event.
            lm.SetLanguage("en");
            Assert.Equal("Sign in", lm.Get("login.btn_login"));
            lm.SetLanguage("xx");
            Assert.Equal(("en", "en"), (lm.CurrentLanguage, File.ReadAllText(datei)));
            Assert.Equal(new[] { "en" }, gemeldet);

            // An unknown code in the file falls back to German on Initialize, and a missing key
            // returns the key itself.
            File.WriteAllText(datei, "xx\n");
            lm.Initialize();
            Assert.Equal("Anmelden", lm.Get("login.btn_login"));
            Assert.Equal("gibt.es.nicht", lm.Get("gibt.es.nicht"));
        }
        finally
        {
            // LanguageManager.Instance and its static event are shared by all tests, so the
            // handler is removed, German restored and the file deleted even when an assert fails.
            LanguageManager.LanguageChanged -= beiWechsel;
            lm.SetLanguage("de");
            File.Delete(datei);
        }
    }

    [Fact]
    public async Task Job12_Guthaben_OhneGueltigeAnmeldungAbgemeldet()
    {
        using var server = new TestServer();
        using var u = new Umgebung(server.BaseUrl);
        // The view is marked as signed in without a token; the refresh signs it out and makes no
        // request.
        u.Vm.IstAngemeldet = true;
        u.Vm.GuthabenText = "250 Seiten";

        await u.Vm.GuthabenAktualisierenCommand.ExecuteAsync(null);

        Assert.Equal((false, "Nicht angemeldet"), (u.Vm.IstAngemeldet, u.Vm.GuthabenText));
        Assert.Empty(server.Pfade);
    }

    [Fact]
    public void Job13_Vorschau_HtmlJeDateityp()
    {
        using var u = new Umgebung();
        var vorschau = new VorschauService();

        var docx = vorschau.KonvertiereZuHtml(u.Docx("a.docx"))!;
        // DOCX content becomes headings, paragraphs and tables, with angle brackets escaped.
        Assert.Contains("<h1>Angebot</h1><p>Preis &lt;netto&gt;</p><table><tr><td><p>Pos 1</p></td>", docx);
        var xlsx = vorschau.KonvertiereZuHtml(u.Xlsx("b.xlsx"))!;
        Assert.Contains("📊 Umsatz", xlsx);
        Assert.Contains("<tr><th>Kunde</th><th>Betrag</th></tr>", xlsx);
        // An empty middle cell stays an empty td, so the later columns keep their place.
        Assert.Contains("<tr><td>Meier</td><td></td><td>12</td></tr>", xlsx);
        var xls = vorschau.KonvertiereZuHtml(u.Xls("c.xls"))!;
        Assert.Contains("<tr><th>Artikel</th><th>Lager</th></tr>", xls);
        Assert.Contains("<tr><td>Schraube</td><td>Ja</td></tr>", xls);
        // The upper-case .TXT is still recognised, and its markup is escaped.
        Assert.Contains("&lt;b&gt;fett&lt;/b&gt;", vorschau.KonvertiereZuHtml(u.Datei("d.TXT", "<b>fett</b>")));
        // Text made only of spaces gives a notice, a broken DOCX gives an error block, and a PDF
        // gives null.
        Assert.Contains("keinen darstellbaren Inhalt", vorschau.KonvertiereZuHtml(u.Datei("leer.txt", " ")));
        Assert.Contains("class='fehler'", vorschau.KonvertiereZuHtml(u.Datei("kaputt.docx", "kein Word")));
        Assert.Null(vorschau.KonvertiereZuHtml(u.Datei("e.pdf", "%PDF")));
    }

    [Fact]
    public void Job15_Mehrfachauswahl()
    {
        using var u = new Umgebung();
        var geaendert = new List<string?>();
        u.Vm.PropertyChanged += (s, e) => geaendert.Add(e.PropertyName);

        // A count of 1 gives the singular text and no multi-selection; 3 gives the plural text and
        // true, and both derived properties raise PropertyChanged.
        u.Vm.AusgewaehltAnzahl = 1;
        Assert.Equal(("1 Dokument markiert", false), (u.Vm.BulkSelektionText, u.Vm.IstMehrfachAusgewaehlt));
        u.Vm.AusgewaehltAnzahl = 3;
        Assert.Equal(("3 Dokumente markiert", true), (u.Vm.BulkSelektionText, u.Vm.IstMehrfachAusgewaehlt));
        Assert.Contains(nameof(MainViewModel.BulkSelektionText), geaendert);
        Assert.Contains(nameof(MainViewModel.IstMehrfachAusgewaehlt), geaendert);
    }

    [Fact]
    public async Task Job16_DienstaufrufeFuerAufrufer()
    {
        using var server = new TestServer();
        using var u = new Umgebung(server.BaseUrl);
        var alt = await u.Archiviere(@"C:\Akten\Mueller_Angebot.pdf");
        var zweites = await u.Archiviere(@"C:\Akten\Mueller_Brief.pdf");

        Assert.Equal(2, (await u.Db.SchnellSucheAsync("mueller")).Count);
        var neuerOrdner = Path.Combine(u.Ordner, "Neu");
        // After the move only the renamed file matches its new name, and its folder and path
        // search text change with it.
        await u.Db.DateipfadAktualisierenAsync(alt.Id, Path.Combine(neuerOrdner, "Schmidt-Vertrag.pdf"), "Schmidt-Vertrag.pdf");
        var neu = Assert.Single(await u.Db.SchnellSucheAsync("schmidt"));
        Assert.Equal(neuerOrdner, neu.Ordnerpfad);
        // The path search text ends with the new folder and file name split into words at
        // separators, hyphen and dot.
        Assert.EndsWith(" Neu Schmidt Vertrag pdf", neu.PfadSuchtext);
        await u.Db.DokumentLoeschenAsync(zweites.Id);
        Assert.Empty(await u.Db.SchnellSucheAsync("mueller"));

        // The count of removed documents is 1 after the delete above, and the next archived
        // document gets Id 1 again.
        Assert.Equal(1, await u.Db.AllesDatenLoeschenAsync());
        Assert.Equal(0, (await u.Db.HoleStatistikAsync()).GesamtDokumente);
        Assert.Equal(1, (await u.Archiviere(@"C:\A\x.pdf")).Id);

        // Without a token GetGuthabenAsync throws a 401 ApiException without any request, and
        // after Logout the client is not authenticated.
        var fehler = await Assert.ThrowsAsync<ApiException>(() => u.Api.GetGuthabenAsync());
        Assert.Equal(401, fehler.StatusCode);
        u.Api.Logout();
        Assert.False(u.Api.IsAuthenticated());
        Assert.Empty(server.Pfade);

        var dokumente = new[] { alt, zweites };
        // SuchService sorts in memory: descending by name puts the letter file before the offer
        // file.
        Assert.Equal(new[] { zweites, alt }, new SuchService().SucheUndSortiere(dokumente, "mueller", SortierReihenfolge.NameAbsteigend));
    }
}
