using System;
using System.Collections.Generic;
using System.Text.Json;

namespace CaldaTra;

/// <summary>
/// An annotation as the viewer sees it: viewer coordinates (top-left origin), colours as "#rrggbb".
/// Two annotations are equal when they have the same type, UID and content (ContentHandler relies on this).
/// </summary>
public abstract class BaseAnnotation
{
    public string UID { get; set; }
    public Position Position { get; set; }
    public Dimensions Dimensions { get; set; }
    public string Color { get; set; }
    public double BorderWidth { get; set; }
    public string Contents { get; set; }
    public string Author { get; set; }
    public DateTime? CreationDate { get; set; }

    // Every public property, lists included, so a new property takes part without further code. The IDs of other
    // annotations are left out: when a reload renumbers every annotation, ContentHandler matches each old annotation
    // to its new one (old UID set to the new UID), and a popup's or reply's reference would still hold the old number.
    private string ContentKey()
    {
        var node = JsonSerializer.SerializeToNode(this, GetType()).AsObject();
        node.Remove(nameof(PopupAnnotation.ParentID));
        node.Remove(nameof(MarkupAnnotation.InReplyToID));
        return node.ToJsonString();
    }

    public override bool Equals(object obj) =>
        obj is BaseAnnotation other && (ReferenceEquals(this, other) || (other.GetType() == GetType() && other.ContentKey() == ContentKey()));

    public override int GetHashCode() => HashCode.Combine(GetType(), ContentKey());

    public static bool operator ==(BaseAnnotation a, BaseAnnotation b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(BaseAnnotation a, BaseAnnotation b) => !(a == b);
}

public abstract class MarkupAnnotation : BaseAnnotation
{
    /// <summary>UID of the markup this one replies to; null for a top-level markup.</summary>
    public string InReplyToID { get; set; }
}

public class PopupAnnotation : BaseAnnotation
{
    public string ParentID { get; set; }
    public bool Open { get; set; }
}

public class TextAnnotation : MarkupAnnotation
{
    public string IconName { get; set; }
}

public class FileAttachmentAnnotation : MarkupAnnotation
{
    public string FileName { get; set; }
    public string IconName { get; set; }
}

public class LineAnnotation : MarkupAnnotation
{
    public Position? Start { get; set; }
    public Position? End { get; set; }
}

public class PolylineAnnotation : MarkupAnnotation
{
    public IList<Position> Vertices { get; set; }
}

public class PolygonAnnotation : MarkupAnnotation
{
    public IList<Position> Vertices { get; set; }
}

public class SquareAnnotation : MarkupAnnotation
{
    public string FillColor { get; set; }
}

public class CircleAnnotation : MarkupAnnotation
{
    public string FillColor { get; set; }
}

public class TextMarkupAnnotation : MarkupAnnotation
{
    /// <summary>Highlight, Underline, StrikeOut or Squiggly.</summary>
    public string MarkupType { get; set; }
    /// <summary>Four corners per marked piece of text.</summary>
    public IList<Position> Quads { get; set; }
}

public class FreeTextAnnotation : MarkupAnnotation
{
    public string Text { get; set; }
    public double FontSize { get; set; }
}

public class StampAnnotation : MarkupAnnotation
{
    public string Name { get; set; }
}

public class UnknownMarkup : MarkupAnnotation
{
    public string SubType { get; set; }
}

public class InkAnnotation : MarkupAnnotation
{
    public IList<IList<Position>> Paths { get; set; }
}

public class CustomAnnotation : BaseAnnotation
{
    public string Name { get; set; }
    public string Data { get; set; }
}

public class LinkAnnotation : BaseAnnotation
{
    public string Uri { get; set; }
    public int? DestinationPage { get; set; }
}
