/*
 * Covers text search on a page, embedded fonts served as WOFF, image extraction from image fields,
 * and appearance shapes on XFA pages. The font test builds a minimal sfnt in memory and embeds it
 * as base64 in a JSON form, where a text shape and a widget share it. It then parses the returned
 * WOFF header and table directory by hand to check that each table comes back byte for byte.
 * StreamExtensions adds the fixed-length read that decompressing a table needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using CaldaTra;
using CaldaTra.Messages;
using Xunit;

namespace CaldaTra.Tests;

public class SearchFontImageTests
{
    [Fact]
    public void FindReturnsOneHitPerOccurrenceWithPreviewAndTarget()
    {
        var document = TestDocument.Open("xfa-form.json");

        // The third argument asks for whole words and the fourth for case sensitivity, as the
        // checks below show.
        var hit = Assert.Single(document.FindOnPage(0, "total", false, false));

        Assert.Equal((0, "1"), (hit.PageIndex, hit.PageLabel));
        Assert.Equal(("Order ", "total", ": 42"), (hit.PreviewBefore, hit.PreviewMatch, hit.PreviewAfter));
        // X is 36 past the shape's 72, and the width of 30 covers the five letters of "total"; Y
        // of 40 is 12 above the shape's 52.
        Assert.Equal((108.0, 40.0, 30.0, 12.0), (hit.Target.X, hit.Target.Y, hit.Target.Width, hit.Target.Height));
        Assert.Single(document.FindOnPage(0, "TOTAL", false, false));
        Assert.Empty(document.FindOnPage(0, "TOTAL", false, true));
        Assert.Single(document.FindOnPage(0, "tot", false, false));
        // "tot" is only part of a word, so a whole-word search finds nothing.
        Assert.Empty(document.FindOnPage(0, "tot", true, false));
        // An empty search and a page past the end both give no hits rather than an error.
        Assert.Empty(document.FindOnPage(0, "", false, false));
        Assert.Empty(document.FindOnPage(3, "total", false, false));
    }

    /// <summary>A minimal sfnt: the offset table and two tables.</summary>
    private static byte[] MinimalFont()
    {
        // Two tables, "head" with 54 bytes and "name" with 26 ASCII bytes.
        var tables = new (string Tag, byte[] Data)[] { ("head", Enumerable.Repeat((byte)7, 54).ToArray()), ("name", Encoding.ASCII.GetBytes("TestFont TestFont TestFont")) };
        var font = new MemoryStream();
        // sfnt integers are big-endian, so the high byte is written first.
        void U16(int v) { font.WriteByte((byte)(v >> 8)); font.WriteByte((byte)v); }
        void U32(int v) { U16(v >> 16); U16(v & 0xFFFF); }
        // Offset table: version 0x00010000, two tables, then searchRange 32 (16 × 2),
        // entrySelector 1 and rangeShift 0 (2 × 16 − 32).
        U32(0x00010000); U16(tables.Length); U16(32); U16(1); U16(0);
        // The 12-byte header plus 16 bytes per directory entry puts the first table at 44.
        int offset = 12 + 16 * tables.Length;
        foreach (var (tag, data) in tables)
        {
            // Each directory entry holds tag, checksum (left 0), offset and length.
            font.Write(Encoding.ASCII.GetBytes(tag)); U32(0); U32(offset); U32(data.Length);
            // Tables start on 4-byte boundaries: 54 rounds up to 56, so "name" starts at 100.
            offset += (data.Length + 3) & ~3;
        }
        foreach (var (_, data) in tables)
        {
            font.Write(data);
            // Zero padding to the same 4-byte boundary used for the offsets.
            font.Write(new byte[((data.Length + 3) & ~3) - data.Length]);
        }
        return font.ToArray();
    }

    [Fact]
    public void EmbeddedFontsAreListedAndServedAsWoff()
    {
        var sfnt = MinimalFont();
        // One font object, marked bold and italic, is used by both the text shape and the widget.
        var font = $"{{\"familyName\":\"Test\",\"bold\":true,\"italic\":true,\"fontProgram\":\"{Convert.ToBase64String(sfnt)}\"}}";
        var json = "{\"type\":\"xfa\",\"pages\":[{\"content\":[{\"kind\":\"text\",\"text\":\"Hi\",\"x\":10,\"y\":10,\"fontSize\":10,\"font\":" + font + "}]}]," +
            "\"fields\":[{\"kind\":\"text\",\"fullName\":\"f\",\"widgets\":[{\"page\":0,\"left\":1,\"bottom\":1,\"width\":9,\"height\":9,\"font\":" + font + "}]}]}";
        var document = new XfaDocument();
        Assert.True(document.Open(Encoding.UTF8.GetBytes(json)));

        // Two uses of the same font yield one listed font.
        var info = Assert.Single(document.GetEmbeddedFonts());
        var widget = Assert.Single(document.GetWidgets(0));
        var text = Assert.Single(document.GetShapes(0).OfType<TextShape>());
        // With an embedded font set, Bold and Italic are expected to read false.
        Assert.Equal((info.Id, false, false), (widget.EmbeddedFontId, widget.Visuals.Bold, widget.Visuals.Italic));
        Assert.Equal((info.Id, false, false), (text.EmbeddedFontId, text.Bold, text.Italic));
        Assert.Null(document.GetEmbeddedFontBytes("unknown"));

        var woff = document.GetEmbeddedFontBytes(info.Id);
        Assert.Equal("wOFF", Encoding.ASCII.GetString(woff, 0, 4));
        int U32(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
        // The WOFF header stores the total file length at byte 8.
        Assert.Equal(woff.Length, U32(woff, 8));
        for (int i = 0; i < 2; i++)
        {
            // The WOFF header is 44 bytes and each directory entry 20: tag, offset, compressed
            // length, original length and checksum.
            int entry = 44 + 20 * i, offset = U32(woff, entry + 4), compressed = U32(woff, entry + 8), length = U32(woff, entry + 12);
            var stored = woff.AsSpan(offset, compressed).ToArray();
            // Equal lengths mean the table is stored raw; otherwise it is zlib data that inflates
            // to the original length.
            var table = compressed == length ? stored : new ZLibStream(new MemoryStream(stored), CompressionMode.Decompress).ReadAllBytes(length);
            // The original table is found through the offset field (+8) of the matching sfnt
            // directory entry, which assumes both directories list the tables in the same order.
            Assert.Equal(sfnt.AsSpan(U32(sfnt, 12 + 16 * i + 8), length).ToArray(), table);
        }
    }

    [Fact]
    public void ExtractImageSendsTheFieldImageInTheAskedFormat()
    {
        var document = TestDocument.Open("xfa-form.json");
        var sent = new List<SendFileEventArgs>();
        document.SendFileRequested += (s, e) => sent.Add(e);

        // Five requests give three sends: the text field and the cleared photo send nothing.
        document.ExtractImage("form1.photo", ImageFormat.Png, false);
        document.ExtractImage("form1.photo", ImageFormat.Png, true);
        document.ExtractImage("form1.photo", ImageFormat.Jpeg, false);
        document.ExtractImage("form1.name", ImageFormat.Png, false);
        TestDocument.Update(document, "form1.photo", "");
        document.ExtractImage("form1.photo", ImageFormat.Png, false);

        Assert.Equal(3, sent.Count);
        Assert.Equal("photo.png", Path.GetFileName(sent[0].Path));
        // The PNG signature begins with byte 0x89 followed by "PNG".
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(sent[0].Path).Take(4));
        // With true, the image comes as a data URL in FileData instead of as a file.
        Assert.StartsWith("data:image/png;base64,iVBOR", sent[1].FileData);
        Assert.Equal("photo.jpg", Path.GetFileName(sent[2].Path));
        // JPEG data starts with the FF D8 start-of-image marker.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(sent[2].Path).Take(2));
    }

    [Fact]
    public void RichTextButtonsAndSignaturesBringTheirAppearanceOnXfaPages()
    {
        var shapes = TestDocument.Open("xfa-form.json").GetShapes(0);

        Assert.Contains(shapes, s => s.ID.StartsWith("shape_0_17"));
        Assert.DoesNotContain(shapes, s => s.ID.StartsWith("shape_0_14"));
    }
}

internal static class StreamExtensions
{
    /// <summary>
    /// ReadExactly throws EndOfStreamException if the stream ends before the buffer is filled.
    /// </summary>
    public static byte[] ReadAllBytes(this Stream stream, int length)
    {
        var buffer = new byte[length];
        stream.ReadExactly(buffer);
        return buffer;
    }
}
