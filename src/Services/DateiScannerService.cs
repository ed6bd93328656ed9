/*
 * Indexes the files under a folder into the database. It gathers the files whose extension is
 * configured, then handles each one: a new file becomes a document with path-derived search text
 * and a SHA-256 hash; a known file whose stored change time differs by more than 2 seconds has its
 * OCR reset; any other known file is skipped. After each file, whether it succeeded or failed, a
 * progress event fires, and per-file errors are collected in the result instead of stopping the
 * scan. Cancellation is checked between files, and the database clean-up of missing files runs
 * after the loop even when the scan was cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DokuSuche.Models;

namespace DokuSuche.Services
{
    // Durchsucht Verzeichnisse und legt die Einträge in der Datenbank an bzw. aktualisiert sie
    public class DateiScannerService
    {
        private readonly DatenbankService _db;
        /// <summary>
        /// The extensions must include the dot that Path.GetExtension returns, for example ".pdf".
        /// They are compared without regard to case.
        /// </summary>
        private readonly HashSet<string> _unterstuetzteErweiterungen;
        /// <summary>
        /// This prefix is cut off each file path before its search text is built.
        /// </summary>
        private readonly string _basisVerzeichnis;

        /// <summary>
        /// Raised synchronously on the scanning thread, once per processed file.
        /// </summary>
        public event Action<ScanFortschritt>? FortschrittAktualisiert;

        public DateiScannerService(DatenbankService db, IEnumerable<string> unterstuetzteErweiterungen, string basisVerzeichnis)
        {
            _db = db;
            _unterstuetzteErweiterungen = new HashSet<string>(
                unterstuetzteErweiterungen.Select(e => e.ToLowerInvariant()),
                StringComparer.OrdinalIgnoreCase);
            _basisVerzeichnis = basisVerzeichnis;
        }

        public async Task<ScanErgebnis> ScanneVerzeichnisAsync(
            string verzeichnis,
            bool mitUnterverzeichnissen = true,
            CancellationToken cancellationToken = default)
        {
            var ergebnis = new ScanErgebnis();

            // A missing folder returns zero counts with Fehler set, and no database clean-up runs.
            if (!Directory.Exists(verzeichnis))
            {
                ergebnis.Fehler = $"Verzeichnis existiert nicht: {verzeichnis}";
                return ergebnis;
            }

            // Unreadable subfolders are skipped instead of ending the whole scan; hidden and
            // system files are still included, as with a plain SearchOption.
            var suchoption = new EnumerationOptions
            {
                RecurseSubdirectories = mitUnterverzeichnissen,
                IgnoreInaccessible = true,
                AttributesToSkip = 0
            };

            // Alle Dateien mit unterstützten Erweiterungen sammeln
            var dateien = Directory.EnumerateFiles(verzeichnis, "*.*", suchoption)
                .Where(f => _unterstuetzteErweiterungen.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .ToList();

            // This is fixed before the loop and is reported as Gesamt in every progress event.
            ergebnis.GefundeneDateien = dateien.Count;
            int verarbeitet = 0;

            foreach (var dateipfad in dateien)
            {
                // Checked once per file. A cancelled scan throws nothing and keeps the counts
                // gathered so far.
                if (cancellationToken.IsCancellationRequested)
                {
                    ergebnis.Abgebrochen = true;
                    break;
                }

                try
                {
                    var existiert = await _db.ExistiertAsync(dateipfad);

                    if (existiert)
                    {
                        // Prüfen ob Datei geändert wurde
                        var bekannteZeit = await _db.HoleDateiGeaendertAmAsync(dateipfad);
                        // Compared against the stored time. A stored null counts as changed.
                        var aktuelleZeit = new FileInfo(dateipfad).LastWriteTime;

                        // The 2-second tolerance absorbs small gaps such as lost fractions of a
                        // second. For example, stored 10:00:00 against a file time of 10:00:01.5
                        // gives 1.5 s, so the file is skipped; 10:00:03 would reset OCR.
                        if (bekannteZeit == null || Math.Abs((bekannteZeit.Value - aktuelleZeit).TotalSeconds) > 2)
                        {
                            // Datei wurde geändert → OCR zurücksetzen
                            await _db.OcrZuruecksetzenAsync(dateipfad, aktuelleZeit);
                            ergebnis.Aktualisiert++;
                        }
                        else
                        {
                            ergebnis.Uebersprungen++;
                        }
                    }
                    else
                    {
                        // Neues Dokument anlegen
                        var dokument = ErstelleDokumentAusDatei(dateipfad);
                        await _db.DokumentSpeichernAsync(dokument);
                        ergebnis.NeuHinzugefuegt++;
                    }
                }
                catch (Exception ex)
                {
                    // Fehler starts as null, so the first error gives "\npath: message" and later
                    // errors append further lines. An exception always comes before any counter is
                    // increased, so each file adds to exactly one of new, updated, skipped or
                    // failed.
                    ergebnis.Fehler += $"\n{dateipfad}: {ex.Message}";
                    ergebnis.FehlerAnzahl++;
                }

                // Failed files count as processed too, so Verarbeitet reaches Gesamt unless the
                // scan is cancelled.
                verarbeitet++;
                FortschrittAktualisiert?.Invoke(new ScanFortschritt
                {
                    AktuelleDatei = Path.GetFileName(dateipfad),
                    Verarbeitet = verarbeitet,
                    Gesamt = dateien.Count,
                    NeuHinzugefuegt = ergebnis.NeuHinzugefuegt,
                    Aktualisiert = ergebnis.Aktualisiert
                });
            }

            // Gelöschte Dateien bereinigen
            ergebnis.GeloeschtAusIndex = await _db.BereinigeFehlendeDateienAsync();

            return ergebnis;
        }

        /// <summary>
        /// Every new document starts with OCR status "Ausstehend". Its size, dates and hash are
        /// read from disk at this moment.
        /// </summary>
        private Dokument ErstelleDokumentAusDatei(string dateipfad)
        {
            var info = new FileInfo(dateipfad);
            return new Dokument
            {
                Dateipfad = dateipfad,
                Dateiname = info.Name,
                Ordnerpfad = info.DirectoryName ?? "",
                PfadSuchtext = ErstellePfadSuchtext(dateipfad),
                DateiGroesse = info.Length,
                DateiErstelltAm = info.CreationTime,
                DateiGeaendertAm = info.LastWriteTime,
                DateiHash = BerechneHash(dateipfad),
                OcrStatus = "Ausstehend"
            };
        }

        /// <summary>
        /// Erstellt einen durchsuchbaren Text aus dem Dateipfad.
        /// z.B: "Kunden/Mueller/Rechnung_2024.pdf" → "Kunden Mueller Rechnung 2024"
        /// </summary>
        private string ErstellePfadSuchtext(string dateipfad)
        {
            var relativerPfad = dateipfad;
            // The prefix match ignores case. A file outside the base folder keeps its full path.
            if (dateipfad.StartsWith(_basisVerzeichnis, StringComparison.OrdinalIgnoreCase))
            {
                relativerPfad = dateipfad.Substring(_basisVerzeichnis.Length);
            }

            // Extension entfernen, Pfad normalisieren
            relativerPfad = Path.ChangeExtension(relativerPfad, null);
            // Worked example: with base "C:\Docs" and file
            // "C:\Docs\Kunden\Mueller\Rechnung_2024.pdf", the path becomes
            // "\Kunden\Mueller\Rechnung_2024" and then " Kunden Mueller Rechnung 2024". Dots left
            // in the name become spaces, so "v1.2.pdf" gives "v1 2".
            var text = relativerPfad
                .Replace('\\', ' ')
                .Replace('/', ' ')
                .Replace('-', ' ')
                .Replace('_', ' ')
                .Replace(',', ' ')
                .Replace(';', ' ')
                .Replace('.', ' ');

            // Runs of whitespace collapse to one space, and the edges are trimmed.
            return Regex.Replace(text, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Reads the whole file and returns 64 uppercase hex characters. Any read failure, such as
        /// a locked file, gives "".
        /// </summary>
        private static string BerechneHash(string dateipfad)
        {
            try
            {
                using var stream = File.OpenRead(dateipfad);
                using var sha256 = SHA256.Create();
                var hash = sha256.ComputeHash(stream);
                return Convert.ToHexString(hash);
            }
            catch
            {
                return "";
            }
        }
    }

    public class ScanFortschritt
    {
        public string AktuelleDatei { get; set; } = "";
        public int Verarbeitet { get; set; }
        public int Gesamt { get; set; }
        public int NeuHinzugefuegt { get; set; }
        public int Aktualisiert { get; set; }
        /// <summary>
        /// For example, 3 of 12 gives 25. A Gesamt of 0 gives 0 instead of a division by zero.
        /// </summary>
        public double ProzentFertig => Gesamt > 0 ? (double)Verarbeitet / Gesamt * 100 : 0;
    }

    public class ScanErgebnis
    {
        public int GefundeneDateien { get; set; }
        public int NeuHinzugefuegt { get; set; }
        public int Aktualisiert { get; set; }
        public int Uebersprungen { get; set; }
        public int GeloeschtAusIndex { get; set; }
        public int FehlerAnzahl { get; set; }
        public bool Abgebrochen { get; set; }
        public string? Fehler { get; set; }
    }
}
