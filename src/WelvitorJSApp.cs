/*
 * Implements the scripting engine's app object by forwarding menu commands, URL launches, dialogs,
 * alerts and highlight settings to an IXfaHostDocument. The two highlight properties share state:
 * setting either one notifies the host with both the current flag and the color converted to hex.
 */
using System.Text.RegularExpressions;
using Serilog;
using TallComponents.PDF;
using TallComponents.PDF.JavaScript.Scripting;
using DialogDescription = TallComponents.PDF.JavaScript.Scripting.Dialog.DialogDescription;
using AlertButtons = TallComponents.PDF.JavaScript.Scripting.AlertButtons;
using AlertIcon = TallComponents.PDF.JavaScript.Scripting.AlertIcon;
using AlertResult = TallComponents.PDF.JavaScript.Scripting.AlertResult;

namespace CaldaTra;

internal class WelvitorJSApp:App
{
    private IXfaHostDocument doc;

    public WelvitorJSApp(IXfaHostDocument doc)
    {
        this.doc = doc;
    }

    protected override void ExecuteMenuItem(string menuItem)
    {
        // The name must match a MenuItem member; unknown names are logged and nothing is executed.
        if (System.Enum.TryParse(menuItem, out MenuItem item))
        {
            doc.ExecuteMenuItem(item);
        }
        else
        {
            Log.Warning("Menu item not recognized: {MenuItem}", menuItem);
        }
    }

    protected override void LaunchURL(string url, bool newFrame)
    {
        doc.RequestNavigation(NavigationType.Uri, url, null);
    }


    protected override void ExecDialog(DialogDescription description)
    {
        if (description is null)
        {
            Log.Warning("app.execDialog called without a dialog description");
            return;
        }

        doc.RequestExecDialog(Converters.ConvertDialogDescription(description));
    }

    protected override void OnError(string message)
    {
        Log.Error("JavaScript Error: {Message}", message);
    }

    protected override AlertResult Alert(string message, AlertIcon icon, AlertButtons buttons,
        string title, Document document, AlertCheckbox checkbox)
    {
        // Uses the same splitting as the XFA host's message box: a name such as OkCancel gives
        // ["Ok", "Cancel"].
        var messageBoxButtons = Regex.Split(buttons.ToString(), @"(?<!^)(?=[A-Z])");
        return doc.RequestMessageBox(icon.ToString(), title, message, messageBoxButtons);
    }

    private bool runtimeHighlight = true;
    protected override bool RuntimeHighlight
    {
        get => runtimeHighlight;
        set
        {
            runtimeHighlight = value;
            // Sends the new flag with the stored color; until a color is set, that color converts
            // to null.
            doc.NotifyRuntimeHighlightChanged(value, ConvertColorToHex(runtimeHighlightColor));
        }
    }
    
    private string runtimeHighlightColor;
    protected override string RuntimeHighlightColor
    {
        get => runtimeHighlightColor;
        set
        {
            runtimeHighlightColor = value;
            doc.NotifyRuntimeHighlightChanged(runtimeHighlight, ConvertColorToHex(value));
        }
    }

    /// <summary>
    /// Turns a comma-separated decimal triple into a lowercase hex color; for example, "255, 128,
    /// 0" becomes #ff8000. A null or empty string, or any other shape, yields null.
    /// </summary>
    private static string ConvertColorToHex(string rgbString)
    {
        if (string.IsNullOrEmpty(rgbString))
        {
            return null;
        }

        var parts = rgbString.Split(',');
        if (parts.Length == 3 &&
            int.TryParse(parts[0].Trim(), out var r) &&
            int.TryParse(parts[1].Trim(), out var g) &&
            int.TryParse(parts[2].Trim(), out var b))
        {
            return $"#{r:x2}{g:x2}{b:x2}";
        }

        return null;
    }
}
