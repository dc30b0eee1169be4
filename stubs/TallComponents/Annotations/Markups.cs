// Stand-in for the TallComponents PDF library: annotations, links, custom annotations and markups with their appearances.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using TallComponents.PDF.Colors;
using TallComponents.PDF.Shapes;

namespace TallComponents.PDF.Annotations
{
    public enum UserState { Normal, Rollover, Down }

    public abstract class Annotation
    {
        private Page page;

        // Like a PDF object number: written with the document and read back; a document gives one to each
        // annotation that has none when it loads or when the annotation joins one of its pages.
        [JsonInclude, JsonPropertyName("number")] internal int Number { get; set; }

        [JsonIgnore] public virtual Page Page { get => page; set { page = value; value?.Document?.Number(this); } }
        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        [JsonIgnore] public double Top => Bottom + Height;
        public bool Invisible { get; set; }

        public virtual ShapeCollection CreateShapes(UserState state = UserState.Normal) => new ShapeCollection(Width, Height);

        // The identity is the number, as in a PDF, so an annotation read again from the same bytes is the same one.
        public override bool Equals(object obj) =>
            obj is Annotation other && (Number == 0 || other.Number == 0 ? ReferenceEquals(this, other) : Number == other.Number);

        public override int GetHashCode() => Number == 0 ? RuntimeHelpers.GetHashCode(this) : Number;
    }

    public class Link : Annotation
    {
        public string Uri { get; set; }
        public int? DestinationPage { get; set; }
    }

    public class LinkCollection : Collection<Link>
    {
        internal Page Owner;
        protected override void InsertItem(int index, Link item) { item.Page = Owner; base.InsertItem(index, item); }
    }
}

namespace TallComponents.PDF.Annotations.CustomAnnotations
{
    public class CustomAnnotation : Annotation
    {
        public string Name { get; set; }
        public string Data { get; set; }
    }
}

namespace TallComponents.PDF.Annotations.Markups
{
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
    [JsonDerivedType(typeof(Note), "note")]
    [JsonDerivedType(typeof(FileAttachment), "fileAttachment")]
    [JsonDerivedType(typeof(Line), "line")]
    [JsonDerivedType(typeof(Polyline), "polyline")]
    [JsonDerivedType(typeof(Polygon), "polygon")]
    [JsonDerivedType(typeof(Square), "square")]
    [JsonDerivedType(typeof(Circle), "circle")]
    [JsonDerivedType(typeof(TextMarkup), "textMarkup")]
    [JsonDerivedType(typeof(FreeText), "freeText")]
    [JsonDerivedType(typeof(Stamp), "stamp")]
    [JsonDerivedType(typeof(Ink), "ink")]
    [JsonDerivedType(typeof(UnknownMarkup), "unknown")]
    public abstract class Markup : Annotation
    {
        private Popup popup;

        protected Markup() { Replies = new MarkupCollection { OwnerMarkup = this }; }

        public string Contents { get; set; }
        public string Author { get; set; }
        public DateTime CreationDate { get; set; }
        public Color Color { get; set; }
        public double BorderWidth { get; set; } = 1;
        public Popup Popup { get => popup; set { popup = value; if (value != null) { value.Parent = this; value.Page = Page; } } }
        [JsonIgnore] public Markup InReplyTo { get; internal set; }
        [JsonPropertyOrder(1)] public MarkupCollection Replies { get; }

        [JsonIgnore]
        public override Page Page
        {
            get => base.Page;
            set
            {
                base.Page = value;
                if (popup != null) popup.Page = value;
                foreach (var r in Replies) r.Page = value;
            }
        }

        protected Color Stroke => Color ?? new Color(0, 0, 0);

        protected ShapeCollection Box(params Shape[] shapes)
        {
            var sc = new ShapeCollection(Width, Height);
            foreach (var s in shapes) sc.Add(s);
            return sc;
        }

        protected List<Point> Local(IEnumerable<Point> points) => points.Select(p => new Point(p.X - Left, p.Y - Bottom)).ToList();

        protected ShapeCollection Outline(Color fill) =>
            Box(new RectangleShape { X = BorderWidth / 2, Y = BorderWidth / 2, Width = Math.Max(0, Width - BorderWidth), Height = Math.Max(0, Height - BorderWidth), StrokeColor = Stroke, FillColor = fill, LineWidth = BorderWidth });

        protected ShapeCollection Icon() =>
            Box(new RectangleShape { Width = Math.Min(Width, 20), Height = Math.Min(Height, 20), Y = Height - Math.Min(Height, 20), StrokeColor = Stroke, FillColor = Color });

        public override ShapeCollection CreateShapes(UserState state = UserState.Normal) => Outline(null);
    }

    // Top-level markups of a page (replies included, as the project expects) or the replies of a markup.
    public class MarkupCollection : Collection<Markup>
    {
        internal Page OwnerPage;
        internal Markup OwnerMarkup;

        protected override void InsertItem(int index, Markup item)
        {
            if (Contains(item)) return;
            if (OwnerMarkup != null) { item.InReplyTo = OwnerMarkup; item.Page = OwnerMarkup.Page; }
            else item.Page = OwnerPage;
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            if (OwnerMarkup != null) this[index].InReplyTo = null;
            base.RemoveItem(index);
        }
    }

    public class Popup : Annotation
    {
        public bool Open { get; set; }
        [JsonIgnore] public Markup Parent { get; internal set; }
    }

    public class Note : Markup
    {
        public string IconName { get; set; } = "Note";
        public override ShapeCollection CreateShapes(UserState state = UserState.Normal) => Icon();
    }

    public class FileAttachment : Markup
    {
        public EmbeddedFile File { get; set; }
        public string IconName { get; set; } = "PushPin";
        public override ShapeCollection CreateShapes(UserState state = UserState.Normal) => Icon();
    }

    public class Line : Markup
    {
        public Line() { }

        public Line(double x1, double y1, double x2, double y2)
        {
            X1 = x1; Y1 = y1; X2 = x2; Y2 = y2;
            Left = Math.Min(x1, x2); Bottom = Math.Min(y1, y2); Width = Math.Abs(x2 - x1); Height = Math.Abs(y2 - y1);
        }

        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }

        public override ShapeCollection CreateShapes(UserState state = UserState.Normal) =>
            Box(new LineShape { X1 = X1 - Left, Y1 = Y1 - Bottom, X2 = X2 - Left, Y2 = Y2 - Bottom, StrokeColor = Stroke, LineWidth = BorderWidth });
    }

    public class Polyline : Markup
    {
        public List<Point> Points { get; set; } = new List<Point>();
        public override ShapeCollection CreateShapes(UserState state = UserState.Normal) =>
            Box(new FreeHandShape { Paths = { Local(Points) }, StrokeColor = Stroke, LineWidth = BorderWidth });
    }

    public class Polygon : Markup
    {
        public List<Point> Points { get; set; } = new List<Point>();
        public override ShapeCollection CreateShapes(UserState state = UserState.Normal) =>
            Box(new FreeHandShape { Paths = { Local(Points) }, Closed = true, StrokeColor = Stroke, LineWidth = BorderWidth });
    }

    public class Square : Markup
    {
        public Color FillColor { get; set; }
        public override ShapeCollection CreateShapes(UserState state = UserState.Normal) => Outline(FillColor);
    }

    public class Circle : Markup
    {
        public Color FillColor { get; set; }
        public override ShapeCollection CreateShapes(UserState state = UserState.Normal) =>
            Box(new ArcShape
            {
                CenterX = Width / 2, CenterY = Height / 2, RadiusX = Math.Max(0, (Width - BorderWidth) / 2), RadiusY = Math.Max(0, (Height - BorderWidth) / 2),
                SweepAngle = 360, StrokeColor = Stroke, FillColor = FillColor, LineWidth = BorderWidth,
            });
    }

    public enum TextMarkupType { Highlight, Underline, StrikeOut, Squiggly }

    public class TextMarkup : Markup
    {
        public TextMarkupType MarkupType { get; set; }
        public List<Point> Quads { get; set; } = new List<Point>();

        public override ShapeCollection CreateShapes(UserState state = UserState.Normal)
        {
            var sc = Box();
            var local = Local(Quads);
            for (int i = 0; i + 3 < local.Count; i += 4)
            {
                var q = local.Skip(i).Take(4).ToList();
                double x = q.Min(p => p.X), y = q.Min(p => p.Y);
                bool fill = MarkupType == TextMarkupType.Highlight;
                sc.Add(new RectangleShape { X = x, Y = y, Width = q.Max(p => p.X) - x, Height = q.Max(p => p.Y) - y, StrokeColor = fill ? null : Stroke, FillColor = fill ? Stroke : null, LineWidth = fill ? 0 : BorderWidth });
            }
            return sc;
        }
    }

    public class FreeText : Markup
    {
        public string Text { get; set; }
        public double FontSize { get; set; } = 12;
        public override ShapeCollection CreateShapes(UserState state = UserState.Normal) =>
            Box(new TextShape { Text = Text, X = 2, Y = Math.Max(0, Height - FontSize - 2), FontSize = FontSize, Font = new Fonts.Font(), Color = Stroke });
    }

    public class Stamp : Markup
    {
        public string Name { get; set; } = "Draft";
        public ShapeCollection Appearance { get; set; }

        public override ShapeCollection CreateShapes(UserState state = UserState.Normal)
        {
            if (Appearance != null) return (ShapeCollection)Appearance.Clone();
            var sc = Outline(null);
            sc.Add(new TextShape { Text = Name, X = 4, Y = Height / 2 - 6, FontSize = 12, Font = new Fonts.Font { Bold = true }, Color = Stroke });
            return sc;
        }
    }

    public class Ink : Markup
    {
        public List<List<Point>> Paths { get; set; } = new List<List<Point>>();
        public override ShapeCollection CreateShapes(UserState state = UserState.Normal) =>
            Box(new FreeHandShape { Paths = Paths.Select(Local).ToList(), StrokeColor = Stroke, LineWidth = BorderWidth });
    }

    public class UnknownMarkup : Markup
    {
        public string SubType { get; set; }
    }
}
