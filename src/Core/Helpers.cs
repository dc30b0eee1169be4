using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TallComponents.PDF.TextExtraction;

namespace CaldaTra;

public static class SearchPreviewBuilder
{
    /// <summary>The text before the match, the match and the text after, from the library's preview context.</summary>
    public static (string before, string match, string after) Build(TextMatch match) =>
        (match.PreviewBefore ?? "", match.Text ?? "", match.PreviewAfter ?? "");
}

public static class SearchTargetBuilder
{
    /// <summary>The box around all of a match's boxes, in viewer coordinates (top-left origin).</summary>
    public static TextSearchTarget Build(TextMatch match, double pageHeight)
    {
        if (match.Boxes == null || match.Boxes.Count == 0)
            return null;
        double left = match.Boxes.Min(b => b.Left), bottom = match.Boxes.Min(b => b.Bottom);
        double right = match.Boxes.Max(b => b.Left + b.Width), top = match.Boxes.Max(b => b.Bottom + b.Height);
        return new TextSearchTarget { X = left, Y = pageHeight - top, Width = right - left, Height = top - bottom };
    }
}

/// <summary>File types a viewer must never hand to the user's machine: programs and scripts.</summary>
public static class BlockedAttachmentExtensions
{
    private static readonly string[] blocked =
        { ".exe", ".com", ".scr", ".pif", ".msi", ".dll", ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta", ".jar", ".sh", ".app", ".lnk", ".reg" };

    public static bool IsBlocked(string fileName) =>
        blocked.Contains(Path.GetExtension(fileName ?? "").ToLowerInvariant());
}

public static class RichTextUtils
{
    /// <summary>XFA rich text is XHTML: a text that parses as an XHTML body or span.</summary>
    public static bool IsRichText(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || !text.TrimStart().StartsWith("<"))
            return false;
        try
        {
            var name = XElement.Parse(text).Name.LocalName;
            return name == "body" || name == "span";
        }
        catch (System.Xml.XmlException)
        {
            return false;
        }
    }
}

/// <summary>The SOAP object form scripts reach; nothing in the project changes the library's own.</summary>
public class WelvitorSoap : TallComponents.PDF.JavaScript.Scripting.Soap.Soap
{
}
