/*
 * Drives the scripts of one shared form through clicks and edits, and checks what they ask of the
 * viewer. The constructor opens scripts-form.json and acts as the viewer. It answers message boxes
 * at once with the answer field and file pickers with pickedFile or an empty list. It collects
 * navigation, submission and send-file requests into lists that the tests inspect afterwards.
 * xUnit builds a new instance for each test, so these lists and fields start fresh each time, and
 * a test sets answer or pickedFile before the click that needs it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CaldaTra;
using CaldaTra.Messages;
using Xunit;

namespace CaldaTra.Tests;

public class ScriptTests
{
    private readonly List<MessageBoxEventArgs> messages = new();
    private readonly List<NavigationParameters> navigations = new();
    private readonly List<SubmissionEventArgs> submissions = new();
    private readonly List<SendFileEventArgs> sentFiles = new();
    private readonly XfaDocument document;
    /// <summary>
    /// Read each time a message box fires, so changing it affects only later dialogs.
    /// </summary>
    private string answer = "Yes";
    private string pickedFile;

    public ScriptTests()
    {
        document = new XfaDocument();
        // Answering inside the handler lets the running script continue with the chosen button.
        document.MessageBoxRequested += (s, e) => { messages.Add(e); document.OnMessageBoxResultReceived(answer); };
        document.NavigationRequested += (s, e) => navigations.Add(e.NavigationParameters);
        document.DocumentSubmitted += (s, e) => submissions.Add(e);
        document.SendFileRequested += (s, e) => sentFiles.Add(e);
        // A null pickedFile answers with an empty list, the same as a cancelled picker.
        document.FilePickerRequested += (s, e) => document.OnFilePickerResultReceived(pickedFile == null ? new List<string>() : new List<string> { pickedFile });
        Assert.True(document.Open(TestDocument.Bytes("scripts-form.json"), "scripts.json"));
    }

    /// <summary>
    /// A click sends no value, only the Click event type.
    /// </summary>
    private void Click(string name) => TestDocument.Update(document, name, null, UpdateEventType.Click);

    /// <summary>
    /// Read again through GetContent on every access, so it always shows the latest value.
    /// </summary>
    private string Target => TestDocument.Widget(document, "s.target").Value;

    [Fact]
    public void ClickRunsTheScriptThatChangesAnotherField()
    {
        var changed = 0;
        document.DocumentStateChanged += (s, e) => changed++;

        Click("s.copy");

        Assert.Equal("copied", Target);
        // One state change, and LastChange names only the changed target, not the button that was
        // clicked.
        Assert.Equal(1, changed);
        Assert.Equal("s.target", Assert.Single(document.LastChange().Pages[0].Widgets.Updated).Name);
    }

    [Fact]
    public void WidgetActionsComeBeforeFieldActionsAndNoActionChangesNothing()
    {
        var changed = 0;
        document.DocumentStateChanged += (s, e) => changed++;

        Click("s.plain");
        Assert.Equal(0, changed);

        // s.both has both a widget action and a field action, and the final value expected is
        // "widget".
        Click("s.both");
        Assert.Equal("widget", Target);
    }

    [Fact]
    public void KeystrokeEditRunsTheChangeScript()
    {
        string change = "xy";
        int start = 1, end = 2;

        // The change "xy" replaces the selection 1..2 of "ab", that is "b"; the script upper-cases
        // the change to "XY", so the new text is "a" + "XY" = "aXY".
        var newText = document.OnFieldEdit("s.upper", ref change, "ab", ref start, ref end);

        Assert.Equal("XY", change);
        Assert.Equal("aXY", newText);
    }

    [Fact]
    public void AlertsAndMessageBoxesAskTheViewerAndReturnTheAnswer()
    {
        Click("s.ask");
        Assert.Equal(new[] { "Yes", "No" }, messages[0].ButtonLabels);
        Assert.Equal("Question", messages[0].Title);
        Assert.Equal("alert4", Target);

        // The earlier dialog is still at index 0, so this click's dialog is checked at index 1.
        answer = "Cancel";
        Click("s.box");
        Assert.Equal(new[] { "Ok", "Cancel" }, messages[1].ButtonLabels);
        Assert.Equal("box2", Target);
    }

    [Fact]
    public void FocusPagesAndUrlsNavigate()
    {
        Click("s.focus");
        Assert.Equal((NavigationType.SetFocus, 1, "y"), (navigations[0].NavigationType, navigations[0].PageNumber, navigations[0].RadioButtonValue));

        Click("s.pages");
        Assert.Equal(new[] { NavigationType.SetFocus, NavigationType.PageDown, NavigationType.PageUp, NavigationType.Uri }, navigations.Select(n => n.NavigationType));
        Assert.Equal("https://example.com/help", navigations[3].Destination);

        // A field that is not there yet is tried again on the next state change.
        Click("s.focusMissing");
        // No navigation is raised while the field is missing.
        Assert.Equal(4, navigations.Count);
        // The pending focus request survives Close and the opening of another form, and fires on
        // the first update, which reports page 0.
        document.Close();
        Assert.True(document.Open(TestDocument.Bytes("xfa-form.json")));
        TestDocument.Update(document, "form1.name", "Bob");
        Assert.Equal(("form1.name", 0), (navigations[4].Destination, navigations[4].PageNumber));
    }

    [Fact]
    public void PrintMenusDialogsAndHighlightReachTheViewer()
    {
        PrintParameters print = null;
        var menuItems = new List<MenuItem>();
        DialogDescription dialog = null;
        RuntimeHighlightChangedEventArgs highlight = null;
        document.PrintRequested += (s, e) => print = e;
        document.ExecuteMenuItemRequested += (s, e) => menuItems.Add(e.MenuItem);
        document.ExecDialogRequested += (s, e) => dialog = e.Description;
        document.RuntimeHighlightChanged += (s, e) => highlight = e;

        // Each handler keeps only the last request it saw.
        Click("s.print");
        Click("s.menu");
        Click("s.dialog");
        Click("s.highlight");

        Assert.True(print.DisplayPrintDialog && print.ShrinkPage && print.PrintInReverseOrder && print.DisplayCancelDialog);
        Assert.False(print.PrintAsImage || print.PrintAnnotations);
        // The printed range runs from page 0 to page 1.
        Assert.Equal((0, 1), (print.StartPage, print.EndPage));
        Assert.Equal(new[] { MenuItem.SaveAs }, menuItems);
        Assert.Equal(("Ask", "txt1"), (dialog.Name, dialog.Elements.Single().ItemId));
        Assert.Equal((true, "#ff0080"), (highlight.Enabled, highlight.Color));
    }

    [Fact]
    public void ImportDataAsksForAFileAndReadsItsValues()
    {
        pickedFile = Path.GetTempFileName();
        // The XML nests target under s inside a root element, the same path as the field s.target.
        File.WriteAllText(pickedFile, "<form1><s><target>imported</target></s></form1>");

        Click("s.import");

        Assert.Equal("imported", Target);
    }

    [Fact]
    public void AttachmentsAreEmbeddedFromThePickerAndSentAsTempFiles()
    {
        // CustomJSDoc strips leading separators from the picked path, so the picker answers with a relative one.
        try
        {
            // A relative path is written in the working directory, which is why the finally block
            // deletes it.
            pickedFile = "notes.txt";
            File.WriteAllText(pickedFile, "hello");

            Click("s.attach");

            var sent = Assert.Single(sentFiles);
            Assert.Equal(FileLaunchType.Temp, sent.LaunchType);
            Assert.Equal("hello", File.ReadAllText(sent.Path));

            // The name given to importDataObject is stored with the file, so a reload still finds it.
            TestDocument.Update(document, "s.target", "later");
            // Reopens from the document's own saved bytes, so the export afterwards must find the
            // attachment in them.
            Assert.True(document.Open(document.Fetch(false), "again.json"));
            Click("s.export");
            Assert.Equal("hello", File.ReadAllText(sentFiles[1].Path));

            pickedFile = "tool.exe";
            File.WriteAllText(pickedFile, "MZ");
            Click("s.attach");
            // Picking tool.exe does not add a send, so the count stays at 2.
            Assert.Equal(2, sentFiles.Count);
        }
        finally
        {
            File.Delete("notes.txt");
            File.Delete("tool.exe");
        }
    }

    [Fact]
    public void SubmissionsCarryTheBodyInTheAskedFormat()
    {
        // A space and an ampersand show how each format escapes them: &amp; in XML, + and %26 in
        // the form body, and the raw & in FDF.
        TestDocument.Update(document, "s.target", "Ada & Co");

        Click("s.submit");
        Click("s.submitXdp");
        Click("s.submitForm");
        Click("s.submitFdf");

        // Bodies are decoded as UTF-8.
        string Body(int i) => Encoding.UTF8.GetString(submissions[i].SubmitResult.Body);
        Assert.Equal("https://example.com/xml", submissions[0].SubmitResult.Target);
        Assert.Equal("<s><target>Ada &amp; Co</target><addr><city>Paris</city></addr><upper>ab</upper></s>", Body(0));
        Assert.Contains("xdp:xdp", Body(1));
        Assert.Contains("<xfa:data><s><target>Ada &amp; Co</target><addr><city>Paris</city></addr><empty></empty>", Body(1));
        // The subform appears with its index [0], encoded as %5B0%5D, and empty fields are sent
        // with an empty value.
        Assert.Equal("s.target=Ada+%26+Co&s.addr%5B0%5D.city=Paris&s.empty=&s.upper=ab&s.choice=", Body(2));
        Assert.Contains("/T (s.target) /V (Ada & Co)", Body(3));
    }

    [Fact]
    public void UnknownSubmissionFormatShowsAnError()
    {
        // An unknown format sends nothing and shows one error box instead.
        Click("s.submitBad");

        Assert.Empty(submissions);
        Assert.Equal("Submission Error", Assert.Single(messages).Title);
    }

    [Fact]
    public void ScriptErrorsAreReportedAndTheDocumentStaysUsable()
    {
        // The script still sets the target after the failing step, and the next click works
        // normally.
        Click("s.broken");
        Assert.Equal("after error", Target);

        Click("s.copy");
        Assert.Equal("copied", Target);
    }
}
