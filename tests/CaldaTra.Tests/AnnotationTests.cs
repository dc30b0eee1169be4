/*
 * Tests adding, replying to, stamping, updating, deleting and flattening annotations on page 0 of
 * opened test documents, along with opening file attachments and keeping annotation ids valid
 * after history, reset and fetch steps. Each result is checked through up to three views: the list
 * GetAnnotations returns, the Added and Removed lists of LastChange, and the markups array under
 * pages[0] in the JSON that Fetch(false) returns. xUnit builds a new instance of the class for
 * each test, so each test starts from a freshly opened fixture and sees none of the others'
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CaldaTra;
using Xunit;

namespace CaldaTra.Tests;

public class AnnotationTests
{
    /// <summary>
    /// The tests below assume this fixture holds exactly one square, one link, one file attachment,
    /// one custom annotation and one reply on page 0, because Find uses Single; a second square,
    /// for example, would make every Find&lt;SquareAnnotation&gt;() throw.
    /// </summary>
    private readonly XfaDocument document = TestDocument.Open("annotations-form.json");

    /// <summary>
    /// Re-queried on every read, so a count taken before a call and one taken after it see
    /// different states.
    /// </summary>
    private IList<BaseAnnotation> Annotations => document.GetAnnotations(0);

    /// <summary>
    /// Single throws on no match and on more than one match, so each lookup also checks how many
    /// such annotations the page holds.
    /// </summary>
    private T Find<T>(Func<T, bool> match = null) where T : BaseAnnotation => Annotations.OfType<T>().Single(a => match == null || match(a));

    /// <summary>
    /// Fails unless the latest change added exactly one annotation on page 0, and returns that
    /// annotation.
    /// </summary>
    private BaseAnnotation Added() => Assert.Single(document.LastChange().Pages[0].Annotations.Added);

    /// <summary>
    /// GetProperty throws when a key is missing, so this also checks that the fetched JSON has a
    /// markups array for the first page.
    /// </summary>
    private JsonElement StoredMarkups => JsonDocument.Parse(document.Fetch(false)).RootElement.GetProperty("pages")[0].GetProperty("markups");

    [Fact]
    public void AddingMarkupsListsThemAndReportsThemAdded()
    {
        document.AddMarkup(0, new SquareAnnotation { Position = new Position(10, 20), Dimensions = new Dimensions { Width = 30, Height = 40 }, Color = "#0000ff", Contents = "New" }, null, null);
        var square = Assert.IsType<SquareAnnotation>(Added());
        Assert.Equal((new Position(10, 20), "#0000ff", "New"), (square.Position, square.Color, square.Contents));
        Assert.Contains(Annotations, a => a.UID == square.UID);

        document.AddMarkup(0, new LineAnnotation { Start = new Position(10, 100), End = new Position(50, 150), BorderWidth = 2 }, null, null);
        var line = Assert.IsType<LineAnnotation>(Added());
        Assert.Equal((new Position(10, 100), new Position(50, 150)), (line.Start, line.End));
        var storedLine = StoredMarkups.EnumerateArray().Single(m => m.GetProperty("kind").GetString() == "line");
        // The stored form does not keep the API's vertical value: a Start.Y of 100 is stored as y1
        // 700, while Start and End read back through the API unchanged.
        Assert.Equal(700, storedLine.GetProperty("y1").GetDouble());

        document.AddMarkup(0, new PolygonAnnotation { Vertices = new[] { new Position(0, 0), new Position(10, 0), new Position(5, 8) } }, null, null);
        Assert.Equal(3, Assert.IsType<PolygonAnnotation>(Added()).Vertices.Count);

        document.AddMarkup(0, new InkAnnotation { BorderWidth = 3, Paths = new List<IList<Position>> { new[] { new Position(1, 1), new Position(2, 3) } } }, null, null);
        Assert.Equal(3, Assert.IsType<InkAnnotation>(Added()).BorderWidth);

        // Adding a note with a popup records both annotations in one change, so Added() cannot be
        // used here; the popup's ParentID must name the note's new UID.
        document.AddMarkup(0, new TextAnnotation { Position = new Position(300, 300), Dimensions = new Dimensions { Width = 20, Height = 20 }, Contents = "With popup" },
            new PopupAnnotation { Position = new Position(320, 300), Dimensions = new Dimensions { Width = 100, Height = 50 } }, null);
        var added = document.LastChange().Pages[0].Annotations.Added;
        var note = added.OfType<TextAnnotation>().Single();
        Assert.Equal(note.UID, added.OfType<PopupAnnotation>().Single().ParentID);
    }

    [Fact]
    public void RepliesJoinTheirParentAndAnUnknownParentAddsNothing()
    {
        var square = Find<SquareAnnotation>();

        document.AddMarkup(0, new TextAnnotation { InReplyToID = square.UID, Contents = "Me too" }, null, null);
        Assert.Equal(square.UID, Assert.IsType<TextAnnotation>(Added()).InReplyToID);
        // markups[0] is the square (the update test reads it the same way), and two replies after
        // adding one shows it already held one.
        Assert.Equal(2, StoredMarkups[0].GetProperty("replies").GetArrayLength());

        var count = Annotations.Count;
        // A reply to a UID that names no annotation is dropped without an exception, so the page
        // count stays the same.
        document.AddMarkup(0, new TextAnnotation { InReplyToID = "12345", Contents = "Lost" }, null, null);
        Assert.Equal(count, Annotations.Count);
    }

    [Fact]
    public void StampTakesItsAppearanceFromAnotherDocument()
    {
        var source = TestDocument.Open("normal-form.json");
        var stamp = new StampAnnotation { Name = "Approved", Position = new Position(10, 10), Dimensions = new Dimensions { Width = 120, Height = 60 } };

        // The same StampAnnotation instance is added twice and gives two stored stamps: one that
        // takes its appearance from page 0 of the source, and one for page index 5 that is stored
        // without an appearance.
        document.AddMarkup(0, stamp, null, new DocumentAppearanceSource { Document = source, PageIndex = 0 });
        document.AddMarkup(0, stamp, null, new DocumentAppearanceSource { Document = source, PageIndex = 5 });

        var stamps = StoredMarkups.EnumerateArray().Where(m => m.GetProperty("kind").GetString() == "stamp").ToList();
        Assert.Equal(2, stamps.Count);
        Assert.True(stamps[0].TryGetProperty("appearance", out _));
        Assert.False(stamps[1].TryGetProperty("appearance", out _));
    }

    [Fact]
    public void UpdateChangesTheLibraryAnnotation()
    {
        var square = Find<SquareAnnotation>();
        square.Contents = "Changed";
        square.Color = "#00ff00";

        // The changed Contents and Color on the instance Find returned are written back here;
        // reading the annotation again and reading the stored JSON both confirm the change.
        document.UpdateAnnotation(0, square);

        var updated = Find<SquareAnnotation>();
        Assert.Equal(("Changed", "#00ff00"), (updated.Contents, updated.Color));
        Assert.Equal("Changed", StoredMarkups[0].GetProperty("contents").GetString());
    }

    [Fact]
    public void DeleteRemovesMarkupsRepliesAndLinksButNotCustomAnnotations()
    {
        var reply = Find<TextAnnotation>(a => a.InReplyToID != null);
        // Deleting a reply leaves its parent square in place.
        document.DeleteAnnotation(0, reply.UID);
        Assert.DoesNotContain(Annotations, a => a.UID == reply.UID);
        Assert.Contains(Annotations, a => a is SquareAnnotation);

        document.DeleteAnnotation(0, Find<LinkAnnotation>().UID);
        document.DeleteAnnotation(0, Find<SquareAnnotation>().UID);
        // The count is taken after the real deletes, so the asserts below show that a non-numeric
        // id, a numeric id of no annotation and a custom annotation's UID each remove nothing and
        // raise no exception.
        var count = Annotations.Count;
        document.DeleteAnnotation(0, "not-a-number");
        document.DeleteAnnotation(0, "42");
        document.DeleteAnnotation(0, Find<CustomAnnotation>().UID);

        Assert.Equal(count, Annotations.Count);
        Assert.DoesNotContain(Annotations, a => a is LinkAnnotation || a is SquareAnnotation);
    }

    [Fact]
    public void FlattenTurnsMarkupsIntoPageContent()
    {
        var shapes = document.GetShapes(0).Count;

        // Flattening the square also removes its reply (the one with contents "Agreed") and adds
        // page shapes whose IDs start with "underlay_".
        document.FlattenAnnotation(0, Find<SquareAnnotation>().UID);

        Assert.DoesNotContain(Annotations, a => a is SquareAnnotation || a.Contents == "Agreed");
        Assert.Contains(document.GetShapes(0), s => s.ID.StartsWith("underlay_"));
        Assert.True(document.GetShapes(0).Count > shapes);

        document.FlattenAllAnnotations();
        // Comparing the sorted type names means exactly one circle, one custom and one link
        // annotation are left, and every other annotation is flattened.
        Assert.Equal(new[] { "CircleAnnotation", "CustomAnnotation", "LinkAnnotation" }, Annotations.Select(a => a.GetType().Name).OrderBy(n => n));
    }

    [Fact]
    public void FlattenedMarkupsShowUnderTheContentOfXfaPages()
    {
        var xfa = TestDocument.Open("xfa-form.json");
        var before = xfa.GetShapes(0).Count;

        xfa.FlattenAnnotation(0, xfa.GetAnnotations(0).OfType<SquareAnnotation>().Single().UID);

        var shapes = xfa.GetShapes(0);
        Assert.DoesNotContain(xfa.GetAnnotations(0), a => a is SquareAnnotation);
        // On an XFA page the flattened square becomes exactly one new shape, a PathShape placed
        // first in the list with a lower ZIndex than the shape after it, so it is drawn under the
        // page content.
        Assert.Equal(before + 1, shapes.Count);
        var square = Assert.IsType<PathShape>(shapes[0]);
        Assert.Equal(("#ff0000", new Position(400.5, 652.5)), (square.StrokeColor, square.Position));
        Assert.True(square.ZIndex < shapes[1].ZIndex);
    }

    [Fact]
    public void OpeningAnAttachmentSendsTheFile()
    {
        var sent = new List<SendFileEventArgs>();
        document.SendFileRequested += (s, e) => sent.Add(e);
        var id = Find<FileAttachmentAnnotation>().UID;

        // With false the event carries a path to a file on disk; with true it carries the file
        // inline as a data URL in FileData.
        document.OpenFileAttachmentAnnotation(0, id, FileLaunchType.View, false);
        document.OpenFileAttachmentAnnotation(0, id, FileLaunchType.View, true);

        Assert.Equal("hello", System.IO.File.ReadAllText(sent[0].Path));
        Assert.Equal("data:text/plain;base64,aGVsbG8=", sent[1].FileData);
    }

    [Fact]
    public void AnnotationsKeepTheirIdsWhenTheHistoryReloadsTheDocument()
    {
        var xfa = TestDocument.Open("xfa-form.json");
        // The UIDs are taken from the content read before any history step, so the deletes and
        // updates below prove those ids still work after undo, redo and reset.
        var known = xfa.GetContent().Pages[0].Annotations.Added;
        var reply = known.OfType<TextAnnotation>().Single(a => a.InReplyToID != null);
        TestDocument.Update(xfa, "form1.name", "Bob");
        xfa.GetHistory().Undo();
        xfa.GetHistory().Redo();

        xfa.DeleteAnnotation(0, reply.UID);
        // The Removed entry carries the same UID the annotation had before the undo and redo.
        Assert.Equal(reply.UID, Assert.Single(xfa.LastChange().Pages[0].Annotations.Removed).UID);

        xfa.GetHistory().Undo();
        Assert.Contains(xfa.GetAnnotations(0), a => a.UID == reply.UID);

        xfa.Reset();
        var square = known.OfType<SquareAnnotation>().Single();
        square.Contents = "Changed";
        xfa.UpdateAnnotation(0, square);
        // An update after Reset shows up in Added under the old UID with the new contents.
        var updated = Assert.Single(xfa.LastChange().Pages[0].Annotations.Added);
        Assert.Equal((square.UID, "Changed"), (updated.UID, updated.Contents));
    }

    [Fact]
    public void AnnotationIdsStayValidAfterSigningAnotherDocumentAndAFlattenedFetch()
    {
        var square = Find<SquareAnnotation>();
        var link = Find<LinkAnnotation>();
        var other = TestDocument.Open("xfa-form.json");

        // A field update on another open document, and a Fetch(true) between the two deletes, must
        // not change the ids this document hands out.
        TestDocument.Update(other, "form1.sign", "Grace Hopper");
        document.DeleteAnnotation(0, square.UID);
        document.Fetch(true);
        document.DeleteAnnotation(0, link.UID);
        other.Close();

        Assert.DoesNotContain(Annotations, a => a.UID == square.UID || a.UID == link.UID);
        // LastChange covers only the second delete, so Removed holds just the link.
        Assert.Equal(link.UID, Assert.Single(document.LastChange().Pages[0].Annotations.Removed).UID);
    }
}
