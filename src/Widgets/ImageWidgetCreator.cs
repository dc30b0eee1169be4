/*
 * Builds image-widget messages from PDF image fields and stores the images the viewer posts back.
 * StoredFormat classes stored bytes as PNG or JPEG from their leading bytes, and any other image
 * goes through Encode, which decodes and re-encodes it with SkiaSharp. Update decodes posted
 * base64, stores other formats as PNG and writes only when the bytes change. ExtractImageBytes
 * returns stored bytes untouched when they already have the asked format.
 */
using System;
using SkiaSharp;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra;

/// <summary>Image fields hold PNG or JPEG bytes; the viewer posts a new image as base64 and fetches one through ExtractImage.</summary>
public class ImageWidgetCreator : WidgetCreator
{
    public override BaseWidget CreateSpecific(Page page, Widget widget)
    {
        var field = widget.Field as ImageField;
        var format = StoredFormat(field.ImageData);
        return new ImageWidget
        {
            Name = field.FullName,
            HasImage = field.ImageData?.Length > 0,
            // The stored image as base64, the form UpdateWidgets takes, so the message changes with the image.
            Value = field.ImageData?.Length > 0 ? Convert.ToBase64String(field.ImageData) : null,
            ImageFormat = format == Messages.ImageFormat.Png ? "png" : format == Messages.ImageFormat.Jpeg ? "jpeg" : null,
            Tooltip = field.ToolTip,
            Visuals = new BaseVisualSettings()
        };
    }

    public override bool Update(Field field, UpdateParamaters updateParameters)
    {
        var imageField = field as ImageField;
        // Stays null for an empty value, so an empty post clears a stored image.
        byte[] data = null;
        if (!string.IsNullOrEmpty(updateParameters.Value))
        {
            try { data = Convert.FromBase64String(updateParameters.Value); }
            catch (FormatException) { data = null; }
            // Images in other formats are stored as PNG.
            if (data != null && StoredFormat(data) == null) data = Encode(data, Messages.ImageFormat.Png);
            // Null here means either malformed base64 or bytes SkiaSharp could not decode, since
            // Encode returns null then; the field keeps its old image.
            if (data == null)
            {
                Serilog.Log.Error("Image update for " + field.FullName + " is not a base64 image");
                return false;
            }
        }
        // Null and empty arrays count as the same empty image; otherwise the byte contents decide,
        // not the array references.
        if ((imageField.ImageData ?? Array.Empty<byte>()).AsSpan().SequenceEqual(data ?? Array.Empty<byte>())) return false;
        imageField.ImageData = data;
        return true;
    }

    /// <summary>The field's image in the asked format, or null when it holds none.</summary>
    public byte[] ExtractImageBytes(TallComponents.PDF.Forms.Fields.ImageField field, Messages.ImageFormat format)
    {
        var data = field.ImageData;
        if (data == null || data.Length == 0) return null;
        // StoredFormat never reports Webp, so a Webp request always re-encodes, and unrecognised
        // stored bytes are re-encoded for every format.
        return StoredFormat(data) == format ? data : Encode(data, format);
    }

    public static string FileExtension(Messages.ImageFormat format) => format switch
    {
        Messages.ImageFormat.Jpeg => ".jpg",
        Messages.ImageFormat.Webp => ".webp",
        _ => ".png"
    };

    /// <summary>
    /// Checks file signatures: 0x89 'P' 'N' 'G' for PNG, which needs at least four bytes, and 0xFF
    /// 0xD8 for JPEG, which needs at least three; anything else is null.
    /// </summary>
    private static Messages.ImageFormat? StoredFormat(byte[] data) =>
        data?.Length > 3 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G' ? Messages.ImageFormat.Png
        : data?.Length > 2 && data[0] == 0xFF && data[1] == 0xD8 ? Messages.ImageFormat.Jpeg
        : null;

    private static byte[] Encode(byte[] data, Messages.ImageFormat format)
    {
        using var bitmap = SKBitmap.Decode(data);
        // Undecodable bytes give null, which Update treats as a rejected image and
        // ExtractImageBytes passes on to its caller.
        if (bitmap == null) return null;
        using var image = SKImage.FromBitmap(bitmap);
        var skFormat = format switch
        {
            Messages.ImageFormat.Jpeg => SKEncodedImageFormat.Jpeg,
            Messages.ImageFormat.Webp => SKEncodedImageFormat.Webp,
            _ => SKEncodedImageFormat.Png
        };
        using var encoded = image.Encode(skFormat, 90);
        return encoded?.ToArray();
    }
}
