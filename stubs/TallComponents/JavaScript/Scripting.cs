// Stand-in for the TallComponents PDF library: the script host classes an application overrides (factory, app, host, doc).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jint.Native;
using TallComponents.PDF.Actions;
using static TallComponents.PDF.JavaScript.Scripting.ScriptRun;

namespace TallComponents.PDF.JavaScript.Scripting;

public enum AlertResult { Error = 0, Ok = 1, Cancel = 2, No = 3, Yes = 4 }
public enum AlertButtons { Ok = 0, OkCancel = 1, YesNo = 2, YesNoCancel = 3 }
public enum AlertIcon { Error = 0, Warning = 1, Question = 2, Status = 3 }
public enum FileDialogIntent { Open, Save }

public class AlertCheckbox
{
}

public class SubmitFormOptions
{
    public string URL { get; set; }
    public SubmitFormat SubmitAs { get; set; }
    public bool HttpGet { get; set; }
    public bool IncludeEmpty { get; set; }
}

public abstract class JavaScriptFactory
{
    protected abstract XFAHost CreateXFAHost();
    protected abstract Doc CreateDoc(Document document);
    protected abstract App CreateApp();
    protected abstract Soap.Soap CreateSoap();

    internal XFAHost GetXFAHost() => CreateXFAHost();
    internal Doc GetDoc(Document document) => CreateDoc(document);
    internal App GetApp() => CreateApp();
    internal Soap.Soap GetSoap() => CreateSoap();
}

public class App
{
    protected virtual void ExecuteMenuItem(string menuItem) { }
    protected virtual void LaunchURL(string url, bool newFrame) { }
    protected virtual void ExecDialog(Dialog.DialogDescription description) { }
    protected virtual void OnError(string message) { }
    protected virtual AlertResult Alert(string message, AlertIcon icon, AlertButtons buttons, string title,
        Document document, AlertCheckbox checkbox) => AlertResult.Ok;
    protected virtual bool RuntimeHighlight { get; set; }
    protected virtual string RuntimeHighlightColor { get; set; }

    internal void ReportError(string message) => OnError(message);

    // The script's `app`. Arguments may also come as one object ({cMsg, nIcon, ...}), as in Acrobat.
    internal sealed class Api(App app, Document document)
    {
        public int Alert(JsValue cMsg = null, JsValue nIcon = null, JsValue nType = null, JsValue cTitle = null) =>
            (int)app.Alert(Str(Arg(cMsg, "cMsg", cMsg)), (AlertIcon)Int(Arg(cMsg, "nIcon", nIcon), 0),
                (AlertButtons)Int(Arg(cMsg, "nType", nType), 0), Str(Arg(cMsg, "cTitle", cTitle)), document, null);
        public void ExecMenuItem(JsValue cMenuItem = null) => app.ExecuteMenuItem(Str(Arg(cMenuItem, "cMenuItem", cMenuItem)));
        public void LaunchURL(JsValue cURL = null, JsValue bNewFrame = null) =>
            app.LaunchURL(Str(Arg(cURL, "cURL", cURL)), Bool(Arg(cURL, "bNewFrame", bNewFrame), false));
        public void ExecDialog(JsValue dialog = null)
        {
            var desc = dialog is JsObject d && d.Get("description") is JsObject inner ? inner : dialog;
            app.ExecDialog(desc is JsObject o ? new Dialog.DialogDescription { Name = Str(o.Get("name")), Elements = Elements(o.Get("elements")) } : null);
        }
        public bool RuntimeHighlight { get => app.RuntimeHighlight; set => app.RuntimeHighlight = value; }
        public string RuntimeHighlightColor { get => app.RuntimeHighlightColor; set => app.RuntimeHighlightColor = value; }

        private static List<Dialog.DialogElement> Elements(JsValue value) => value is JsArray a
            ? a.OfType<JsObject>().Select(e => new Dialog.DialogElement
            {
                Type = Str(e.Get("type")), Name = Str(e.Get("name")), ItemId = Str(e.Get("item_id")), Elements = Elements(e.Get("elements"))
            }).ToList()
            : new List<Dialog.DialogElement>();
    }
}

public class XFAHost
{
    protected virtual void PageUp() { }
    protected virtual void PageDown() { }
    protected virtual void SetFocus(string somExpression, int widgetIndex) { }
    protected virtual AlertResult MessageBox(string message, string title, AlertIcon icon, AlertButtons buttons) => AlertResult.Ok;
    protected virtual void Print(bool displayPrintDialog, int startPage, int endPage, bool displayCancelDialog, bool shrinkPage,
        bool printAsImage, bool printInReverseOrder, bool printAnnotations) { }
    protected virtual string SelectFileName(string filter, FileDialogIntent intent) => null;

    // The script's `xfa.host`.
    internal sealed class Api(XFAHost host, ScriptRun run)
    {
        public void PageUp() => host.PageUp();
        public void PageDown() => host.PageDown();
        public void SetFocus(JsValue som = null) => host.SetFocus(run.SomOf(som), 0);
        public int MessageBox(JsValue message = null, JsValue title = null, JsValue icon = null, JsValue buttons = null) =>
            (int)host.MessageBox(Str(message), Str(title) ?? "", (AlertIcon)Int(icon, 0), (AlertButtons)Int(buttons, 0));

        // bUI shows the print dialog; bSilent = no cancel dialog; page numbers are 0-based. Omitted: bUI true,
        // all pages, bSilent/bShrinkToFit/bPrintAsImage/bReverse false, bAnnotations true.
        public void Print(JsValue bUI = null, JsValue nStart = null, JsValue nEnd = null, JsValue bSilent = null, JsValue bShrinkToFit = null,
            JsValue bPrintAsImage = null, JsValue bReverse = null, JsValue bAnnotations = null) =>
            host.Print(Bool(bUI, true), Int(nStart, 0), Int(nEnd, Math.Max(0, (run.Document?.Pages.Count ?? 1) - 1)), !Bool(bSilent, false),
                Bool(bShrinkToFit, false), Bool(bPrintAsImage, false), Bool(bReverse, false), Bool(bAnnotations, true));

        public void ImportData(JsValue filename = null)
        {
            var path = Str(filename);
            if (string.IsNullOrEmpty(path)) path = host.SelectFileName("Data Files (*.xml;*.xdp)|*.xml;*.xdp|All Files (*.*)|*.*", FileDialogIntent.Open);
            if (!string.IsNullOrEmpty(path)) run.ImportXml(path);
        }

        public void ExportData(JsValue filename = null, JsValue bXDP = null)
        {
            var xdp = Bool(bXDP, true);
            var path = Str(filename);
            if (string.IsNullOrEmpty(path)) path = host.SelectFileName(xdp ? "XDP Files (*.xdp)|*.xdp" : "XML Files (*.xml)|*.xml", FileDialogIntent.Save);
            if (!string.IsNullOrEmpty(path) && run.Document != null) DataXml(run.Document, xdp).Save(path);
        }
    }
}

public class Doc
{
    protected Doc(Document document) => PdfDocument = document;

    internal Document PdfDocument { get; }

    protected virtual bool ImportDataObject(string name, string path, string cryptFilter)
    {
        if (string.IsNullOrEmpty(path)) throw new ArgumentException("No file given.", nameof(path));
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch (UnauthorizedAccessException ex) { throw new IOException(ex.Message, ex); }
        PdfDocument.EmbeddedFiles.Add(new EmbeddedFile { FileName = Path.GetFileName(path), Data = data, Name = name });
        return true;
    }

    protected virtual void ExportDataObject(EmbeddedFile embeddedFile, bool allowAuthorization, int launchType) { }
    protected virtual void SubmitForm(SubmitFormOptions options) { }

    // The script's `event.target`.
    internal sealed class Api(Doc doc)
    {
        public bool ImportDataObject(JsValue cName = null, JsValue cDIPath = null, JsValue cCryptFilter = null) =>
            doc.ImportDataObject(Str(Arg(cName, "cName", cName)), Str(Arg(cName, "cDIPath", cDIPath)), Str(Arg(cName, "cCryptFilter", cCryptFilter)));

        public void ExportDataObject(JsValue cName = null, JsValue nLaunch = null)
        {
            var name = Str(Arg(cName, "cName", cName));
            var files = doc.PdfDocument?.EmbeddedFiles;
            var file = files?.LastOrDefault(f => name != null && f.Name == name) ?? files?.FirstOrDefault(f => f.FileName == name);
            if (file != null) doc.ExportDataObject(file, false, Int(Arg(cName, "nLaunch", nLaunch), 0));
        }

        public void SubmitForm(JsValue cURL = null) =>
            doc.SubmitForm(new SubmitFormOptions
            {
                URL = Str(Arg(cURL, "cURL", cURL)),
                SubmitAs = (Str(Arg(cURL, "cSubmitAs", null)) ?? "FDF").ToUpperInvariant() switch
                {
                    "XML" => SubmitFormat.Xml, "HTML" => SubmitFormat.Html, "FDF" => SubmitFormat.Fdf,
                    "PDF" => SubmitFormat.PDF, "XFDF" => SubmitFormat.XfdfFormat, _ => SubmitFormat.Unknown
                },
                HttpGet = Bool(Arg(cURL, "bGet", null), false),
                IncludeEmpty = Bool(Arg(cURL, "bEmpty", null), false)
            });
    }
}
