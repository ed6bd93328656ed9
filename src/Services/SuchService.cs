using System.Text.RegularExpressions;
using DokuSuche.Models;

namespace DokuSuche.Services;

/// <summary>
/// Suchkriterium-Typ.
/// </summary>
public enum SuchKriteriumTyp
{
    /// <summary>Muss enthalten (UND-Verknüpfung)</summary>
    MussEnthalten,
    /// <summary>Darf nicht enthalten (NOT)</summary>
    DarfNichtEnthalten,
    /// <summary>Pfad-Filter (muss im Ordnerpfad sein)</summary>
    PfadFilter
}

/// <summary>
/// Ein einzelnes Suchkriterium.
/// </summary>
public class SuchKriterium
{
    /// <summary>Typ des Kriteriums (MUSS, DARF_NICHT, PFAD)</summary>
    public SuchKriteriumTyp Typ { get; set; }
    
    /// <summary>Der Suchbegriff (ohne Prefix wie +, -, \)</summary>
    public string Begriff { get; set; } = "";

    /// <summary>
    /// PfadFilter prints without a prefix because the stored term already starts with a backslash,
    /// so the string round-trips through ParseSuchtext; a "+" prefix is not restored.
    /// </summary>
    public override string ToString() => Typ switch
    {
        SuchKriteriumTyp.DarfNichtEnthalten => $"-{Begriff}",
        SuchKriteriumTyp.PfadFilter => $"{Begriff}",
        _ => Begriff
    };
}

/// <summary>
/// Suchservice mit erweiterten Suchfunktionen.
/// </summary>
public class SuchService
{
    /// <summary>
    /// Parst einen Suchtext in strukturierte Suchkriterien.
    /// Unterstützt:
    /// - Normaler Begriff: "rechnung" → muss enthalten (AND)
    /// - Plus: "+rechnung" → muss enthalten (AND)
    /// - Minus: "-entwurf" → darf nicht enthalten (NOT)
    /// - Pfad-Filter: "\2025 +angebot" → Pfad + muss enthalten
    /// - In Anführungszeichen: "\\Server\2024\Rechnung" → exakter Pfad-Substring
    /// </summary>
    public List<SuchKriterium> ParseSuchtext(string suchtext)
    {
        var kriterien = new List<SuchKriterium>();
        
        if (string.IsNullOrWhiteSpace(suchtext))
            return kriterien;

        // Regex für Suchbegriffe (beachtet Anführungszeichen)
        // Matches: "\\path\to\file" oder +begriff oder -begriff oder normaler begriff
        var pattern = @"""[^""]+""|\S+";
        // A quoted span counts as one token even with spaces; an unmatched quote is not special
        // and is split on whitespace like any other text.
        var matches = Regex.Matches(suchtext.Trim(), pattern);

        foreach (Match match in matches)
        {
            // Trim removes every leading and trailing quote, so a quoted "-entwurf" is still read
            // as an exclusion and a quoted path as a path filter.
            var teil = match.Value.Trim('"'); // Anführungszeichen entfernen
            
            if (string.IsNullOrWhiteSpace(teil))
                continue;

            // Minus-Prefix: Darf nicht enthalten
            if (teil.StartsWith("-") && teil.Length > 1)
            {
                kriterien.Add(new SuchKriterium
                {
                    Begriff = teil.Substring(1),
                    Typ = SuchKriteriumTyp.DarfNichtEnthalten
                });
            }
            // Backslash-Prefix: Pfad-Filter
            else if (teil.StartsWith("\\") || teil.StartsWith("/"))
            {
                kriterien.Add(new SuchKriterium
                {
                    Begriff = teil.Replace("/", "\\"),
                    Typ = SuchKriteriumTyp.PfadFilter
                });
            }
            // Plus-Prefix oder normaler Begriff: Muss enthalten
            else
            {
                kriterien.Add(new SuchKriterium
                {
                    Begriff = teil.TrimStart('+'),
                    Typ = SuchKriteriumTyp.MussEnthalten
                });
            }
        }

        return kriterien;
    }

    /// <summary>
    /// Filtert eine Dokumentenliste basierend auf dem Suchtext.
    /// Unterstützt erweiterte Suchoperatoren:
    /// - +begriff : muss enthalten (optional, da Standard)
    /// - -begriff : darf nicht enthalten
    /// - \\server\pfad : sucht im Pfad
    /// - "phrase" : exakte Phrase in Anführungszeichen
    /// </summary>
    public IEnumerable<Dokument> Suche(IEnumerable<Dokument> alle, string suchtext)
    {
        var kriterien = ParseSuchtext(suchtext);

        // Empty or whitespace-only input returns the input unfiltered rather than an empty list.
        if (!kriterien.Any())
            return alle;

        // Lazily evaluated; the criteria list is captured, and each enumeration re-runs the
        // filter.
        return alle.Where(dok => ErfuelltAlleKriterien(dok, kriterien));
    }

    private bool ErfuelltAlleKriterien(Dokument dok, List<SuchKriterium> kriterien)
    {
        foreach (var kriterium in kriterien)
        {
            // All criteria are ANDed, and the first failure stops evaluation.
            var treffer = kriterium.Typ switch
            {
                SuchKriteriumTyp.MussEnthalten => 
                    EnthaeltBegriff(dok, kriterium.Begriff),
                SuchKriteriumTyp.DarfNichtEnthalten => 
                    !EnthaeltBegriff(dok, kriterium.Begriff),
                SuchKriteriumTyp.PfadFilter => 
                    EnthaeltPfadFilter(dok, kriterium.Begriff),
                _ => true
            };

            if (!treffer)
                return false;
        }

        return true;
    }

    private bool EnthaeltBegriff(Dokument dok, string begriff)
    {
        // Terms match either the path search text or the OCR text, case-insensitively; a document
        // with neither counts as not containing the term, so exclusions let it pass.
        return (dok.PfadSuchtext?.Contains(begriff, StringComparison.OrdinalIgnoreCase) ?? false) ||
               (dok.OcrText?.Contains(begriff, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private bool EnthaeltPfadFilter(Dokument dok, string pfadFilter)
    {
        // Path filters look only at the folder path, not the file name or content; a missing path
        // fails the filter.
        return dok.Ordnerpfad?.Contains(pfadFilter, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    /// <summary>
    /// Sortiert Dokumente nach verschiedenen Kriterien.
    /// </summary>
    public IEnumerable<Dokument> Sortiere(IEnumerable<Dokument> dokumente, SortierReihenfolge reihenfolge = SortierReihenfolge.GeaendertAbsteigend)
    {
        // Sorting is stable, so ties keep the filter order; an unknown enum value returns the
        // input unsorted.
        return reihenfolge switch
        {
            SortierReihenfolge.NameAufsteigend => dokumente.OrderBy(d => d.Dateiname, StringComparer.OrdinalIgnoreCase),
            SortierReihenfolge.NameAbsteigend => dokumente.OrderByDescending(d => d.Dateiname, StringComparer.OrdinalIgnoreCase),
            SortierReihenfolge.ErstelltAufsteigend => dokumente.OrderBy(d => d.DateiErstelltAm),
            SortierReihenfolge.ErstelltAbsteigend => dokumente.OrderByDescending(d => d.DateiErstelltAm),
            SortierReihenfolge.GeaendertAufsteigend => dokumente.OrderBy(d => d.DateiGeaendertAm),
            SortierReihenfolge.GeaendertAbsteigend => dokumente.OrderByDescending(d => d.DateiGeaendertAm),
            SortierReihenfolge.VorlageAufsteigend => dokumente.OrderBy(d => d.Vorlagetermin),
            SortierReihenfolge.VorlageAbsteigend => dokumente.OrderByDescending(d => d.Vorlagetermin),
            _ => dokumente
        };
    }

    /// <summary>
    /// Filtert und sortiert in einem Schritt.
    /// </summary>
    public IEnumerable<Dokument> SucheUndSortiere(
        IEnumerable<Dokument> alle, 
        string suchtext, 
        SortierReihenfolge reihenfolge = SortierReihenfolge.GeaendertAbsteigend)
    {
        var gefiltert = Suche(alle, suchtext);
        return Sortiere(gefiltert, reihenfolge);
    }
}
