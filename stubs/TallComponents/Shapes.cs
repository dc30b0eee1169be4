// Stand-in for the TallComponents PDF library: the shape model and its JSON form ({"kind": ..., ...}).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TallComponents.PDF.Annotations.Markups;
using TallComponents.PDF.Colors;
using TallComponents.PDF.Transforms;

namespace TallComponents.PDF.Shapes
{
    public abstract class Shape
    {
        [JsonIgnore] public ShapeCollection Parent { get; internal set; }

        public virtual Shape Clone()
        {
            var copy = (Shape)MemberwiseClone();
            copy.Parent = null;
            return copy;
        }
    }

    public class ShapeCollection : Shape, IEnumerable<Shape>
    {
        private List<Shape> shapes = new List<Shape>();
        private double? virtualWidth, virtualHeight;

        public ShapeCollection() { }
        public ShapeCollection(double width, double height) { Width = width; Height = height; }

        public double Width { get; set; }
        public double Height { get; set; }
        public double VirtualWidth { get => virtualWidth ?? Width; set => virtualWidth = value; }
        public double VirtualHeight { get => virtualHeight ?? Height; set => virtualHeight = value; }
        public Transform Transform { get; set; }
        public bool Clip { get; set; }
        public int Count => shapes.Count;

        public void Add(Shape shape) => Insert(shapes.Count, shape);

        public void Insert(int index, Shape shape)
        {
            shape.Parent?.Remove(shape);
            shape.Parent = this;
            shapes.Insert(index, shape);
        }

        public bool Remove(Shape shape)
        {
            if (!shapes.Remove(shape)) return false;
            shape.Parent = null;
            return true;
        }

        public override Shape Clone()
        {
            var copy = (ShapeCollection)base.Clone();
            copy.shapes = new List<Shape>();
            foreach (var s in shapes) copy.Add(s.Clone());
            return copy;
        }

        public IEnumerator<Shape> GetEnumerator() => shapes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal bool HasVirtualSize => virtualWidth != null || virtualHeight != null;
    }

    public class TextShape : Shape
    {
        public string Text { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public Fonts.Font Font { get; set; }
        public double FontSize { get; set; } = 10;
        public Color Color { get; set; }
    }

    /// <summary>
    /// Stroke color, fill color and line width sit on the shape itself in this stub, while the
    /// TallComponents RectangleShape takes a Pen and a Brush for them.
    /// </summary>
    public class RectangleShape : Shape
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Color StrokeColor { get; set; }
        public Color FillColor { get; set; }
        public double LineWidth { get; set; } = 1;
    }

    public class LineShape : Shape
    {
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public Color StrokeColor { get; set; }
        public double LineWidth { get; set; } = 1;
    }

    public class FreeHandShape : Shape
    {
        public List<List<Point>> Paths { get; set; } = new List<List<Point>>();
        public bool Closed { get; set; }
        public Color StrokeColor { get; set; }
        public Color FillColor { get; set; }
        public double LineWidth { get; set; } = 1;

        public override Shape Clone()
        {
            var copy = (FreeHandShape)base.Clone();
            copy.Paths = Paths.Select(p => p.ToList()).ToList();
            return copy;
        }
    }

    public class BezierShape : Shape
    {
        public Point Start { get; set; }
        public Point Control1 { get; set; }
        public Point Control2 { get; set; }
        public Point End { get; set; }
        public Color StrokeColor { get; set; }
        public double LineWidth { get; set; } = 1;
    }

    public class ImageShape : Shape
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public byte[] Data { get; set; }
    }

    public class ArcShape : Shape
    {
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double RadiusX { get; set; }
        public double RadiusY { get; set; }
        public double StartAngle { get; set; }
        public double SweepAngle { get; set; }
        public Color StrokeColor { get; set; }
        public Color FillColor { get; set; }
        public double LineWidth { get; set; } = 1;
    }

    // Any Shape-typed value: an object with "kind"; a collection carries its size, transform and "shapes".
    internal sealed class ShapeJson : JsonConverterFactory
    {
        private static readonly Dictionary<string, Type> Kinds = new Dictionary<string, Type>
        {
            ["collection"] = typeof(ShapeCollection), ["text"] = typeof(TextShape), ["rectangle"] = typeof(RectangleShape),
            ["line"] = typeof(LineShape), ["freeHand"] = typeof(FreeHandShape), ["bezier"] = typeof(BezierShape),
            ["image"] = typeof(ImageShape), ["arc"] = typeof(ArcShape), ["annotation"] = typeof(Annotations.AnnotationShape),
        };

        public override bool CanConvert(Type t) => t == typeof(Shape) || t == typeof(ShapeCollection);

        public override JsonConverter CreateConverter(Type t, JsonSerializerOptions o) =>
            t == typeof(Shape) ? new Conv<Shape>() : new Conv<ShapeCollection>();

        private sealed class Conv<T> : JsonConverter<T> where T : Shape
        {
            public override T Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o)
            {
                using var doc = JsonDocument.ParseValue(ref reader);
                return (T)ShapeJson.Read(doc.RootElement, o);
            }

            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions o) => ShapeJson.Write(writer, value, o);
        }

        internal static Shape Read(JsonElement e, JsonSerializerOptions o)
        {
            var kind = e.GetProperty("kind").GetString();
            if (!Kinds.TryGetValue(kind ?? "", out var type)) throw new JsonException("Unknown shape kind: " + kind);
            if (type != typeof(ShapeCollection)) return (Shape)e.Deserialize(type, o);
            double Num(string name, double dflt) => e.TryGetProperty(name, out var v) ? v.GetDouble() : dflt;
            var sc = new ShapeCollection(Num("width", 0), Num("height", 0)) { Clip = e.TryGetProperty("clip", out var c) && c.GetBoolean() };
            if (e.TryGetProperty("virtualWidth", out _)) sc.VirtualWidth = Num("virtualWidth", 0);
            if (e.TryGetProperty("virtualHeight", out _)) sc.VirtualHeight = Num("virtualHeight", 0);
            if (e.TryGetProperty("transform", out var t))
            {
                var m = t.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                sc.Transform = new MatrixTransform(m[0], m[1], m[2], m[3], m[4], m[5]);
            }
            if (e.TryGetProperty("shapes", out var list)) ReadList(list, sc, o);
            return sc;
        }

        internal static void ReadList(JsonElement array, ShapeCollection into, JsonSerializerOptions o)
        {
            foreach (var item in array.EnumerateArray()) into.Add(Read(item, o));
        }

        internal static void Write(Utf8JsonWriter w, Shape s, JsonSerializerOptions o)
        {
            w.WriteStartObject();
            w.WriteString("kind", Kinds.First(k => k.Value == s.GetType()).Key);
            if (s is ShapeCollection sc)
            {
                w.WriteNumber("width", sc.Width);
                w.WriteNumber("height", sc.Height);
                if (sc.HasVirtualSize)
                {
                    w.WriteNumber("virtualWidth", sc.VirtualWidth);
                    w.WriteNumber("virtualHeight", sc.VirtualHeight);
                }
                if (sc.Clip) w.WriteBoolean("clip", true);
                if (sc.Transform is MatrixTransform m)
                {
                    w.WriteStartArray("transform");
                    foreach (var v in new[] { m.A, m.B, m.C, m.D, m.E, m.F }) w.WriteNumberValue(v);
                    w.WriteEndArray();
                }
                w.WritePropertyName("shapes");
                WriteList(w, sc, o);
            }
            else
            {
                using var doc = JsonSerializer.SerializeToDocument(s, s.GetType(), o);
                foreach (var p in doc.RootElement.EnumerateObject()) p.WriteTo(w);
            }
            w.WriteEndObject();
        }

        internal static void WriteList(Utf8JsonWriter w, IEnumerable<Shape> shapes, JsonSerializerOptions o)
        {
            w.WriteStartArray();
            foreach (var s in shapes) Write(w, s, o);
            w.WriteEndArray();
        }
    }

    // A page's "content" and "underlay": a bare array of shapes.
    internal sealed class ShapeListJson : JsonConverter<ShapeCollection>
    {
        public override ShapeCollection Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o)
        {
            using var doc = JsonDocument.ParseValue(ref reader);
            var sc = new ShapeCollection();
            ShapeJson.ReadList(doc.RootElement, sc, o);
            return sc;
        }

        public override void Write(Utf8JsonWriter writer, ShapeCollection value, JsonSerializerOptions o) => ShapeJson.WriteList(writer, value, o);
    }
}

namespace TallComponents.PDF.Shapes.Annotations
{
    public class AnnotationShape : Shape
    {
        [JsonIgnore] public global::TallComponents.PDF.Annotations.Annotation Annotation { get; set; }

        [JsonInclude, JsonPropertyName("annotation")]
        internal Markup Markup { get => Annotation as Markup; set => Annotation = value; }
    }
}
