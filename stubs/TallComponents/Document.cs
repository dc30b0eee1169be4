// Stand-in for the TallComponents PDF library: the document (stored as JSON), pages, embedded files, write options and XFA page order.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TallComponents.PDF.Annotations;
using TallComponents.PDF.Annotations.CustomAnnotations;
using TallComponents.PDF.Annotations.Markups;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;
using TallComponents.PDF.JavaScript.Scripting;
using TallComponents.PDF.Shapes;
using TallComponents.PDF.TextExtraction;
using TallComponents.PDF.Transforms;

namespace TallComponents.PDF
{
    public enum DocumentType { Normal, Xfa }

    public enum Orientation { Portrait, Landscape }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class FieldValueChangedEventArgs : EventArgs
    {
        public FieldValueChangedEventArgs(string fieldName) { FieldName = fieldName; }
        public string FieldName { get; }
    }

    public class Document
    {
        [JsonConstructor]
        private Document()
        {
            Pages = new PageCollection { Owner = this };
            Fields = new FieldCollection { Owner = this };
            XfaInfo = new XfaDocumentInfo { Document = this };
        }

        /// <summary>
        /// The real library parses a PDF file from the stream; this stub accepts only its own JSON
        /// form, which must be an object with a "pages" array, and wraps any other parse or mapping
        /// error in InvalidDataException. After loading, annotation numbers already in the data are
        /// kept, and each unnumbered annotation gets the next number above the highest one found:
        /// stored numbers 3 and 7 give new ones 8, 9 and so on.
        /// </summary>
        public Document(Stream stream) : this()
        {
            var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            Document read;
            try
            {
                using var json = JsonDocument.Parse(bytes.ToArray());
                if (json.RootElement.ValueKind != JsonValueKind.Object || !json.RootElement.TryGetProperty("pages", out var pages) || pages.ValueKind != JsonValueKind.Array)
                    throw new InvalidDataException("The data is not a document: it has no \"pages\" array.");
                read = json.RootElement.Deserialize<Document>(Json.Options);
            }
            catch (Exception e) when (e is not InvalidDataException)
            {
                throw new InvalidDataException("The data is not a valid document: " + e.Message, e);
            }
            DocumentType = read.DocumentType;
            foreach (var p in read.Pages) Pages.Add(p);
            foreach (var f in read.Fields) Fields.Add(f);
            foreach (var f in read.EmbeddedFiles) EmbeddedFiles.Add(f);
            var annotations = Pages.SelectMany(p => p.AllAnnotations()).ToList();
            lastNumber = annotations.Select(a => a.Number).DefaultIfEmpty().Max();
            foreach (var a in annotations) Number(a);
            foreach (var p in Pages) p.Link();
        }

        private int lastNumber;

        internal void Number(Annotation annotation)
        {
            if (annotation.Number == 0) annotation.Number = ++lastNumber;
        }

        [JsonPropertyName("type")] public DocumentType DocumentType { get; set; }
        public PageCollection Pages { get; }
        public FieldCollection Fields { get; }
        [JsonPropertyName("files")] public EmbeddedFileCollection EmbeddedFiles { get; } = new EmbeddedFileCollection();
        [JsonIgnore] public XfaDocumentInfo XfaInfo { get; }
        [JsonIgnore] public JavaScriptFactory ScriptFactory { get; set; }

        public event EventHandler<FieldValueChangedEventArgs> FieldValueChanged;

        internal void RaiseFieldValueChanged(string name) => FieldValueChanged?.Invoke(this, new FieldValueChangedEventArgs(name));

        /// <summary>
        /// Writes indented camel-case JSON, leaving out null properties, rather than the PDF bytes
        /// the real library writes.
        /// </summary>
        public void Write(Stream stream) => JsonSerializer.Serialize(stream, this, Json.Options);

        public void Write(Stream stream, WriteOptions options)
        {
            if (options?.Xfa.XfaWriteOptions?.DocumentMode != XfaDocumentMode.FlattenXfa) { Write(stream); return; }
            var copy = new MemoryStream();
            Write(copy);
            copy.Position = 0;
            var flat = new Document(copy);
            flat.Flatten();
            flat.Write(stream);
        }

        public void Flatten()
        {
            foreach (var field in Fields)
                foreach (var widget in field.Widgets)
                {
                    if (widget.Invisible || widget.Page == null) continue;
                    var shapes = widget.CreateShapes();
                    shapes.Transform = new MatrixTransform(1, 0, 0, 1, widget.Left, widget.Bottom);
                    widget.Page.Content.Add(shapes);
                }
            Fields.Clear();
        }
    }

    public class PageCollection : Collection<Page>
    {
        internal Document Owner;
        protected override void InsertItem(int index, Page item) { item.Document = Owner; base.InsertItem(index, item); }
    }

    public class Page
    {
        public Page()
        {
            Markups = new MarkupCollection { OwnerPage = this };
            Links = new LinkCollection { Owner = this };
        }

        public double Width { get; set; } = 612;
        public double Height { get; set; } = 792;
        public string Label { get; set; }
        [JsonConverter(typeof(ShapeListJson))] public ShapeCollection Content { get; set; } = new ShapeCollection();
        [JsonConverter(typeof(ShapeListJson))] public ShapeCollection Underlay { get; set; } = new ShapeCollection();
        [JsonIgnore] public MarkupCollection Markups { get; }
        public LinkCollection Links { get; }
        [JsonInclude, JsonPropertyName("customAnnotations")] internal List<CustomAnnotation> Customs { get; } = new List<CustomAnnotation>();
        [JsonIgnore] public IEnumerable<Annotation> CustomAnnotations => Customs;
        [JsonIgnore] public Document Document { get; internal set; }
        [JsonIgnore] public int Index => Document?.Pages.IndexOf(this) ?? -1;
        [JsonIgnore] public Orientation Orientation => Width > Height ? Orientation.Landscape : Orientation.Portrait;

        [JsonIgnore]
        public IEnumerable<Widget> Widgets =>
            Document == null ? Enumerable.Empty<Widget>() : Document.Fields.SelectMany(f => f.Widgets).Where(w => w.Page == this);

        // Only top-level markups are stored; replies sit under their parent and join Markups on loading.
        [JsonInclude, JsonPropertyName("markups"), JsonObjectCreationHandling(JsonObjectCreationHandling.Replace)]
        internal List<Markup> TopMarkups
        {
            get => Markups.Where(m => m.InReplyTo == null).ToList();
            set { Markups.Clear(); foreach (var m in value.SelectMany(WithReplies)) Markups.Add(m); }
        }

        private static IEnumerable<Markup> WithReplies(Markup m) => new[] { m }.Concat(m.Replies.SelectMany(WithReplies));

        public ShapeCollection CreateShapes() => Content;

        public IEnumerable<TextMatch> Find(TextFindCriteria criteria)
        {
            var result = new List<TextMatch>();
            if (!string.IsNullOrEmpty(criteria?.Text)) Find(Content, p => p, criteria, result);
            return result;
        }

        private void Find(ShapeCollection shapes, Func<Point, Point> toPage, TextFindCriteria c, List<TextMatch> result)
        {
            var cmp = c.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            foreach (var shape in shapes)
            {
                if (shape is ShapeCollection inner)
                {
                    var t = inner.Transform;
                    Find(inner, t == null ? toPage : p => toPage(t.Apply(p)), c, result);
                    continue;
                }
                if (shape is not TextShape ts || ts.Text == null) continue;
                string text = ts.Text;
                for (int from = 0, i; from <= text.Length && (i = text.IndexOf(c.Text, from, cmp)) >= 0;)
                {
                    int end = i + c.Text.Length;
                    from = i + 1;
                    if (c.MatchWholeWord && (i > 0 && char.IsLetterOrDigit(text[i - 1]) || end < text.Length && char.IsLetterOrDigit(text[end])))
                        continue;
                    from = end;
                    // Match boxes are estimated by taking every character as half the font size
                    // wide from the text shape's origin, so they are only approximate, unlike the
                    // real library, which places them from the actual glyphs. For a 12-point shape
                    // at X=100, a match at index 4 with length 3 spans X 124 to 142 before the
                    // enclosing transforms map it to page space.
                    double glyph = 0.5 * ts.FontSize;
                    Point a = toPage(new Point(ts.X + glyph * i, ts.Y)), b = toPage(new Point(ts.X + glyph * end, ts.Y + ts.FontSize));
                    int before = Math.Max(0, i - c.PreviewContextLength);
                    result.Add(new TextMatch
                    {
                        Page = this,
                        Text = text.Substring(i, end - i),
                        PreviewBefore = text.Substring(before, i - before),
                        PreviewAfter = text.Substring(end, Math.Min(c.PreviewContextLength, text.Length - end)),
                        Boxes = { new TextMatchBox { Left = Math.Min(a.X, b.X), Bottom = Math.Min(a.Y, b.Y), Width = Math.Abs(b.X - a.X), Height = Math.Abs(b.Y - a.Y) } },
                    });
                }
            }
        }

        // Markups (each followed by its popup), links, custom annotations, then annotations inside shapes, in document order.
        internal IEnumerable<Annotation> AllAnnotations()
        {
            IEnumerable<Annotation> withPopup(Markup m) => m.Popup == null ? new Annotation[] { m } : new Annotation[] { m, m.Popup };
            IEnumerable<Annotation> inShapes(ShapeCollection shapes) => shapes.SelectMany(s => s switch
            {
                ShapeCollection inner => inShapes(inner),
                Shapes.Annotations.AnnotationShape { Annotation: Markup m } => WithReplies(m).SelectMany(withPopup),
                _ => Enumerable.Empty<Annotation>(),
            });
            return Markups.SelectMany(withPopup).Concat(Links).Concat(Customs).Concat(inShapes(Content)).Concat(inShapes(Underlay));
        }

        internal void Link()
        {
            Content.Width = Underlay.Width = Width;
            Content.Height = Underlay.Height = Height;
            foreach (var m in Markups) m.Page = this;
            foreach (var l in Links) l.Page = this;
            foreach (var a in Customs) a.Page = this;
        }
    }

    public class EmbeddedFile
    {
        public string FileName { get; set; }
        // The name a script gave importDataObject; exportDataObject finds the file by it.
        [JsonInclude, JsonPropertyName("name")] internal string Name { get; set; }
        public string Description { get; set; }
        public byte[] Data { get; set; }
        public void Write(Stream stream) => stream.Write(Data ?? Array.Empty<byte>());
    }

    public class EmbeddedFileCollection : Collection<EmbeddedFile> { }

    public class WriteOptions
    {
        public bool KeepOpen { get; set; }
        public XfaOptions Xfa { get; } = new XfaOptions();
    }

    public class XfaOptions
    {
        public XfaWriteOptions XfaWriteOptions { get; set; } = new XfaWriteOptions();
    }

    public class XfaWriteOptions
    {
        public XfaDocumentMode DocumentMode { get; set; }
    }

    public enum XfaDocumentMode { Default, FlattenXfa }

    public class XfaPageObject
    {
        public Shape Shape { get; set; }
        public Widget Widget { get; set; }
    }

    public class XfaDocumentInfo
    {
        internal Document Document;

        public IEnumerable<XfaPageObject> GetPageObjectsInZOrder(int pageIndex)
        {
            var page = Document.Pages[pageIndex];
            return page.Underlay.Concat(page.Content).Select(s => new XfaPageObject { Shape = s })
                .Concat(page.Widgets.Where(w => !w.Invisible).Select(w => new XfaPageObject { Widget = w })).ToList();
        }
    }

    internal static class Json
    {
        internal static readonly JsonSerializerOptions Options = Create();

        private static JsonSerializerOptions Create()
        {
            var o = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
                AllowOutOfOrderMetadataProperties = true,
            };
            o.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
            o.Converters.Add(new ShapeJson());
            return o;
        }
    }
}
