/*
 * Converts library annotations to viewer messages and writes messages back onto library
 * annotations. Create rejects annotations of the wrong type, has the concrete creator build the
 * message with CreateNative, and then fills the shared fields: the UID from IDProvider, the
 * position flipped from PDF's bottom-left origin to the viewer's top-left origin, and the markup
 * fields. UpdateImplementation reverses those steps, then runs the subclass Update, and finally
 * swaps the rectangle for the bounding box of any Geometry points. MarkupAnnotationCreator makes a
 * library markup by running UpdateImplementation on a fresh instance. IDProvider must be set
 * before any non-null annotation reaches ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TallComponents.PDF;
using TallComponents.PDF.Annotations;
using TallComponents.PDF.Annotations.Markups;
using TallComponents.PDF.Shapes;

namespace CaldaTra;

/// <summary>Implemented by the creators of markups the viewer can add.</summary>
public interface MarkupImplementationCreator
{
    Markup CreateMarkupImplementation(Page page, MarkupAnnotation markup, ShapeCollection appearanceShape);
}

public interface PopupImplementationCreator
{
    Popup CreatePopupImplementation(Page page, PopupAnnotation popup);
}

/// <summary>Converts one library annotation type to its message type and writes messages back.</summary>
public abstract class AnnotationCreator
{
    public AnnotationIDProvider IDProvider { get; set; }

    public abstract BaseAnnotation Create(Page page, Annotation annotation, XfaDocument document);

    public abstract void UpdateImplementation(Page page, BaseAnnotation annotation, Annotation implementation);

    /// <summary>A markup's popup and replies; other annotations reference nothing.</summary>
    public virtual IList<Annotation> ExtractReferences(Annotation annotation)
    {
        var found = new List<Annotation>();
        if (annotation is Markup markup)
        {
            if (markup.Popup != null) found.Add(markup.Popup);
            // Replies follow the popup, so the popup, when there is one, is always first in the
            // list.
            found.AddRange(markup.Replies);
        }
        return found;
    }

    /// <summary>
    /// A null annotation gives a null ID, so a markup with no InReplyTo gets a null InReplyToID.
    /// </summary>
    protected string ID(Annotation annotation) => annotation == null ? null : IDProvider.GetID(annotation).ToString();
}

/// <summary>
/// Fills and writes back the fields every annotation (and every markup) has; a concrete creator only maps its own
/// properties in CreateNative and Update.
/// </summary>
public abstract class AnnotationCreator<ImplementationType, NativeType> : AnnotationCreator
    where ImplementationType : Annotation
    where NativeType : BaseAnnotation
{
    protected abstract NativeType CreateNative(Page page, ImplementationType implementation);

    protected virtual void Update(Page page, NativeType native, ImplementationType implementation) { }

    /// <summary>The points (PDF coordinates) of the annotation's own geometry; the rectangle follows them when there are any.</summary>
    protected virtual IEnumerable<Point> Geometry(ImplementationType implementation) => null;

    public override BaseAnnotation Create(Page page, Annotation annotation, XfaDocument document)
    {
        // An annotation of another type gives null instead of an exception.
        if (annotation is not ImplementationType implementation)
            return null;
        var native = CreateNative(page, implementation);
        native.UID = ID(annotation);
        // The viewer's Y is the distance from the page top to the annotation's top: with a page
        // height of 792 and Top 700, Y is 92.
        native.Position = new Position(annotation.Left, page.Height - annotation.Top);
        native.Dimensions = new Dimensions { Width = annotation.Width, Height = annotation.Height };
        if (annotation is Markup markup)
        {
            native.Color = ViewerMapping.Color(markup.Color);
            native.BorderWidth = markup.BorderWidth;
            native.Contents = markup.Contents;
            native.Author = markup.Author;
            // A default DateTime counts as no date and becomes null in the message.
            native.CreationDate = markup.CreationDate == default ? null : markup.CreationDate;
            if (native is MarkupAnnotation markupAnnotation)
                markupAnnotation.InReplyToID = ID(markup.InReplyTo);
        }
        return native;
    }

    public override void UpdateImplementation(Page page, BaseAnnotation annotation, Annotation implementation)
    {
        // If either object has the wrong type, nothing is written.
        if (annotation is not NativeType native || implementation is not ImplementationType target)
            return;
        if (native.Dimensions != null)
        {
            target.Left = native.Position.X;
            target.Width = native.Dimensions.Width;
            target.Height = native.Dimensions.Height;
            // This reverses the flip in Create: with a page height of 792, Y 92 and Height 50,
            // Bottom is 650 and Top is 700.
            target.Bottom = page.Height - native.Position.Y - native.Dimensions.Height;
        }
        if (target is Markup markup)
        {
            markup.Color = ViewerMapping.ParseColor(native.Color);
            markup.BorderWidth = native.BorderWidth;
            markup.Contents = native.Contents;
            markup.Author = native.Author;
            // An existing creation date is kept; only an unset one takes the message's date, or
            // the current time when the message has none.
            if (markup.CreationDate == default)
                markup.CreationDate = native.CreationDate ?? DateTime.Now;
        }
        // The subclass writes its geometry first, so Geometry below reads the new points.
        Update(page, native, target);
        var points = Geometry(target)?.ToList();
        // A null or empty geometry leaves the rectangle from the message unchanged.
        if (points?.Count > 0)
        {
            // For the points (10,20) and (40,5), this gives Left 10, Bottom 5, Width 30 and Height
            // 15.
            target.Left = points.Min(p => p.X);
            target.Bottom = points.Min(p => p.Y);
            target.Width = points.Max(p => p.X) - target.Left;
            target.Height = points.Max(p => p.Y) - target.Bottom;
        }
    }
}

/// <summary>Base of the creators of markups the viewer can add: a new library markup filled from the message.</summary>
public abstract class MarkupAnnotationCreator<ImplementationType, NativeType> : AnnotationCreator<ImplementationType, NativeType>, MarkupImplementationCreator
    where ImplementationType : Markup, new()
    where NativeType : MarkupAnnotation
{
    public virtual Markup CreateMarkupImplementation(Page page, MarkupAnnotation markup, ShapeCollection appearanceShape)
    {
        var implementation = new ImplementationType();
        // The new instance has a default creation date, so it takes the message's date or the
        // current time.
        UpdateImplementation(page, markup, implementation);
        return implementation;
    }
}
