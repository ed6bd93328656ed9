/*
 * Code-behind of the main window, linking the MainViewModel with the calendar and preview
 * services. A new selected document and a file picked in the Explorer control both lead to
 * ZeigeVorschau, which shows images from a temporary copy in an Image and other files as HTML in a
 * WebView2. Folder choices from the dialog or the Explorer run the view model's scan command. On
 * load the statistics are fetched, and the disconnect button follows the calendar's connection
 * state, which is read again after each calendar action.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DokuSuche.Services;
using DokuSuche.ViewModels;

namespace DokuSuche.Views
{
    public partial class MainWindow : Window
    {
        private static readonly string[] BildEndungen = { ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp" };

        private readonly MainViewModel _viewModel;
        private readonly GoogleCalendarService _kalender;
        private readonly VorschauService _vorschau;

        public MainWindow(MainViewModel viewModel, GoogleCalendarService kalender, VorschauService vorschau)
        {
            InitializeComponent();
            _viewModel = viewModel;
            _kalender = kalender;
            _vorschau = vorschau;
            DataContext = viewModel;

            // Enum.GetValues lists every SortierReihenfolge member in declaration order, so a new
            // member shows up in the box without a change here.
            SortierBox.ItemsSource = Enum.GetValues<SortierReihenfolge>();

            viewModel.PropertyChanged += (s, e) =>
            {
                // Only a non-null selection starts a preview; clearing the selection leaves the
                // last preview on screen.
                if (e.PropertyName == nameof(MainViewModel.AusgewaehltesDokument) && viewModel.AusgewaehltesDokument != null)
                    ZeigeVorschau(viewModel.AusgewaehltesDokument.Dateipfad);
            };
            Explorer.DateiAusgewaehlt += (s, pfad) => ZeigeVorschau(pfad);
            Explorer.VerzeichnisIndexieren += (s, auswahl) =>
            {
                // The Explorer's choice is written to the view model before the command runs, so
                // the scan uses it; the folder dialog below leaves the current value as it is.
                viewModel.MitUnterverzeichnissen = auswahl.Zusammenfassen;
                viewModel.VerzeichnisScannenCommand.Execute(auswahl.Ordner);
            };

            Loaded += (s, e) =>
            {
                viewModel.LadeStatistikCommand.Execute(null);
                KalenderTrennenButton.IsEnabled = _kalender.IstVerbunden();
            };
        }

        private void VerzeichnisAuswaehlen_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Verzeichnis auswählen" };
            // ShowDialog returns bool?, and only true, a confirmed folder, starts a scan;
            // cancelling gives false.
            if (dialog.ShowDialog(this) == true)
                _viewModel.VerzeichnisScannenCommand.Execute(dialog.FolderName);
        }

        private void ErgebnisListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _viewModel.AusgewaehltAnzahl = ErgebnisListe.SelectedItems.Count;
        }

        private async void KalenderEintragen_Click(object sender, RoutedEventArgs e)
        {
            var dokument = _viewModel.AusgewaehltesDokument;
            // The null-conditional covers both cases: no selected document, and a document without
            // a date.
            if (dokument?.Vorlagetermin == null)
            {
                _viewModel.StatusMeldung = "Bitte zuerst einen Vorlagetermin wählen.";
                return;
            }

            // The reminder is fixed at 60 minutes, and the description puts the path and the
            // keywords on separate lines.
            var erfolgreich = await _kalender.TerminErstellenAsync(new TerminDaten
            {
                Betreff = "Vorlage: " + dokument.Dateiname,
                Beschreibung = dokument.Dateipfad + "\n" + dokument.Keywords,
                StartZeit = dokument.Vorlagetermin.Value,
                ErinnerungMinuten = 60
            });
            _viewModel.StatusMeldung = erfolgreich
                ? "Termin in Google Kalender eingetragen"
                : "Termin konnte nicht in Google Kalender eingetragen werden";
            // Read again after the call, as the connection state can differ from the value read at
            // load.
            KalenderTrennenButton.IsEnabled = _kalender.IstVerbunden();
        }

        private void KalenderTrennen_Click(object sender, RoutedEventArgs e)
        {
            _kalender.Trennen();
            KalenderTrennenButton.IsEnabled = _kalender.IstVerbunden();
        }

        /// <summary>Bilder als Image, alles andere als HTML in WebView2; nichts, wenn kein HTML entsteht.</summary>
        private async void ZeigeVorschau(string dateipfad)
        {
            // Both views are hidden first, so a null result further down leaves an empty preview
            // and not the previous file.
            VorschauBild.Visibility = Visibility.Collapsed;
            VorschauWeb.Visibility = Visibility.Collapsed;

            // The extension is lower-cased first, so "Scan.PNG" gives ".png" and takes the image
            // path.
            if (BildEndungen.Contains(Path.GetExtension(dateipfad).ToLowerInvariant()))
            {
                var bildPfad = _vorschau.BildZuTempDatei(dateipfad);
                if (bildPfad == null) return;
                // OnLoad liest die Datei sofort, damit sie bei der nächsten Vorschau gelöscht werden kann.
                var bild = new BitmapImage();
                bild.BeginInit();
                bild.CacheOption = BitmapCacheOption.OnLoad;
                bild.UriSource = new Uri(bildPfad);
                bild.EndInit();
                VorschauBild.Source = bild;
                VorschauBild.Visibility = Visibility.Visible;
                return;
            }

            // Null means there is no HTML preview for this type (a PDF gives null, as the preview
            // test checks), and nothing is shown.
            var html = _vorschau.KonvertiereZuHtml(dateipfad);
            if (html == null) return;
            // Errors while setting up WebView2 or navigating go to the status line, since nothing
            // outside this async void method could catch them.
            try
            {
                VorschauWeb.Visibility = Visibility.Visible;
                await VorschauWeb.EnsureCoreWebView2Async();
                VorschauWeb.NavigateToString(html);
            }
            catch (Exception ex)
            {
                _viewModel.StatusMeldung = "Vorschau nicht möglich: " + ex.Message;
            }
        }
    }
}
