/*
 * Drives the main search window: its commands query the database-backed index, rescan folders, run
 * OCR over pending documents and open files, and every outcome is reported through StatusMeldung
 * and the progress properties. Folder scans run on the thread pool via Task.Run, and the scanner's
 * progress event is passed back to the UI thread through the dispatcher. IstBeschaeftigt and
 * OcrLaeuft together control the shared progress area. A change of sort mode either reorders the
 * current hits or replaces them with the documents that carry a Vorlagetermin. OCR needs a
 * signed-in account, so the login state and page balance are refreshed at construction and after
 * each successful login.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DokuSuche.Models;
using DokuSuche.Services;
using DokuSuche.Views;

namespace DokuSuche.ViewModels
{
    /// <summary>
    /// Haupt-ViewModel – verwaltet Suche, Ergebnisanzeige und OCR
    /// </summary>
    public partial class MainViewModel : ObservableObject
    {
        private readonly DatenbankService _db;
        private readonly OcrService _ocr;
        private readonly DateiScannerService _scanner;
        private readonly ApiClient _apiClient;
        private readonly TokenManager _tokenManager;
        /// <summary>
        /// Every result list this class assigns to Suchergebnisse passes through Sortiere first,
        /// whether it comes from a search, a re-sort or the Vorlagetermin list.
        /// </summary>
        private readonly SuchService _suchService = new SuchService();
        /// <summary>
        /// Exists only while a batch OCR run is in progress. It is created at the start of
        /// OcrStartenAsync, cancelled by a second invocation of that command or by an expired
        /// session, and disposed and set back to null in the command's finally block.
        /// </summary>
        private CancellationTokenSource? _ocrCts;
        /// <summary>
        /// Belongs to the latest search and is not cleared when that search ends, so SucheAbbrechen
        /// can still reach it. Each new search cancels and disposes the previous source before
        /// replacing it.
        /// </summary>
        private CancellationTokenSource? _suchCts;

        // ==========================================
        // OBSERVABLE PROPERTIES
        // ==========================================

        [ObservableProperty] private string _suchtext = "";
        /// <summary>
        /// Used for manual single-folder scans and stored together with the folder, so a later bulk
        /// refresh repeats the same recursion choice.
        /// </summary>
        [ObservableProperty] private bool _mitUnterverzeichnissen = true;

        /// <summary>Zeigt nur Dokumente, die mit Notizen markiert sind.</summary>
        [ObservableProperty] private bool _nurNotizen;

        /// <summary>
        /// Replaced with a new instance on every search or re-sort rather than edited in place;
        /// only an empty search text clears the existing instance.
        /// </summary>
        [ObservableProperty] private ObservableCollection<Dokument> _suchergebnisse = new();
        [ObservableProperty] private Dokument? _ausgewaehltesDokument;
        [ObservableProperty] private ArchivStatistik _statistik = new();

        /// <summary>
        /// Set during searches, folder scans, single-document OCR and the Vorlagetermin load. While
        /// it is true, OnAktuellerSortierModusChanged does not re-sort the hits.
        /// </summary>
        [ObservableProperty][NotifyPropertyChangedFor(nameof(ZeigeFortschritt))] private bool _istBeschaeftigt;
        /// <summary>
        /// True only while SucheAusfuehrenAsync is running, which is what enables the cancel
        /// command.
        /// </summary>
        [ObservableProperty][NotifyCanExecuteChangedFor(nameof(SucheAbbrechenCommand))] private bool _istSucheAktiv;
        [ObservableProperty] private string _statusMeldung = "Bereit";
        [ObservableProperty] private double _fortschrittProzent;
        [ObservableProperty] private string _fortschrittText = "";

        /// <summary>
        /// Kept separate from IstBeschaeftigt because the batch OCR run works as a toggle: while
        /// this flag is true, invoking the OCR command again cancels the run instead of starting
        /// one.
        /// </summary>
        [ObservableProperty][NotifyPropertyChangedFor(nameof(ZeigeFortschritt))] private bool _ocrLaeuft;
        /// <summary>
        /// Counts the documents handled in the current batch, including skipped and failed ones;
        /// together with OcrGesamt it gives the progress percentage.
        /// </summary>
        [ObservableProperty] private int _ocrVerarbeitet;
        [ObservableProperty] private int _ocrGesamt;

        /// <summary>Zeigt den Fortschrittsbereich (Scan oder OCR).</summary>
        public bool ZeigeFortschritt => IstBeschaeftigt || OcrLaeuft;

        // ==========================================
        // ACCOUNT & OCR GUTHABEN
        // ==========================================

        [ObservableProperty] private bool _istAngemeldet;
        [ObservableProperty] private string _benutzerEmail = "";
        /// <summary>
        /// Last known OCR page balance. Only positive values reported by an OCR result overwrite
        /// it, while an account query can also set it to zero.
        /// </summary>
        [ObservableProperty] private int _verfuegbareSeiten;
        [ObservableProperty] private string _guthabenText = "Nicht angemeldet";

        /// <summary>
        /// Starts at the default mode and is reset to it by every new search; changes are handled
        /// in OnAktuellerSortierModusChanged.
        /// </summary>
        [ObservableProperty] private SortierReihenfolge _aktuellerSortierModus = SortierReihenfolge.GeaendertAbsteigend;

        // ==========================================
        // BULK-AKTIONEN / MEHRFACHSELEKTION
        // ==========================================

        [ObservableProperty][NotifyPropertyChangedFor(nameof(IstMehrfachAusgewaehlt), nameof(BulkSelektionText))] private int _ausgewaehltAnzahl;

        public MainViewModel(DatenbankService db, OcrService ocr, DateiScannerService scanner, ApiClient apiClient, TokenManager tokenManager)
        {
            _db = db;
            _ocr = ocr;
            _scanner = scanner;
            _apiClient = apiClient;
            _tokenManager = tokenManager;
            // The handler stays subscribed for the life of the view model, except while
            // AlleVerzeichnisseAktualisierenAsync detaches it for the duration of a bulk refresh.
            _scanner.FortschrittAktualisiert += OnScanFortschritt;
            // Sets the initial login flag and, if authenticated, starts a background balance
            // query.
            AktualisiereLoginStatus();
        }

        /// <summary>Wird true, sobald min. 2 Dokumente markiert sind (zeigt Massen-Aktionsbar).</summary>
        public bool IstMehrfachAusgewaehlt => AusgewaehltAnzahl >= 2;

        /// <summary>
        /// Uses the singular only for exactly one: 0 gives "0 Dokumente markiert" and 3 gives "3
        /// Dokumente markiert". Both this text and IstMehrfachAusgewaehlt are re-announced whenever
        /// AusgewaehltAnzahl changes.
        /// </summary>
        public string BulkSelektionText => AusgewaehltAnzahl == 1
            ? "1 Dokument markiert"
            : $"{AusgewaehltAnzahl} Dokumente markiert";

        // ==========================================
        // ALLE VERZEICHNISSE AKTUALISIEREN
        // ==========================================

        /// <summary>Aktualisiert alle in der DB gespeicherten, scanbaren Verzeichnisse.</summary>
        [RelayCommand]
        private async Task AlleVerzeichnisseAktualisierenAsync()
        {
            // The stored folder list is the only input for the bulk refresh. With no folders
            // stored, the command stops before it touches the busy flag.
            var verzeichnisse = await _db.HoleGescannteVerzeichnisseAsync();
            if (verzeichnisse.Count == 0)
            {
                StatusMeldung = "Noch keine Verzeichnisse eingelesen – bitte zuerst 'Verzeichnis auswählen' verwenden.";
                return;
            }

            try
            {
                IstBeschaeftigt = true;
                FortschrittProzent = 0;
                // Detached so the scanner's per-file events cannot overwrite the per-folder status
                // line and percentage set in this loop. The finally block reattaches the handler
                // even after an exception.
                _scanner.FortschrittAktualisiert -= OnScanFortschritt;

                var gesamtNeu = 0; var gesamtAktualisiert = 0; var gesamtFehler = 0; var gesamtGeloescht = 0;
                for (int i = 0; i < verzeichnisse.Count; i++)
                {
                    var v = verzeichnisse[i];
                    // A folder that no longer exists counts as one error, gets no new timestamp
                    // and does not advance the percentage. With 4 folders and the second one
                    // missing, the bar goes 25, 25, 75, 100.
                    if (!Directory.Exists(v.Pfad)) { gesamtFehler++; continue; }

                    StatusMeldung = $"Aktualisiere {i + 1}/{verzeichnisse.Count}: {v.Pfad}";
                    // Runs the scan on the thread pool so the UI stays responsive. Because
                    // CancellationToken.None is passed, a bulk refresh cannot be interrupted once
                    // it has started.
                    var ergebnis = await Task.Run(async () =>
                        await _scanner.ScanneVerzeichnisAsync(v.Pfad, v.MitUnterverzeichnissen, CancellationToken.None));

                    gesamtNeu += ergebnis.NeuHinzugefuegt;
                    gesamtAktualisiert += ergebnis.Aktualisiert;
                    gesamtGeloescht += ergebnis.GeloeschtAusIndex;
                    // Per-folder error counts are added to the missing-folder count, so the final
                    // message switches to the warning form if either kind of error occurred.
                    if (ergebnis.FehlerAnzahl > 0) gesamtFehler += ergebnis.FehlerAnzahl;

                    // Zeitstempel aktualisieren
                    await _db.VerzeichnisSpeichernAsync(v.Pfad, v.MitUnterverzeichnissen);
                    // The percentage counts finished folders: for 3 folders the steps are about
                    // 33.3, 66.7 and 100.
                    FortschrittProzent = (double)(i + 1) / verzeichnisse.Count * 100;
                }

                StatusMeldung = gesamtFehler == 0
                    ? $"✅ {verzeichnisse.Count} Verzeichnisse aktualisiert – {gesamtNeu} neu, {gesamtAktualisiert} geändert, {gesamtGeloescht} gelöscht"
                    : $"⚠️ {verzeichnisse.Count} Verzeichnisse – {gesamtNeu} neu, {gesamtAktualisiert} geändert, {gesamtGeloescht} gelöscht, {gesamtFehler} Fehler";

                // Refreshes the archive counters. Failures there are swallowed inside
                // LadeStatistikAsync, so they cannot replace the summary just written.
                await LadeStatistikAsync();
            }
            catch (Exception ex)
            {
                // An exception from any folder ends the whole refresh; folders handled before it
                // keep their new timestamps.
                StatusMeldung = "Fehler beim Aktualisieren: " + ex.Message;
            }
            finally
            {
                _scanner.FortschrittAktualisiert += OnScanFortschritt;
                IstBeschaeftigt = false;
                // Reset so the shared progress area starts from zero for the next operation.
                FortschrittProzent = 0;
            }
        }

        // ==========================================
        // OCR FÜR EINZELNES DOKUMENT FORCIEREN
        // ==========================================

        /// <summary>
        /// Erzwingt erneutes OCR für das ausgewählte Dokument (setzt Status zurück).
        /// Nützlich wenn eine PDF nach dem ersten Scan noch keinen Text zeigt.
        /// </summary>
        [RelayCommand]
        private async Task OcrWiederholenAsync()
        {
            // Takes a snapshot of the selection so that a selection change during the awaits below
            // does not send the writes to a different document.
            var dokument = AusgewaehltesDokument;
            if (dokument == null) return;
            // Only the token state is checked here; unlike the batch command, this one offers no
            // login dialog.
            if (!_apiClient.IsAuthenticated())
            {
                StatusMeldung = "OCR erfordert eine Anmeldung.";
                return;
            }
            if (!File.Exists(dokument.Dateipfad))
            {
                StatusMeldung = $"Datei nicht gefunden: {dokument.Dateiname}";
                return;
            }

            try
            {
                IstBeschaeftigt = true;
                StatusMeldung = $"OCR wird wiederholt für '{dokument.Dateiname}'...";
                // The file's current modification time is read from disk just before the reset,
                // which receives it.
                var fi = new FileInfo(dokument.Dateipfad);

                // OCR-Status auf Ausstehend zurücksetzen
                await _db.OcrZuruecksetzenAsync(dokument.Dateipfad, fi.LastWriteTime);

                // Text extrahieren
                var ergebnis = await _ocr.ExtrahiereTextAsync(dokument.Dateipfad, CancellationToken.None);

                if (ergebnis.Erfolgreich)
                {
                    await _db.OcrErgebnisSpeichernAsync(
                        dokument.Id, ergebnis.Text, ergebnis.Seitenanzahl, "Verarbeitet");

                    // Dokument in Ergebnisliste aktualisieren
                    dokument.OcrText = ergebnis.Text;
                    // The snippet is the first 300 characters of the text: a 1,200-character
                    // result gives a 300-character snippet and a 120-character result is used
                    // whole. A null text leaves the snippet null, because the length comparison is
                    // then false.
                    dokument.OcrSnippet = ergebnis.Text?.Length > 300
                        ? ergebnis.Text[..300]
                        : ergebnis.Text;
                    // These assignments change the in-memory item in the result list directly; the
                    // search is not reloaded.
                    dokument.OcrStatus = "Verarbeitet";

                    // A balance of zero or less is treated as not reported and leaves the previous
                    // balance in place; the batch loop follows the same rule.
                    if (ergebnis.VerfuegbareSeiten > 0)
                    {
                        VerfuegbareSeiten = ergebnis.VerfuegbareSeiten;
                        AktualisiereGuthabenText();
                    }

                    StatusMeldung = $"✅ OCR erfolgreich: {ergebnis.Seitenanzahl} Seite(n) – '{dokument.Dateiname}'";
                }
                else
                {
                    // On failure the status and error text are stored with nulls for text and page
                    // count, and the in-memory item keeps its old text.
                    await _db.OcrErgebnisSpeichernAsync(dokument.Id, null, null, "Fehler", ergebnis.Fehler);
                    StatusMeldung = $"❌ OCR fehlgeschlagen: {ergebnis.Fehler}";
                }

                await LadeStatistikAsync();
            }
            catch (Exception ex)
            {
                StatusMeldung = "OCR-Fehler: " + ex.Message;
            }
            finally
            {
                // Only the busy flag is reset, because this command never changes
                // FortschrittProzent.
                IstBeschaeftigt = false;
            }
        }

        // ==========================================
        // SUCHE
        // ==========================================

        /// <summary>Führt die Suche aus</summary>
        [RelayCommand]
        private async Task SucheAusfuehrenAsync()
        {
            // Blank or whitespace input clears the hits without a query and leaves the status
            // message unchanged.
            if (string.IsNullOrWhiteSpace(Suchtext))
            {
                Suchergebnisse.Clear();
                return;
            }

            // Alte Suche abbrechen
            _suchCts?.Cancel();
            _suchCts?.Dispose();
            // The new source is stored before any await, so SucheAbbrechen targets this search
            // from the moment it starts.
            _suchCts = new CancellationTokenSource();

            try
            {
                IstBeschaeftigt = true;
                IstSucheAktiv = true;
                StatusMeldung = "Suche...";
                // IstBeschaeftigt is already true at this point, so this reset does not re-sort
                // the old hits in OnAktuellerSortierModusChanged; the fresh results are sorted
                // below instead.
                AktuellerSortierModus = SortierReihenfolge.GeaendertAbsteigend; // Zurück zum Standard-Modus

                var startzeit = DateTime.Now;
                // Asks for at most 500 hits, optionally limited to documents with notes, and
                // passes the token so that a cancel can end the query with
                // OperationCanceledException.
                var ergebnisse = await _db.SucheAsync(Suchtext, 500, NurNotizen, _suchCts.Token);
                // Measures only the database query; sorting and building the collection fall
                // outside the timed span.
                var dauer = DateTime.Now - startzeit;

                var sortierte = _suchService.Sortiere(ergebnisse, AktuellerSortierModus);
                // The sorted sequence is copied into a new collection, which replaces the previous
                // hits in a single assignment.
                Suchergebnisse = new ObservableCollection<Dokument>(sortierte);
                // A duration of 1234.4 ms is rounded to a whole number with the culture's group
                // separator, for example "1,234" or "1.234".
                StatusMeldung = $"{Suchergebnisse.Count} Treffer in {dauer.TotalMilliseconds:N0} ms";
            }
            catch (OperationCanceledException)
            {
                // Reached when the token is cancelled, whether by SucheAbbrechen or by a newer
                // search starting.
                StatusMeldung = "Suche abgebrochen";
            }
            catch (Exception ex)
            {
                StatusMeldung = "Suchfehler: " + ex.Message;
            }
            finally
            {
                IstBeschaeftigt = false;
                IstSucheAktiv = false;
            }
        }

        /// <summary>
        /// The generated command is enabled only while IstSucheAktiv is true; the attribute on that
        /// field refreshes the command state whenever the flag changes.
        /// </summary>
        [RelayCommand(CanExecute = nameof(IstSucheAktiv))]
        private void SucheAbbrechen()
        {
            _suchCts?.Cancel();
        }

        // ==========================================
        // DATEI SCANNEN
        // ==========================================

        [RelayCommand]
        private async Task VerzeichnisScannenAsync(string verzeichnis)
        {
            try
            {
                IstBeschaeftigt = true;
                var modus = MitUnterverzeichnissen ? "inkl. Unterverzeichnisse" : "nur dieses Verzeichnis";
                // The recursion choice is read from MitUnterverzeichnissen at the moment the
                // command runs, and the same value is stored with the folder below.
                StatusMeldung = $"Scanne {verzeichnis} ({modus})...";
                FortschrittProzent = 0;

                // Called without a token, so this scan cannot be cancelled from here. Per-file
                // progress arrives through OnScanFortschritt while this call is awaited.
                var ergebnis = await Task.Run(async () =>
                    await _scanner.ScanneVerzeichnisAsync(verzeichnis, MitUnterverzeichnissen));

                StatusMeldung = $"Scan abgeschlossen: {ergebnis.NeuHinzugefuegt} neu, {ergebnis.Aktualisiert} aktualisiert, {ergebnis.Uebersprungen} unverändert, {ergebnis.GeloeschtAusIndex} gelöscht";
                // The folder is stored only after a scan that returned without throwing, which
                // makes it part of later bulk refreshes.
                await _db.VerzeichnisSpeichernAsync(verzeichnis, MitUnterverzeichnissen);
                await LadeStatistikAsync();
            }
            catch (Exception ex)
            {
                StatusMeldung = "Scan-Fehler: " + ex.Message;
            }
            finally
            {
                IstBeschaeftigt = false;
                FortschrittProzent = 0;
            }
        }

        /// <summary>Fortschritt an den UI-Thread weiterleiten</summary>
        private void OnScanFortschritt(ScanFortschritt fortschritt)
        {
            // While a scan runs inside Task.Run, this event can arrive on a pool thread, so the
            // bound properties are set through the dispatcher. Invoke blocks the scanner until the
            // UI has applied each update.
            Application.Current.Dispatcher.Invoke(() =>
            {
                FortschrittProzent = fortschritt.ProzentFertig;
                FortschrittText = fortschritt.AktuelleDatei;
                StatusMeldung = $"Scanne: {fortschritt.Verarbeitet}/{fortschritt.Gesamt} " +
                               $"({fortschritt.NeuHinzugefuegt} neu, {fortschritt.Aktualisiert} aktualisiert)";
            });
        }

        // ==========================================
        // OCR
        // ==========================================

        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task OcrStartenAsync()
        {
            // Falls OCR gerade läuft: stoppen
            if (OcrLaeuft)
            {
                // The command allows concurrent executions so that a second click reaches this
                // branch while the first run is still awaiting. This branch only signals
                // cancellation and returns; the running loop stops at its next check.
                _ocrCts?.Cancel();
                return;
            }

            // ==========================================
            // ANMELDUNG PRÜFEN
            // ==========================================
            if (!_apiClient.IsAuthenticated())
            {
                // User ist nicht angemeldet
                var result = System.Windows.MessageBox.Show(
                    "Die OCR-Funktion erfordert einen kostenlosen Account.\n\n" +
                    "✅ 250 Gratis-Seiten bei der Registrierung\n" +
                    "✅ Keine Kreditkarte erforderlich\n" +
                    "✅ Registrierung dauert nur 1 Minute\n\n" +
                    "Möchten Sie sich jetzt anmelden oder registrieren?",
                    "OCR – Anmeldung erforderlich",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Information);

                // Answering No ends the command without showing the login dialog.
                if (result != System.Windows.MessageBoxResult.Yes)
                {
                    StatusMeldung = "OCR erfordert eine kostenlose Registrierung";
                    return;
                }

                // Login-Dialog anzeigen
                var loginSuccess = await ZeigeLoginDialogAsync();
                // ZeigeLoginDialogAsync returns true only when the dialog closes with a
                // DialogResult of true.
                if (!loginSuccess)
                {
                    StatusMeldung = "Anmeldung abgebrochen – OCR nicht verfügbar";
                    return;
                }
                // Refreshes the login flag and starts the balance query, so the displayed account
                // matches the new login before OCR begins.
                AktualisiereLoginStatus();
            }

            try
            {
                // A fresh source is created for each run inside the try, so the finally block
                // always disposes it.
                _ocrCts = new CancellationTokenSource();
                OcrLaeuft = true;
                StatusMeldung = "OCR läuft...";

                // At most 1000 pending documents are fetched for one run.
                var ausstehend = await _db.HoleAusstehendeOcrDokumenteAsync(1000);
                OcrGesamt = ausstehend.Count;
                OcrVerarbeitet = 0;
                var sitzungAbgelaufen = false;

                foreach (var dok in ausstehend)
                {
                    // Cancellation is checked once per document, so a stop takes effect after the
                    // current extraction returns, unless the extraction itself honours the token
                    // passed to it.
                    if (_ocrCts.Token.IsCancellationRequested) break;

                    FortschrittText = "OCR: " + dok.Dateiname;

                    // Unsupported types and missing files are recorded as skipped or failed
                    // without calling the OCR service; they still count as processed.
                    if (!OcrService.IstUnterstuetzt(dok.Dateipfad))
                    {
                        await _db.OcrErgebnisSpeichernAsync(
                            dok.Id, null, null, "Übersprungen", "Dateityp nicht unterstützt");
                    }
                    // Datei muss existieren
                    else if (!File.Exists(dok.Dateipfad))
                    {
                        await _db.OcrErgebnisSpeichernAsync(
                            dok.Id, null, null, "Fehler", "Datei nicht gefunden");
                    }
                    else
                    {
                        // The run's token is passed so the extraction can end early when the run
                        // is cancelled.
                        var ergebnis = await _ocr.ExtrahiereTextAsync(dok.Dateipfad, _ocrCts.Token);

                        if (ergebnis.Erfolgreich)
                        {
                            // Text speichern
                            await _db.OcrErgebnisSpeichernAsync(
                                dok.Id, ergebnis.Text, ergebnis.Seitenanzahl, "Verarbeitet");

                            // Guthaben aktualisieren wenn API-Antwort vorhanden
                            if (ergebnis.VerfuegbareSeiten > 0)
                            {
                                VerfuegbareSeiten = ergebnis.VerfuegbareSeiten;
                                AktualisiereGuthabenText();
                            }
                        }
                        else
                        {
                            // Sitzung abgelaufen → OCR-Queue stoppen
                            if (ergebnis.Fehler?.Contains("angemeldet") == true)
                            {
                                // An error text containing "angemeldet" is taken to mean an
                                // expired session. The login state is cleared and the loop stops
                                // without storing a result for this document, so it is not counted
                                // in OcrVerarbeitet.
                                StatusMeldung = "⚠️ OCR gestoppt – Sitzung abgelaufen, bitte neu anmelden";
                                IstAngemeldet = false;
                                GuthabenText = "Nicht angemeldet";
                                sitzungAbgelaufen = true;
                                // Cancelling here makes IsCancellationRequested true for the final
                                // message check, which is why sitzungAbgelaufen is tracked
                                // separately.
                                _ocrCts?.Cancel();
                                break;
                            }

                            // Any other failure is stored with its error text, and the loop moves
                            // on to the next document.
                            await _db.OcrErgebnisSpeichernAsync(
                                dok.Id, null, null, "Fehler", ergebnis.Fehler);
                        }
                    }

                    OcrVerarbeitet++;
                    // OcrGesamt is at least 1 whenever the loop body runs, so the division is
                    // defined; 3 of 12 documents gives 25.
                    FortschrittProzent = (double)OcrVerarbeitet / OcrGesamt * 100;
                }

                // After a stop caused by an expired session its re-login message stays.
                if (!sitzungAbgelaufen)
                    StatusMeldung = _ocrCts.Token.IsCancellationRequested
                        ? $"OCR abgebrochen nach {OcrVerarbeitet} Dokumenten"
                        : $"OCR abgeschlossen: {OcrVerarbeitet} Dokumente verarbeitet";

                await LadeStatistikAsync();
            }
            catch (Exception ex)
            {
                // An exception ends the whole run, while documents already stored keep their
                // results.
                StatusMeldung = "OCR-Fehler: " + ex.Message;
            }
            finally
            {
                // The finally block runs on every exit, so the toggle flag, progress display and
                // token source are always reset, and the next invocation starts a new run instead
                // of cancelling.
                OcrLaeuft = false;
                FortschrittText = "";
                FortschrittProzent = 0;
                _ocrCts?.Dispose();
                _ocrCts = null;
            }
        }

        // ==========================================
        // DOKUMENT ÖFFNEN
        // ==========================================

        [RelayCommand]
        private void DokumentOeffnen(Dokument? dokument)
        {
            // A null document or a missing file returns silently, without a status message.
            if (dokument == null) return;
            if (!File.Exists(dokument.Dateipfad)) return;

            // Without UseShellExecute, Process.Start would treat the document path as a program to
            // run and fail; with it, the shell opens the file in its associated application.
            try
            {
                // Mit Standardanwendung öffnen (wie Windows Explorer)
                Process.Start(new ProcessStartInfo
                {
                    FileName = dokument.Dateipfad,
                    UseShellExecute = true // Nutzt Windows-Dateiverknüpfung
                });
            }
            catch (Exception ex)
            {
                StatusMeldung = "Fehler beim Öffnen: " + ex.Message;
            }
        }

        /// <summary>Öffnet den Ordner in Windows Explorer und markiert die Datei</summary>
        [RelayCommand]
        private void OrdnerOeffnen(Dokument? dokument)
        {
            // Unlike DokumentOeffnen, there is no existence check here.
            if (dokument == null) return;

            try
            {
                // The quoted path inside the /select, argument makes Explorer open the containing
                // folder with the file highlighted, and keeps a path with spaces as a single
                // argument.
                Process.Start("explorer.exe", $"/select,\"{dokument.Dateipfad}\"");
            }
            catch (Exception ex)
            {
                StatusMeldung = "Fehler: " + ex.Message;
            }
        }

        // ==========================================
        // NOTIZEN
        // ==========================================

        [RelayCommand]
        private async Task KeywordsSpeichernAsync()
        {
            if (AusgewaehltesDokument == null) return;
            try
            {
                // Persists whatever the bound Keywords property currently holds; the editing
                // itself happens through binding.
                await _db.KeywordsSpeichernAsync(AusgewaehltesDokument.Id, AusgewaehltesDokument.Keywords);
                StatusMeldung = "Keywords gespeichert";
            }
            catch (Exception ex)
            {
                StatusMeldung = "Fehler beim Speichern: " + ex.Message;
            }
        }

        [RelayCommand]
        private async Task VorlageterminSpeichernAsync()
        {
            if (AusgewaehltesDokument == null) return;
            try
            {
                // Persists the selected document's Vorlagetermin as currently bound. A failure
                // only reports the message and leaves the in-memory value as edited.
                await _db.VorlageterminSpeichernAsync(AusgewaehltesDokument.Id, AusgewaehltesDokument.Vorlagetermin);
                StatusMeldung = "Vorlagetermin gespeichert";
            }
            catch (Exception ex)
            {
                StatusMeldung = "Fehler beim Speichern: " + ex.Message;
            }
        }

        // ==========================================
        // STATISTIKEN
        // ==========================================

        [RelayCommand]
        private async Task LadeStatistikAsync()
        {
            // Every failure is swallowed and the previous Statistik stays in place, so callers
            // that have already written a status message keep it.
            try { Statistik = await _db.HoleStatistikAsync(); }
            catch { /* Silent fail für Statistiken */ }
        }

        [RelayCommand]
        private async Task GuthabenAktualisierenAsync()
        {
            // Without a login, the current balance text is left as it is.
            if (!IstAngemeldet) return;

            try
            {
                // A successful query overwrites both balance and e-mail; a zero balance is
                // accepted here and shown as "Kein Guthaben 🔴".
                var userInfo = await _apiClient.GetUserInfoAsync();
                VerfuegbareSeiten = userInfo.VerfuegbareSeiten;
                BenutzerEmail = userInfo.Email;
                AktualisiereGuthabenText();
            }
            catch (ApiException ex) when (ex.StatusCode == 401)
            {
                // Token abgelaufen - Benutzer muss sich neu anmelden
                IstAngemeldet = false;
                // A 401 is treated as an expired token: only the login flag and the text change,
                // and the last balance number stays.
                GuthabenText = "Nicht angemeldet";
            }
            catch (Exception)
            {
                // Any other failure shows an error text and zeroes the balance, but leaves the
                // login flag unchanged.
                GuthabenText = "Fehler beim Laden";
                VerfuegbareSeiten = 0;
            }
        }

        /// <summary>Zeigt den Login-Dialog und wartet auf Rückmeldung.</summary>
        private async Task<bool> ZeigeLoginDialogAsync()
        {
            // Creates and shows the dialog on the UI thread through the dispatcher. ShowDialog
            // blocks inside that call until the window closes, and its nullable result counts as
            // success only when it is true.
            return await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var loginWindow = new LoginWindow(_apiClient, _tokenManager)
                {
                    Owner = Application.Current.MainWindow
                };
                var result = loginWindow.ShowDialog();
                return result == true;
            });
        }

        /// <summary>
        /// Prüft Login-Status und aktualisiert UI.
        /// </summary>
        public void AktualisiereLoginStatus()
        {
            IstAngemeldet = _apiClient.IsAuthenticated();
            if (IstAngemeldet)
            {
                // The balance query runs in the background without being awaited, so callers such
                // as the constructor return at once and the balance text fills in later.
                _ = Task.Run(async () =>
                {
                    try { await GuthabenAktualisierenAsync(); }
                    catch (Exception)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            // Runs only if an exception escapes GuthabenAktualisierenAsync; the
                            // fallback values are then set on the UI thread through the
                            // dispatcher.
                            GuthabenText = "Fehler beim Laden";
                            VerfuegbareSeiten = 0;
                        });
                    }
                });
            }
            else
            {
                // Not authenticated: the balance is zeroed without any query.
                GuthabenText = "Nicht angemeldet";
                VerfuegbareSeiten = 0;
            }
        }

        /// <summary>
        /// Chooses the text by threshold: 2500 becomes "2,500 Seiten" with culture-specific
        /// grouping, while 1000 and 250 stay plain. Values from 100 down to 1 get a warning mark,
        /// and 0 or less shows that no balance is left.
        /// </summary>
        private void AktualisiereGuthabenText()
        {
            if (VerfuegbareSeiten > 1000)
            {
                GuthabenText = $"{VerfuegbareSeiten:N0} Seiten";
            }
            else if (VerfuegbareSeiten > 100)
            {
                GuthabenText = $"{VerfuegbareSeiten} Seiten";
            }
            else if (VerfuegbareSeiten > 0)
            {
                GuthabenText = $"{VerfuegbareSeiten} Seiten ⚠️";
            }
            else
            {
                GuthabenText = "Kein Guthaben 🔴";
            }
        }

        /// <summary>
        /// Hook generated by the toolkit that runs after AktuellerSortierModus changes to a new
        /// value. The two Vorlagetermin modes switch the list source; every other mode only
        /// reorders what is already shown.
        /// </summary>
        partial void OnAktuellerSortierModusChanged(SortierReihenfolge value)
        {
            // Bei Vorlageterminen: Neue Liste der Dokumente mit Terminen laden
            if (value == SortierReihenfolge.VorlageAufsteigend ||
                value == SortierReihenfolge.VorlageAbsteigend)
            {
                // Started without awaiting because this hook is synchronous; the called method
                // handles its own errors and the busy flag.
                _ = LadeVorlageterminListeAsync(value);
                return;
            }

            // Bei anderen Sortierungen: Einfach sortieren
            if (!IstBeschaeftigt)
            {
                // Skipped while busy, so a search that resets the mode does not re-sort the old
                // hits it is about to replace.
                SortiereErgebnisse();
            }
        }

        /// <summary>Lädt alle Dokumente mit Vorlageterminen und sortiert sie.</summary>
        private async Task LadeVorlageterminListeAsync(SortierReihenfolge reihenfolge)
        {
            try
            {
                IstBeschaeftigt = true;
                // Loads every document that has a date, without using the current search text, so
                // the previous hits are replaced rather than filtered.
                var terminDokumente = await _db.HoleVorlageterminDokumenteAsync();

                // Sortieren nach gewähltem Modus
                var sortierte = _suchService.Sortiere(terminDokumente, reihenfolge);
                Suchergebnisse = new ObservableCollection<Dokument>(sortierte);

                // Reports the count after replacement, so an empty date list shows zero documents
                // and an empty result list.
                StatusMeldung = $"{Suchergebnisse.Count} Dokument(e) auf Termin";
            }
            catch (Exception ex)
            {
                StatusMeldung = "Fehler: " + ex.Message;
            }
            finally
            {
                IstBeschaeftigt = false;
            }
        }

        /// <summary>Sortiert aktuelle Suchergebnisse nach gewähltem Modus.</summary>
        private void SortiereErgebnisse()
        {
            // With no hits there is nothing to reorder, and the existing collection instance
            // stays.
            if (Suchergebnisse.Count == 0)
                return;

            // Sorts the current hits by the current mode; the following assignment raises the
            // change notification for Suchergebnisse, so the bound list picks up the new instance.
            var sortierte = _suchService.Sortiere(Suchergebnisse, AktuellerSortierModus);
            // ObservableCollection neu aufbauen (statt Clear+Add → sauberer Neusortierung im UI)
            Suchergebnisse = new ObservableCollection<Dokument>(sortierte);
        }
    }
}
