/*
 * Turns a document file into plain text and a page count, returned as an OcrErgebnis.
 * ExtrahiereTextAsync chooses the route by file extension. .docx, .xlsx, .xls and .txt files are
 * read locally with OpenXml, NPOI or System.IO, and every other extension goes to the ApiClient
 * after a health check and a login check. Each extraction method catches its own exceptions and
 * reports them through Fehler, leaving Erfolgreich false. The static IstUnterstuetzt and
 * BrauchtGuthaben let callers check a path before extraction.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Spreadsheet;
using NPOI.HSSF.UserModel;
using DokuSuche.Models;

namespace DokuSuche.Services;

/// <summary>
/// OCR-Service für DokuSuche Lite.
/// Ruft die zentrale API auf.
/// </summary>
public class OcrService
{
    private readonly ApiClient _apiClient;

    public OcrService(ApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    /// <summary>
    /// Extrahiert Text aus einem Dokument (PDF oder Bild) via API.
    /// </summary>
    public async Task<OcrErgebnis> ExtrahiereTextAsync(string dateipfad, CancellationToken cancellationToken = default)
    {
        // The extension is lower-cased, so "Bericht.DOCX" gives ".docx" and takes the Word route;
        // a path without an extension gives an empty string and falls through to the API, like any
        // extension not listed here.
        var extension = Path.GetExtension(dateipfad).ToLowerInvariant();

        // Word .docx - lokal (KOSTENLOS)
        if (extension == ".docx")
        {
            return ExtrahiereTextAusWord(dateipfad);
        }

        // Excel .xlsx - lokal (KOSTENLOS)
        if (extension == ".xlsx")
        {
            return ExtrahiereTextAusXlsx(dateipfad);
        }

        // Excel .xls - lokal (KOSTENLOS)
        if (extension == ".xls")
        {
            return ExtrahiereTextAusXls(dateipfad);
        }

        // TXT - lokal (KOSTENLOS)
        if (extension == ".txt")
        {
            return ExtrahiereTextAusTxt(dateipfad);
        }

        // PDF und Bilder - über API
        return await ExtrahiereTextMitApiAsync(dateipfad, cancellationToken);
    }

    /// <summary>
    /// OCR mit zentraler API.
    /// </summary>
    private async Task<OcrErgebnis> ExtrahiereTextMitApiAsync(string dateipfad, CancellationToken cancellationToken)
    {
        // The result starts with Erfolgreich false, so every early return below carries only a
        // Fehler message and no text.
        var ergebnis = new OcrErgebnis();

        try
        {
            // API erreichbar?
            var apiVerfuegbar = await _apiClient.HealthCheckAsync(cancellationToken);
            // The health check runs before the login check and before the file is read, so an
            // unreachable API returns without touching the disk.
            if (!apiVerfuegbar)
            {
                ergebnis.Fehler = "API nicht erreichbar - OCR wird später nachgeholt";
                return ergebnis;
            }

            // Eingeloggt?
            if (!_apiClient.IsAuthenticated())
            {
                ergebnis.Fehler = "Nicht angemeldet - bitte einloggen für OCR";
                return ergebnis;
            }

            // Datei lesen
            byte[] fileData;
            // Read failures get their own message and return here instead of reaching the general
            // catch at the end.
            try
            {
                fileData = await File.ReadAllBytesAsync(dateipfad, cancellationToken);
            }
            catch (Exception ex)
            {
                ergebnis.Fehler = "Datei konnte nicht gelesen werden: " + ex.Message;
                return ergebnis;
            }

            // API aufrufen
            var ocrResponse = await _apiClient.AnalyzeDocumentAsync(
                fileData,
                Path.GetFileName(dateipfad),
                cancellationToken);

            // When the backend reports failure, its own message is used; a fixed text is used only
            // when Message is null.
            if (!ocrResponse.Success)
            {
                ergebnis.Fehler = ocrResponse.Message ?? "OCR fehlgeschlagen (Backend success=false)";
                return ergebnis;
            }

            // Text and both page values are copied only from a successful response;
            // VerbrauchteSeiten is not set on this route and keeps its default.
            ergebnis.Text = ocrResponse.Text;
            ergebnis.Seitenanzahl = ocrResponse.Seitenanzahl;
            ergebnis.VerfuegbareSeiten = ocrResponse.VerfuegbareSeiten;
            ergebnis.Erfolgreich = true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation through the token becomes a result with a message instead of an
            // exception thrown to the caller.
            ergebnis.Fehler = "OCR abgebrochen";
        }
        catch (ApiException ex)
        {
            // Status 401 and 402 map to login and credit messages; any other status shows the
            // exception message.
            ergebnis.Fehler = ex.StatusCode switch
            {
                401 => "Nicht angemeldet - bitte einloggen",
                402 => "Nicht genug Guthaben - bitte aufladen",
                _ => "API-Fehler: " + ex.Message
            };
        }
        catch (Exception ex)
        {
            ergebnis.Fehler = "Fehler: " + ex.Message;
        }

        return ergebnis;
    }

    /// <summary>
    /// Extrahiert Text aus TXT via System.IO. (KOSTENLOS)
    /// </summary>
    private OcrErgebnis ExtrahiereTextAusTxt(string dateipfad)
    {
        var ergebnis = new OcrErgebnis();

        try
        {
            // Liest reinen Text aus der Datei
            ergebnis.Text = File.ReadAllText(dateipfad, Encoding.UTF8);
            // A text file always counts as one page, whatever its length.
            ergebnis.Seitenanzahl = 1;
            ergebnis.Erfolgreich = true;
            ergebnis.VerbrauchteSeiten = 0; // NICHT von API-Guthaben abziehen!
        }
        catch (Exception ex)
        {
            ergebnis.Fehler = "TXT-Fehler: " + ex.Message;
        }

        return ergebnis;
    }

    /// <summary>
    /// Extrahiert Text aus XLSX via OpenXml SDK. (KOSTENLOS)
    /// </summary>
    private OcrErgebnis ExtrahiereTextAusXlsx(string dateipfad)
    {
        var ergebnis = new OcrErgebnis();

        try
        {
            // The workbook is opened read-only (false) and disposed when the method ends.
            using var spreadsheet = SpreadsheetDocument.Open(dateipfad, false);
            var workbookPart = spreadsheet.WorkbookPart;
            if (workbookPart is null)
            {
                ergebnis.Fehler = "Excel-Datei konnte nicht geöffnet werden";
                return ergebnis;
            }

            // Shared-string cells store an index into this table, so its order must match the
            // workbook. A missing table gives an empty array, and such cells then fall back to
            // their raw index text.
            var sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable
                ?.Elements<SharedStringItem>()
                .Select(s => s.InnerText)
                .ToArray() ?? Array.Empty<string>();

            var text = new StringBuilder();
            var worksheetCount = 0;

            // Only sheets with SheetData are counted, because the continue skips the increment:
            // three sheets with one lacking SheetData give Seitenanzahl 2.
            foreach (var worksheetPart in workbookPart.WorksheetParts)
            {
                var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
                if (sheetData is null)
                {
                    continue;
                }

                foreach (var row in sheetData.Elements<Row>())
                {
                    // Blank cell values are dropped before joining, so the cells "A", "" and "B"
                    // become "A B", and a row with no values adds no line.
                    var values = row.Elements<Cell>()
                        .Select(c => HoleXlsxZellwert(c, sharedStrings))
                        .Where(v => !string.IsNullOrWhiteSpace(v));

                    var line = string.Join(" ", values);
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        text.AppendLine(line);
                    }
                }

                worksheetCount++;
            }

            ergebnis.Text = text.ToString().Trim();
            // Math.Max keeps the page count at least 1 even when no sheet had data.
            ergebnis.Seitenanzahl = Math.Max(1, worksheetCount);
            ergebnis.Erfolgreich = true;
            ergebnis.VerbrauchteSeiten = 0; // NICHT von API-Guthaben abziehen!
        }
        catch (Exception ex)
        {
            ergebnis.Fehler = "Excel-Fehler (XLSX): " + ex.Message;
        }

        return ergebnis;
    }

    /// <summary>
    /// Extrahiert Text aus XLS via NPOI. (KOSTENLOS)
    /// </summary>
    private OcrErgebnis ExtrahiereTextAusXls(string dateipfad)
    {
        var ergebnis = new OcrErgebnis();

        try
        {
            using var fs = new FileStream(dateipfad, FileMode.Open, FileAccess.Read);
            var workbook = new HSSFWorkbook(fs);
            var text = new StringBuilder();

            for (int i = 0; i < workbook.NumberOfSheets; i++)
            {
                var sheet = workbook.GetSheetAt(i);
                if (sheet is null)
                {
                    continue;
                }

                // LastRowNum is the index of the last row, hence <=; rows missing in the file
                // return null and are skipped.
                for (int rowIndex = 0; rowIndex <= sheet.LastRowNum; rowIndex++)
                {
                    var row = sheet.GetRow(rowIndex);
                    if (row is null)
                    {
                        continue;
                    }

                    var values = new List<string>();
                    // LastCellNum is one past the last cell index, hence the -1. Gaps give null
                    // cells, which HoleXlsZellwert turns into empty strings that are then dropped.
                    for (int cellIndex = 0; cellIndex <= row.LastCellNum - 1; cellIndex++)
                    {
                        var cell = row.GetCell(cellIndex);
                        var value = HoleXlsZellwert(cell);
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            values.Add(value);
                        }
                    }

                    if (values.Count > 0)
                    {
                        text.AppendLine(string.Join(" ", values));
                    }
                }
            }

            ergebnis.Text = text.ToString().Trim();
            // Unlike the XLSX route, every sheet counts here, including empty ones.
            ergebnis.Seitenanzahl = Math.Max(1, workbook.NumberOfSheets);
            ergebnis.Erfolgreich = true;
            ergebnis.VerbrauchteSeiten = 0; // NICHT von API-Guthaben abziehen!
        }
        catch (Exception ex)
        {
            ergebnis.Fehler = "Excel-Fehler (XLS): " + ex.Message;
        }

        return ergebnis;
    }

    /// <summary>
    /// Extrahiert Text aus DOCX via OpenXml SDK. (KOSTENLOS)
    /// </summary>
    private OcrErgebnis ExtrahiereTextAusWord(string dateipfad)
    {
        var ergebnis = new OcrErgebnis();

        try
        {
            using var doc = WordprocessingDocument.Open(dateipfad, false);
            // A file without a main part or body returns an error instead of empty text.
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body is null)
            {
                ergebnis.Fehler = "Word-Dokument konnte nicht gelesen werden";
                return ergebnis;
            }

            var text = new StringBuilder();
            // Descendants also finds paragraphs nested in tables, so each table cell paragraph
            // becomes its own line.
            foreach (var paragraph in body.Descendants<Paragraph>())
            {
                var paragraphText = paragraph.InnerText;
                if (!string.IsNullOrWhiteSpace(paragraphText))
                {
                    text.AppendLine(paragraphText);
                }
            }

            ergebnis.Text = text.ToString().Trim();
            // Word documents always count as one page, regardless of length.
            ergebnis.Seitenanzahl = 1;
            ergebnis.Erfolgreich = true;
            ergebnis.VerbrauchteSeiten = 0; // NICHT von API-Guthaben abziehen!
        }
        catch (Exception ex)
        {
            ergebnis.Fehler = "Word-Fehler: " + ex.Message;
        }

        return ergebnis;
    }

    /// <summary>
    /// Shared-string and inline-string cells give their text; numbers and dates return the stored
    /// raw text, so a date appears as its serial number.
    /// </summary>
    private static string HoleXlsxZellwert(Cell zelle, string[] sharedStrings)
    {
        // A cell without CellValue can still hold an inline string; otherwise it yields an empty
        // string.
        if (zelle.CellValue is null)
        {
            return zelle.InlineString?.InnerText ?? string.Empty;
        }

        string value = zelle.CellValue.Text;
        // The value is treated as an index only when the cell is marked SharedString and the
        // number is below the table length. For example, "3" with five shared strings returns the
        // fourth entry, and "7" returns the text "7".
        if (zelle.DataType?.Value == CellValues.SharedString && int.TryParse(value, out var index)
            && index < sharedStrings.Length)
        {
            return sharedStrings[index];
        }

        return value ?? string.Empty;
    }

    /// <summary>
    /// Dates are formatted as dd.MM.yyyy, and booleans become Ja or Nein. Formulas use their cached
    /// result without recalculation, and a date produced by a formula comes out as a plain number.
    /// Numbers use the current culture's ToString, and other cell types give an empty string.
    /// </summary>
    private static string HoleXlsZellwert(NPOI.SS.UserModel.ICell? zelle)
    {
        if (zelle is null)
        {
            return string.Empty;
        }

        return zelle.CellType switch
        {
            NPOI.SS.UserModel.CellType.String => zelle.StringCellValue,
            NPOI.SS.UserModel.CellType.Numeric => NPOI.SS.UserModel.DateUtil.IsCellDateFormatted(zelle)
                ? zelle.DateCellValue?.ToString("dd.MM.yyyy") ?? ""
                : zelle.NumericCellValue.ToString(),
            NPOI.SS.UserModel.CellType.Boolean => zelle.BooleanCellValue ? "Ja" : "Nein",
            NPOI.SS.UserModel.CellType.Formula => zelle.CachedFormulaResultType switch
            {
                NPOI.SS.UserModel.CellType.String => zelle.StringCellValue,
                NPOI.SS.UserModel.CellType.Numeric => zelle.NumericCellValue.ToString(),
                NPOI.SS.UserModel.CellType.Boolean => zelle.BooleanCellValue ? "Ja" : "Nein",
                _ => ""
            },
            _ => ""
        };
    }

    /// <summary>
    /// Prüft ob eine Datei verarbeitet werden kann.
    /// </summary>
    public static bool IstUnterstuetzt(string dateipfad)
    {
        // This is the full set of extensions the service handles: the seven API types plus the
        // four types read locally.
        var ext = Path.GetExtension(dateipfad).ToLowerInvariant();
        return ext is ".pdf" or ".jpg" or ".jpeg" or ".png" or ".tif" or ".tiff" or ".bmp" or ".docx" or ".xls" or ".xlsx" or ".txt";
    }

    /// <summary>
    /// Prüft ob OCR-Guthaben benötigt wird.
    /// </summary>
    public static bool BrauchtGuthaben(string dateipfad)
    {
        // These are exactly the extensions that ExtrahiereTextAsync sends to the API, so only they
        // need credit.
        var ext = Path.GetExtension(dateipfad).ToLowerInvariant();
        return ext is ".pdf" or ".jpg" or ".jpeg" or ".png" or ".tif" or ".tiff" or ".bmp";
    }
}

/// <summary>
/// Ergebnis einer OCR-Operation.
/// </summary>
public class OcrErgebnis
{
    public bool Erfolgreich { get; set; }
    public string? Text { get; set; }
    /// <summary>
    /// Local routes set this to 1, or to the sheet count for Excel; the API route takes it from the
    /// response.
    /// </summary>
    public int Seitenanzahl { get; set; }
    public string? Fehler { get; set; }
    /// <summary>
    /// Local routes set this to 0 explicitly; nothing in this service sets another value.
    /// </summary>
    public int VerbrauchteSeiten { get; set; }
    /// <summary>
    /// This is filled only from a successful API response and stays 0 for local files.
    /// </summary>
    public int VerfuegbareSeiten { get; set; }
}
