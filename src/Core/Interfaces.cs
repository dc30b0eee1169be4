/*
 * Declares the contracts between the viewer and an open form document. INativeXfaAPI is what the
 * viewer calls, and IXfaHostDocument is how the document calls back to the viewer. Smaller
 * interfaces cover binary output, history, change detection and annotation IDs. Only signatures
 * are declared, so all behaviour comes from the implementations.
 */
using System;
using System.Collections.Generic;
using TallComponents.PDF;
using TallComponents.PDF.Annotations;
using TallComponents.PDF.Shapes;

namespace CaldaTra
{
    /// <summary>The binary outputs of an open document.</summary>
    public interface IHasBinaryData
    {
        /// <summary>
        /// includeAnnotations defaults to true, so a caller that omits it keeps the annotations.
        /// </summary>
        byte[] GetFlattenedDocumentForPrintData(bool includeAnnotations = true);
        byte[] GetPrintCopyData();
    }

    public interface IDocumentWithHistory<T>
    {
        /// <summary>The current state, as the history records it.</summary>
        T GetData();
    }

    public interface IAttachmentOpener
    {
        void OpenAttachment(EmbeddedFile embeddedFile, bool allowAuthorization, bool warnIfNotPdf, FileLaunchType launchType, bool serialize = false);
    }

    /// <summary>What form scripts ask of the viewer, through the document that runs them.</summary>
    public interface IXfaHostDocument : IAttachmentOpener
    {
        event EventHandler<DocumentUpdatedEventArgs> DocumentStateChanged;
        /// <summary>
        /// widgetIndex defaults to null, and the bool result gives the caller the outcome of the
        /// request.
        /// </summary>
        bool RequestNavigation(NavigationType navigationType, string destination, int? widgetIndex = null);
        /// <summary>
        /// Answers with the scripting library's AlertResult type rather than a viewer type.
        /// </summary>
        TallComponents.PDF.JavaScript.Scripting.AlertResult RequestMessageBox(string type, string title, string description, IList<string> buttonLabels);
        void RequestPrint(PrintParameters printParameters);
        IList<string> RequestFilePicker(FilePickerType type, string filter, bool allowMultipleFiles, bool allowAllFilesFilter);
        void SubmitDocument(DocumentSubmission.SubmitParams submitParams);
        void ExecuteMenuItem(MenuItem menuItem);
        void RequestExecDialog(DialogDescription description);
        void NotifyRuntimeHighlightChanged(bool enabled, string color);
    }

    /// <summary>Compares two lists of one kind of content item.</summary>
    public interface ChangeDetector<T, TChanges> where TChanges : ChangeCollections.GenericChanges<T>
    {
        /// <summary>
        /// TChanges must derive from GenericChanges&lt;T&gt;, so a detector's result is a change
        /// collection over the same item type it compares.
        /// </summary>
        TChanges DetectChanges(IList<T> before, IList<T> after);
    }

    public interface AnnotationIDProvider
    {
        /// <summary>
        /// A provider gives an annotation an int ID, and AnnotationIDMap below records that one ID
        /// stands for another.
        /// </summary>
        int GetID(Annotation annotation);
    }

    public interface AnnotationIDMap
    {
        void MapID(int id, int mappedID);
    }
}

namespace CaldaTra.Native
{
    public interface INativeXfaHistory
    {
        /// <summary>
        /// Callers can test CanUndo and CanRedo before calling Undo or Redo.
        /// </summary>
        bool CanUndo { get; }
        bool CanRedo { get; }
        void Undo();
        void Redo();
        void Reset();
    }

    /// <summary>What a viewer asks of an open document.</summary>
    public interface INativeXfaAPI : IHasBinaryData
    {
        /// <summary>
        /// fileName defaults to empty and openOptions to null; the bool result reports whether
        /// opening succeeded.
        /// </summary>
        bool Open(byte[] data, string fileName = "", OpenOptions openOptions = null);
        bool IsOpen();
        void Close();
        string GetDocumentType();
        string GetFileName();
        int GetNumPages();
        int GetNumFields();
        Dimensions GetPageDimensions(int pageIndex);
        void RequestPages(int firstPage, int numPages);
        DocumentContent GetContent();
        ChangeCollections.DocumentDifference LastChange();
        ContentWithBinary GetData();
        byte[] Fetch(bool flatten);
        void Reset();
        INativeXfaHistory GetHistory();
        IList<EmbeddedFontInfo> GetEmbeddedFonts();
        byte[] GetEmbeddedFontBytes(string fontId);
        IList<TextSearchHit> FindOnPage(int pageIndex, string text, bool matchWholeWord, bool matchCase);
        IList<BaseWidget> GetWidgets(int pageIndex);
        /// <summary>
        /// The second overload takes the library Page object instead of an index.
        /// </summary>
        IList<BaseWidget> GetWidgets(Page page);
        void UpdateWidgets(UpdateParamaters updateParameters);
        /// <summary>
        /// change and both selection bounds are passed by ref, so the implementation can rewrite
        /// the typed text and the selection, and it also returns a string.
        /// </summary>
        string OnFieldEdit(string name, ref string change, string previousValue, ref int startSelection, ref int endSelection);
        void ExtractImage(string name, ImageFormat format, bool serialize);
        IList<BaseShape> GetShapes(int pageIndex);
        IList<BaseAnnotation> GetAnnotations(int pageIndex);
        void AddMarkup(int pageIndex, MarkupAnnotation markup, PopupAnnotation popup, DocumentAppearanceSource appearanceSource);
        ShapeCollection CreateAppearance(MarkupAnnotation markup, DocumentAppearanceSource appearanceSource);
        void UpdateAnnotation(int pageIndex, BaseAnnotation annotation);
        void DeleteAnnotation(int pageIndex, string id);
        void FlattenAnnotation(int pageIndex, string id);
        void FlattenAllAnnotations();
        /// <summary>
        /// CreatorType must derive from AnnotationCreator; AnnotationType carries no constraint.
        /// </summary>
        CreatorType GetCreator<AnnotationType, CreatorType>() where CreatorType : AnnotationCreator;
    }
}
