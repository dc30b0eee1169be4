/*
 * Hashes each embedded font program into an ID, keeps the first info and bytes seen for each ID,
 * and converts a stored program to WOFF when asked. Both Register methods go through Register.
 * Enumerate and GetWoff only read the fonts map, and GetWoff rebuilds the WOFF from the raw sfnt
 * on every call.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using TallComponents.PDF;
using TallComponents.PDF.Fonts;

namespace CaldaTra;

/// <summary>
/// Gives each embedded font program of a document one ID, widget fonts and appearance fonts apart, and serves
/// each as WOFF 1.0 (the font's tables, zlib-compressed) for the viewer. A font without a program gets no ID.
/// </summary>
public class EmbeddedFontManager
{
    /// <summary>
    /// Keyed by font ID, with the raw sfnt program kept next to its info so GetWoff can convert it
    /// later.
    /// </summary>
    private readonly Dictionary<string, (EmbeddedFontInfo Info, byte[] Program)> fonts = new();

    public EmbeddedFontManager(Document document)
    {
    }

    public EmbeddedFontInfo RegisterFont(Font font) => Register(font, false);

    public EmbeddedFontInfo RegisterAppearanceFont(Font font) => Register(font, true);

    public IList<EmbeddedFontInfo> Enumerate() => fonts.Values.Select(f => f.Info).ToList();

    public byte[] GetWoff(string fontId) =>
        fontId != null && fonts.TryGetValue(fontId, out var font) ? ToWoff(font.Program) : null;

    private EmbeddedFontInfo Register(Font font, bool fromAppearance)
    {
        if (font?.FontProgram == null || font.FontProgram.Length == 0)
            return null;
        // The ID is the prefix plus the first 16 lowercase hex digits of the program's SHA-1.
        // Equal programs share an ID under one prefix, and the same program gets two IDs when
        // registered as both kinds.
        var id = (fromAppearance ? "appearance-font-" : "font-") + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(font.FontProgram))[..16].ToLowerInvariant();
        // On a repeated ID, the first registration's info, including its family name and style, is
        // kept and returned.
        if (!fonts.TryGetValue(id, out var entry))
        {
            entry = (new EmbeddedFontInfo { Id = id, FamilyName = font.FamilyName, Bold = font.Bold, Italic = font.Italic, FromAppearance = fromAppearance }, font.FontProgram);
            fonts[id] = entry;
        }
        return entry.Info;
    }

    private static byte[] ToWoff(byte[] sfnt)
    {
        // The sfnt offset table holds numTables at byte 4, and its 16-byte records (tag, checksum,
        // offset, length) start at byte 12.
        int numTables = BinaryPrimitives.ReadUInt16BigEndian(sfnt.AsSpan(4));
        var tables = new List<(uint Tag, uint Checksum, byte[] Data, byte[] Stored)>();
        for (int i = 0; i < numTables; i++)
        {
            var record = sfnt.AsSpan(12 + 16 * i);
            int offset = (int)BinaryPrimitives.ReadUInt32BigEndian(record[8..]);
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(record[12..]);
            var data = sfnt.AsSpan(offset, length).ToArray();
            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                zlib.Write(data);
            // A table is stored zlib-compressed only when that is shorter; otherwise its raw bytes
            // go in, marked by a stored length equal to the original length.
            var stored = compressed.Length < data.Length ? compressed.ToArray() : data;
            tables.Add((BinaryPrimitives.ReadUInt32BigEndian(record), BinaryPrimitives.ReadUInt32BigEndian(record[4..]), data, stored));
        }

        static int Pad(int n) => (n + 3) & ~3;
        // The WOFF header is 44 bytes and each directory entry is 20, so with 10 tables the first
        // table's data starts at byte 244; each table's data is padded to a multiple of 4.
        int headerSize = 44 + 20 * numTables;
        int total = headerSize + tables.Sum(t => Pad(t.Stored.Length));
        var woff = new byte[total];
        var span = woff.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(span, 0x774F4646); // "wOFF"
        // The flavor field copies the sfnt version from the font's first four bytes.
        BinaryPrimitives.WriteUInt32BigEndian(span[4..], BinaryPrimitives.ReadUInt32BigEndian(sfnt));
        BinaryPrimitives.WriteUInt32BigEndian(span[8..], (uint)total);
        BinaryPrimitives.WriteUInt16BigEndian(span[12..], (ushort)numTables);
        // totalSfntSize is the decoded font's size: the 12-byte offset table, the 16-byte records
        // and the padded table lengths.
        BinaryPrimitives.WriteUInt32BigEndian(span[16..], (uint)(12 + 16 * numTables + tables.Sum(t => Pad(t.Data.Length))));
        // Major version is 1; the minor version, metadata and private-data fields stay zero from
        // the array's initialization.
        BinaryPrimitives.WriteUInt16BigEndian(span[20..], 1);
        int dataOffset = headerSize;
        for (int i = 0; i < numTables; i++)
        {
            var entry = span[(44 + 20 * i)..];
            var table = tables[i];
            BinaryPrimitives.WriteUInt32BigEndian(entry, table.Tag);
            BinaryPrimitives.WriteUInt32BigEndian(entry[4..], (uint)dataOffset);
            BinaryPrimitives.WriteUInt32BigEndian(entry[8..], (uint)table.Stored.Length);
            BinaryPrimitives.WriteUInt32BigEndian(entry[12..], (uint)table.Data.Length);
            BinaryPrimitives.WriteUInt32BigEndian(entry[16..], table.Checksum);
            table.Stored.CopyTo(span[dataOffset..]);
            dataOffset += Pad(table.Stored.Length);
        }
        return woff;
    }
}
