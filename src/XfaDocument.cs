using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Microsoft.AspNetCore.StaticFiles;

using CaldaTra.Messages;
using CaldaTra.Native;
using CaldaTra.Native.Pdfkit;

using Serilog;

using TallComponents.PDF;
using TallComponents.PDF.Annotations;
using TallComponents.PDF.Annotations.CustomAnnotations;
using TallComponents.PDF.Annotations.Markups;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms;
using TallComponents.PDF.Forms.Fields;
using TallComponents.PDF.Forms.Fields.Barcodes;
using TallComponents.PDF.JavaScript.Scripting;
using TallComponents.PDF.Shapes;
using TallComponents.PDF.Shapes.Annotations;
using TallComponents.PDF.TextExtraction;
using TallComponents.PDF.Transforms;

namespace CaldaTra
{
    /// <summary>
    /// One proxy lives for the whole instance; Open and Close swap the loaded document underneath
    /// it while the events, the creator tables, the annotation sources and the ID provider stay in
    /// place. The instance is also its own widget change detector, handed to ChangeDetector in the
    /// constructor.
    /// </summary>
    public class XfaDocument : INativeXfaAPI, IDocumentWithHistory<ContentWithBinary>, IXfaHostDocument, IAttachmentOpener, ChangeDetector<BaseWidget, ChangeCollections.GenericChangesWithUpdates<BaseWidget>>

    {
        /// <summary>
        /// Created once in the constructor and reused for every load, so handlers attached to it
        /// there fire for every later document too.
        /// </summary>
        private PdfKitDocProxy docProxy;
        /// <summary>
        /// Holds the current native content plus the cached extracted shapes and annotations, both
        /// indexed by page; lookups by annotation ID go through this cache, so they see the
        /// document as of the last regeneration. Close replaces it with an empty one.
        /// </summary>
        private ContentHandler contentHandler;
        /// <summary>
        /// Null before the first successful Open and after Close; the font methods then return null
        /// or an empty list, and widgets and text shapes get no embedded font ID.
        /// </summary>
        private EmbeddedFontManager _embeddedFontManager;

        // True while Open() is loading the document.
        private bool openInProgress;
        /// <summary>
        /// Null until Open succeeds and again after Close, so Reset, Fetch and Flatten need an open
        /// document.
        /// </summary>
        private DocumentHistory<ContentWithBinary> history;
        /// <summary>
        /// Rebuilt by the DocumentLoaded handler on every load, so it always works on the proxy's
        /// current content.
        /// </summary>
        private DocumentSubmission documentSubmission;

        /// <summary>
        /// Set by Open and returned by GetFileName; Close leaves it as it was.
        /// </summary>
        private string fileName = "";
        private FIFOLock fifoLock = new FIFOLock();

        /// <summary>
        /// Shared with every ContentHandler this class creates; it is built with this instance as
        /// its widget detector, so widget diffs go through DetectChanges.
        /// </summary>
        private ChangeDetector changeDetector;
        /// <summary>
        /// Has no detectors of its own; OnHistoryChanged passes it when restoring a history state.
        /// </summary>
        private ChangeDetector defaultChangeDetector = new ChangeDetector(null, null, null);

        /// <summary>
        /// Wait hands back the value later given to ResultReceived; OnMessageBoxResultReceived
        /// supplies it for ShowMessage and RequestMessageBox.
        /// </summary>
        private ResultWaiter<AlertResult> alertResultWaiter = new ResultWaiter<AlertResult>();
        /// <summary>
        /// Same pairing for RequestFilePicker, fed by OnFilePickerResultReceived.
        /// </summary>
        private ResultWaiter<IList<string>> filePickerResultWaiter = new ResultWaiter<IList<string>>();

        /// <summary>
        /// Used when Open is given no options. It is static and shared by all instances, so
        /// changing its properties would change the default for every document.
        /// </summary>
        static readonly OpenOptions defaultOpenOptions = new()
        {
            WarnIfDocIsNotXFA = true
        };
        /// <summary>
        /// Read by the DocumentLoaded handler, and only while openInProgress is set.
        /// </summary>
        private OpenOptions openOptions;

        /// <summary>
        /// Each event is raised synchronously on the calling thread through a null-conditional
        /// invoke, so with no subscriber nothing happens and the call carries on.
        /// </summary>
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentFailedToOpenEventArgs> DocumentFailedToOpen;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentUpdatedEventArgs> DocumentStateChanged;
        public event EventHandler<DocumentPagesRequestedEventArgs> DocumentPagesRequested;
        public event EventHandler<SendFileEventArgs> SendFileRequested;
        public event EventHandler<DocumentNavigationEventArgs> NavigationRequested;
        public event EventHandler<ExecuteMenuItemEventArgs> ExecuteMenuItemRequested;
        public event EventHandler<ExecDialogEventArgs> ExecDialogRequested;
        public event EventHandler<MessageBoxEventArgs> MessageBoxRequested;
        public event EventHandler<SignaturesListArgs> SignaturesListed;
        public event EventHandler<SubmissionEventArgs> DocumentSubmitted;
        public event EventHandler<PrintParameters> PrintRequested;
        public event EventHandler<FilePickerRequestedEventArgs> FilePickerRequested;
        public event EventHandler<RuntimeHighlightChangedEventArgs> RuntimeHighlightChanged;


        /// <summary>
        /// Shared by annotation extraction, every registered annotation creator and the
        /// ContentHandler, so all of them agree on the same IDs.
        /// </summary>
        AnnotationHashCodeIDProvider annotationIDProvider = new AnnotationHashCodeIDProvider();

        /// <summary>
        /// Gives each annotation an integer ID equal to its hash code unless MapID has redirected
        /// that hash to another value. The two dictionaries are kept as mirror images so that any
        /// mapped ID points back to exactly one source hash.
        /// </summary>
        private class AnnotationHashCodeIDProvider : AnnotationIDProvider, AnnotationIDMap
        {
            /// <summary>
            /// A hash code with no mapping is its own ID, so the ID is only as stable as the
            /// annotation object's hash code.
            /// </summary>
            public int GetID(Annotation annotation)
            {
                int hashCode = annotation.GetHashCode();
                return idMap.TryGetValue(hashCode, out var mappedID) ? mappedID : hashCode;
            }
            /// <summary>
            /// Mapping a target that already has a source drops the older source's entry first.
            /// Example: MapID(5, 9) then MapID(7, 9) leaves idMap {7: 9} and reverseIDMap {9: 7},
            /// so an annotation hashing to 5 gets ID 5 again and one hashing to 7 gets 9.
            /// </summary>
            public void MapID(int id, int mappedID)
            {
                if (reverseIDMap.TryGetValue(mappedID, out var previousID))
                {
                    idMap.Remove(previousID);
                }
                idMap[id] = mappedID;
                reverseIDMap[mappedID] = id;
            }
            /// <summary>
            /// Source hash code to the ID reported for it.
            /// </summary>
            private IDictionary<int, int> idMap = new Dictionary<int, int>();
            /// <summary>
            /// Reported ID back to its source hash, used to find the entry to drop when a target is
            /// remapped.
            /// </summary>
            private IDictionary<int, int> reverseIDMap = new Dictionary<int, int>();
        }

        // Widget names whose content changed since the last change detection.
        private HashSet<string> changedWidgetNames = new HashSet<string>();

        /// <summary>
        /// Order matters here: the proxy must exist before its events are hooked, the change
        /// detector before the ContentHandler that receives it, and the creator tables last. The
        /// shape and widget tables are static, so constructing another instance replaces them for
        /// all instances with fresh creators.
        /// </summary>
        public XfaDocument()
        {
            docProxy = new PdfKitDocProxy(new WelvitorHostManager(this));
            // The handler runs on every load, including reloads from history and signing.
            // Submission is rebuilt against the document that was just loaded.
            docProxy.DocumentLoaded += (sender, args) =>
            {
                // All three must hold: a load started by Open, the option set, and a plain PDF
                // where an XFA form was expected. ShowMessage waits for the host's reply, so Open
                // does not return until the warning is dismissed.
                if (openInProgress && openOptions.WarnIfDocIsNotXFA && docProxy.DocumentType == TallComponents.PDF.DocumentType.Normal)
                {
                    ShowMessage("The document has an unexpected type, which suggests the document has invalid content and can't be displayed correctly.", "Unexpected document type", MessageType.Warning);
                }

                documentSubmission = new DocumentSubmission(docProxy);
                // The submit hook is attached to the field collection of each new load and routes
                // XFA submits to XfaSubmitCallback.
                docProxy.Fields.XfaSubmit += XfaSubmitCallback;
            };
            // Names gathered here stay pending until UpdateContentIfDifferent or UpdateWidgets
            // clears them. DetectChanges reports them as updated. The proxy outlives each load, so
            // this is added once.
            docProxy.WidgetsChanged += (a, b) =>
            {
                foreach (string changedName in b.ChangedWidgetNames)
                {
                    changedWidgetNames.Add(changedName);
                }
            };
            changeDetector = new ChangeDetector(null, this, null);
            contentHandler = new ContentHandler(annotationIDProvider, changeDetector);


            // Registration runs after the content handler exists; RegisterShapeCreators also
            // subscribes ClearCaches to DocumentStateChanged.
            RegisterShapeCreators();
            RegisterWidgetCreators();
            InitializeAnnotations();
        }

        /// <summary>
        /// Hands an embedded file to the host through SendFile. A null file only logs; only the
        /// last segment of the stored name is used, and names whose extension is blocked are
        /// refused before anything is written.
        /// </summary>
        public void OpenAttachment(EmbeddedFile embeddedFile, bool allowAuthorization, bool warnIfNotPdf, FileLaunchType launchType, bool serialize = false)
        {
            if (embeddedFile == null)
            {
                Log.Error("ExportDataObject called with null embeddedFile.");
                return;
            }

            // Path.GetFileName drops any directories, e.g. "docs/../report.pdf" gives
            // "report.pdf"; it returns null only for a null name, which then becomes "embedded".
            var safeName = System.IO.Path.GetFileName(embeddedFile.FileName) ?? "embedded";

            if (BlockedAttachmentExtensions.IsBlocked(safeName))
            {
                Log.Warning("Refusing to open attachment {FileName}: its file type is blocked by policy.", safeName);
                return;
            }

            // The write is passed as a callback so SendFile chooses the target stream, memory or a
            // temp file.
            SendFile(safeName, stream => embeddedFile.Write(stream), allowAuthorization, warnIfNotPdf, launchType, serialize);
        }

        /// <summary>
        /// In serialize mode the content becomes a base64 data URL and the path stays the bare
        /// name; otherwise it is written to the temp directory and the path becomes the full temp
        /// path. The event carries whichever of the two was produced, the other being the bare name
        /// or null.
        /// </summary>
        private void SendFile(string fileName, Action<Stream> writeContent, bool allowAuthorization, bool warnIfNotPdf, FileLaunchType launchType, bool serialize)
        {
            var path = fileName;
            string fileData = null;

            if (serialize)
            {
                // The content type is looked up from the extension, e.g. "a.pdf" gives
                // "application/pdf". For an unknown extension it stays null and
                // StringBuilder.Append adds nothing, producing "data:;base64,...".
                new FileExtensionContentTypeProvider().TryGetContentType(fileName, out var contentType);

                var ms = new MemoryStream();
                writeContent(ms);

                // The whole file is held in memory, and its base64 text adds about a third more on
                // top of that.
                byte[] fileBytes = ms.ToArray();

                var sb = new System.Text.StringBuilder();
                sb.Append("data:");
                sb.Append(contentType);
                sb.Append(";base64,");
                sb.Append(Convert.ToBase64String(fileBytes));
                fileData = sb.ToString();
            } else
            {
                try
                {
                    // Writes over any earlier temp file with the same name. If the write fails,
                    // no event is raised.
                    path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), fileName);
                    // FileMode.Create truncates an existing file, and FileShare.None keeps other
                    // openers out until the content is written and the stream closed.
                    using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        writeContent(fileStream);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "An error occurred.");
                    return;
                }
            }

            // Raised on both branches once the file is written.
            SendFileRequested?.Invoke(this, new SendFileEventArgs(path, fileData, allowAuthorization, warnIfNotPdf, launchType));
        }

        /// <summary>
        /// Normalises a filter of alternating "description|pattern" entries before asking the host,
        /// then blocks until OnFilePickerResultReceived supplies the chosen paths. An empty filter
        /// or an odd count above one becomes "All Files (*.*)|*.*", a single entry gets a generated
        /// description, and an even count passes through unchanged.
        /// </summary>
        public IList<string> RequestFilePicker(FilePickerType type, string filter, bool allowMultipleFiles, bool allowAllFilesFilter)
        {
            string validatedFilter = filter;
            // RemoveEmptyEntries means "|" counts as empty and "Images||*.png" counts as two
            // entries.
            string[] components = filter.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            if (components.Length == 0)
            {
                Log.Warning("Empty filter provided to file picker, adjusting to allow all files.");
                validatedFilter = "All Files (*.*)|*.*";
            }
            else if (components.Length == 1)
            {
                Log.Debug("Filter without description provided to file picker, generating description.");
                var filterExtensions = components[0].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                // Several patterns joined by ';' get a combined name, e.g. "*.pdf;*.xdp" gives
                // "PDF/XDP Files|*.pdf;*.xdp".
                if (filterExtensions.Length > 1)
                {
                    // The star is trimmed before the dot, so "*.pdf" becomes ".PDF" and then
                    // "PDF"; patterns that trim to nothing, such as "*", are left out of the name.
                    IEnumerable<string> parts = filterExtensions.Select(p => p.ToUpperInvariant().TrimStart('*').TrimStart('.')).Where(e => !string.IsNullOrEmpty(e));
                    string name = string.Join("/", parts) + " Files";
                    validatedFilter = name + "|" + components[0];
                }
                else
                {
                    // A single pattern such as "*.png" gives "PNG Files|*.png"; "*" trims to empty
                    // and gives "All Files|*".
                    string fileExtension = components[0].ToUpperInvariant().TrimStart('*').TrimStart('.');
                    string name = string.IsNullOrEmpty(fileExtension) ? "All Files" : fileExtension + " Files";
                    validatedFilter = name + "|" + components[0];
                }
            }
            else if (components.Length % 2 != 0)
            {
                Log.Warning("Malformed filter provided to file picker, adjusting to allow all files.");
                validatedFilter = "All Files (*.*)|*.*";
            }

            var eventArgs = new FilePickerRequestedEventArgs
            {
                Filter = validatedFilter,
                AllowMultipleFiles = allowMultipleFiles,
                AllowAllFilesFilter = allowAllFilesFilter,
                Type = type
            };
            this.FilePickerRequested?.Invoke(this, eventArgs);

            // The paths are returned exactly as the host delivered them.
            return this.filePickerResultWaiter.Wait();
        }

        /// <summary>
        /// Always releases the waiting ShowMessage or RequestMessageBox call: a text that doesn't
        /// name an AlertResult member delivers AlertResult.Error, and the return value tells the
        /// host whether its text was understood. Enum.TryParse here is case-sensitive and also
        /// accepts numeric strings.
        /// </summary>
        public bool OnMessageBoxResultReceived(string result)
        {
            bool success = Enum.TryParse(result, out AlertResult parsedResult);
            alertResultWaiter.ResultReceived(success ? parsedResult : AlertResult.Error);
            return success;
        }
        /// <summary>
        /// Shows a single-button message and waits for it to be dismissed; the reply is discarded.
        /// </summary>
        public void ShowMessage(string message, string title, MessageType type)
        {
            var messageArgs = new MessageBoxEventArgs
            {
                ButtonLabels = new List<string> { "Ok" },
                Description = message,
                Title = title,
                Type = type.ToString()
            };

            MessageBoxRequested?.Invoke(this, messageArgs);
            alertResultWaiter.Wait();
        }

        /// <summary>
        /// Builds a full snapshot of every page. With useExtractedData the cached extraction in the
        /// ContentHandler is reused; otherwise shapes and annotations are extracted afresh and
        /// returned with the content so the handler can cache them.
        /// </summary>
        private ContentWithExtractedData GenerateContent(bool useExtractedData)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            var contentWithExtractedData = new ContentWithExtractedData();
            // Shapes come first because the annotation pass reads the annotations embedded in the
            // extracted shapes.
            contentWithExtractedData.ExtractedShapes = useExtractedData ? contentHandler.ExtractedShapes : ExtractShapes();
            contentWithExtractedData.ExtractedAnnotations = useExtractedData ? contentHandler.ExtractedAnnotations : ExtractAnnotations(contentWithExtractedData.ExtractedShapes);


            // One context is reused across pages and only its PageHeight is updated per page.
            var spatialContext = new SpatialContext
            {
                PageHeight = 0f,
                RootShape = null
            };

            // Both extraction lists are indexed by page and were built with the same GetNumPages
            // bound, so each page has an entry.
            for (int pageIdx = 0; pageIdx < GetNumPages(); pageIdx++)
            {
                var page = docProxy.Pages[pageIdx];
                spatialContext.PageHeight = (float)page.Height;

                // Width and Height are truncated by the int cast, e.g. 612.75 becomes 612. Every
                // item is reported as an addition; the ContentHandler turns the snapshot into a
                // difference.
                contentWithExtractedData.Content.Pages.Add(new ContentPage()
                {
                    PageIndex = pageIdx,
                    PageOrientation = Converters.ConvertOrientation(page.Orientation),
                    Width = (int)GetPageDimensions(pageIdx).Width,
                    Height = (int)GetPageDimensions(pageIdx).Height,
                    Widgets = new ChangeCollections.GenericAdditions<BaseWidget>() { Added = GetWidgets(page) },
                    Shapes = new ChangeCollections.GenericAdditions<BaseShape>() { Added = GetShapes(spatialContext, contentWithExtractedData.ExtractedShapes[pageIdx], this) },
                    Annotations = new ChangeCollections.GenericAdditions<BaseAnnotation>() { Added = GetAnnotations(page, contentWithExtractedData.ExtractedAnnotations[pageIdx], this) }
                });
            }

            stopwatch.Stop();
            Log.Information("Content calculation took {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
            return contentWithExtractedData;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public DocumentContent GetContent()
        {
            return contentHandler.NativeContent;
        }

        /// <summary>
        /// Regenerates the whole content after an edit, and records a history step and raises
        /// DocumentStateChanged only when the handler finds a difference. The annotation and field
        /// edit methods all end here, so each edit costs a full extraction of every page.
        /// </summary>
        public void UpdateContentIfDifferent()
        {
            var contentWithExtractedData = GenerateContent(false);
            bool hasChanged = contentHandler.UpdateIfDifferent(contentWithExtractedData, null);
            // The detector has now consumed the pending widget changes.
            changedWidgetNames.Clear();
            if (hasChanged)
            {
                Log.Information("Document changed after widget update");
                history.OnDocumentChanged();
                // Subscribers include ClearCaches, so the shape creators' caches are dropped after
                // every real change.
                DocumentStateChanged?.Invoke(this, new DocumentUpdatedEventArgs(true));
            }
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public ChangeCollections.DocumentDifference LastChange()
        {
            // The difference computed by the most recent UpdateIfDifferent, whether it came from
            // an edit, Open or a history restore.
            return contentHandler.Difference;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public IList<EmbeddedFontInfo> GetEmbeddedFonts()
        {
            // Empty rather than null when no document is loaded.
            return _embeddedFontManager?.Enumerate() ?? Array.Empty<EmbeddedFontInfo>();
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public byte[] GetEmbeddedFontBytes(string fontId)
        {
            // Null when no document is loaded.
            return _embeddedFontManager?.GetWoff(fontId);
        }

        /// <summary>
        /// Returns the manager's ID for the font, or null for a null font, no loaded document or a
        /// registration that yields nothing. fromAppearance picks the appearance registration, used
        /// by GetAppearanceShapes.
        /// </summary>
        internal string RegisterEmbeddedFont(TallComponents.PDF.Fonts.Font font, bool fromAppearance = false)
        {
            if (font == null || _embeddedFontManager == null)
            {
                return null;
            }
            var info = fromAppearance
                ? _embeddedFontManager.RegisterAppearanceFont(font)
                : _embeddedFontManager.RegisterFont(font);
            return info?.Id;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public void Close()
        {
            // Does nothing when no document is loaded, so it can be called twice. The fresh
            // ContentHandler drops the cached extraction, and DocumentSigned is unhooked to
            // balance the hook made in Open; the annotation ID map and the file name are kept.
            if (docProxy.HasDocument())
            {
                _embeddedFontManager = null;
                docProxy.Clear();
                contentHandler = new ContentHandler(annotationIDProvider, changeDetector);
                history = null;
                DocumentClosed?.Invoke(this, new DocumentClosedEventArgs());
                SignatureWidgetCreator.DocumentSigned -= OnDocumentSigned;
            }
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public int GetNumPages()
        {
            // Zero when nothing is loaded, which makes every per-page loop here run zero times.
            if (!docProxy.HasDocument())
            {
                return 0;
            }
            return docProxy.Pages.Count;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public IList<TextSearchHit> FindOnPage(int pageIndex, string text, bool matchWholeWord, bool matchCase)
        {
            // Returns an empty list for no document, empty text or a page outside 0 to count minus
            // one; otherwise one hit per match, with a preview context length of 40. The page
            // height is passed along when each hit's target is built.
            var hits = new List<TextSearchHit>();

            if (!docProxy.HasDocument() || string.IsNullOrEmpty(text))
            {
                return hits;
            }

            if (pageIndex < 0 || pageIndex >= docProxy.Pages.Count)
            {
                Log.Warning("FindOnPage requested for out-of-range page {PageIndex} (document has {PageCount} pages)", pageIndex, docProxy.Pages.Count);
                return hits;
            }

            var searchPage = docProxy.Pages[pageIndex];
            var criteria = new TextFindCriteria(text, matchWholeWord, matchCase)
            {
                PreviewContextLength = 40
            };

            // Each hit's page index and label are read from the match rather than from pageIndex.
            foreach (var match in searchPage.Find(criteria))
            {
                var (preview, previewMatch, previewAfter) = SearchPreviewBuilder.Build(match);

                hits.Add(new TextSearchHit
                {
                    PageIndex = match.Page.Index,
                    PageLabel = match.Page.Label,
                    PreviewBefore = preview,
                    PreviewMatch = previewMatch,
                    PreviewAfter = previewAfter,
                    Target = SearchTargetBuilder.Build(match, searchPage.Height)
                });
            }

            return hits;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public int GetNumFields()
        {
            return docProxy.Fields.Count;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public string GetFileName()
        {
            return this.fileName;
        }

        /// <inheritdoc cref="IHasBinaryData"/>
        public virtual byte[] GetFlattenedDocumentForPrintData(bool includeAnnotations = true)
        {
            // Writes a print copy through the proxy and returns its bytes; the stream is disposed
            // after copying.
            using (var ms = docProxy.WriteForPrint(includeAnnotations))
            {
                return ms.ToArray();
            }
        }

        /// <inheritdoc cref="IHasBinaryData"/>
        public virtual byte[] GetPrintCopyData()
        {
            // Same as the flattened print data, but the print copy keeps its annotations through
            // PrintCopyAnnotations.Keep.
            using (var ms = docProxy.WriteForPrint(PrintCopyAnnotations.Keep))
            {
                return ms.ToArray();
            }
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public Dimensions GetPageDimensions(int pageIndex)
        {
            // Zero by zero when no document is loaded; an index outside the page range is not
            // checked here and goes straight to the page collection.
            if (!docProxy.HasDocument())
            {
                return new Dimensions() { Width = 0, Height = 0 };
            }
            var page = docProxy.Pages[pageIndex];
            return new Dimensions() { Width = page.Width, Height = page.Height };
        }

        /// <summary>
        /// Reloads the proxy after a signature is applied; the DocumentLoaded handler then runs
        /// again and rebuilds submission.
        /// </summary>
        private void OnDocumentSigned(object o, DocumentSignedArgs args)
        {
            docProxy.Reload();
        }

        /// <summary>
        /// Update actions are left alone. For any other action the stored bytes are loaded and
        /// shapes and annotations re-extracted from them, but the content is taken from the stored
        /// state rather than regenerated, and defaultChangeDetector is used for the diff. No
        /// history step is recorded here, so restoring a state doesn't add a new one.
        /// </summary>
        private void OnHistoryChanged(object o, DocumentHistoryChangedEventArgs<ContentWithBinary> args)
        {
            if (args.Action != DocumentHistoryAction.Update)
            {
                docProxy.LoadBinary(args.State.DataSpecific.BinaryState, true);
                var extractedShapes = ExtractShapes();
                var extractedAnnotations = ExtractAnnotations(extractedShapes);
                var contentWithExtractedData = new ContentWithExtractedData()
                {
                    Content = args.State.DataSpecific.Content,
                    ExtractedShapes = extractedShapes,
                    ExtractedAnnotations = extractedAnnotations
                };
                // Extraction has already run against the reloaded document, so the cached IDs
                // refer to its annotation objects.
                contentHandler.UpdateIfDifferent(contentWithExtractedData, defaultChangeDetector);
                DocumentStateChanged?.Invoke(this, new DocumentUpdatedEventArgs(true));
            }
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public bool Open(byte[] data, string fileName = "", OpenOptions openOptions = null)
        {
            // openInProgress is set for the whole call so IsOpen reports false and the
            // DocumentLoaded handler may warn. A load that returns false raises no event; an
            // exception clears the proxy, raises DocumentFailedToOpen and returns false. Calling
            // Open again without Close reuses the current ContentHandler and replaces the history.
            openInProgress = true;
            this.openOptions = openOptions ?? defaultOpenOptions;
            try
            {
                this.fileName = fileName;
                bool loaded = docProxy.LoadBinary(data, false);

                if (loaded)
                {
                    // Created before content is generated because widgets and text shapes register
                    // their fonts during generation; without it they would get no embedded font
                    // IDs.
                    _embeddedFontManager = new EmbeddedFontManager(docProxy.UnderlyingDocument);
                    contentHandler.UpdateIfDifferent(GenerateContent(false), null);
                    // Removed first, so two Open() calls with no Close() between them add it once;
                    // the removal in Close() balances it.
                    SignatureWidgetCreator.DocumentSigned -= OnDocumentSigned;
                    SignatureWidgetCreator.DocumentSigned += OnDocumentSigned;

                    // The first history state holds the bytes exactly as passed in, together with
                    // the content just computed.
                    var contentWithBinary = new ContentWithBinary
                    {
                        BinaryState = data,
                        Content = contentHandler.NativeContent
                    };
                    history = new DocumentHistory<ContentWithBinary>(this, contentWithBinary);
                    // Hooked after construction, so building the initial state raises nothing
                    // here.
                    history.DocumentHistoryChanged += OnHistoryChanged;
                    DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs());
                }

                return loaded;
            }
            catch (Exception ex)
            {
                docProxy.Clear();
                Log.Error(ex, "Error opening document");
                DocumentFailedToOpen?.Invoke(this, new DocumentFailedToOpenEventArgs());
            }
            finally
            {
                openInProgress = false;
            }
            return false;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public bool IsOpen()
        {
            // False during Open even though the proxy already holds the document.
            return docProxy.HasDocument() && !openInProgress;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public string GetDocumentType()
        {
            // Empty when nothing is loaded, otherwise the enum member name, e.g. "Xfa" or
            // "Normal".
            if (!docProxy.HasDocument())
            {
                return string.Empty;
            }

            return docProxy.DocumentType.ToString();
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public void Reset()
        {
            // Delegates to the history, so a document must be open.
            history.Reset();
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public byte[] Fetch(bool flatten)
        {
            // Null with no document. Unflattened output is the binary of the history's current
            // state, not a fresh write of the proxy.
            if (!docProxy.HasDocument())
            {
                return null;
            }

            if (!flatten)
            {
                return history.CurrentState.DataSpecific.BinaryState;
            }

            return Flatten();
        }

        /// <summary>
        /// Flattening changes the loaded document, so the current history bytes are saved first and
        /// loaded back afterwards; the returned bytes are the flattened copy. XFA forms are written
        /// in FlattenXfa mode, other documents are flattened through the proxy and then written.
        /// </summary>
        private byte[] Flatten()
        {
            if (docProxy.HasDocument())
            {
                MemoryStream ms = null;

                // Save current state to restore after flatten.
                var currentState = history.CurrentState.DataSpecific.BinaryState;

                if (docProxy.DocumentType == TallComponents.PDF.DocumentType.Xfa)
                {
                    ms = docProxy.Write(new TallComponents.PDF.WriteOptions
                    {
                        KeepOpen = false,
                        Xfa = {
                            XfaWriteOptions = new TallComponents.PDF.XfaWriteOptions() { DocumentMode = TallComponents.PDF.XfaDocumentMode.FlattenXfa }
                        }
                    });
                }
                else
                {
                    docProxy.Flatten();
                    ms = docProxy.Write(false);
                }

                // Reloading restores the document that later calls see, and the DocumentLoaded
                // handler runs again for it.
                docProxy.LoadBinary(currentState, true);
                return ms.ToArray();
            }
            return null;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public INativeXfaHistory GetHistory()
        {
            return history;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public void RequestPages(int firstPage, int numPages)
        {
            DocumentPagesRequested?.Invoke(this, new DocumentPagesRequestedEventArgs(firstPage, numPages));
        }

        /// <summary>
        /// Maps the library's submit format and encoding onto the submission types: FormData
        /// becomes Html and Unknown becomes XfaDatasets. Any other enum value throws
        /// ArgumentOutOfRangeException here, before SubmitDocument's try block is reached.
        /// </summary>
        private void XfaSubmitCallback(FieldCollection fields, XfaSubmitEventArgs args)
        {
            var submitParams = new DocumentSubmission.SubmitParams
            {
                Target = args.Target,
                Format = args.Format switch
                {
                    XfaSubmitFormat.Xdp => SubmissionFormat.Xdp,
                    XfaSubmitFormat.FormData => SubmissionFormat.Html,
                    XfaSubmitFormat.Pdf => SubmissionFormat.Pdf,
                    XfaSubmitFormat.Xml => SubmissionFormat.Xml,
                    XfaSubmitFormat.Unknown => SubmissionFormat.XfaDatasets,
                    XfaSubmitFormat.UrlEncoded => SubmissionFormat.Urlencoded,
                    _ => throw new ArgumentOutOfRangeException()
                },
                TextEncoding = args.TextEncoding switch
                {
                    XfaTextEncoding.Utf8 => DocumentSubmission.TextEncoding.Utf8,
                    XfaTextEncoding.Utf16 => DocumentSubmission.TextEncoding.Utf16,
                    _ => throw new ArgumentOutOfRangeException()
                },
                XdpContent = args.XdpContent
            };

            SubmitDocument(submitParams);
        }

        /// <summary>
        /// Extracts the data and raises DocumentSubmitted; any exception becomes a blocking error
        /// message and no event is raised.
        /// </summary>
        public void SubmitDocument(DocumentSubmission.SubmitParams submitParams)
        {
            try
            {
                var result = documentSubmission.ExtractSubmitData(submitParams);
                DocumentSubmitted?.Invoke(this, new SubmissionEventArgs() { SubmitResult = result });
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message, "Submission Error", MessageType.Error);
            }
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public ContentWithBinary GetData()
        {
            // Writes the proxy's current binary afresh and pairs it with the current native
            // content.
            return new ContentWithBinary
            {
                BinaryState = docProxy.GetBinary(),
                Content = contentHandler.NativeContent
            };
        }

        /// <summary>
        /// Only SetFocus is checked here: the field must exist and have a widget at the index, else
        /// false is returned and nothing is raised. Other navigation types always succeed with page
        /// -1 and no radio value. Example: a field with two widgets and index 2 fails, since 2 is
        /// not less than 2.
        /// </summary>
        public bool RequestNavigation(Messages.NavigationType navigationType, string destination, int? widgetIndex = null)
        {

            int pageIndex = -1;
            string buttonValue = null;

            // A null widget index is treated as 0 after a warning.
            if (navigationType == Messages.NavigationType.SetFocus)
            {

                var fields = docProxy.Fields;
                if (widgetIndex == null)
                {
                    Log.Warning("Widget index is null for SetFocus navigation, defaulting to 0. Target: {Target}", destination);
                }

                if (fields.Contains(destination) && fields[destination].Widgets.Count > widgetIndex.GetValueOrDefault())
                {
                    var widget = fields[destination].Widgets[widgetIndex.GetValueOrDefault()];
                    pageIndex = widget.Page.Index;

                    // For a radio button the export name picks the option within its group.
                    if (widget is TallComponents.PDF.Annotations.Widgets.RadioButtonWidget radioWidget)
                    {
                        buttonValue = radioWidget.Option.ExportName;
                    }
                }
                else
                {
                    return false;
                }
            }

            NavigationRequested?.Invoke(this, new DocumentNavigationEventArgs()
            {
                NavigationParameters = new NavigationParameters()
                {
                    NavigationType = navigationType,
                    Destination = destination,
                    RadioButtonValue = buttonValue,
                    PageNumber = pageIndex
                }
            });

            return true;
        }


        /// <summary>
        /// Raises the request and blocks until OnMessageBoxResultReceived delivers a result.
        /// </summary>
        public AlertResult RequestMessageBox(string type, string title, string description, IList<string> buttonLabels)
        {
            MessageBoxRequested?.Invoke(this, new MessageBoxEventArgs()
            {
                ButtonLabels = buttonLabels,
                Description = description,
                Title = title,
                Type = type
            });

            return alertResultWaiter.Wait();
        }

        /// <summary>
        /// This and the following request methods only raise their events and return without
        /// waiting for the host.
        /// </summary>
        public void RequestPrint(PrintParameters printParameters)
        {
            PrintRequested?.Invoke(this, printParameters);
        }

        public void ExecuteMenuItem(MenuItem menuItem)
        {
            ExecuteMenuItemRequested?.Invoke(this, new ExecuteMenuItemEventArgs() { MenuItem = menuItem });
        }

        public void RequestExecDialog(DialogDescription description)
        {
            ExecDialogRequested?.Invoke(this, new ExecDialogEventArgs() { Description = description });
        }

        public void NotifyRuntimeHighlightChanged(bool enabled, string color)
        {
            RuntimeHighlightChanged?.Invoke(this, new RuntimeHighlightChangedEventArgs() { Enabled = enabled, Color = color });
        }

        /// <summary>
        /// Releases the RequestFilePicker call that is waiting.
        /// </summary>
        public void OnFilePickerResultReceived(IList<string> paths)
        {
            this.filePickerResultWaiter.ResultReceived(paths);
        }

        /// <summary>
        /// One per instance, unlike the shape and widget creators, because InitializeAnnotations
        /// binds the creators to this instance's ID provider.
        /// </summary>
        private Dictionary<Type, AnnotationCreator> annotationCreators = null;

        /// <summary>
        /// Each creator is stored under both the library type and the native type, so extraction
        /// can look it up from an annotation object and updates from a BaseAnnotation. Lookups use
        /// exact runtime types, so a subclass of a registered type finds no creator.
        /// </summary>
        private void RegisterCreator<ImplementationType, NativeType, CreatorType>()
            where ImplementationType : Annotation
            where NativeType : BaseAnnotation
            where CreatorType : AnnotationCreator<ImplementationType, NativeType>, new()
        {
            var creator = new CreatorType { IDProvider = annotationIDProvider };
            annotationCreators[typeof(ImplementationType)] = creator;
            annotationCreators[typeof(NativeType)] = creator;
        }

        /// <summary>
        /// Creators go into a new table per instance; the three annotation sources are built
        /// afterwards and keep a reference to this instance.
        /// </summary>
        private void InitializeAnnotations()
        {
            annotationCreators = new Dictionary<Type, AnnotationCreator>();
            RegisterCreator<Popup, PopupAnnotation, PopupAnnotationCreator>();
            RegisterCreator<Note, TextAnnotation, TextAnnotationCreator>();
            RegisterCreator<FileAttachment, FileAttachmentAnnotation, FileAttachmentAnnotationCreator>();
            RegisterCreator<Line, LineAnnotation, LineAnnotationCreator>();
            RegisterCreator<Polyline, PolylineAnnotation, PolylineAnnotationCreator>();
            RegisterCreator<Polygon, PolygonAnnotation, PolygonAnnotationCreator>();
            RegisterCreator<Square, SquareAnnotation, SquareAnnotationCreator>();
            RegisterCreator<Circle, CircleAnnotation, CircleAnnotationCreator>();
            RegisterCreator<TextMarkup, TextMarkupAnnotation, TextMarkupAnnotationCreator>();
            RegisterCreator<FreeText, FreeTextAnnotation, FreeTextAnnotationCreator>();
            RegisterCreator<Stamp, StampAnnotation, StampAnnotationCreator>();
            // The library and native namespaces both have UnknownMarkup and CustomAnnotation, so
            // the library ones are written in full.
            RegisterCreator<TallComponents.PDF.Annotations.Markups.UnknownMarkup, UnknownMarkup, UnknownMarkupCreator>();
            RegisterCreator<Ink, InkAnnotation, InkAnnotationCreator>();
            RegisterCreator<TallComponents.PDF.Annotations.CustomAnnotations.CustomAnnotation, CustomAnnotation, CustomAnnotationCreator>();
            RegisterCreator<Link, LinkAnnotation, LinkAnnotationCreator>();

            markupAnnotationSource = new MarkupAnnotationSource(this);
            linkAnnotationSource = new LinkAnnotationSource(this);
            customAnnotationSource = new CustomAnnotationSource(this);
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public IList<BaseAnnotation> GetAnnotations(int pageIndex)
        {
            // Reads the cached extraction, so it reflects the document as of the last
            // regeneration.
            return GetAnnotations(pageIndex, contentHandler.ExtractedAnnotations[pageIndex]);
        }

        /// Result should be cached in `contentHandler.ExtractedAnnotations` by the responsible caller.
        private IList<IDictionary<int, ExtractedAnnotationData>> ExtractAnnotations(IList<IList<ExtractedShapeData>> extractedShapes)
        {
            // One dictionary per page, aligned with extractedShapes, which must cover every page.
            var extractedAnnotations = new List<IDictionary<int, ExtractedAnnotationData>>();
            for (int pageIndex = 0; pageIndex < GetNumPages(); pageIndex++)
            {
                extractedAnnotations.Add(ExtractAnnotations(docProxy.Pages[pageIndex], extractedShapes[pageIndex]));
            }
            return extractedAnnotations;
        }

        /// Result should be cached in `contentHandler.ExtractedAnnotations` by the responsible caller.
        private IDictionary<int, ExtractedAnnotationData> ExtractAnnotations(Page page, IList<ExtractedShapeData> extractedShapes)
        {
            // Four sources are read in order: markups, links, custom annotations, and annotations
            // embedded in shapes. An ID already taken by an earlier source is skipped, so the
            // first source to surface an annotation owns it and later handles its deletion.
            // Annotations without a registered creator are neither kept nor searched for
            // references.
            IDictionary<int, ExtractedAnnotationData> extractedAnnotations = new Dictionary<int, ExtractedAnnotationData>();
            // A reply markup can be surfaced via more than one source. Deduplicate replies by
            // content + author + parent + creation time, which remains stable per actual markup
            // regardless of how many sources reference it.
            var extractedReplyKeys = new HashSet<string>();

            // Annotations found through a creator's references are fed back through the same
            // source, one level per call, until a round finds none.
            void extractFrom(AnnotationSource annotationSource, IEnumerable<Annotation> annotations = null)
            {
                var newAnnotations = new List<Annotation>();
                if (annotations == null)
                {
                    annotations = annotationSource.GetAnnotations(page.Index);
                }

                foreach (Annotation annotation in annotations)
                {
                    // ShapeAnnotationSource yields null for shapes that aren't annotation shapes.
                    if (annotation is null)
                        continue;
                    var id = annotationIDProvider.GetID(annotation);
                    if (extractedAnnotations.ContainsKey(id))
                        continue;

                    if (annotation is Markup markup && markup.InReplyTo != null)
                    {
                        // The NUL separators keep fields from running together: contents "ab" by
                        // author "c" and contents "a" by author "bc" give different keys.
                        var replyKey = $"{markup.Contents}\0{markup.Author}\0{annotationIDProvider.GetID(markup.InReplyTo)}\0{markup.CreationDate.Ticks}";
                        if (!extractedReplyKeys.Add(replyKey))
                        {
                            continue;
                        }
                    }

                    if (annotationCreators.TryGetValue(annotation.GetType(), out var creator))
                    {
                        extractedAnnotations[id] = new ExtractedAnnotationData { Annotation = annotation, AnnotationSource = annotationSource };
                        IList<Annotation> foundAnnotations = creator.ExtractReferences(annotation);
                        newAnnotations.AddRange(foundAnnotations);
                    }
                }

                // Recursion ends because already-extracted IDs are skipped and contribute no
                // references.
                if (newAnnotations.Count > 0)
                {
                    extractFrom(annotationSource, newAnnotations);
                }
            }

            extractFrom(markupAnnotationSource);
            extractFrom(linkAnnotationSource);
            extractFrom(customAnnotationSource);
            // A new shape source is made per page since it carries that page's extracted shapes.
            extractFrom(new ShapeAnnotationSource(this, extractedShapes));

            return extractedAnnotations;
        }

        private IList<BaseAnnotation> GetAnnotations(int pageIndex, IDictionary<int, ExtractedAnnotationData> tcAnnotations)
        {
            // Throws when no document is loaded or the index is past the last page.
            if (!docProxy.HasDocument() || docProxy.Pages.Count <= pageIndex)
            {
                throw new ArgumentOutOfRangeException();
            }
            return GetAnnotations(docProxy.Pages[pageIndex], tcAnnotations, this);
        }

        private static IList<BaseAnnotation> GetAnnotations(Page page, IDictionary<int, ExtractedAnnotationData> tcAnnotations, XfaDocument document)
        {
            // Annotations whose creator returns null are left out of the result.
            List<BaseAnnotation> result = new List<BaseAnnotation>();
            foreach (var tcAnnotation in tcAnnotations.Values)
            {
                if (document.annotationCreators.TryGetValue(tcAnnotation.Annotation.GetType(), out var creator))
                {
                    var baseAnnotation = creator.Create(page, tcAnnotation.Annotation, document);
                    if (baseAnnotation != null)
                    {
                        result.Add(baseAnnotation);
                    }
                }
            }
            return result;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public void DeleteAnnotation(int pageIndex, string id)
        {
            // The ID string is the decimal form of the cached integer key. Removal is left to the
            // source that surfaced the annotation, then the content is regenerated.
            if (!int.TryParse(id, out int key))
            {
                Log.Error("Cannot delete annotation - ID cannot be parsed [" + id + "]");
                return;
            }
            if (!contentHandler.ExtractedAnnotations[pageIndex].TryGetValue(key, out ExtractedAnnotationData found))
            {
                Log.Error("Cannot delete annotation - ID not found [" + id + "]");
                return;
            }

            found.AnnotationSource.DeleteAnnotation(pageIndex, found.Annotation);
            UpdateContentIfDifferent();
        }

        private bool FindAnnotationData(int pageIndex, string id, out ExtractedAnnotationData annotationData)
        {
            // Logs and returns false with a default value for a non-numeric ID, a page index at or
            // past the cached page count, or a key not on that page.
            if (!int.TryParse(id, out int key))
            {
                Log.Error("Cannot find annotation - ID cannot be parsed [" + id + "]");
                annotationData = default;
                return false;
            }
            if (pageIndex >= contentHandler.ExtractedAnnotations.Count)
            {
                Log.Error($"Cannot find annotation - page index out of range [{pageIndex}]");
                annotationData = default;
                return false;
            }
            var found = contentHandler.ExtractedAnnotations[pageIndex].TryGetValue(key, out annotationData);
            if (!found)
            {
                Log.Error("Cannot find annotation - ID cannot be found [" + id + "]");
                annotationData = default;
                return false;
            }

            return found;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public void FlattenAnnotation(int pageIndex, string id)
        {
            // Only markups that are neither replies nor invisible can be flattened; anything else
            // is logged and left in place.
            if (!FindAnnotationData(pageIndex, id, out ExtractedAnnotationData annotationData))
            {
                return;
            }

            if (annotationData.Annotation is Markup markup && CanFlatten(markup))
            {
                FlattenMarkup(docProxy.Pages[pageIndex], markup);
                UpdateContentIfDifferent();
            }
            else
            {
                Log.Error("Cannot flatten annotation [" + id + "] of type " + annotationData.Annotation.GetType().Name);
            }
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public void FlattenAllAnnotations()
        {
            // The markups are copied to a list first because FlattenMarkup removes them from the
            // collection being read. Content is regenerated once after all pages.
            foreach (var page in docProxy.Pages)
            {
                foreach (var markup in page.Markups.Where(CanFlatten).ToList())
                {
                    FlattenMarkup(page, markup);
                }
            }

            UpdateContentIfDifferent();
        }

        /// <summary>
        /// Replies are excluded since they are removed together with their parent.
        /// </summary>
        private static bool CanFlatten(Markup markup)
        {
            return markup.InReplyTo == null && !markup.Invisible;
        }

        /// <summary>
        /// The markup's normal appearance is cloned, scaled to the markup's size, moved to its
        /// lower-left corner and added to the page underlay; the markup and its replies are then
        /// removed. If the appearance can't be built, only the removal happens.
        /// </summary>
        private static void FlattenMarkup(Page page, Markup markup)
        {
            ShapeCollection shapes = null;
            try
            {
                shapes = markup.CreateShapes(TallComponents.PDF.Annotations.UserState.Normal)?.Clone() as ShapeCollection;
            }
            catch (Exception e)
            {
                // The markup is still removed below, so a missing appearance is acceptable.
                Log.Warning(e, "Could not create the appearance of {AnnotationType} for flattening; it is removed without content", markup.GetType().Name);
            }
            if (shapes != null)
            {
                // Scale fits the appearance to the markup: a 50 by 20 appearance on a 100 by 40
                // markup gives 2 and 2; a zero-sized appearance keeps scale 1.
                var scaleX = shapes.Width > 0 ? markup.Width / shapes.Width : 1;
                var scaleY = shapes.Height > 0 ? markup.Height / shapes.Height : 1;

                var shapeCollection = new ShapeCollection(markup.Width, markup.Height)
                {
                    Transform = new MatrixTransform(scaleX, 0, 0, scaleY, markup.Left, markup.Bottom),
                    Clip = false
                };
                shapeCollection.Add(shapes);

                page.Underlay.Add(shapeCollection);
            }

            RemoveMarkupWithDependents(page, markup);
        }

        /// <summary>
        /// Replies are found by comparing hash codes and removed depth first, so the deepest
        /// replies go before their parents.
        /// </summary>
        private static void RemoveMarkupWithDependents(Page page, Markup markup)
        {
            var replies = page.Markups.Where(m => m.InReplyTo?.GetHashCode() == markup.GetHashCode()).ToList();
            foreach (var reply in replies)
            {
                RemoveMarkupWithDependents(page, reply);
            }
            page.Markups.Remove(markup);
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public CreatorType GetCreator<AnnotationType, CreatorType>()
            where CreatorType : AnnotationCreator
        {
            // Null when no creator is registered for the type or the registered one is not a
            // CreatorType.
            if (!annotationCreators.TryGetValue(typeof(AnnotationType), out var creator))
            {
                Log.Error($"Could not find annotation creator.");
                return null;
            }
            return creator as CreatorType;
        }

        /// <summary>
        /// Opens the attachment behind a cached file attachment annotation; each failed lookup or
        /// type check only logs.
        /// </summary>
        public void OpenFileAttachmentAnnotation(int pageIndex, string id, FileLaunchType launchType, bool serialize)
        {
            if (!FindAnnotationData(pageIndex, id, out ExtractedAnnotationData annotationData))
            {
                return;
            }

            var creator = GetCreator<FileAttachmentAnnotation, FileAttachmentAnnotationCreator>();
            if (creator == null)
            {
                Log.Error($"Cannot cast to FileAttachmentAnnotationCreator.");
                return;
            }

            if (annotationData.Annotation is not FileAttachment fileAttachment)
            {
                Log.Error($"Cannot cast to FileAttachmentAnnotation.");
                return;
            }

            creator.OpenAttachment(fileAttachment, this, launchType, serialize);

        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public void UpdateAnnotation(int pageIndex, BaseAnnotation annotation)
        {
            // The annotation's UID is its cached ID. The creator is chosen by the native type and
            // writes the changes into the library annotation before content is regenerated; an
            // unknown ID only logs.
            if (FindAnnotationData(pageIndex, annotation.UID, out ExtractedAnnotationData annotationData))
            {
                var page = docProxy.Pages[pageIndex];
                if (!annotationCreators.TryGetValue(annotation.GetType(), out var creator))
                {
                    Log.Error($"Could not find annotation creator to update an annotation.");
                    return;
                }

                creator.UpdateImplementation(page, annotation, annotationData.Annotation);

                UpdateContentIfDifferent();
            }
        }

        /// <summary>
        /// True when the index is below the element count; otherwise logs the source file, or
        /// "{dynamic}" when it has none.
        /// </summary>
        private bool PageExists<Value>(IEnumerable<Value> elementsPerPage, DocumentAppearanceSource appearanceSource)
        {
            var pageExists = elementsPerPage.Count() > appearanceSource.PageIndex;
            if (!pageExists)
            {
                Log.Error($"Page doesn't exists in annotation source. File path: [{appearanceSource?.SourcePdf ?? "{dynamic}"}]" +
                    $" Page: [{appearanceSource.PageIndex}]");
            }

            return pageExists;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public ShapeCollection CreateAppearance(MarkupAnnotation markup, DocumentAppearanceSource appearanceSource)
        {
            // Builds an appearance for a new markup from the first annotation on a page of another
            // loaded XfaDocument: the first markup if the page has any, otherwise the first custom
            // annotation. Returns null when the source isn't an XfaDocument, the page doesn't
            // exist, or no annotation or appearance is found.
            ShapeCollection appearanceShape = null;
            if (appearanceSource?.Document is XfaDocument sourceDoc)
            {
                if (!PageExists(sourceDoc.docProxy.Pages, appearanceSource))
                {
                    return null;
                }
                var appearancePage = sourceDoc.docProxy.Pages[appearanceSource.PageIndex];
                var annotation = (appearancePage.Markups.Count > 0 ? appearancePage.Markups.AsEnumerable() : appearancePage.CustomAnnotations)?.FirstOrDefault();
                if (annotation == null)
                {
                    Log.Error($"Annotation doesn't exists in document: [{appearanceSource?.SourcePdf ?? "{dynamic}"}]" +
                    $" Page: [{appearanceSource.PageIndex}]");
                }

                var appearanceShapeRef = annotation?.CreateShapes(TallComponents.PDF.Annotations.UserState.Normal)?.Clone() as ShapeCollection;
                if (appearanceShapeRef != null)
                {
                    // The clone keeps its own size as its virtual size while taking the markup's
                    // size, so a 20 by 20 appearance on a 40 by 10 markup gets virtual size 20 by
                    // 20 and size 40 by 10.
                    appearanceShape = new ShapeCollection(markup.Dimensions.Width, markup.Dimensions.Height) { appearanceShapeRef };

                    //recompute scale
                    appearanceShapeRef.VirtualHeight = appearanceShapeRef.Height;
                    appearanceShapeRef.VirtualWidth = appearanceShapeRef.Width;
                    appearanceShapeRef.Width = markup.Dimensions.Width;
                    appearanceShapeRef.Height = markup.Dimensions.Height;
                }

            }

            return appearanceShape;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public void AddMarkup(int pageIndex, MarkupAnnotation markup, PopupAnnotation popup, DocumentAppearanceSource appearanceSource)
        {
            // The popup is built first, and a missing popup creator aborts the whole call. Lines,
            // polygons and polylines are created and put on the page before their creator fills
            // them in; other markups are built by CreateMarkupImplementation with an optional
            // appearance and added later. Content is regenerated once a markup was built.
            var page = docProxy.Pages[pageIndex];
            Popup popupImplementation = null;
            if (popup != null)
            {
                if (annotationCreators.TryGetValue(popup.GetType(), out var popupCreator) && popupCreator is PopupImplementationCreator popupImplementationCreator)
                {
                    popupImplementation = popupImplementationCreator.CreatePopupImplementation(page, popup);
                }
                else
                {
                    Log.Error($"Could not find popup creator.");
                    return;
                }
            }

            if (markup != null)
            {
                if (annotationCreators.TryGetValue(markup.GetType(), out var creator) && creator is MarkupImplementationCreator markupImplementationCreator)
                {
                    Markup markupImplementation = null;
                    if (markup is LineAnnotation lineAnnotation)
                    {
                        try
                        {
                            // Without both endpoints the line defaults to (0,0)-(1,1).
                            double startX = 0, startY = 0, endX = 1, endY = 1;
                            if (lineAnnotation.Start.HasValue && lineAnnotation.End.HasValue)
                            {
                                startX = lineAnnotation.Start.Value.X;
                                // Y is flipped from the native top-down axis to the page's
                                // bottom-up one: on a 792-high page, Y 100 becomes 692.
                                startY = page.Height - lineAnnotation.Start.Value.Y;
                                endX = lineAnnotation.End.Value.X;
                                endY = page.Height - lineAnnotation.End.Value.Y;
                            }

                            var line = new Line(startX, startY, endX, endY);
                            page.Markups.Add(line);

                            creator.UpdateImplementation(page, markup, line);
                            markupImplementation = line;
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, "Failed to create line annotation");
                            return;
                        }
                    }
                    else if (markup is PolygonAnnotation || markup is PolylineAnnotation)
                    {

                        try
                        {
                            Markup polyImplementation = markup is PolygonAnnotation ? new Polygon() : new Polyline();
                            page.Markups.Add(polyImplementation);
                            creator.UpdateImplementation(page, markup, polyImplementation);
                            markupImplementation = polyImplementation;
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, "Failed to create polygon/polyline annotation");
                            return;
                        }
                    }
                    else
                    {
                        ShapeCollection appearanceShape = CreateAppearance(markup, appearanceSource);
                        markupImplementation = markupImplementationCreator.CreateMarkupImplementation(page, markup, appearanceShape);
                    }

                    if (markupImplementation != null)
                    {
                        if (popupImplementation != null)
                        {
                            markupImplementation.Popup = popupImplementation;
                        }

                        // A markup with a reply ID is attached to that markup's replies. A
                        // non-numeric or unknown reply ID, or one naming a non-markup, only logs;
                        // then a markup of the other types is not added to the page, while a line
                        // or polygon already is.
                        if (!string.IsNullOrEmpty(markup.InReplyToID))
                        {
                            if (!int.TryParse(markup.InReplyToID, out int key))
                            {
                                Log.Error("Cannot delete annotation - ID cannot be parsed [" + markup.InReplyToID + "]");
                            }
                            else
                            {
                                if (contentHandler.ExtractedAnnotations[pageIndex].TryGetValue(key, out ExtractedAnnotationData found))
                                {
                                    if (found.Annotation is not Markup foundMarkup)
                                    {
                                        Log.Error($"In reply to annotation [{key}] is not a markup.");
                                    }
                                    else
                                    {
                                        // Lines, polygons and polylines were already added to the
                                        // page when they were created.
                                        if (!(markup is LineAnnotation || markup is PolygonAnnotation || markup is PolylineAnnotation))
                                        {
                                            page.Markups.Add(markupImplementation);
                                        }
                                        // The ink border width is copied after the implementation
                                        // exists.
                                        if (markup is InkAnnotation)
                                        {
                                            markupImplementation.BorderWidth = markup.BorderWidth;
                                        }
                                        foundMarkup.Replies.Add(markupImplementation);
                                    }
                                }
                                else
                                {
                                    Log.Error($"Cannot find in reply to ID [{key}].");
                                }
                            }
                        }
                        else
                        {
                            if (!(markup is LineAnnotation || markup is PolygonAnnotation || markup is PolylineAnnotation))
                            {
                                page.Markups.Add(markupImplementation);
                            }
                            if (markup is InkAnnotation)
                            {
                                markupImplementation.BorderWidth = markup.BorderWidth;
                            }
                        }

                        UpdateContentIfDifferent();
                    }
                }
                else
                {
                    Log.Error($"Unknown markup type.");
                }
            }
            else
            {
                Log.Error($"Markup was null");
            }
        }

        #region Shapes

        /// <summary>
        /// Keyed by the library shape type's simple name and replaced by every constructor call.
        /// </summary>
        private static Dictionary<string, ShapeCreator> shapeCreators;

        /// <summary>
        /// Yields top-level markups only; replies reach extraction through creator references.
        /// </summary>
        private class MarkupAnnotationSource : AnnotationSource
        {
            public MarkupAnnotationSource(XfaDocument document)
            {
                this.document = document;
            }

            public override IEnumerable<Annotation> GetAnnotations(int pageIdx)
            {
                return document.docProxy.Pages[pageIdx].Markups.Where(m => m.InReplyTo == null).ToList();
            }

            /// <summary>
            /// A reply is first taken out of its parent's Replies, searching from the end and
            /// stopping at the first hash code match; it is then added to the page's markups and
            /// removed again by the same Remove used for top-level markups.
            /// </summary>
            protected override void DeleteAnnotationSpecific(int pageIdx, Annotation annotation)
            {
                var baseMarkup = annotation as Markup;
                var markups = document.docProxy.Pages[pageIdx].Markups;
                Markup parent = baseMarkup?.InReplyTo;
                if (parent != null)
                {
                    for (int n = parent.Replies.Count - 1; n >= 0; n--)
                    {
                        if (parent.Replies[n].GetHashCode() == baseMarkup.GetHashCode())
                        {
                            parent.Replies.RemoveAt(n);
                            break;
                        }
                    }
                    markups.Add(baseMarkup);
                }
                markups.Remove(baseMarkup);
            }
        }

        /// <summary>
        /// Surfaces custom annotations for extraction; deleting one throws NotImplementedException.
        /// </summary>
        private class CustomAnnotationSource : AnnotationSource
        {
            public CustomAnnotationSource(XfaDocument document)
            {
                this.document = document;
            }

            public override IEnumerable<Annotation> GetAnnotations(int pageIdx)
            {
                return document.docProxy.Pages[pageIdx].CustomAnnotations;
            }

            protected override void DeleteAnnotationSpecific(int pageIdx, Annotation annotation)
            {
                throw new NotImplementedException("Cannot delete from custom annotations.");
            }
        }

        private class LinkAnnotationSource : AnnotationSource
        {
            public LinkAnnotationSource(XfaDocument document)
            {
                this.document = document;
            }

            public override IEnumerable<Annotation> GetAnnotations(int pageIdx)
            {
                return document.docProxy.Pages[pageIdx].Links;
            }

            protected override void DeleteAnnotationSpecific(int pageIdx, Annotation annotation)
            {
                var link = annotation as Link;
                document.docProxy.Pages[pageIdx].Links.Remove(link);
            }
        }

        /// <summary>
        /// Surfaces annotations carried inside one page's extracted shapes.
        /// </summary>
        private class ShapeAnnotationSource : AnnotationSource
        {
            private IList<ExtractedShapeData> extractedShapes;

            public ShapeAnnotationSource(XfaDocument document, IList<ExtractedShapeData> extractedShapes)
            {
                this.document = document;
                this.extractedShapes = extractedShapes;
            }

            public override IEnumerable<Annotation> GetAnnotations(int pageIdx)
            {
                // Lazy: one element per extracted shape, null for shapes that aren't annotation
                // shapes or belong to another page; the extraction loop skips the nulls.
                return extractedShapes.Select(shapeData =>
                {
                    if (shapeData.shape is not AnnotationShape annotationShape || shapeData.pageIdx != pageIdx)
                        return null;
                    return annotationShape.Annotation;
                });
            }

            /// <summary>
            /// Removes every extracted shape holding this annotation from its parent collection;
            /// the page index is not consulted.
            /// </summary>
            protected override void DeleteAnnotationSpecific(int pageIdx, Annotation annotation)
            {
                foreach (var shapeData in extractedShapes)
                {
                    if (shapeData.shape is AnnotationShape annotationShape && annotationShape.Annotation == annotation)
                    {
                        shapeData.shape.Parent.Remove(shapeData.shape);
                    }
                }
            }
        }

        MarkupAnnotationSource markupAnnotationSource;
        LinkAnnotationSource linkAnnotationSource;
        CustomAnnotationSource customAnnotationSource;

        /// <summary>
        /// Rectangle, line and Bezier shapes share FreeHandShapeCreator; any type not listed here
        /// is dropped when shapes are converted.
        /// </summary>
        private void RegisterShapeCreators()
        {
            shapeCreators = new Dictionary<string, ShapeCreator>
            {
                { typeof(TallComponents.PDF.Shapes.TextShape).Name, new TextShapeCreator() },
                { typeof(FreeHandShape).Name, new FreeHandShapeCreator() },
                { typeof(RectangleShape).Name, new FreeHandShapeCreator() },
                { typeof(LineShape).Name, new FreeHandShapeCreator() },
                { typeof(BezierShape).Name, new FreeHandShapeCreator() },
                { typeof(ImageShape).Name, new ImageShapeCreator() },
                { typeof(ArcShape).Name, new ArcShapeCreator() },
                { typeof(AnnotationShape).Name, new AnnotationShapeCreator() },
            };

            DocumentStateChanged += ClearCaches;
        }

        /// <summary>
        /// Runs on every DocumentStateChanged, from edits and history restores alike.
        /// </summary>
        private void ClearCaches(object sender, DocumentUpdatedEventArgs e)
        {
            foreach (var item in shapeCreators)
            {
                item.Value.ClearCache();
            }
        }
        /// <summary>
        /// Removes lower-case letters from the type name and appends the index: a TextShape at 3
        /// gives "TS3", a FreeHandShape at 0 gives "FHS0".
        /// </summary>
        private static string GenerateShapeID(Shape shape, int index)
        {
            return System.Text.RegularExpressions.Regex.Replace(shape.GetType().Name, "[a-z]", "") + index;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public static void ExtractShapes(IEnumerable<Shape> shapeTree, List<ExtractedShapeData> shapeList, string rootId,
            int pageIdx = 0, int? zIndex = null, string widgetID = null)
        {
            // Flattens a shape tree into leaves; containers are descended into but not listed. IDs
            // record the path: with root "cs_", a ShapeCollection at index 1 holding a text shape
            // at 0 yields "cs__SC1_TS0", and the index counts every sibling, containers included.
            int count = 0;
            foreach (var shape in shapeTree)
            {
                var id = rootId + (string.IsNullOrEmpty(rootId) ? "" : "_") + GenerateShapeID(shape, count);
                if (shape is IEnumerable<Shape> innerShapes)
                {
                    ExtractShapes(innerShapes, shapeList, id, pageIdx, zIndex, widgetID);
                }
                else
                {
                    // parent is null when the enumerable being walked isn't a ShapeCollection.
                    var shapeData = new ExtractedShapeData
                    {
                        shape = shape,
                        id = id,
                        parent = shapeTree as ShapeCollection,
                        pageIdx = pageIdx,
                        ZIndex = zIndex,
                        widgetID = widgetID
                    };
                    shapeList.Add(shapeData);
                }
                count++;
            }
        }

        /// <summary>
        /// XFA forms take their shapes from the z-ordered page objects, other documents from the
        /// page content.
        /// </summary>
        private IList<ExtractedShapeData> ExtractShapes(int pageIndex)
        {
            if (docProxy.DocumentType == TallComponents.PDF.DocumentType.Xfa)
            {
                return ExtractShapesDynamic(pageIndex);
            }
            else
            {
                return ExtractShapesStatic(pageIndex);
            }
        }

        /// <summary>
        /// Renders the widget's normal appearance, moves it to the widget's lower-left corner and
        /// tags each leaf with the field's full name and the given z index.
        /// </summary>
        private List<ExtractedShapeData> ExtractShapesFromWidget(Widget widget, string currentIDRoot, int pageIndex, int currentZIndex)
        {
            List<ExtractedShapeData> shapeList = [];

            var shapeCollection = widget.CreateShapes(TallComponents.PDF.Annotations.UserState.Normal);
            if (shapeCollection != null)
            {
                shapeCollection.Transform = new MatrixTransform(1, 0, 0, 1, widget.Left, widget.Bottom);
                ExtractShapes(shapeCollection, shapeList, currentIDRoot, pageIndex, currentZIndex, widget.Field.FullName);
            }

            return shapeList;
        }

        /// <summary>
        /// Signature widgets always get shapes, push buttons only when their label is rich text,
        /// and other widgets none.
        /// </summary>
        private bool ShouldGenerateShapesForWidget(Widget widget)
        {
            return widget switch
            {
                // Making sure the following are added to shape list.
                TallComponents.PDF.Annotations.Widgets.SignatureWidget => true,
                // Explicitly generate shapes for rich-text labeled push button widgets.
                TallComponents.PDF.Annotations.Widgets.PushButtonWidget pushButtonWidget => RichTextUtils.IsRichText(pushButtonWidget?.Label),
                _ => false,
            };
        }

        /// <summary>
        /// Each page object's position in z order is its z index, and the count advances for every
        /// object, shapes and widgets alike, matching the numbering in GetWidgetsDynamic. A lone
        /// TextShape at position 4 on page 2 gets "shape_2_4TS4".
        /// </summary>
        IList<ExtractedShapeData> ExtractShapesDynamic(int pageIndex)
        {
            List<ExtractedShapeData> shapeList = [];

            var zOrderedPageObject = docProxy.XfaInfo.GetPageObjectsInZOrder(pageIndex);
            var rootId = "shape_" + pageIndex + "_";

            int count = 0;
            foreach (var pageObject in zOrderedPageObject)
            {
                var id = rootId + count;
                if (pageObject.Shape != null)
                {
                    if (pageObject.Shape is ShapeCollection shapeCollection)
                    {
                        // Only the children of the shape collection are included,
                        // the collection itself is not.
                        ExtractShapes(shapeCollection, shapeList, id, pageIndex, zIndex: count);
                    }
                    else
                    {
                        var shapeData = new ExtractedShapeData
                        {
                            shape = pageObject.Shape,
                            id = id + GenerateShapeID(pageObject.Shape, count),
                            ZIndex = count,
                            parent = pageObject.Shape.Parent,
                            pageIdx = pageIndex
                        };
                        shapeList.Add(shapeData);
                    }
                }
                else
                {
                    if (ShouldGenerateShapesForWidget(pageObject.Widget))
                    {
                        shapeList.AddRange(ExtractShapesFromWidget(pageObject.Widget, id, pageIndex, currentZIndex: count));
                    }
                }
                count++;
            }
            return shapeList;
        }

        /// <summary>
        /// Signature widget appearances come first, then the page content, then the underlay, which
        /// is where FlattenMarkup places flattened markups. None of these carry a z index.
        /// </summary>
        IList<ExtractedShapeData> ExtractShapesStatic(int pageIndex)
        {
            var page = docProxy.Pages[pageIndex];
            List<ExtractedShapeData> shapeList = [];

            foreach (var widget in page.Widgets)
            {
                if (widget is TallComponents.PDF.Annotations.Widgets.SignatureWidget)
                {
                    var shapeCollection = widget.CreateShapes(TallComponents.PDF.Annotations.UserState.Normal);
                    if (shapeCollection != null)
                    {
                        shapeCollection.Transform = new MatrixTransform(1, 0, 0, 1, widget.Left, widget.Bottom);
                        ExtractShapes(shapeCollection, shapeList, widget.Field.FullName + "_", pageIndex, zIndex: null);
                    }
                }
            }

            ExtractShapes(page.CreateShapes(), shapeList, "cs_", pageIndex, zIndex: null);
            ExtractShapes(page.Underlay, shapeList, "underlay_", pageIndex, zIndex: null);

            return shapeList;
        }

        /// <summary>
        /// One list per page, indexed by page.
        /// </summary>
        IList<IList<ExtractedShapeData>> ExtractShapes()
        {
            List<IList<ExtractedShapeData>> shapeList = [];
            for (int pageIndex = 0; pageIndex < GetNumPages(); pageIndex++)
            {
                shapeList.Add(ExtractShapes(pageIndex));
            }
            return shapeList;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public IList<BaseShape> GetShapes(int pageIndex)
        {
            // Uses the cached extraction; throws when no document is loaded or the index is past
            // the last page.
            if (!docProxy.HasDocument() || docProxy.Pages.Count <= pageIndex)
            {
                throw new ArgumentOutOfRangeException();
            }
            var spatialContext = new SpatialContext { PageHeight = (float)docProxy.Pages[pageIndex].Height, RootShape = null };
            return GetShapes(spatialContext, contentHandler.ExtractedShapes[pageIndex], this);
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public static IList<BaseShape> GetShapes(SpatialContext spatialContext, IList<ExtractedShapeData> extractedShapes)
        {
            // Without a document no fonts are registered, so text shapes keep their bold and
            // italic flags.
            return GetShapesInternal(spatialContext, extractedShapes, null, false);
        }

        public static IList<BaseShape> GetShapes(SpatialContext spatialContext, IList<ExtractedShapeData> extractedShapes, XfaDocument xfaDoc)
        {
            return GetShapesInternal(spatialContext, extractedShapes, xfaDoc, false);
        }

        public static IList<BaseShape> GetAppearanceShapes(SpatialContext spatialContext, IList<ExtractedShapeData> extractedShapes, XfaDocument xfaDoc)
        {
            // Same conversion, but fonts are registered as appearance fonts.
            return GetShapesInternal(spatialContext, extractedShapes, xfaDoc, true);
        }

        /// <summary>
        /// Shapes whose type name has no creator, or whose creator returns null, are dropped. A
        /// text shape with a font family gets an embedded font ID when a document is given, and its
        /// bold and italic flags are cleared once an ID is obtained.
        /// </summary>
        private static IList<BaseShape> GetShapesInternal(SpatialContext spatialContext, IList<ExtractedShapeData> extractedShapes, XfaDocument xfaDoc, bool fromAppearance)
        {
            List<BaseShape> result = new List<BaseShape>();
            foreach (var data in extractedShapes)
            {
                var shapeTypeName = data.shape.GetType().Name;
                if (shapeCreators.ContainsKey(shapeTypeName))
                {
                    var shape = shapeCreators[shapeTypeName]?.Create(spatialContext, data);
                    if (shape != null)
                    {
                        if (xfaDoc != null && shape is TextShape textShape
                            && !string.IsNullOrEmpty(textShape.FontFamily))
                        {
                            textShape.EmbeddedFontId = xfaDoc.RegisterEmbeddedFont(((TallComponents.PDF.Shapes.TextShape)data.shape).Font, fromAppearance);
                            if (!string.IsNullOrEmpty(textShape.EmbeddedFontId))
                            {
                                textShape.Bold = false;
                                textShape.Italic = false;
                            }
                        }
                        result.Add(shape);
                    }
                }
            }

            return result;
        }

        #endregion

        #region Widgets

        /// <summary>
        /// Keyed by the library field type's simple name and replaced by every constructor call.
        /// </summary>
        private static Dictionary<string, WidgetCreator> widgetCreators;

        private void RegisterWidgetCreators()
        {
            widgetCreators = new Dictionary<string, WidgetCreator>
            {
                { typeof( TextField ).Name, new TextWidgetCreator() },
                { typeof( TallComponents.PDF.Forms.Fields.Barcodes.BarcodeField ).Name, new BarcodeWidgetCreator() },
                { typeof( NumericField ).Name, new NumericWidgetCreator() },
                { typeof( PasswordField ).Name, new PasswordWidgetCreator() },
                { typeof( RadioButtonField ).Name, new RadioButtonWidgetCreator() },
                { typeof( CheckBoxField ).Name, new CheckBoxWidgetCreator() },
                { typeof( DropDownListField ).Name, new DropDownWidgetCreator() },
                { typeof( ListBoxField ).Name, new ListBoxWidgetCreator() },
                { typeof( DateTimeField ).Name, new DateTimeWidgetCreator() },
                { typeof( PushButtonField ).Name, new PushButtonWidgetCreator() },
                { typeof( ImageField ).Name, new ImageWidgetCreator() },
                { typeof( SignatureField ).Name, new SignatureWidgetCreator() },
            };
        }

        /// <summary>
        /// Any barcode field subtype maps to the single barcode key; other fields match their exact
        /// type name. An unsupported type logs a warning and gives null.
        /// </summary>
        private static WidgetCreator GetCreator(Field field)
        {
            string key = null;
            if (field is TallComponents.PDF.Forms.Fields.Barcodes.BarcodeField)
            {
                key = typeof(TallComponents.PDF.Forms.Fields.Barcodes.BarcodeField).Name;
            }
            else
            {
                key = field.GetType().Name;
            }

            if (!widgetCreators.ContainsKey(key))
            {
                Log.Warning(key + " is not currently supported!");
                return null;
            }
            return widgetCreators[key];
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public string OnFieldEdit(string name, ref string change, string previousValue, ref int startSelection, ref int endSelection)
        {
            // Runs the field's change action for one keystroke. When something changed, the
            // possibly rewritten change and selection go back through the ref parameters and the
            // new text is returned; with no document or an unknown field the previous value comes
            // back and the refs are untouched, and an exception is logged and the text set so far
            // is returned.
            string newText = previousValue;
            try
            {
                if (!docProxy.HasDocument())
                {
                    return newText;
                }

                if (!GetField(name, out Field field, out Widget widget))
                {
                    return newText;
                }

                var fieldArgs = new XfaActionArgs
                {
                    Change = change,
                    SelStart = startSelection,
                    SelEnd = endSelection,
                    PrevText = previousValue
                };

                var updateResult = ActionExecutor.ExecuteAction(field, UpdateEventType.Change, widget, fieldArgs);
                if (updateResult != ChangeState.Unchanged)
                {
                    change = fieldArgs.Change;
                    startSelection = fieldArgs.SelStart;
                    endSelection = fieldArgs.SelEnd;
                    newText = fieldArgs.NewText;

                    UpdateContentIfDifferent();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
            return newText;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public IList<BaseWidget> GetWidgets(int pageIndex)
        {
            // Throws when no document is loaded or the index is past the last page.
            if (!docProxy.HasDocument() || docProxy.Pages.Count <= pageIndex)
            {
                throw new ArgumentOutOfRangeException();
            }
            return GetWidgets(docProxy.Pages[pageIndex]);
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public IList<BaseWidget> GetWidgets(TallComponents.PDF.Page page)
        {
            if (docProxy.DocumentType == TallComponents.PDF.DocumentType.Xfa)
            {
                return GetWidgetsDynamic(page);
            }
            else
            {
                return GetWidgetsStatic(page);
            }
        }

        /// <summary>
        /// zIndex counts every page object, so widget z indices line up with the shape numbering in
        /// ExtractShapesDynamic.
        /// </summary>
        public IList<BaseWidget> GetWidgetsDynamic(TallComponents.PDF.Page page)
        {
            List<BaseWidget> widgetArray = [];

            var zOrderedPageObject = docProxy.XfaInfo.GetPageObjectsInZOrder(page.Index);
            int zIndex = 0;
            foreach (var pageObject in zOrderedPageObject)
            {
                if (pageObject.Widget != null)
                {
                    var widget = GetCreator(pageObject.Widget.Field)?.Create(page, pageObject.Widget, zIndex);
                    if (widget != null)
                    {
                        ApplyEmbeddedFontToWidget(widget, pageObject.Widget.Font);
                        widgetArray.Add(widget);
                    }
                }
                zIndex++;
            }

            return widgetArray;
        }

        /// <summary>
        /// Invisible widgets are skipped and the z index is null.
        /// </summary>
        public IList<BaseWidget> GetWidgetsStatic(TallComponents.PDF.Page page)
        {
            List<BaseWidget> widgetArray = [];
            foreach (var widget in page.Widgets)
            {
                if (widget.Invisible)
                {
                    continue;
                }
                var createdWidget = GetCreator(widget.Field)?.Create(page, widget, null);
                if (createdWidget != null)
                {
                    ApplyEmbeddedFontToWidget(createdWidget, widget.Font);
                    widgetArray.Add(createdWidget);
                }
            }
            return widgetArray;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public void ExtractImage(string name, Messages.ImageFormat format, bool serialize)
        {
            // Sends the image of an image field to the host as a file named after the widget; a
            // missing field, a non-image field or an empty field only logs.
            if (!GetField(name, out Field field, out Widget widget))
            {
                Log.Error("ExtractImage - widget not found: " + name);
                return;
            }

            if (field is not TallComponents.PDF.Forms.Fields.ImageField imageField)
            {
                Log.Error("ExtractImage - field is not image field: " + name);
                return;
            }

            if (GetCreator(field) is not ImageWidgetCreator imageWidgetCreator)
            {
                Log.Error("ExtractImage - internal error (wrong creator type)");
                return;
            }

            var imageData = imageWidgetCreator.ExtractImageBytes(imageField, format);

            if (imageData == null)
            {
                Log.Error("ExtractImage - image field holds no image: " + name);
                return;
            }

            var ext = ImageWidgetCreator.FileExtension(format);
            // For widget "form1.photo[0]" and an extension of ".png" this gives "photo.png".
            var fileName = ImageFileName(name) + ext;
            SendFile(fileName, stream => stream.Write(imageData), false, false, FileLaunchType.None, serialize);
        }

        // Derives a file name from the last segment of the widget's dotted name: any "[n]"
        // repeat index is stripped and characters illegal in file names are dropped.
        private static string ImageFileName(string widgetName)
        {
            // Examples: "form1.page1.photo[2]" gives "photo"; a name with no dot keeps the whole
            // name; "a.[0]" leaves nothing and gives "image".
            var tail = widgetName.Substring(widgetName.LastIndexOf('.') + 1);
            var bracket = tail.IndexOf('[');
            if (bracket >= 0)
            {
                tail = tail.Substring(0, bracket);
            }
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            var sanitized = new string(tail.Where(c => !invalid.Contains(c)).ToArray());
            return string.IsNullOrEmpty(sanitized) ? "image" : sanitized;
        }

        /// <summary>
        /// Update events go to the widget creator, Change events are refused here and reported as
        /// unchanged, and all others run the field's action, so Uncertain is always overwritten.
        /// </summary>
        private ChangeState UpdateWidget(UpdateParamaters updateParameters, Field field, Widget widget = null)
        {
            WidgetCreator widgetCreator = GetCreator(field);

            ChangeState didChange = ChangeState.Uncertain;
            if (updateParameters.EventType == UpdateEventType.Update)
            {
                didChange = widgetCreator.Update(field, updateParameters) ? ChangeState.Changed : ChangeState.Unchanged;
            }
            else if (updateParameters.EventType == UpdateEventType.Change)
            {
                Log.Warning("Change events must be raised through OnFieldEdit");
                didChange = ChangeState.Unchanged;
            }
            else
            {
                didChange = ActionExecutor.ExecuteAction(field, updateParameters.EventType, widget, null);
            }

            return didChange;
        }

        /// <summary>
        /// An exact field name wins, with widget left null. Otherwise the part after the last dot
        /// is taken as a radio option: "form1.choice.yes" looks up field "form1.choice" and its
        /// widget whose export name is "yes". A name without a dot, a non-radio parent or an
        /// unknown option gives false.
        /// </summary>
        private bool GetField(string name, out Field field, out Widget widget)
        {
            field = docProxy.Fields[name];
            widget = null;

            if (field == null)
            {
                int lastPeriodIndex = name.LastIndexOf('.');
                if (lastPeriodIndex == -1)
                {
                    return false;
                }

                string fieldName = name.Substring(0, lastPeriodIndex);
                field = docProxy.Fields[fieldName];
                if (!(field is RadioButtonField radioButtonField))
                {
                    return false;
                }

                string exportValue = name.Substring(lastPeriodIndex + 1);
                foreach (var fieldWidget in radioButtonField.Widgets.OfType<TallComponents.PDF.Annotations.Widgets.RadioButtonWidget>())
                {
                    if (fieldWidget.Option.ExportName == exportValue)
                    {
                        widget = fieldWidget;
                        break;
                    }
                }

                if (widget == null)
                {
                    Log.Error("Radio button widget cannot be found: " + name);
                    return false;
                }
            }

            return true;
        }

        /// <inheritdoc cref="INativeXfaAPI"/>
        public void UpdateWidgets(UpdateParamaters updateParameters)
        {
            // Any result other than Unchanged, Uncertain included, leads to the signature check
            // and a regeneration; exceptions are logged and not rethrown.
            try
            {
                if (!docProxy.HasDocument())
                {
                    return;
                }

                if (!GetField(updateParameters.Name, out Field field, out Widget widget))
                {
                    return;
                }

                var updateResult = UpdateWidget(updateParameters, field, widget);
                if (updateResult != ChangeState.Unchanged)
                {
                    ReloadIfSignatureCleared(field, updateParameters);
                    UpdateContentIfDifferent();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
            finally
            {
                // Changes caused by an update request are already known to the viewer,
                // so nothing is left pending for it.
                changedWidgetNames.Clear();
            }
        }

        /// <summary>
        /// Clearing a signature field reloads the proxy before content is regenerated, and the
        /// DocumentLoaded handler runs again.
        /// </summary>
        private void ReloadIfSignatureCleared(Field field, UpdateParamaters updateParameters)
        {
            if (field is SignatureField && updateParameters.EventType == UpdateEventType.Update && string.IsNullOrEmpty(updateParameters.Value))
            {
                docProxy.Reload();
            }
        }

        private class UpdateResult
        {
            public UpdateResult(ChangeState changeState, IList<SignatureDetails> signatureDetailsList)
            {
                this.changeState = changeState;
                this.signatureDetailsList = signatureDetailsList;
            }

            public ChangeState changeState { get; private set; }
            public IList<SignatureDetails> signatureDetailsList { get; private set; }
        }


        /// <summary>
        /// The shallow comparer matches the same widget before and after; the constrained one also
        /// compares layout and state.
        /// </summary>
        static readonly IEqualityComparer<BaseWidget> widgetShallowComparer = new ShallowWidgetComparison();
        static readonly IEqualityComparer<BaseWidget> constrainedComparer = new ConstrainedComparer();


        /// <summary>
        /// Adds position, dimensions, z index, read-only state and split start height to the
        /// shallow comparison, plus the radio button's own equality or a signature's signed flag. A
        /// null on either side counts as unequal, and GetHashCode mixes in the same values.
        /// </summary>
        internal class ConstrainedComparer : ShallowWidgetComparison
        {
            public override bool Equals(BaseWidget first, BaseWidget second)
            {
                if (first == null || second == null)
                    return false;
                var equal = base.Equals(first, second);
                equal &= first.Position.Equals(second.Position) && first.Dimensions.Equals(second.Dimensions) && first.ZIndex == second.ZIndex
                    && first.ReadOnly == second.ReadOnly && first.SplitStartHeight == second.SplitStartHeight;
                if (equal)
                {
                    if (first is RadioButtonWidget firstRadioButton)
                    {
                        equal &= firstRadioButton.Equals(second as RadioButtonWidget);
                    }
                    else if (first is SignatureWidget firstSignature)
                    {
                        equal &= firstSignature.SignatureData.Signed == ((SignatureWidget)second)?.SignatureData?.Signed;
                    }
                }
                return equal;
            }

            public override int GetHashCode(BaseWidget obj)
            {
                var hashCode = HashCode.Combine(base.GetHashCode(obj), obj.Position, obj.Dimensions, obj.ZIndex, obj.ReadOnly, obj.SplitStartHeight);
                if (obj is RadioButtonWidget radioButtonWidget)
                {
                    hashCode = HashCode.Combine(hashCode, radioButtonWidget.GetHashCode());
                }
                else if (obj is SignatureWidget signatureWidget)
                {
                    hashCode = HashCode.Combine(hashCode, signatureWidget.SignatureData.Signed);
                }

                return hashCode;
            }
        }

        /// <summary>
        /// Added and Removed come from the shallow comparer alone. Updated joins two groups:
        /// widgets still present whose constrained properties differ, and widgets whose names the
        /// proxy reported as changed, radio buttons excluded. Intersect and Except return distinct
        /// items, so widgets equal under the shallow comparer collapse to one.
        /// </summary>
        public ChangeCollections.GenericChangesWithUpdates<BaseWidget> DetectChanges(IList<BaseWidget> before, IList<BaseWidget> after)
        {
            // Widgets whose names are in the change store, radio buttons excluded.
            Func<HashSet<string>, IList<BaseWidget>, IList<BaseWidget>> concurrentUpdates = (HashSet<string> names, IList<BaseWidget> source)
                =>
            {
                // Example: with pending names "a" and "b", where "b" is a radio button, only "a"
                // is returned.
                IList<BaseWidget> updates = new List<BaseWidget>();
                foreach (var beforeWidget in source)
                {
                    // exclude radio button only for now.
                    if (names.Contains(beforeWidget.Name) && beforeWidget is not RadioButtonWidget)
                    {
                        updates.Add(beforeWidget);
                    }
                }
                return updates;
            };

            // Both sides are kept so the constrained comparison sees the before and after versions
            // of the same widgets.
            List<BaseWidget> before_widgets = before.Intersect(after, widgetShallowComparer).ToList();
            List<BaseWidget> after_widgets = after.Intersect(before, widgetShallowComparer).ToList();

            // Widgets present before and after whose constrained properties differ.
            IEnumerable<BaseWidget> diff = after_widgets.Except(before_widgets, constrainedComparer);

            // Added widgets are not reported as updates.
            foreach (var widget in after.Except(before, widgetShallowComparer).ToList())
            {
                // Dropping new widgets' names from the pending set stops them being counted again
                // as updates; this changes the shared set itself.
                changedWidgetNames.Remove(widget.Name);
            }

            return new ChangeCollections.GenericChangesWithUpdates<BaseWidget>()
            {
                // `after` - `before`
                Added = after.Except(before, widgetShallowComparer).ToList(),
                // `before` - `after`
                Removed = before.Except(after, widgetShallowComparer).ToList(),

                // Existing widgets whose content was changed stay updated even if they are
                // otherwise unchanged, together with widgets whose constrained properties differ.
                Updated = concurrentUpdates(changedWidgetNames, after).Union(diff).ToList()
            };
        }

        /// <summary>
        ///  Registers the widget's font as an embedded font and clears the bold and italic
        ///  flags when an embedded font is used.
        /// </summary>
        private void ApplyEmbeddedFontToWidget(BaseWidget widget, TallComponents.PDF.Fonts.Font font)
        {
            // A null font or no loaded document leaves EmbeddedFontId null and the flags
            // untouched; the flags are only cleared when Visuals exists.
            widget.EmbeddedFontId = RegisterEmbeddedFont(font);
            if (!string.IsNullOrEmpty(widget.EmbeddedFontId) && widget.Visuals != null)
            {
                widget.Visuals.Bold = false;
                widget.Visuals.Italic = false;
            }
        }

        #endregion
    }
}
