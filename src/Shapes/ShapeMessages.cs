namespace CaldaTra;

/// <summary>A static shape as the viewer sees it; Position and Dimensions are its bounding box in viewer coordinates.</summary>
public abstract class BaseShape
{
    public string ID { get; set; }
    public int? ZIndex { get; set; }
    public string WidgetID { get; set; }
    public Position Position { get; set; }
    public Dimensions Dimensions { get; set; }
}

/// <summary>Text drawn from Position, the start of its baseline (Dimensions is null: the viewer measures text itself).</summary>
public class TextShape : BaseShape
{
    public string Text { get; set; }
    public string FontFamily { get; set; }
    public double FontSize { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public string Color { get; set; }
    public string EmbeddedFontId { get; set; }
}

/// <summary>Lines, rectangles, free-hand paths and Béziers: SVG path data (M, L, C, Z) in absolute viewer coordinates.</summary>
public class PathShape : BaseShape
{
    public string Path { get; set; }
    public string StrokeColor { get; set; }
    public string FillColor { get; set; }
    public double LineWidth { get; set; }
}

/// <summary>An elliptical arc, given as Bézier segments in Path (exact under any transform); open, so a fill closes it by its chord.</summary>
public class ArcPathShape : PathShape
{
}

/// <summary>An image stretched over Position/Dimensions.</summary>
public class PictureShape : BaseShape
{
    public string Data { get; set; }
    public string MimeType { get; set; }
}
