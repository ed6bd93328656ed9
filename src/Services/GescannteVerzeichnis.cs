/*
 * Plain data holder: Pfad text, a subfolder flag defaulting to true, an optional timestamp.
 */
namespace DokuSuche.Services;

public class GescannteVerzeichnis
{
    public string Pfad { get; set; } = "";
    public bool MitUnterverzeichnissen { get; set; } = true;
    public DateTime? LetzterScanAm { get; set; }
}
