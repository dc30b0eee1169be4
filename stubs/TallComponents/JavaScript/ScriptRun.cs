// Stand-in for the TallComponents PDF library: runs the scripts of one action collection in Jint.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Jint;
using Jint.Native;
using Jint.Runtime;
using Jint.Runtime.Interop;
using TallComponents.PDF.Forms.Fields;

namespace TallComponents.PDF.JavaScript.Scripting;

// One Execute of an XfaActionCollection: the scripts share one engine and one `event`.
internal sealed class ScriptRun(JavaScriptFactory factory, Document document, Field owner, XfaActionArgs args)
{
    private Engine engine;
    private App app;
    private EventObject evt;

    internal Document Document => document;

    internal void Run(string script)
    {
        if (factory == null) return;
        try
        {
            if (engine == null)
            {
                app = factory.GetApp();
                engine = new Engine();
                engine.SetValue("app", new App.Api(app, document));
                engine.SetValue("xfa", new XfaObject(new XFAHost.Api(factory.GetXFAHost(), this), this));
                engine.SetValue("SOAP", factory.GetSoap());
                engine.SetValue("event", evt = new EventObject(args, document == null ? null : new Doc.Api(factory.GetDoc(document))));
            }
            var function = engine.Evaluate("(function () {\n" + script + "\n})");
            engine.Invoke(function, owner == null ? null : new FieldObject(owner), Array.Empty<object>());
        }
        catch (Exception ex)
        {
            app?.ReportError(ex.Message);
        }
    }

    // NewText: PrevText with [SelStart, SelEnd) replaced by Change, unless a script assigned event.newText.
    internal void Finish()
    {
        if (evt?.NewTextSet != true) args.NewText = Splice(args);
    }

    private static string Splice(XfaActionArgs a)
    {
        var text = a.PrevText ?? "";
        int start = Math.Clamp(a.SelStart, 0, text.Length), end = Math.Clamp(a.SelEnd, start, text.Length);
        return text[..start] + a.Change + text[end..];
    }

    // A field by full name; SOM indexes ("[0]") are ignored and a trailing part of a full name also matches.
    internal Field Find(string name)
    {
        if (document == null || string.IsNullOrEmpty(name)) return null;
        name = WithoutIndexes(name);
        return document.Fields[name] ?? document.Fields.FirstOrDefault(f => f.FullName != null && f.FullName.EndsWith("." + name));
    }

    // SOM indexes such as [0] are dropped: a field is named without them.
    private static string WithoutIndexes(string name) => Regex.Replace(name, @"\[\d+\]", "");

    // A field object or a name resolved as resolveNode does gives the field's full name; a name of no field stays as it is.
    internal string SomOf(JsValue value) => value is ObjectWrapper { Target: FieldObject f } ? f.Field.FullName : Find(Str(value))?.FullName ?? Str(value);

    // Reads <name>value</name> elements (any nesting) into the fields.
    internal void ImportXml(string path)
    {
        foreach (var element in XDocument.Load(path).Descendants().Where(e => !e.HasElements))
        {
            var names = element.AncestorsAndSelf().Reverse().Select(e => XmlConvert.DecodeName(e.Name.LocalName)).ToList();
            var field = Enumerable.Range(0, names.Count).Select(i => Find(string.Join(".", names.Skip(i)))).FirstOrDefault(f => f != null);
            if (field is ValueField valueField) valueField.Value = element.Value;
        }
    }

    // The field values as XML, each dotted part of a full name an element (SOM indexes dropped), under the one subform
    // all names start with, else under form1; wrapped in xdp:xdp/xfa:datasets/xfa:data when xdp.
    internal static XElement DataXml(Document document, bool xdp)
    {
        var data = new XElement("form1");
        foreach (var field in document.Fields.OfType<ValueField>())
        {
            var parts = WithoutIndexes(field.FullName).Split('.').Select(XmlConvert.EncodeLocalName).ToList();
            var parent = data;
            foreach (var part in parts.SkipLast(1))
            {
                var child = parent.Element(part);
                if (child == null) parent.Add(child = new XElement(part));
                parent = child;
            }
            parent.Add(new XElement(parts[^1], field.Value ?? ""));
        }
        var form = data.Elements().Count() == 1 && data.Elements().First().HasElements ? data.Elements().First() : data;
        if (!xdp) return form;
        XNamespace x = "http://ns.adobe.com/xdp/", d = "http://www.xfa.org/schema/xfa-data/1.0/";
        return new XElement(x + "xdp", new XAttribute(XNamespace.Xmlns + "xdp", x),
            new XElement(d + "datasets", new XAttribute(XNamespace.Xmlns + "xfa", d), new XElement(d + "data", form)));
    }

    internal static string DataXmlText(Document document, bool xdp) => DataXml(document, xdp).ToString(SaveOptions.DisableFormatting);

    // Argument helpers: a first argument that is a plain object supplies named arguments.
    internal static JsValue Arg(JsValue first, string name, JsValue positional) => first is JsObject o ? o.Get(name) : positional;
    internal static string Str(JsValue v) => v == null || v.IsNull() || v.IsUndefined() ? null : TypeConverter.ToString(v);
    internal static int Int(JsValue v, int fallback) => v == null || v.IsNull() || v.IsUndefined() ? fallback : (int)TypeConverter.ToInteger(v);
    internal static bool Bool(JsValue v, bool fallback) => v == null || v.IsNull() || v.IsUndefined() ? fallback : TypeConverter.ToBoolean(v);

    internal sealed class XfaObject(XFAHost.Api host, ScriptRun run)
    {
        public XFAHost.Api Host => host;
        public FieldObject ResolveNode(string somExpression) => run.Find(somExpression) is { } f ? new FieldObject(f) : null;
    }

    internal sealed class FieldObject(Field node)
    {
        internal Field Field => node;
        public string Name => node.FullName?.Split('.').Last();
        public string SomExpression => node.FullName;
        public JsValue RawValue
        {
            get => node is ValueField { Value: { } v } ? new JsString(v) : JsValue.Null;
            set { if (node is ValueField f) f.Value = Str(value); }
        }
    }

    internal sealed class EventObject(XfaActionArgs args, Doc.Api target)
    {
        internal bool NewTextSet;
        public string Change { get => args.Change; set => args.Change = value; }
        public string PrevText { get => args.PrevText; set => args.PrevText = value; }
        public string FullText { get => args.FullText; set => args.FullText = value; }
        public int SelStart { get => args.SelStart; set => args.SelStart = value; }
        public int SelEnd { get => args.SelEnd; set => args.SelEnd = value; }
        public string NewText { get => NewTextSet ? args.NewText : Splice(args); set { args.NewText = value; NewTextSet = true; } }
        public Doc.Api Target => target;
    }
}
