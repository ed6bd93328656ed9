/*
 * Observable document record for binding. Fields marked ObservableProperty get generated
 * properties that raise change notifications. The plain properties and the computed display
 * strings do not.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DokuSuche.Models
{
    public partial class Dokument : ObservableObject
    {
        [ObservableProperty]
        private string _keywords;

        [ObservableProperty]
        private string _ocrText;

        [ObservableProperty]
        private string _ocrSnippet;

        [ObservableProperty]
        private DateTime? _vorlagetermin;

        public int Id { get; set; }
        public DateTime? OcrDatum { get; set; }
        public string OcrFehler { get; set; }
        public int? Seitenanzahl { get; set; }
        public long? DateiGroesse { get; set; }
        public DateTime? DateiErstelltAm { get; set; }
        public DateTime? DateiGeaendertAm { get; set; }
        public string DateiHash { get; set; }
        public DateTime ErstelltAm { get; set; }
        public DateTime? AktualisiertAm { get; set; }
        public DateTime? LetzterZugriff { get; set; }
        public bool IstGeloescht { get; set; }

        /// <summary>
        /// The divisions are integer divisions: 1536 bytes shows as 1 KB, and 3,670,016 bytes gives
        /// 3 before the N1 format adds one zero decimal place. Null gives an empty string.
        /// </summary>
        public string DateiGroesseFormatiert => DateiGroesse switch
        {
            null => "",
            < 1024 => $"{DateiGroesse} B",
            < 1024 * 1024 => $"{DateiGroesse / 1024:N0} KB",
            _ => $"{DateiGroesse / 1024 / 1024:N1} MB"
        };

        /// <summary>
        /// Reads the generated OcrStatus property. Any status not listed here shows "?".
        /// </summary>
        public string OcrStatusIcon => OcrStatus switch
        {
            "Verarbeitet" => "✓",
            "Ausstehend" => "○",
            "Fehler" => "✗",
            "Übersprungen" => "–",
            _ => "?"
        };
        public string Dateipfad { get; set; } = "";
        public string Ordnerpfad { get; set; } = "";
        public string PfadSuchtext { get; set; } = "";
        [ObservableProperty]
        private string _dateiname = "";
        /// <summary>
        /// New documents start as "Ausstehend", so they show the ○ icon.
        /// </summary>
        [ObservableProperty]
        private string _ocrStatus = "Ausstehend";
    }
}
