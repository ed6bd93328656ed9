/*
 * One search hit: a document with its snippet text and GefundenIn list. All start non-null.
 */
namespace DokuSuche.Models
{
    public class SuchErgebnis
    {
        public Dokument Dokument { get; set; } = new();
        public string HighlightedSnippet { get; set; } = "";
        public List<string> GefundenIn { get; set; } = new();
    }
}
