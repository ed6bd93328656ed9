/*
 * Turns local documents into preview output: .docx, .xlsx, .xls and .txt files become complete
 * HTML pages, and images become a rotated temporary JPEG. KonvertiereZuHtml picks a converter by
 * file extension. Each converter builds a body fragment and wraps it in HtmlTemplate through
 * string.Format, or returns FehlerHtml with the exception message, so an unreadable file yields an
 * error page instead of an exception. Both spreadsheet paths render each sheet as a title plus a
 * table whose first written row uses header cells. BildZuTempDatei is the only stateful method: it
 * remembers its last temp file and deletes it on the next call.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Mammoth;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;

namespace DokuSuche.Services
{
    /// <summary>
    /// Konvertiert Office-Dateien (.docx, .xlsx, .xls) und Textdateien in HTML für die WebView2-Vorschau.
    /// </summary>
    public class VorschauService
    {
        /// <summary>
        /// Used as a string.Format pattern with the body as argument {0}, which is why every
        /// literal CSS brace is doubled; a single brace here would make Format throw. Body text
        /// goes in as an argument, so braces inside converted documents need no escaping.
        /// </summary>
        private const string HtmlTemplate = @"<!DOCTYPE html>
<html>
<head>
    <meta charset=""utf-8""/>
    <style>
        body {{
            font-family: Segoe UI, Arial, sans-serif;
            font-size: 13px;
            line-height: 1.6;
            margin: 24px;
            color: #212121;
            background: #fff;
        }}
        h1, h2, h3, h4 {{ color: #1565C0; margin-top: 1.2em; }}
        table {{
            border-collapse: collapse;
            width: 100%;
            font-size: 12px;
            margin-bottom: 24px;
        }}
        th {{
            background: #1565C0;
            color: white;
            padding: 6px 10px;
            text-align: left;
            font-weight: 600;
            border: 1px solid #1565C0;
        }}
        td {{
            padding: 5px 10px;
            border: 1px solid #ddd;
            vertical-align: top;
        }}
        tr:nth-child(even) td {{ background: #f5f5f5; }}
        tr:hover td {{ background: #e3f2fd; }}
        .blatt-titel {{
            font-size: 14px;
            font-weight: bold;
            color: #1565C0;
            margin: 16px 0 8px 0;
            padding: 4px 0;
            border-bottom: 2px solid #1565C0;
        }}
        .fehler {{
            color: #c62828;
            background: #ffebee;
            padding: 16px;
            border-radius: 4px;
            border-left: 4px solid #c62828;
        }}
        img {{
            max-width: 100%;
            height: auto;
            display: block;
            margin: 0 auto;
        }}
    </style>
</head>
<body>
    {0}
</body>
</html>";

        // Temporäre Bilddatei (nach Rotation) – wird bei jeder neuen Vorschau neu geschrieben
        private string? _tempBildPfad;

        /// <summary>
        /// Wärmt statische Constructors & JIT für Mammoth + MemoryStream auf.
        /// </summary>
        public void WarmUp()
        {
            // Constructing a converter and a stream once runs their type initialization before the
            // first real preview; any failure is swallowed.
            try
            {
                _ = new Mammoth.DocumentConverter();
                _ = new MemoryStream();
            }
            catch
            {
                // Warm-Up darf nie die App blockieren
            }
        }

        /// <summary>
        /// Konvertiert eine Datei je nach Endung zu HTML für die Vorschau.
        /// Gibt null zurück, wenn das Format nicht unterstützt wird.
        /// </summary>
        public string? KonvertiereZuHtml(string dateipfad)
        {
            // Lowercasing sends ".DOCX" and ".docx" to the same branch. Any other extension,
            // including ".doc" and image files, yields null.
            var ext = Path.GetExtension(dateipfad).ToLowerInvariant();
            return ext switch
            {
                ".docx" => DocxZuHtml(dateipfad),
                ".xlsx" => XlsxZuHtml(dateipfad),
                ".xls"  => XlsZuHtml(dateipfad),
                ".txt"  => TxtZuHtml(dateipfad),
                _       => null
            };
        }

        // ═══════════════════════════════════════════════════════════════════
        // WORD (.docx) → HTML mit Mammoth
        // Mammoth konvertiert .docx kostenlos und vollständig offline.
        // ═══════════════════════════════════════════════════════════════════
        private string DocxZuHtml(string dateipfad)
        {
            try
            {
                var converter = new DocumentConverter();
                // Mammoth returns a result whose Value holds the HTML body fragment; any messages
                // it reports alongside are not used.
                var ergebnis = converter.ConvertToHtml(dateipfad);
                var html = ergebnis.Value;

                // A conversion that produces only whitespace gets an explanatory error page
                // instead of a blank one.
                if (string.IsNullOrWhiteSpace(html))
                    return FehlerHtml("Das Dokument enthält keinen darstellbaren Inhalt.");

                return string.Format(HtmlTemplate, html);
            }
            catch (Exception ex)
            {
                return FehlerHtml("Fehler beim Lesen der Word-Datei: " + ex.Message);
            }
        }

        // ═══════════════════════════════════════════════════════════════════
        // EXCEL (.xlsx) → HTML mit Tabelle
        // Liest alle Tabellenblätter und konvertiert sie zu HTML-<table>.
        // ═══════════════════════════════════════════════════════════════════
        private string XlsxZuHtml(string dateipfad)
        {
            try
            {
                using var doc = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(dateipfad, false);
                var wbPart = doc.WorkbookPart;
                if (wbPart == null)
                    return FehlerHtml("Die Excel-Datei konnte nicht geöffnet werden.");

                // Shared strings are flattened into an array so HoleZellwert can look up a cell's
                // index by position. A workbook without this part gives an empty array, and then
                // shared-string cells show their raw index.
                var sharedStrings = wbPart.SharedStringTablePart?.SharedStringTable
                    .Elements<DocumentFormat.OpenXml.Spreadsheet.SharedStringItem>()
                    .Select(s => s.InnerText)
                    .ToArray() ?? Array.Empty<string>();

                // Maps each sheet's relationship id to its display name, because worksheet parts
                // carry no name of their own. Two sheets with the same id, or two both missing one
                // and mapping to "", make ToDictionary throw, which ends in the error page.
                var alleBlaetter = wbPart.Workbook
                    .Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>()
                    .ToDictionary(
                        s => s.Id?.Value ?? "",
                        s => s.Name?.Value ?? "Tabelle");

                var sb = new StringBuilder();
                int blattNr = 0;

                foreach (var wsPart in wbPart.WorksheetParts)
                {
                    var relId = wbPart.GetIdOfPart(wsPart);
                    // Parts missing from the map are named "Tabelle 1", "Tabelle 2" and so on;
                    // only these unnamed sheets are counted.
                    var blattName = alleBlaetter.TryGetValue(relId, out var n)
                        ? n
                        : $"Tabelle {++blattNr}";

                    var ws = wsPart.Worksheet;
                    var sheetData = ws.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.SheetData>();
                    if (sheetData == null) continue;

                    var zeilen = sheetData.Elements<DocumentFormat.OpenXml.Spreadsheet.Row>().ToList();
                    // A sheet with no SheetData or no rows gets neither a title nor a table.
                    if (zeilen.Count == 0) continue;

                    sb.AppendLine($"<div class='blatt-titel'>📊 {WebUtility.HtmlEncode(blattName)}</div>");
                    sb.AppendLine("<table>");

                    // The first row that has cells is written with th and later rows with td. Rows
                    // without cells are skipped before the flag changes, so they never become the
                    // header.
                    bool ersteZeile = true;
                    foreach (var zeile in zeilen)
                    {
                        var zellen = zeile.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>().ToList();
                        if (zellen.Count == 0) continue;

                        sb.Append("<tr>");

                        // Zellen in Spalteneihen aufteilen (A=1, B=2, ...)
                        var maxSpalte = zellen
                            .Select(c => SpalteIndex(c.CellReference?.Value))
                            .DefaultIfEmpty(0)
                            .Max();

                        // Cells are keyed by column index because stored rows can omit empty
                        // cells. For example, cells at A3 and C3 give keys 1 and 3, and the loop
                        // below writes an empty cell for column 2. A second cell with the same
                        // index makes ToDictionary throw.
                        var zellWerte = zellen.ToDictionary(
                            c => SpalteIndex(c.CellReference?.Value),
                            c => HoleZellwert(c, sharedStrings));

                        // Runs up to this row's own highest column, so rows in one table can
                        // differ in width. If no cell in the row has a reference, the maximum is
                        // 0: an empty tr is written and the header flag is still cleared.
                        for (int s = 1; s <= maxSpalte; s++)
                        {
                            var wert = zellWerte.TryGetValue(s, out var w) ? w : "";
                            var encoded = WebUtility.HtmlEncode(wert);
                            if (ersteZeile)
                                sb.Append($"<th>{encoded}</th>");
                            else
                                sb.Append($"<td>{encoded}</td>");
                        }

                        sb.AppendLine("</tr>");
                        ersteZeile = false;
                    }

                    sb.AppendLine("</table>");
                }

                if (sb.Length == 0)
                    return FehlerHtml("Die Excel-Datei enthält keine darstellbaren Daten.");

                return string.Format(HtmlTemplate, sb.ToString());
            }
            catch (Exception ex)
            {
                return FehlerHtml("Fehler beim Lesen der Excel-Datei: " + ex.Message);
            }
        }

        // ═══════════════════════════════════════════════════════════════════
        // ALTES EXCEL (.xls) → NPOI → HTML
        // Liest Binär-Excel (97-2003) mit der kostenlosen NPOI-Bibliothek.
        // Funktioniert plug & play ohne Microsoft Office.
        // ═══════════════════════════════════════════════════════════════════
        private string XlsZuHtml(string dateipfad)
        {
            try
            {
                using var fs = new System.IO.FileStream(dateipfad, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                var workbook = new NPOI.HSSF.UserModel.HSSFWorkbook(fs);
                var sb = new StringBuilder();

                for (int si = 0; si < workbook.NumberOfSheets; si++)
                {
                    var sheet = workbook.GetSheetAt(si);
                    if (sheet == null || sheet.LastRowNum < 0) continue;

                    var blattName = WebUtility.HtmlEncode(workbook.GetSheetName(si));
                    sb.AppendLine($"<div class='blatt-titel'>📊 {blattName}</div>");
                    sb.AppendLine("<table>");

                    bool ersteZeile = true;
                    // LastRowNum is the zero-based index of the last row, so the loop is
                    // inclusive. GetRow returns null for rows that were never stored, and those
                    // are skipped.
                    for (int r = 0; r <= sheet.LastRowNum; r++)
                    {
                        var zeile = sheet.GetRow(r);
                        if (zeile == null) continue;

                        // Prüfen ob Zeile nicht leer ist
                        bool nichtLeer = false;
                        // The row is built separately so it can be dropped if every cell turns out
                        // blank.
                        var sbZeile = new StringBuilder("<tr>");
                        // LastCellNum is one past the last cell index, hence the - 1. A row with
                        // no cells reports -1, so the loop does not run. Missing cells come back
                        // null and render empty.
                        for (int c = 0; c <= zeile.LastCellNum - 1; c++)
                        {
                            var wert = HoleNpoiZellwert(zeile.GetCell(c));
                            if (!string.IsNullOrWhiteSpace(wert)) nichtLeer = true;
                            var encoded = WebUtility.HtmlEncode(wert);
                            sbZeile.Append(ersteZeile ? $"<th>{encoded}</th>" : $"<td>{encoded}</td>");
                        }
                        sbZeile.Append("</tr>");

                        // The first stored row is always kept, even if blank, so the table has a
                        // header. Later rows are kept only if at least one value is not
                        // whitespace.
                        if (nichtLeer || ersteZeile)
                        {
                            sb.AppendLine(sbZeile.ToString());
                            ersteZeile = false;
                        }
                    }

                    sb.AppendLine("</table>");
                }

                // Each visited sheet appends a title, so this is empty only when the workbook
                // yields no sheets.
                if (sb.Length == 0)
                    return FehlerHtml("Die Excel-Datei enthält keine darstellbaren Daten.");

                return string.Format(HtmlTemplate, sb.ToString());
            }
            catch (Exception ex)
            {
                return FehlerHtml("Fehler beim Lesen der Excel-Datei (XLS): " + ex.Message);
            }
        }

        /// <summary>Liest den Wert einer NPOI-Zelle als String.</summary>
        private static string HoleNpoiZellwert(NPOI.SS.UserModel.ICell? zelle)
        {
            if (zelle == null) return string.Empty;
            // Date-formatted numbers become dd.MM.yyyy, and other numbers use the current culture,
            // so 1234.5 shows as "1234,5" under a German culture. Booleans become "Ja" or "Nein".
            // Formulas show their cached result, which is not recalculated; error and blank
            // results give "".
            return zelle.CellType switch
            {
                NPOI.SS.UserModel.CellType.String  => zelle.StringCellValue,
                NPOI.SS.UserModel.CellType.Numeric =>
                    NPOI.SS.UserModel.DateUtil.IsCellDateFormatted(zelle)
                        ? zelle.DateCellValue?.ToString("dd.MM.yyyy") ?? ""
                        : zelle.NumericCellValue.ToString(),
                NPOI.SS.UserModel.CellType.Boolean => zelle.BooleanCellValue ? "Ja" : "Nein",
                NPOI.SS.UserModel.CellType.Formula =>
                    zelle.CachedFormulaResultType == NPOI.SS.UserModel.CellType.String
                        ? zelle.StringCellValue
                        : zelle.CachedFormulaResultType == NPOI.SS.UserModel.CellType.Numeric
                            ? zelle.NumericCellValue.ToString()
                            : zelle.CachedFormulaResultType == NPOI.SS.UserModel.CellType.Boolean
                                ? zelle.BooleanCellValue ? "Ja" : "Nein"
                                : "",
                _ => ""
            };
        }

        // ════════════════════════════════════════════════════════════════════
        // TEXT (.txt) → HTML (UTF-8)
        // ════════════════════════════════════════════════════════════════════
        private string TxtZuHtml(string dateipfad)
        {
            try
            {
                // Bytes are decoded as UTF-8 unless a byte order mark names another Unicode
                // encoding; invalid sequences become replacement characters.
                var text = File.ReadAllText(dateipfad, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(text))
                    return FehlerHtml("Die Textdatei enthält keinen darstellbaren Inhalt.");

                // Encoded before wrapping, so text like "<script>" appears literally. pre-wrap
                // keeps the file's line breaks while still wrapping long lines.
                var encoded = WebUtility.HtmlEncode(text);
                var dateiname = WebUtility.HtmlEncode(Path.GetFileName(dateipfad));
                var html = $"<p style=\"color:#666; font-size:11px; margin-bottom:8px;\">{dateiname}</p>\n" +
                           $"<pre style=\"white-space:pre-wrap; word-break:break-word; font-family:Consolas, monospace; font-size:13px;\">{encoded}</pre>";
                return string.Format(HtmlTemplate, html);
            }
            catch (Exception ex)
            {
                return FehlerHtml("Fehler beim Lesen der Textdatei: " + ex.Message);
            }
        }

        // ═══════════════════════════════════════════════════════════════════
        // BILD – WPF Image Control
        // Dreht automatisch anhand der Exif-Orientierung.
        // ═══════════════════════════════════════════════════════════════════

        /// <summary>
        /// Lädt ein Bild, wendet Exif-Rotation an und speichert es als
        /// temporäre JPEG -Datei. Gibt den Pfad zurück (fürs WPF-Image-Control).
        /// </summary>
        public string? BildZuTempDatei(string dateipfad)
        {
            try
            {
                // Loaded with System.Drawing; the using disposes the image, and with it the lock
                // it holds on the file, when the method returns.
                using var img = System.Drawing.Image.FromFile(dateipfad);

                // ── Exif-Orientierung lesen ────────────────────────────────────
                if (img.PropertyIdList.Contains(0x112))
                {
                    // Tag 0x112 is the Exif orientation, and only its first byte is read. Values
                    // 3, 6 and 8 map to the 180°, 90° and 270° clockwise turns that bring the
                    // image upright. Every other value, including the mirrored ones, leaves the
                    // image unchanged.
                    int orientation = img.GetPropertyItem(0x112).Value[0];
                    var rot = orientation switch
                    {
                        3  => System.Drawing.RotateFlipType.Rotate180FlipNone,
                        6  => System.Drawing.RotateFlipType.Rotate90FlipNone,
                        8  => System.Drawing.RotateFlipType.Rotate270FlipNone,
                        _ => System.Drawing.RotateFlipType.RotateNoneFlipNone,
                    };
                    if (rot != System.Drawing.RotateFlipType.RotateNoneFlipNone)
                        img.RotateFlip(rot);
                }

                // ── Alte Temp-Datei aufräumen ──────────────────────────────────
                if (_tempBildPfad != null && File.Exists(_tempBildPfad))
                {
                    // A failed delete, for instance while the file is still open elsewhere, is
                    // ignored so the new preview is still written.
                    try { File.Delete(_tempBildPfad); } catch { /* ignorieren */ }
                }

                // ── Temp-Datei schreiben ───────────────────────────────────────
                _tempBildPfad = Path.Combine(
                    Path.GetTempPath(),
                    $"dokusuche_preview_{Guid.NewGuid():N}.jpg");

                // A fresh GUID name per call keeps the new file from colliding with the one just
                // deleted. The path is stored before saving, so even a failed save leaves it for
                // the next call's cleanup.
                img.Save(_tempBildPfad, System.Drawing.Imaging.ImageFormat.Jpeg);

                return _tempBildPfad;
            }
            catch
            {
                return null;
            }
        }

        // ── Hilfsmethoden ──────────────────────────────────────────────────

        private static string FehlerHtml(string meldung) =>
            string.Format(HtmlTemplate, $"<div class='fehler'>⚠️ {WebUtility.HtmlEncode(meldung)}</div>");

        /// <summary>
        /// For a shared-string cell the stored text is an index, so DataType s with value "4"
        /// returns sharedStrings[4]. Numbers, booleans and formula results come back as their raw
        /// stored text. A non-numeric or too-large index also returns the raw value.
        /// </summary>
        private static string HoleZellwert(
            DocumentFormat.OpenXml.Spreadsheet.Cell zelle,
            string[] sharedStrings)
        {
            // Inline-string cells keep their text in <is> and have no cell value.
            var wert = zelle.CellValue?.Text ?? zelle.InlineString?.InnerText;
            if (wert == null) return string.Empty;

            // Shared String → Index nachschlagen
            if (zelle.DataType?.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString
                && int.TryParse(wert, out var idx)
                && idx < sharedStrings.Length)
            {
                return sharedStrings[idx];
            }

            return wert;
        }

        /// <summary>
        /// Wandelt eine Excel-Zellreferenz wie "AB12" in einen 1-basierten Spaltenindex um (A=1, B=2 ... AA=27 ...).
        /// </summary>
        private static int SpalteIndex(string? zellReferenz)
        {
            if (string.IsNullOrEmpty(zellReferenz)) return 0;
            // Only the leading letters count: "AB12" gives "AB", and a reference starting with a
            // digit gives "" and therefore 0.
            var spalte = new string(zellReferenz.TakeWhile(char.IsLetter).ToArray());
            // Base 26 with digits 1 to 26: for "AB", acc becomes 0·26 + 1 = 1, then 1·26 + 2 = 28.
            // ToUpper makes "ab12" give the same result.
            return spalte.Aggregate(0, (acc, c) => acc * 26 + (char.ToUpper(c) - 'A' + 1));
        }
    }
}
