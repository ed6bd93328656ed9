/*
 * Sets up the program at startup: it reads appsettings.json from the executable's folder, prepares
 * the language and the local data folder with its database, then builds the API client, OCR,
 * scanner, calendar and preview services and passes them into the main view model and window. Each
 * service is created before the ones that take it in their constructor. The ApiClient is also
 * stored in Application.Properties under the key "ApiClient".
 */
using System.IO;
using System.Windows;
using DokuSuche.Helpers;
using DokuSuche.Services;
using DokuSuche.ViewModels;
using DokuSuche.Views;
using Microsoft.Extensions.Configuration;

namespace DokuSuche
{
    /// <summary>
    /// Start der Anwendung: liest appsettings.json, erstellt alle Dienste und zeigt das Hauptfenster.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // optional: false makes a missing appsettings.json throw here, before any window
            // exists.
            var konfiguration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false)
                .Build();

            LanguageManager.Instance.Initialize();

            // Gleicher Ordner wie TokenManager (LocalApplicationData\DokuSuche)
            var datenOrdner = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DokuSuche");
            // CreateDirectory does nothing when the folder already exists, so every start can call
            // it before the database file is opened inside.
            Directory.CreateDirectory(datenOrdner);

            var db = new DatenbankService(Path.Combine(datenOrdner, "DokuSuche.db"));
            var tokenManager = new TokenManager();
            var apiClient = new ApiClient(konfiguration["Api:BaseUrl"]!, tokenManager);
            Properties["ApiClient"] = apiClient;

            var ocr = new OcrService(apiClient);
            // Dieselben Endungen, die OcrService.IstUnterstuetzt annimmt
            var erweiterungen = new[] { ".pdf", ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".docx", ".xls", ".xlsx", ".txt" };
            var scanner = new DateiScannerService(db, erweiterungen, konfiguration["Scanner:BasisVerzeichnis"] ?? "");
            var kalender = new GoogleCalendarService(konfiguration);
            var vorschau = new VorschauService();
            vorschau.WarmUp();

            var viewModel = new MainViewModel(db, ocr, scanner, apiClient, tokenManager);
            MainWindow = new MainWindow(viewModel, kalender, vorschau);
            MainWindow.Show();
        }
    }
}
