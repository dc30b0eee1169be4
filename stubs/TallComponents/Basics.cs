// Stand-in for the TallComponents PDF library: colours, fonts, transforms, submit formats, text search types and placeholders.
using System.Collections.Generic;

namespace TallComponents.PDF.Colors
{
    public class Color
    {
        public Color() { }
        public Color(byte r, byte g, byte b, byte a = 255) { R = r; G = g; B = b; A = a; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public byte A { get; set; } = 255;
    }
}

namespace TallComponents.PDF.Fonts
{
    public class Font
    {
        public string FamilyName { get; set; } = "Helvetica";
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public double Height { get; set; } = 1.2;
        public byte[] FontProgram { get; set; }
    }
}

namespace TallComponents.PDF.Transforms
{
    public abstract class Transform
    {
        public abstract Point Apply(Point p);
    }

    public class MatrixTransform : Transform
    {
        public MatrixTransform(double a, double b, double c, double d, double e, double f) { A = a; B = b; C = c; D = d; E = e; F = f; }
        public double A { get; }
        public double B { get; }
        public double C { get; }
        public double D { get; }
        public double E { get; }
        public double F { get; }
        public override Point Apply(Point p) => new Point(A * p.X + C * p.Y + E, B * p.X + D * p.Y + F);
    }
}

namespace TallComponents.PDF.Actions
{
    public enum SubmitFormat { Xml, Html, Unknown, Fdf, PDF, XfdfFormat }
}

namespace TallComponents.PDF.JobOptions
{
    public class JobOptionsPlaceholder { }
}

namespace TallComponents.PDF.Text.Fonts
{
    public class TextFontsPlaceholder { }
}

namespace TallComponents.PDF.TextExtraction
{
    public class TextFindCriteria
    {
        public TextFindCriteria(string text, bool matchWholeWord, bool matchCase) { Text = text; MatchWholeWord = matchWholeWord; MatchCase = matchCase; }
        public string Text { get; set; }
        public bool MatchWholeWord { get; set; }
        public bool MatchCase { get; set; }
        public int PreviewContextLength { get; set; } = 20;
    }

    public class TextMatch
    {
        public Page Page { get; set; }
        public string Text { get; set; }
        public string PreviewBefore { get; set; }
        public string PreviewAfter { get; set; }
        public IList<TextMatchBox> Boxes { get; set; } = new List<TextMatchBox>();
    }

    public class TextMatchBox
    {
        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
