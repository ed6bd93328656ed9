// Stand-in for the NuGet package Mammoth, which no registry here serves. Only what VorschauService
// calls: ConvertToHtml turns the body of a .docx (paragraphs, headings, tables) into HTML through
// DocumentFormat.OpenXml, with every text HTML-encoded.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Mammoth;

/// <summary>
/// Turns the body of a .docx into HTML, keeping only paragraphs, headings of level 1 to 6 and
/// tables as plain text; unlike Mammoth, it drops bold, italics, lists, links and images.
/// </summary>
public class DocumentConverter
{
    public ConversionResult ConvertToHtml(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        var html = new StringBuilder();
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body != null)
            SchreibeBloecke(body, html);
        return new ConversionResult(html.ToString());
    }

    private static void SchreibeBloecke(OpenXmlElement container, StringBuilder html)
    {
        foreach (var element in container.Elements())
        {
            if (element is Paragraph absatz)
                SchreibeAbsatz(absatz, html);
            else if (element is Table tabelle)
                SchreibeTabelle(tabelle, html);
        }
    }

    private static void SchreibeAbsatz(Paragraph absatz, StringBuilder html)
    {
        var text = absatz.InnerText;
        if (string.IsNullOrWhiteSpace(text)) return;
        // Word names heading styles "Heading1" (English) or "berschrift1" (German "Überschrift").
        var stil = absatz.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "";
        var ueberschrift = Regex.Match(stil, @"^(Heading|berschrift)([1-6])$");
        var tag = ueberschrift.Success ? "h" + ueberschrift.Groups[2].Value : "p";
        html.Append($"<{tag}>{WebUtility.HtmlEncode(text)}</{tag}>");
    }

    private static void SchreibeTabelle(Table tabelle, StringBuilder html)
    {
        html.Append("<table>");
        foreach (var zeile in tabelle.Elements<TableRow>())
        {
            html.Append("<tr>");
            foreach (var zelle in zeile.Elements<TableCell>())
            {
                html.Append("<td>");
                SchreibeBloecke(zelle, html);
                html.Append("</td>");
            }
            html.Append("</tr>");
        }
        html.Append("</table>");
    }
}

/// <summary>
/// Unlike Mammoth's result, this one carries no Warnings list.
/// </summary>
public class ConversionResult
{
    public ConversionResult(string value) => Value = value;

    public string Value { get; }
}
