using System;
using System.Collections.Generic;
using System.IO;
using TallComponents.PDF;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra.Native.Pdfkit;

public enum PrintCopyAnnotations { Keep, Remove }

public class WidgetsChangedEventArgs : EventArgs
{
    public IList<string> ChangedWidgetNames { get; set; }
}

/// <summary>
/// Owns the library document: loads it from bytes, writes, flattens and makes print copies of it, and hands
/// every document it loads the script factory, so form scripts reach the viewer.
/// </summary>
public class PdfKitDocProxy
{
    private readonly WelvitorHostManager hostManager;
    private Document document;

    public event EventHandler DocumentLoaded;
    public event EventHandler<WidgetsChangedEventArgs> WidgetsChanged;

    public PdfKitDocProxy(WelvitorHostManager hostManager)
    {
        this.hostManager = hostManager;
    }

    public Document UnderlyingDocument => document;
    public DocumentType DocumentType => document.DocumentType;
    public FieldCollection Fields => document?.Fields ?? new FieldCollection();
    public PageCollection Pages => document?.Pages ?? new PageCollection();
    public XfaDocumentInfo XfaInfo => document.XfaInfo;

    public bool HasDocument() => document != null;

    public void Clear() => document = null;

    /// <summary>Loads a document; bytes that are not a document throw. A reload keeps nothing of the old document.</summary>
    public bool LoadBinary(byte[] data, bool reload)
    {
        var loaded = new Document(new MemoryStream(data));
        loaded.ScriptFactory = hostManager.Create();
        loaded.FieldValueChanged += (sender, args) =>
            WidgetsChanged?.Invoke(this, new WidgetsChangedEventArgs { ChangedWidgetNames = new[] { args.FieldName } });
        document = loaded;
        DocumentLoaded?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void Reload() => LoadBinary(GetBinary(), true);

    public byte[] GetBinary() => Write(true).ToArray();

    public MemoryStream Write(bool keepOpen)
    {
        var ms = new MemoryStream();
        document.Write(ms);
        return ms;
    }

    public MemoryStream Write(WriteOptions options)
    {
        var ms = new MemoryStream();
        document.Write(ms, options);
        return ms;
    }

    public void Flatten() => document.Flatten();

    /// <summary>A flattened copy of the document, with or without its markups; the open document is not changed.</summary>
    public MemoryStream WriteForPrint(bool includeAnnotations)
    {
        var copy = new Document(new MemoryStream(GetBinary()));
        copy.Flatten();
        if (!includeAnnotations)
        {
            foreach (var page in copy.Pages)
            {
                page.Markups.Clear();
            }
        }
        var ms = new MemoryStream();
        copy.Write(ms);
        return ms;
    }

    public MemoryStream WriteForPrint(PrintCopyAnnotations annotations) => WriteForPrint(annotations == PrintCopyAnnotations.Keep);
}
