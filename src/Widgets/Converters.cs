/*
 * Defines the barcode and date-time enums used in widget messages. It turns TallComponents library
 * values into them, into other library enums and into colour strings. Every enum converter is a
 * one-line call to Map with its own fallback value.
 */
using System;
using TallComponents.PDF.Forms.Fields.Barcodes.Properties;
using TCBarcodeTextLocation = TallComponents.PDF.Forms.Fields.Barcodes.BarcodeTextLocation;
using TCBorderStyle = TallComponents.PDF.Annotations.Widgets.BorderStyle;
using TCColor = TallComponents.PDF.Colors.Color;
using TCDateTimeFormat = TallComponents.PDF.Forms.Fields.DateTimeFormat;
using TCOrientation = TallComponents.PDF.Orientation;
using TCTextLocation = TallComponents.PDF.Forms.Fields.Barcodes.Properties.TextLocation;

namespace CaldaTra.Widgets.Util;

/// <summary>
/// Map compares names case-sensitively, so renaming or removing a member here sends library values
/// of that name to the converter's fallback.
/// </summary>
public enum BarcodeTextPosition { None, Above, Below, EmbedAbove, EmbedBelow }
public enum BarcodeCharacterEncoding { None, Utf8, Utf16, ShiftJis }
public enum BarcodeChecksumAlgorithm { None, Auto, Mod10, Mod43, Mod11 }
public enum BarcodePreprocessingAlgorithm { None, Auto, Compact }
public enum BarcodeUpsMode { Auto, Secondary, Primary, Reader }
public enum DateTimeWidgetFormat { Date, Time, DateTime }

/// <summary>Library values to message values. The own enums mirror the library's member names, so they map by name.</summary>
public static partial class Converters
{
    /// <summary>
    /// The source value's name is parsed as a member of T, and a name T lacks fails the parse and
    /// gives the fallback. An undefined source value prints as digits, which parse as that number.
    /// So it lands on T's member with the same number when one exists (3 gives
    /// BarcodeTextPosition.EmbedBelow) and on the fallback otherwise.
    /// </summary>
    private static T Map<T>(Enum value, T fallback) where T : struct, Enum =>
        Enum.TryParse(value.ToString(), out T result) && Enum.IsDefined(result) ? result : fallback;

    public static TCTextLocation ConvertTextPositionInternal(TCBarcodeTextLocation location) => Map(location, TCTextLocation.Below);

    public static BarcodeTextPosition ConvertTextPosition(TCTextLocation location) => Map(location, BarcodeTextPosition.Below);

    public static BarcodeCharacterEncoding ConvertCharacterEncoding(CharEncodingKind encoding) => Map(encoding, BarcodeCharacterEncoding.None);

    public static BarcodeChecksumAlgorithm ConvertChecksumAlgorithm(ChecksumKind checksum) => Map(checksum, BarcodeChecksumAlgorithm.None);

    public static BarcodePreprocessingAlgorithm ConvertPreprocessingAlgorithm(PreprocessingKind preprocessing) =>
        Map(preprocessing, BarcodePreprocessingAlgorithm.None);

    public static BarcodeUpsMode ConvertUpsMode(UpsModeKind mode) => Map(mode, BarcodeUpsMode.Auto);

    public static DateTimeWidgetFormat ConvertDateTimeFormat(TCDateTimeFormat format) => Map(format, DateTimeWidgetFormat.DateTime);

    public static BaseVisualSettings.BorderStyleType ConvertBorderStyle(TCBorderStyle style) => Map(style, BaseVisualSettings.BorderStyleType.Solid);

    public static OrientationType ConvertOrientation(TCOrientation orientation) => Map(orientation, OrientationType.Portrait);

    /// <summary>"#rrggbb", or "#rrggbbaa" when not opaque; a null colour gives the fallback, or black when that is empty.</summary>
    public static string ConvertColor(TCColor color, System.Drawing.Color fallback = default)
    {
        if (color != null) return Hex(color.R, color.G, color.B, color.A);
        return fallback.IsEmpty ? "#000000" : Hex(fallback.R, fallback.G, fallback.B, fallback.A);
    }

    /// <summary>
    /// Lowercase hex; an alpha below 255 adds a fourth pair, so (255, 0, 0, 128) gives "#ff000080"
    /// while (16, 32, 48, 255) gives "#102030".
    /// </summary>
    private static string Hex(byte r, byte g, byte b, byte a) => a < 255 ? $"#{r:x2}{g:x2}{b:x2}{a:x2}" : $"#{r:x2}{g:x2}{b:x2}";
}
