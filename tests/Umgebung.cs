using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DokuSuche.Models;
using DokuSuche.Services;
using DokuSuche.ViewModels;
using Microsoft.Data.Sqlite;
using NPOI.HSSF.UserModel;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;
using X = DocumentFormat.OpenXml.Spreadsheet;

// LanguageManager is one instance for the whole process; the tests that read its texts must not
// run beside the ones that switch it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DokuSuche.Tests;

internal static class TestOrdner
{
    /// <summary>
    /// Tokens, language file, Google token folder: the code writes them below the user's data
    /// folders, which on Linux follow XDG_DATA_HOME and XDG_CONFIG_HOME. Point both at a
    /// temporary folder before any test runs, so no test touches the user's own files.
    /// </summary>
    [ModuleInitializer]
    internal static void Umleiten()
    {
        var basis = Directory.CreateTempSubdirectory("dokusuche-benutzer").FullName;
        // GetFolderPath gives "" for a folder that does not exist, so both are created.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(basis, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(basis, "config")).FullName);
    }
}

/// <summary>
/// Archive, API client and MainViewModel joined as App joins them, in a temporary folder.
/// </summary>
internal sealed class Umgebung : IDisposable
{
    /// <summary>The extensions that App hands the scanner (those OcrService.IstUnterstuetzt accepts).</summary>
    public static readonly string[] Endungen = { ".pdf", ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".docx", ".xls", ".xlsx", ".txt" };

    public string Ordner { get; } = Directory.CreateTempSubdirectory("dokusuche-test").FullName;
    public DatenbankService Db { get; }
    public ApiClient Api { get; }
    public MainViewModel Vm { get; }

    public Umgebung(string? apiUrl = null)
    {
        Db = new DatenbankService(Path.Combine(Ordner, "archiv.db"));
        var tokenManager = new TokenManager();
        Api = new ApiClient(apiUrl ?? TestServer.UnerreichbareUrl(), tokenManager);
        var scanner = new DateiScannerService(Db, Endungen, "");
        Vm = new MainViewModel(Db, new OcrService(Api), scanner, Api, tokenManager);
    }

    public string Pfad(string relativ)
    {
        var pfad = Path.Combine(Ordner, relativ);
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        return pfad;
    }

    public string Datei(string relativ, string inhalt)
    {
        var pfad = Pfad(relativ);
        File.WriteAllText(pfad, inhalt);
        return pfad;
    }

    /// <summary>Ein Dokument, wie der Scanner es unter Windows anlegt, mit Text, Notiz und Termin.</summary>
    public async Task<Dokument> Archiviere(string windowsPfad, string? text = null, string? notiz = null,
        DateTime? termin = null, string status = "Verarbeitet", long groesse = 0, int seiten = 1)
    {
        var dokument = new Dokument
        {
            Dateipfad = windowsPfad,
            Dateiname = windowsPfad[(windowsPfad.LastIndexOf('\\') + 1)..],
            Ordnerpfad = windowsPfad[..windowsPfad.LastIndexOf('\\')],
            PfadSuchtext = string.Join(' ', windowsPfad[3..].Split('\\', '_', '.')),
            DateiGroesse = groesse,
            DateiGeaendertAm = new DateTime(2026, 1, 1),
        };
        dokument.Id = await Db.DokumentSpeichernAsync(dokument);
        await Db.OcrErgebnisSpeichernAsync(dokument.Id, text, seiten, status);
        await Db.KeywordsSpeichernAsync(dokument.Id, notiz);
        await Db.VorlageterminSpeichernAsync(dokument.Id, termin);
        dokument.OcrText = text!;
        dokument.OcrStatus = status;
        dokument.Keywords = notiz!;
        dokument.Vorlagetermin = termin;
        return dokument;
    }

    public string[] Treffer() => Vm.Suchergebnisse.Select(d => d.Dateiname).ToArray();

    public async Task<string[]> Suche(string text, bool nurNotizen = false)
    {
        Vm.Suchtext = text;
        Vm.NurNotizen = nurNotizen;
        await Vm.SucheAusfuehrenCommand.ExecuteAsync(null);
        return Treffer().Order().ToArray();
    }

    public string Docx(string relativ)
    {
        var pfad = Pfad(relativ);
        using var doc = WordprocessingDocument.Create(pfad, WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(
            new W.Paragraph(new W.ParagraphProperties(new W.ParagraphStyleId { Val = "Heading1" }),
                new W.Run(new W.Text("Angebot"))),
            new W.Paragraph(new W.Run(new W.Text("Preis <netto>"))),
            new W.Table(new W.TableRow(
                new W.TableCell(new W.Paragraph(new W.Run(new W.Text("Pos 1")))),
                new W.TableCell(new W.Paragraph(new W.Run(new W.Text("12 €"))))))));
        return pfad;
    }

    /// <summary>Kopf als Shared Strings, "Meier" als Inline-String, Zahlen als Wert; Zeile 2 lässt Spalte B leer.</summary>
    public string Xlsx(string relativ)
    {
        var pfad = Pfad(relativ);
        using var doc = SpreadsheetDocument.Create(pfad, SpreadsheetDocumentType.Workbook);
        var mappe = doc.AddWorkbookPart();
        mappe.Workbook = new X.Workbook();
        mappe.AddNewPart<SharedStringTablePart>().SharedStringTable = new X.SharedStringTable(
            new X.SharedStringItem(new X.Text("Kunde")), new X.SharedStringItem(new X.Text("Betrag")));
        var blatt = mappe.AddNewPart<WorksheetPart>();
        X.Cell Text(string referenz, int index) => new(new X.CellValue(index)) { CellReference = referenz, DataType = X.CellValues.SharedString };
        blatt.Worksheet = new X.Worksheet(new X.SheetData(
            new X.Row(Text("A1", 0), Text("B1", 1)),
            new X.Row(new X.Cell(new X.InlineString(new X.Text("Meier"))) { CellReference = "A2", DataType = X.CellValues.InlineString },
                new X.Cell(new X.CellValue(12)) { CellReference = "C2" })));
        mappe.Workbook.AppendChild(new X.Sheets(new X.Sheet { Id = mappe.GetIdOfPart(blatt), SheetId = 1, Name = "Umsatz" }));
        return pfad;
    }

    public string Xls(string relativ)
    {
        var pfad = Pfad(relativ);
        var mappe = new HSSFWorkbook();
        var blatt = mappe.CreateSheet("Liste");
        var kopf = blatt.CreateRow(0);
        kopf.CreateCell(0).SetCellValue("Artikel");
        kopf.CreateCell(1).SetCellValue("Lager");
        var zeile = blatt.CreateRow(2);
        zeile.CreateCell(0).SetCellValue("Schraube");
        zeile.CreateCell(1).SetCellValue(true);
        using var datei = File.Create(pfad);
        mappe.Write(datei);
        return pfad;
    }

    public void Dispose()
    {
        Api.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Ordner, true);
    }
}

/// <summary>
/// Ein Server auf 127.0.0.1, der wie der Lizenzserver-Ersatz /health mit 200 beantwortet und
/// jede andere Anfrage mit dem gegebenen Status und Inhalt ablehnt.
/// </summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string BaseUrl { get; } = $"http://127.0.0.1:{FreierPort()}";
    public List<string> Pfade { get; } = new();

    public TestServer(int status = 403, string inhalt = "{\"Message\":\"Abgelehnt\"}")
    {
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext kontext;
                try { kontext = await _listener.GetContextAsync(); }
                catch { return; }
                var pfad = kontext.Request.Url!.AbsolutePath;
                lock (Pfade) Pfade.Add(pfad);
                kontext.Response.StatusCode = pfad == "/health" ? 200 : status;
                var bytes = Encoding.UTF8.GetBytes(pfad == "/health" ? "" : inhalt);
                await kontext.Response.OutputStream.WriteAsync(bytes);
                kontext.Response.Close();
            }
        });
    }

    /// <summary>Ein Port auf 127.0.0.1, auf dem niemand lauscht.</summary>
    public static string UnerreichbareUrl() => $"http://127.0.0.1:{FreierPort()}";

    private static int FreierPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
