/*
 * Counts that summarise the archive, plus a derived OCR percentage.
 */
namespace DokuSuche.Models
{
    public class ArchivStatistik
    {
        public int GesamtDokumente { get; set; }
        public int MitOcr { get; set; }
        public int OcrAusstehend { get; set; }
        public int OcrFehler { get; set; }
        public long GesamtGroesseMB { get; set; }
        public int GesamtSeiten { get; set; }
        /// <summary>
        /// MitOcr 30 of 120 documents gives 25. With no documents it gives 0 instead of dividing by
        /// zero.
        /// </summary>
        public double OcrFortschrittProzent => GesamtDokumente > 0
            ? (double)MitOcr / GesamtDokumente * 100
            : 0;
    }
}
