/*
 * Checks how field updates change values, what LastChange reports, and how undo, redo, reset,
 * fetch and flattening behave. Every test opens xfa-form.json through TestDocument.
 * XfaDocumentReader reopens the bytes the document writes in a second XfaDocument, so the tests
 * can check what was saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaldaTra;
using Xunit;

namespace CaldaTra.Tests;

public class UpdateAndHistoryTests
{
    [Theory]
    [InlineData("form1.name", "Bob", "Bob")]
    [InlineData("form1.age", "43", "43")]
    [InlineData("form1.country", "be", "be")]
    [InlineData("form1.colors", "g", "g")]
    [InlineData("form1.date", "2026-12-14", "2026-12-14")]
    [InlineData("form1.code", "67890", "67890")]
    public void UpdatingAFieldChangesItsValueAndReportsOnlyThatWidget(string name, string value, string shown)
    {
        var document = TestDocument.Open("xfa-form.json");
        var changed = 0;
        document.DocumentStateChanged += (s, e) => changed++;

        // Each case gives a new accepted value, so exactly one state change is expected.
        TestDocument.Update(document, name, value);

        Assert.Equal(1, changed);
        Assert.Equal(shown, TestDocument.Widget(document, name).Value);
        // Only one page and only the edited widget are reported, with nothing added.
        var page = Assert.Single(document.LastChange().Pages);
        Assert.Equal(name, Assert.Single(page.Widgets.Updated).Name);
        Assert.Empty(page.Widgets.Added);
        Assert.Empty(page.Annotations.Added);
    }

    [Fact]
    public void CheckBoxRadioAndImageUpdates()
    {
        var document = TestDocument.Open("xfa-form.json");

        TestDocument.Update(document, "form1.agree", "true");
        Assert.True(((CheckboxWidget)TestDocument.Widget(document, "form1.agree")).Checked);

        // Selecting l must also clear s, so both radio widgets are reported as updated.
        TestDocument.Update(document, "form1.size.l", "l");
        Assert.True(((RadioButtonWidget)TestDocument.Widget(document, "form1.size.l")).Selected);
        Assert.False(((RadioButtonWidget)TestDocument.Widget(document, "form1.size.s")).Selected);
        Assert.Equal(new[] { "form1.size.l", "form1.size.s" }, document.LastChange().Pages[0].Widgets.Updated.Select(w => w.Name).OrderBy(n => n));

        // Base64 of bytes that start with JPEG markers, the form an image value takes.
        var jpeg = Convert.ToBase64String(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 });
        TestDocument.Update(document, "form1.photo", jpeg);
        Assert.Equal("form1.photo", Assert.Single(document.LastChange().Pages[0].Widgets.Updated).Name);
    }

    [Fact]
    public void UndoingAnImageUpdateReportsTheImageBack()
    {
        var document = TestDocument.Open("xfa-form.json");
        var first = Convert.ToBase64String(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1 });
        TestDocument.Update(document, "form1.photo", first);
        TestDocument.Update(document, "form1.photo", Convert.ToBase64String(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 2 }));

        document.GetHistory().Undo();

        // Undo reports the restored value, here the first image.
        Assert.Equal(first, Assert.Single(document.LastChange().Pages[0].Widgets.Updated).Value);
    }

    [Theory]
    [InlineData("form1.name", "Ann")]
    [InlineData("form1.agree", "maybe")]
    [InlineData("form1.country", "xx")]
    [InlineData("form1.age", "forty")]
    [InlineData("form1.size.m", "m")]
    public void UnchangedOrRefusedValuesChangeNothing(string name, string value)
    {
        var document = TestDocument.Open("xfa-form.json");
        // Each case is the current value or one the field refuses, so the saved state must not
        // move.
        var before = document.GetData().BinaryState;
        var changed = 0;
        document.DocumentStateChanged += (s, e) => changed++;

        TestDocument.Update(document, name, value);

        Assert.Equal(0, changed);
        Assert.Equal(before, document.GetData().BinaryState);
        // A refused or unchanged value adds no undo entry.
        Assert.False(document.GetHistory().CanUndo);
    }

    [Fact]
    public void SigningAndClearingASignature()
    {
        var document = TestDocument.Open("xfa-form.json");

        TestDocument.Update(document, "form1.sign", "Grace Hopper");
        Assert.True(((SignatureWidget)TestDocument.Widget(document, "form1.sign")).SignatureData.Signed);

        // An empty value clears the signature.
        TestDocument.Update(document, "form1.sign", "");
        Assert.False(((SignatureWidget)TestDocument.Widget(document, "form1.sign")).SignatureData.Signed);
    }

    [Fact]
    public void UndoRedoAndReset()
    {
        var document = TestDocument.Open("xfa-form.json");
        TestDocument.Update(document, "form1.name", "Bob");
        TestDocument.Update(document, "form1.name", "Cy");
        var history = document.GetHistory();

        history.Undo();
        Assert.Equal("Bob", TestDocument.Widget(document, "form1.name").Value);
        Assert.Equal("Bob", Assert.Single(document.LastChange().Pages[0].Widgets.Updated).Value);

        history.Redo();
        Assert.Equal("Cy", TestDocument.Widget(document, "form1.name").Value);

        // Reset brings back the initial value both in the content and in the fetched bytes.
        document.Reset();
        Assert.Equal("Ann", TestDocument.Widget(document, "form1.name").Value);
        Assert.Equal("Ann", new XfaDocumentReader(document.Fetch(false)).Value("form1.name"));
    }

    [Fact]
    public void ChangeAfterUndoDropsRedoAndKeepsAnnotationIds()
    {
        var document = TestDocument.Open("xfa-form.json");
        TestDocument.Update(document, "form1.name", "Bob");
        document.GetHistory().Undo();

        // A new change after an undo drops the redo step.
        TestDocument.Update(document, "form1.age", "50");

        Assert.False(document.GetHistory().CanRedo);
        var page = Assert.Single(document.LastChange().Pages);
        // The reload reads every annotation back with its number, so none is reported as added or removed.
        Assert.Empty(page.Annotations.Added);
        Assert.Empty(page.Annotations.Removed);
        Assert.Equal("form1.age", Assert.Single(page.Widgets.Updated).Name);
    }

    [Fact]
    public void FetchGivesTheCurrentStateOrAFlattenedCopy()
    {
        var document = TestDocument.Open("xfa-form.json");
        TestDocument.Update(document, "form1.name", "Bob");

        Assert.Equal("Bob", new XfaDocumentReader(document.Fetch(false)).Value("form1.name"));
        Assert.Equal("Bob", new XfaDocumentReader(document.GetData().BinaryState).Value("form1.name"));

        // Fetch(true) turns fields into plain content: no fields remain, and the value is drawn as
        // text.
        var flattened = new XfaDocumentReader(document.Fetch(true));
        Assert.Equal(0, flattened.Document.GetNumFields());
        Assert.Contains(flattened.Document.GetShapes(0).OfType<TextShape>(), s => s.Text == "Bob");
        // Flattening a copy leaves the open document's fields and values as they were.
        Assert.Equal(13, document.GetNumFields());
        Assert.Equal("Bob", TestDocument.Widget(document, "form1.name").Value);
    }

    [Fact]
    public void PrintCopiesAreFlattenedWithOrWithoutMarkups()
    {
        var document = TestDocument.Open("xfa-form.json");

        // The flag decides whether markups such as the square annotation are kept in the print
        // copy.
        var withMarkups = new XfaDocumentReader(document.GetFlattenedDocumentForPrintData(true)).Document;
        var withoutMarkups = new XfaDocumentReader(document.GetFlattenedDocumentForPrintData(false)).Document;

        Assert.Equal(0, withMarkups.GetNumFields());
        Assert.Contains(withMarkups.GetAnnotations(0), a => a is SquareAnnotation);
        Assert.DoesNotContain(withoutMarkups.GetAnnotations(0), a => a is SquareAnnotation);
    }

    /// <summary>Opens written bytes in a second document.</summary>
    private class XfaDocumentReader
    {
        public XfaDocument Document { get; } = new XfaDocument();

        /// <summary>
        /// Opened with default options and no message box handler attached.
        /// </summary>
        public XfaDocumentReader(byte[] bytes) => Assert.True(Document.Open(bytes, "copy.json", new OpenOptions()));

        public string Value(string name) => TestDocument.Widget(Document, name).Value;
    }
}
