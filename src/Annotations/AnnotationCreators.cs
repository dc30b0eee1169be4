/*
 * Converts each library annotation type to its viewer message and back. CreateNative builds the
 * message from the library object. Update copies the message's values onto the existing library
 * object, and several of these keep the old value when the message's value is null. Positions pass
 * through ViewerMapping, which flips Y against the page height. Geometry overrides return the
 * annotation's points in PDF coordinates, unconverted, for the base creator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TallComponents.PDF;
using TallComponents.PDF.Annotations;
using TallComponents.PDF.Annotations.Markups;
using TallComponents.PDF.Shapes;
using static CaldaTra.ViewerMapping;

namespace CaldaTra;

public class PopupAnnotationCreator : AnnotationCreator<Popup, PopupAnnotation>, PopupImplementationCreator
{
    protected override PopupAnnotation CreateNative(Page page, Popup popup) => new() { ParentID = ID(popup.Parent), Open = popup.Open };

    /// <summary>
    /// Only Open flows back from the message; the parent link is never changed here.
    /// </summary>
    protected override void Update(Page page, PopupAnnotation native, Popup popup) => popup.Open = native.Open;

    public Popup CreatePopupImplementation(Page page, PopupAnnotation popup)
    {
        // The new popup is filled from the message through the base class's UpdateImplementation
        // before it is returned.
        var implementation = new Popup();
        UpdateImplementation(page, popup, implementation);
        return implementation;
    }
}

public class TextAnnotationCreator : MarkupAnnotationCreator<Note, TextAnnotation>
{
    protected override TextAnnotation CreateNative(Page page, Note note) => new() { IconName = note.IconName };

    /// <summary>
    /// A null icon name in the message keeps the current icon instead of clearing it.
    /// </summary>
    protected override void Update(Page page, TextAnnotation native, Note note) => note.IconName = native.IconName ?? note.IconName;
}

public class FileAttachmentAnnotationCreator : MarkupAnnotationCreator<FileAttachment, FileAttachmentAnnotation>
{
    protected override FileAttachmentAnnotation CreateNative(Page page, FileAttachment attachment) =>
        new() { FileName = attachment.File?.FileName, IconName = attachment.IconName };

    protected override void Update(Page page, FileAttachmentAnnotation native, FileAttachment attachment)
    {
        attachment.IconName = native.IconName ?? attachment.IconName;
        // The name is copied only when the attachment has a file and the message names one, so a
        // null name never clears it.
        if (attachment.File != null && native.FileName != null)
            attachment.File.FileName = native.FileName;
    }

    public void OpenAttachment(FileAttachment fileAttachment, IAttachmentOpener opener, FileLaunchType launchType, bool serialize) =>
        opener.OpenAttachment(fileAttachment.File, false, true, launchType, serialize);
}

public class LineAnnotationCreator : MarkupAnnotationCreator<Line, LineAnnotation>
{
    /// <summary>
    /// Y is flipped against the page height: on a page 792 high, PDF (100, 700) becomes viewer
    /// (100, 92).
    /// </summary>
    protected override LineAnnotation CreateNative(Page page, Line line) =>
        new() { Start = ToViewer(page, new Point(line.X1, line.Y1)), End = ToViewer(page, new Point(line.X2, line.Y2)) };

    protected override void Update(Page page, LineAnnotation native, Line line)
    {
        // Both ends are nullable, and a missing end stays where it was. The tuple assignment works
        // through ViewerMapping's Deconstruct extension for Point.
        if (native.Start is Position start)
            (line.X1, line.Y1) = ToPdf(page, start);
        if (native.End is Position end)
            (line.X2, line.Y2) = ToPdf(page, end);
    }

    protected override IEnumerable<Point> Geometry(Line line) => new[] { new Point(line.X1, line.Y1), new Point(line.X2, line.Y2) };
}

public class PolylineAnnotationCreator : MarkupAnnotationCreator<Polyline, PolylineAnnotation>
{
    protected override PolylineAnnotation CreateNative(Page page, Polyline polyline) => new() { Vertices = ToViewer(page, polyline.Points) };

    /// <summary>
    /// ToPdf returns null for null Vertices, so a message without vertices keeps the existing
    /// points.
    /// </summary>
    protected override void Update(Page page, PolylineAnnotation native, Polyline polyline) => polyline.Points = ToPdf(page, native.Vertices) ?? polyline.Points;

    protected override IEnumerable<Point> Geometry(Polyline polyline) => polyline.Points;
}

public class PolygonAnnotationCreator : MarkupAnnotationCreator<Polygon, PolygonAnnotation>
{
    protected override PolygonAnnotation CreateNative(Page page, Polygon polygon) => new() { Vertices = ToViewer(page, polygon.Points) };

    protected override void Update(Page page, PolygonAnnotation native, Polygon polygon) => polygon.Points = ToPdf(page, native.Vertices) ?? polygon.Points;

    protected override IEnumerable<Point> Geometry(Polygon polygon) => polygon.Points;
}

public class SquareAnnotationCreator : MarkupAnnotationCreator<Square, SquareAnnotation>
{
    protected override SquareAnnotation CreateNative(Page page, Square square) => new() { FillColor = Color(square.FillColor) };

    /// <summary>
    /// There is no fallback here. A null FillColor, or one that is not "#rrggbb" or "#rrggbbaa",
    /// makes ParseColor return null, and that clears the fill.
    /// </summary>
    protected override void Update(Page page, SquareAnnotation native, Square square) => square.FillColor = ParseColor(native.FillColor);
}

public class CircleAnnotationCreator : MarkupAnnotationCreator<Circle, CircleAnnotation>
{
    protected override CircleAnnotation CreateNative(Page page, Circle circle) => new() { FillColor = Color(circle.FillColor) };

    protected override void Update(Page page, CircleAnnotation native, Circle circle) => circle.FillColor = ParseColor(native.FillColor);
}

public class TextMarkupAnnotationCreator : MarkupAnnotationCreator<TextMarkup, TextMarkupAnnotation>
{
    /// <summary>
    /// The markup type is sent as its enum name. The quads are one flat list of points, four
    /// corners per marked piece, each converted to viewer coordinates.
    /// </summary>
    protected override TextMarkupAnnotation CreateNative(Page page, TextMarkup markup) =>
        new() { MarkupType = markup.MarkupType.ToString(), Quads = ToViewer(page, markup.Quads) };

    protected override void Update(Page page, TextMarkupAnnotation native, TextMarkup markup)
    {
        // The parse ignores case, and an unknown name leaves the current type in place.
        if (Enum.TryParse(native.MarkupType, true, out TextMarkupType type))
            markup.MarkupType = type;
        markup.Quads = ToPdf(page, native.Quads) ?? markup.Quads;
    }

    protected override IEnumerable<Point> Geometry(TextMarkup markup) => markup.Quads;
}

public class FreeTextAnnotationCreator : MarkupAnnotationCreator<FreeText, FreeTextAnnotation>
{
    protected override FreeTextAnnotation CreateNative(Page page, FreeText freeText) => new() { Text = freeText.Text, FontSize = freeText.FontSize };

    protected override void Update(Page page, FreeTextAnnotation native, FreeText freeText)
    {
        // The text is always overwritten, even with null. The font size is taken only when it is
        // positive, so the default 0 keeps the current size.
        freeText.Text = native.Text;
        if (native.FontSize > 0)
            freeText.FontSize = native.FontSize;
    }
}

public class StampAnnotationCreator : MarkupAnnotationCreator<Stamp, StampAnnotation>
{
    protected override StampAnnotation CreateNative(Page page, Stamp stamp) => new() { Name = stamp.Name };

    protected override void Update(Page page, StampAnnotation native, Stamp stamp) => stamp.Name = native.Name ?? stamp.Name;

    public override Markup CreateMarkupImplementation(Page page, MarkupAnnotation markup, ShapeCollection appearanceShape)
    {
        // The cast relies on the base creator building a Stamp. The appearance passed in is then
        // attached to it.
        var stamp = (Stamp)base.CreateMarkupImplementation(page, markup, appearanceShape);
        stamp.Appearance = appearanceShape;
        return stamp;
    }
}

/// <summary>
/// Both namespaces define UnknownMarkup, so each side is written out in full.
/// </summary>
public class UnknownMarkupCreator : MarkupAnnotationCreator<TallComponents.PDF.Annotations.Markups.UnknownMarkup, CaldaTra.UnknownMarkup>
{
    protected override CaldaTra.UnknownMarkup CreateNative(Page page, TallComponents.PDF.Annotations.Markups.UnknownMarkup markup) =>
        new() { SubType = markup.SubType };

    protected override void Update(Page page, CaldaTra.UnknownMarkup native, TallComponents.PDF.Annotations.Markups.UnknownMarkup markup) =>
        markup.SubType = native.SubType;
}

public class InkAnnotationCreator : MarkupAnnotationCreator<Ink, InkAnnotation>
{
    protected override InkAnnotation CreateNative(Page page, Ink ink) =>
        new() { Paths = ink.Paths.Select(path => (IList<Position>)ToViewer(page, path)).ToList() };

    protected override void Update(Page page, InkAnnotation native, Ink ink)
    {
        // A null Paths leaves the ink unchanged.
        if (native.Paths != null)
            ink.Paths = native.Paths.Select(path => ToPdf(page, path)).ToList();
    }

    protected override IEnumerable<Point> Geometry(Ink ink) => ink.Paths.SelectMany(path => path);
}

public class CustomAnnotationCreator : AnnotationCreator<TallComponents.PDF.Annotations.CustomAnnotations.CustomAnnotation, CaldaTra.CustomAnnotation>
{
    protected override CaldaTra.CustomAnnotation CreateNative(Page page, TallComponents.PDF.Annotations.CustomAnnotations.CustomAnnotation annotation) =>
        new() { Name = annotation.Name, Data = annotation.Data };

    protected override void Update(Page page, CaldaTra.CustomAnnotation native, TallComponents.PDF.Annotations.CustomAnnotations.CustomAnnotation annotation)
    {
        // Name and Data are copied unconditionally, so null values clear them.
        annotation.Name = native.Name;
        annotation.Data = native.Data;
    }
}

public class LinkAnnotationCreator : AnnotationCreator<Link, LinkAnnotation>
{
    protected override LinkAnnotation CreateNative(Page page, Link link) => new() { Uri = link.Uri, DestinationPage = link.DestinationPage };

    protected override void Update(Page page, LinkAnnotation native, Link link)
    {
        // Both values are copied unconditionally: a null Uri or DestinationPage clears the link's
        // current one.
        link.Uri = native.Uri;
        link.DestinationPage = native.DestinationPage;
    }
}
