/*
 * Bridges the scripting engine's XFA host callbacks to an IXfaHostDocument, turning page moves,
 * focus changes, message boxes, printing and file choice into requests on that document. A focus
 * request the document refuses is stored and retried once on the document's next
 * DocumentStateChanged event, which the constructor subscribes to. Icon and button values reach
 * the document as strings built from their enum names.
 */
using System;
using System.Text.RegularExpressions;
using TallComponents.PDF.JavaScript.Scripting;
using Serilog;

namespace CaldaTra;

public class CaldaTraHost : XFAHost
{
    private readonly IXfaHostDocument doc;
    
    public CaldaTraHost(IXfaHostDocument doc)
    {
        this.doc = doc;
        
        // Without this subscription, a focus request refused before the document is ready would
        // never be retried.
        doc.DocumentStateChanged += OnDocumentStateChanged;
    }

    // The target of a requested focus-navigation.
    // If it has been requested before the document was fully loaded, we need to delay the execution until the document is in the required state.
    // It is cleared after the next document state change, whether the navigation succeeded or not.
    private string deferredNavigationTarget = null;
    private int? deferredNavigationWidgetIndex = null;
    /// <summary>
    /// Retries the stored target with its widget index, then clears the target whether or not the
    /// retry succeeded, so each deferred request gets exactly one retry and a second failure is
    /// only logged.
    /// </summary>
    private void OnDocumentStateChanged(object sender, DocumentUpdatedEventArgs eventArgs)
    {
        if (deferredNavigationTarget is not null && !doc.RequestNavigation(NavigationType.SetFocus, deferredNavigationTarget, deferredNavigationWidgetIndex))
        {
            Log.Warning("Navigation destination does not exist: " + deferredNavigationTarget);
        }

        deferredNavigationTarget = null;
    }

    protected override void PageUp()
    {
        doc.RequestNavigation(NavigationType.PageUp, "", null);
    }

    protected override void PageDown()
    {
        doc.RequestNavigation(NavigationType.PageDown, "", null);
    }

    protected override void SetFocus(string somExpression, int widgetIndex)
    {
        // A refused request overwrites any earlier deferred one, so only the latest target is
        // retried.
        if (!doc.RequestNavigation(NavigationType.SetFocus, somExpression, widgetIndex))
        {
            // Defer the navigation until the document state changes
            deferredNavigationTarget = somExpression;
            deferredNavigationWidgetIndex = widgetIndex;
        }
    }

    protected override TallComponents.PDF.JavaScript.Scripting.AlertResult MessageBox(string message, string title, 
        TallComponents.PDF.JavaScript.Scripting.AlertIcon icon, TallComponents.PDF.JavaScript.Scripting.AlertButtons buttons)
    {
        // Splits the enum name before every capital letter except the first, so a name such as
        // OkCancel becomes ["Ok", "Cancel"] with no empty leading element.
        var messageBoxButtons = Regex.Split(buttons.ToString(), @"(?<!^)(?=[A-Z])");
        return doc.RequestMessageBox(icon.ToString(), title, message, messageBoxButtons);
    }

    protected override void Print(bool displayPrintDialog, int startPage, int endPage, bool displayCancelDialog, bool shrinkPage,
        bool printAsImage, bool printInReverseOrder, bool printAnnotations)
    {
        var printParams = new PrintParameters
        {
            DisplayPrintDialog = displayPrintDialog,
            StartPage = startPage,
            EndPage = endPage,
            DisplayCancelDialog = displayCancelDialog,
            ShrinkPage = shrinkPage,
            PrintAsImage = printAsImage,
            PrintInReverseOrder = printInReverseOrder,
            PrintAnnotations = printAnnotations
        };
        doc.RequestPrint(printParams);
    }

    protected override string SelectFileName(string filter, TallComponents.PDF.JavaScript.Scripting.FileDialogIntent intent)
    {
        var pickerType = intent == TallComponents.PDF.JavaScript.Scripting.FileDialogIntent.Open
            ? FilePickerType.Open
            : FilePickerType.Save;
        // The last argument is true only when the filter contains *.*; the first chosen path is
        // returned, or null when nothing was chosen.
        var files = doc.RequestFilePicker(pickerType, filter, false, filter.Contains("*.*"));
        return files is not null && files.Count > 0 ? files[0] : null;
    }
}
