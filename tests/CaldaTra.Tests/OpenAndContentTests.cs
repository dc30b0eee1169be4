/*
 * Checks how XfaDocument opens bytes and exposes their content: which events Open raises on
 * success, on a warning and on failure, what the counts and page sizes read back, and how
 * GetContent lists widgets, shapes and annotations for each page. Some tests build their own
 * XfaDocument and wire the viewer handlers themselves. The others load a form through
 * TestDocument, which turns the non-XFA warning off and answers message boxes with Ok. The
 * per-page getters are compared with GetContent, so both views must keep the same order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CaldaTra;
using Xunit;

namespace CaldaTra.Tests;

public class OpenAndContentTests
{
    [Fact]
    public void OpenReadsTheDocumentAndRaisesOpened()
    {
        var document = new XfaDocument();
        var opened = 0;
        document.DocumentOpened += (s, e) => opened++;

        // Open returns true and raises DocumentOpened once, and GetFileName later returns the name
        // passed here unchanged.
        Assert.True(document.Open(TestDocument.Bytes("xfa-form.json"), "order.json"));

        Assert.Equal(1, opened);
        Assert.True(document.IsOpen());
        Assert.Equal("Xfa", document.GetDocumentType());
        Assert.Equal(1, document.GetNumPages());
        // 13 fields against the 14 laid-out widgets the content test lists, so at least one field
        // owns more than one widget.
        Assert.Equal(13, document.GetNumFields());
        Assert.Equal("order.json", document.GetFileName());
        // Dimensions is compared by value, so both the width and the height must match.
        Assert.Equal(new Dimensions { Width = 612, Height = 792 }, document.GetPageDimensions(0));
    }

    [Fact]
    public void NormalDocumentWarnsWithDefaultOptionsAndGoesOnAfterOk()
    {
        var document = new XfaDocument();
        var titles = new List<string>();
        // The handler answers inside the event, so Open can go on past the warning and still
        // return true.
        document.MessageBoxRequested += (s, e) =>
        {
            titles.Add(e.Title);
            document.OnMessageBoxResultReceived("Ok");
        };

        // Opened with default options, so the non-XFA warning is on and shows exactly once.
        Assert.True(document.Open(TestDocument.Bytes("normal-form.json"), "normal.json"));

        Assert.Equal(new[] { "Unexpected document type" }, titles);
        Assert.Equal("Normal", document.GetDocumentType());
        Assert.Equal(2, document.GetNumPages());
    }

    [Fact]
    public void BytesThatAreNotADocumentFailToOpen()
    {
        var document = new XfaDocument();
        var failed = 0;
        document.DocumentFailedToOpen += (s, e) => failed++;

        // The bytes are not JSON, so Open returns false and raises DocumentFailedToOpen instead of
        // throwing, and the page count reads as 0.
        Assert.False(document.Open(Encoding.UTF8.GetBytes("%PDF-1.7 not json"), "broken.pdf"));

        Assert.Equal(1, failed);
        Assert.False(document.IsOpen());
        Assert.Equal(0, document.GetNumPages());
    }

    [Fact]
    public void XfaContentListsEveryWidgetKindShapesAndAnnotations()
    {
        var document = TestDocument.Open("xfa-form.json");
        // Assert.Single both checks that there is one page and returns it.
        var page = Assert.Single(document.GetContent().Pages);
        var widgets = page.Widgets.Added;

        // The order follows the form: one radio group gives two RadioButtonWidgets, and two
        // separate push buttons appear as well.
        Assert.Equal(new[] { "TextWidget", "NumericWidget", "PasswordWidget", "CheckboxWidget", "RadioButtonWidget", "RadioButtonWidget",
            "DropDownWidget", "ListBoxWidget", "DateTimeWidget", "BarcodeWidget", "PushButtonWidget", "PushButtonWidget", "ImageWidget", "SignatureWidget" },
            widgets.Select(w => w.GetType().Name));
        // form1.age's second widget is hidden: hidden XFA fields are not laid out.
        Assert.Single(widgets, w => w.Name == "form1.age");
        // The first widget is the text field, holding its initial value.
        var name = widgets[0];
        Assert.Equal("Ann", name.Value);
        Assert.Equal(new Position(72, 72), name.Position);
        // Compared as an int, so Change must be the only flag set.
        Assert.Equal((int)WidgetActionFlags.Change, name.ActionFlags);
        Assert.Equal(new[] { "form1.size.s", "form1.size.l" }, widgets.OfType<RadioButtonWidget>().Select(w => w.Name));
        Assert.Equal("2026-01-31", TestDocument.Widget(document, "form1.date").Value);
        Assert.False(((CheckboxWidget)TestDocument.Widget(document, "form1.agree")).Checked);
        Assert.Equal(4, name.ZIndex);
        Assert.Equal(("Helvetica", 10.0, "#000000"), (name.Visuals.FontFamily, name.Visuals.FontSize, name.Visuals.TextColor));

        var shapeKinds = page.Shapes.Added.Select(s => s.GetType().Name).ToList();
        Assert.Contains(page.Shapes.Added.OfType<TextShape>(), s => s.Text == "Order total: 42" && s.Position == new Position(72, 52));
        Assert.Contains("PathShape", shapeKinds);
        Assert.Contains("PictureShape", shapeKinds);
        Assert.Contains("ArcPathShape", shapeKinds);
        // The rich-text button brings its appearance on an XFA page, under its z-order root, with the label's text.
        Assert.Contains(page.Shapes.Added.OfType<TextShape>(), s => s.ID.StartsWith("shape_0_15") && s.Text == "Rich");

        // Sorting by type name keeps the check independent of list order, and both TextAnnotations
        // are expected.
        Assert.Equal(new[] { "LinkAnnotation", "PopupAnnotation", "SquareAnnotation", "TextAnnotation", "TextAnnotation" },
            page.Annotations.Added.Select(a => a.GetType().Name).OrderBy(n => n));
        Assert.Equal(new Position(400, 652), page.Annotations.Added.OfType<SquareAnnotation>().Single().Position);
        // Only the reply has InReplyToID set, which separates it from the other TextAnnotation.
        Assert.Equal("A reply", page.Annotations.Added.OfType<TextAnnotation>().Single(a => a.InReplyToID != null).Contents);

        // The per-page getters must return the same items in the same order as GetContent.
        Assert.Equal(widgets.Select(w => w.Name), document.GetWidgets(0).Select(w => w.Name));
        Assert.Equal(page.Shapes.Added.Select(s => s.ID), document.GetShapes(0).Select(s => s.ID));
        Assert.Equal(page.Annotations.Added.Select(a => a.UID), document.GetAnnotations(0).Select(a => a.UID));
    }

    [Fact]
    public void NormalContentHasPageContentUnderlayAndSignatureAppearance()
    {
        var document = TestDocument.Open("normal-form.json");
        var pages = document.GetContent().Pages;

        Assert.Equal(new[] { "applicant", "accept" }, pages[0].Widgets.Added.Select(w => w.Name));
        Assert.True(((CheckboxWidget)pages[0].Widgets.Added[1]).Checked);
        Assert.True(((SignatureWidget)Assert.Single(pages[1].Widgets.Added)).SignatureData.Signed);
        Assert.Equal(OrientationType.Landscape, pages[1].PageOrientation);
        // ID prefixes tell apart the page content shapes (cs_), the underlay, and the signature
        // appearance on the next page.
        var ids = pages[0].Shapes.Added.Select(s => s.ID).ToList();
        Assert.Contains(ids, id => id.StartsWith("cs_"));
        Assert.Contains(ids, id => id.StartsWith("underlay_"));
        Assert.Contains(pages[1].Shapes.Added, s => s.ID.StartsWith("signature_"));
        Assert.Equal(new[] { "LinkAnnotation", "SquareAnnotation" }, pages[0].Annotations.Added.Select(a => a.GetType().Name).OrderBy(n => n));
        Assert.Equal(pages[1].Widgets.Added.Select(w => w.Name), document.GetWidgets(1).Select(w => w.Name));
        Assert.Equal(pages[0].Shapes.Added.Count, document.GetShapes(0).Count);
        Assert.Equal(2, document.GetAnnotations(0).Count);
    }

    [Fact]
    public void BlankPagesAreContent()
    {
        // Builds a form whose pages have only a size, with no content and no fields; for example
        // Blank(1) gives one page of 612 by 792.
        static byte[] Blank(int pages) => Encoding.UTF8.GetBytes("{\"type\":\"xfa\",\"pages\":[" + string.Join(",", Enumerable.Repeat("{\"width\":612,\"height\":792}", pages)) + "]}");
        var document = new XfaDocument();

        // Opened without a file name; opening again on the same instance replaces the pages, so
        // the second count is 2, not 3.
        Assert.True(document.Open(Blank(1)));
        Assert.Single(document.GetContent().Pages);
        Assert.Empty(document.GetShapes(0));
        Assert.Empty(document.GetAnnotations(0));

        Assert.True(document.Open(Blank(2)));
        Assert.Equal(2, document.GetContent().Pages.Count);
    }

    [Fact]
    public void RequestPagesRaisesTheNumbersAsked()
    {
        var document = TestDocument.Open("xfa-form.json");
        DocumentPagesRequestedEventArgs requested = null;
        document.DocumentPagesRequested += (s, e) => requested = e;

        // The form has only one page, yet the numbers are passed on in the event unchanged.
        document.RequestPages(3, 5);

        Assert.Equal((3, 5), (requested.FirstPage, requested.NumPages));
    }

    [Fact]
    public void CloseRaisesClosedAndForgetsTheDocument()
    {
        var document = TestDocument.Open("xfa-form.json");
        var closed = 0;
        document.DocumentClosed += (s, e) => closed++;

        // After Close the counts read as for an unopened document.
        document.Close();

        Assert.Equal(1, closed);
        Assert.Equal(0, document.GetNumPages());
        Assert.False(document.IsOpen());
    }
}
