/*
 * Turns library shapes into viewer message shapes. Each creator gets a Matrix from ToViewer, which
 * chains the scales and transforms of the collections above a shape and ends with a y flip. Path
 * creators feed PDF-space coordinates to a PathBuilder, which maps them, writes SVG commands and
 * collects the mapped points. Place then sets the IDs and a bounding box from those points, and
 * line widths and font sizes are scaled by the same matrix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TallComponents.PDF;
using TallComponents.PDF.Shapes;
using TallComponents.PDF.Transforms;
using static CaldaTra.ViewerMapping;
using TCColor = TallComponents.PDF.Colors.Color;

namespace CaldaTra;

/// <summary>Converts one library shape type to a message shape in viewer coordinates.</summary>
public abstract class ShapeCreator
{
    /// <summary>
    /// May return null; the image, free-hand and annotation creators do so for some inputs.
    /// </summary>
    public abstract BaseShape Create(SpatialContext spatialContext, ExtractedShapeData data);

    /// <summary>Creators keep no cache: shapes are converted anew on each call.</summary>
    public virtual void ClearCache() { }

    /// <summary>Affine map: x' = A*x + C*y + E, y' = B*x + D*y + F.</summary>
    protected readonly record struct Matrix(double A, double B, double C, double D, double E, double F)
    {
        public static readonly Matrix Identity = new(1, 0, 0, 1, 0, 0);

        public Position Apply(double x, double y) => new(A * x + C * y + E, B * x + D * y + F);

        /// <summary>This map first, then <paramref name="n"/>.</summary>
        public Matrix Then(Matrix n) =>
            new(A * n.A + B * n.C, A * n.B + B * n.D, C * n.A + D * n.C, C * n.B + D * n.D, E * n.A + F * n.C + n.E, E * n.B + F * n.D + n.F);

        /// <summary>
        /// Scale is the square root of the absolute determinant, the geometric mean of the axis
        /// scales. Scaling x by 2 and y by 8 gives 4, and a y flip alone gives 1.
        /// </summary>
        public double Scale => Math.Sqrt(Math.Abs(A * D - B * C));
        /// <summary>
        /// ScaleY is the length of the mapped unit y vector: a rotation keeps it, and the final
        /// flip with D = -1 gives 1.
        /// </summary>
        public double ScaleY => Math.Sqrt(C * C + D * D);

        /// <summary>
        /// Samples the transform at the origin and the two unit points, which recovers an affine
        /// transform exactly; the image of the origin becomes the translation.
        /// </summary>
        public static Matrix Of(Transform t)
        {
            if (t == null) return Identity;
            Point o = t.Apply(new Point(0, 0)), x = t.Apply(new Point(1, 0)), y = t.Apply(new Point(0, 1));
            return new(x.X - o.X, x.Y - o.Y, y.X - o.X, y.Y - o.Y, o.X, o.Y);
        }
    }

    /// <summary>
    /// Shape space to viewer space: up the Parent chain, each collection's virtual-size scale (children space to its own
    /// size) and its Transform (into its parent's space), stopping at the context's RootShape (whose Transform is not
    /// applied); then y flipped with the page height.
    /// </summary>
    protected static Matrix ToViewer(SpatialContext context, ExtractedShapeData data)
    {
        // Each step is appended with Then, so the innermost collection applies first and its
        // ancestors after it.
        var m = Matrix.Identity;
        // data.parent, when set, replaces the shape's own Parent as the start of the chain.
        for (var c = data.parent ?? data.shape.Parent; c != null; c = c.Parent)
        {
            // Maps a collection's virtual coordinates onto its real size: Width 200 over
            // VirtualWidth 100 doubles x. A zero or negative virtual size skips this step.
            if (c.VirtualWidth > 0 && c.VirtualHeight > 0)
                m = m.Then(new Matrix(c.Width / c.VirtualWidth, 0, 0, c.Height / c.VirtualHeight, 0, 0));
            // The root's virtual scale still applies but its Transform does not; a chain that
            // never meets RootShape applies every transform up to the top.
            if (c == context.RootShape) break;
            m = m.Then(Matrix.Of(c.Transform));
        }
        // y' = PageHeight - y, so on a 792-high page PDF point (100, 700) lands at viewer (100,
        // 92).
        return m.Then(new Matrix(1, 0, 0, -1, 0, context.PageHeight));
    }

    /// <summary>Sets the IDs, and Position/Dimensions to the bounding box of <paramref name="points"/> (if given).</summary>
    protected static T Place<T>(T shape, ExtractedShapeData data, IReadOnlyCollection<Position> points) where T : BaseShape
    {
        shape.ID = data.id;
        shape.ZIndex = data.ZIndex;
        shape.WidgetID = data.widgetID;
        // Without points, Position and Dimensions keep whatever values the shape already had.
        if (points?.Count > 0)
        {
            double x = points.Min(p => p.X), y = points.Min(p => p.Y);
            shape.Position = new Position(x, y);
            shape.Dimensions = new Dimensions { Width = points.Max(p => p.X) - x, Height = points.Max(p => p.Y) - y };
        }
        return shape;
    }

    protected static T Stroked<T>(T shape, ExtractedShapeData data, PathBuilder path, TCColor stroke, TCColor fill, double lineWidth) where T : PathShape
    {
        shape.Path = path.ToString();
        shape.StrokeColor = Color(stroke);
        shape.FillColor = Color(fill);
        // A stroke 1 wide under a uniform doubling becomes 2 wide.
        shape.LineWidth = lineWidth * path.Matrix.Scale;
        return Place(shape, data, path.Points);
    }

    /// <summary>Builds SVG path data from PDF-space coordinates, mapped through the matrix.</summary>
    protected sealed class PathBuilder(Matrix matrix)
    {
        private readonly StringBuilder text = new();
        public Matrix Matrix => matrix;
        /// <summary>
        /// Holds every mapped pair, control points included, so Place's box can reach past a
        /// curve's drawn extent.
        /// </summary>
        public List<Position> Points { get; } = new();

        public PathBuilder Move(double x, double y) => Add("M", x, y);
        public PathBuilder Line(double x, double y) => Add("L", x, y);
        public PathBuilder Curve(double x1, double y1, double x2, double y2, double x, double y) => Add("C", x1, y1, x2, y2, x, y);
        public PathBuilder Close() => Add("Z");

        public PathBuilder Polyline(IEnumerable<Point> points, bool closed)
        {
            var first = true;
            foreach (var p in points)
            {
                Add(first ? "M" : "L", p.X, p.Y);
                first = false;
            }
            // An empty point list adds nothing, not even Z.
            return closed && !first ? Close() : this;
        }

        private PathBuilder Add(string op, params double[] xy)
        {
            // Commands are separated by single spaces, with none before the first.
            text.Append(text.Length > 0 ? " " : "").Append(op);
            // Coordinates are read in pairs, and an odd trailing value is ignored.
            for (int i = 0; i + 1 < xy.Length; i += 2)
            {
                var v = matrix.Apply(xy[i], xy[i + 1]);
                Points.Add(v);
                text.Append(' ').Append(Number(v.X)).Append(' ').Append(Number(v.Y));
            }
            return this;
        }

        // Adding 0.0 turns a rounded -0 into 0.
        private static string Number(double v) => (Math.Round(v, 3) + 0.0).ToString(CultureInfo.InvariantCulture);

        public override string ToString() => text.ToString();
    }
}

public class TextShapeCreator : ShapeCreator
{
    public override BaseShape Create(SpatialContext spatialContext, ExtractedShapeData data)
    {
        var text = (TallComponents.PDF.Shapes.TextShape)data.shape;
        var m = ToViewer(spatialContext, data);
        // Placed without points, so Dimensions stays null; Position is then overwritten with the
        // mapped start of the baseline, and FontSize follows ScaleY.
        var shape = Place(new TextShape
        {
            Text = text.Text,
            FontFamily = text.Font?.FamilyName,
            FontSize = text.FontSize * m.ScaleY,
            Bold = text.Font?.Bold ?? false,
            Italic = text.Font?.Italic ?? false,
            Color = Converters.ConvertColor(text.Color),
        }, data, null);
        shape.Position = m.Apply(text.X, text.Y);
        return shape;
    }
}

/// <summary>Free-hand, rectangle, line and Bézier shapes, all as PathShape.</summary>
public class FreeHandShapeCreator : ShapeCreator
{
    public override BaseShape Create(SpatialContext spatialContext, ExtractedShapeData data)
    {
        var path = new PathBuilder(ToViewer(spatialContext, data));
        switch (data.shape)
        {
            case FreeHandShape f:
                // Each path becomes its own subpath starting with M, closed when f.Closed is set.
                foreach (var points in f.Paths)
                    path.Polyline(points, f.Closed);
                return Stroked(new PathShape(), data, path, f.StrokeColor, f.FillColor, f.LineWidth);
            case RectangleShape r:
                // The corners are mapped one by one, so a rotated rectangle stays exact and its
                // box covers the rotated corners.
                path.Move(r.X, r.Y).Line(r.X + r.Width, r.Y).Line(r.X + r.Width, r.Y + r.Height).Line(r.X, r.Y + r.Height).Close();
                return Stroked(new PathShape(), data, path, r.StrokeColor, r.FillColor, r.LineWidth);
            case LineShape l:
                path.Move(l.X1, l.Y1).Line(l.X2, l.Y2);
                return Stroked(new PathShape(), data, path, l.StrokeColor, null, l.LineWidth);
            case BezierShape b:
                path.Move(b.Start.X, b.Start.Y).Curve(b.Control1.X, b.Control1.Y, b.Control2.X, b.Control2.Y, b.End.X, b.End.Y);
                return Stroked(new PathShape(), data, path, b.StrokeColor, null, b.LineWidth);
            default:
                return null;
        }
    }
}

/// <summary>An arc as cubic Bézier segments of at most 90 degrees; angles in degrees, counter-clockwise in PDF space.</summary>
public class ArcShapeCreator : ShapeCreator
{
    public override BaseShape Create(SpatialContext spatialContext, ExtractedShapeData data)
    {
        var arc = (ArcShape)data.shape;
        double start = arc.StartAngle * Math.PI / 180, sweep = arc.SweepAngle * Math.PI / 180;
        // One segment per started 90 degrees: 90° gives 1 and 100° gives 2 of 50°. The 1e-9 keeps
        // an exact multiple from rounding up to an extra segment, and a zero sweep still gives 1.
        int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 2) - 1e-9));
        // k = 4/3·tan(step/4) is the Bézier handle length for one segment, about 0.5523 for 90°. A
        // negative sweep makes step and k negative, so the handles turn with the arc.
        double step = sweep / n, k = 4.0 / 3 * Math.Tan(step / 4);
        double X(double t) => arc.CenterX + arc.RadiusX * Math.Cos(t);
        double Y(double t) => arc.CenterY + arc.RadiusY * Math.Sin(t);

        var path = new PathBuilder(ToViewer(spatialContext, data)).Move(X(start), Y(start));
        for (int i = 0; i < n; i++)
        {
            double t1 = start + i * step, t2 = t1 + step;
            // The handles lie along the tangent (−rx·sin t, ry·cos t), forward from t1 and
            // backward from t2, scaled by k.
            path.Curve(X(t1) - k * arc.RadiusX * Math.Sin(t1), Y(t1) + k * arc.RadiusY * Math.Cos(t1),
                X(t2) + k * arc.RadiusX * Math.Sin(t2), Y(t2) - k * arc.RadiusY * Math.Cos(t2), X(t2), Y(t2));
        }
        // Only a full turn or more is closed; a partial arc stays open.
        if (Math.Abs(arc.SweepAngle) >= 360)
            path.Close();
        return Stroked(new ArcPathShape(), data, path, arc.StrokeColor, arc.FillColor, arc.LineWidth);
    }
}

public class ImageShapeCreator : ShapeCreator
{
    public override BaseShape Create(SpatialContext spatialContext, ExtractedShapeData data)
    {
        var image = (ImageShape)data.shape;
        if (image.Data == null)
            return null;
        var m = ToViewer(spatialContext, data);
        double x2 = image.X + image.Width, y2 = image.Y + image.Height;
        // All four corners are mapped, so under rotation the box encloses the whole image.
        var corners = new[] { m.Apply(image.X, image.Y), m.Apply(x2, image.Y), m.Apply(x2, y2), m.Apply(image.X, y2) };
        return Place(new PictureShape { Data = Convert.ToBase64String(image.Data), MimeType = MimeType(image.Data) }, data, corners);
    }

    /// <summary>
    /// Reads the leading bytes: the PNG signature, the JPEG start-of-image marker, or "GIF".
    /// Anything else, or too few bytes, is sent as application/octet-stream.
    /// </summary>
    private static string MimeType(byte[] d) =>
        d.Length > 3 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G' ? "image/png"
        : d.Length > 2 && d[0] == 0xFF && d[1] == 0xD8 ? "image/jpeg"
        : d.Length > 3 && d[0] == 'G' && d[1] == 'I' && d[2] == 'F' ? "image/gif"
        : "application/octet-stream";
}

/// <summary>
/// Gives no shape: the annotation inside an AnnotationShape reaches the viewer as an annotation, through
/// XfaDocument's ShapeAnnotationSource.
/// </summary>
public class AnnotationShapeCreator : ShapeCreator
{
    public override BaseShape Create(SpatialContext spatialContext, ExtractedShapeData data) => null;
}
