using System;
using System.IO;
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
            ImageFormat = format == Messages.ImageFormat.Png ? "png" : format == Messages.ImageFormat.Jpeg ? "jpeg" : null,
            Tooltip = field.ToolTip,
            Visuals = new BaseVisualSettings()
        };
    }

    public override bool Update(Field field, UpdateParamaters updateParameters)
    {
        var imageField = field as ImageField;
        byte[] data = null;
        if (!string.IsNullOrEmpty(updateParameters.Value))
        {
            try { data = Convert.FromBase64String(updateParameters.Value); }
            catch (FormatException) { data = null; }
            // Images in other formats are stored as PNG.
            if (data != null && StoredFormat(data) == null) data = Encode(data, Messages.ImageFormat.Png);
            if (data == null)
            {
                Serilog.Log.Error("Image update for " + field.FullName + " is not a base64 image");
                return false;
            }
        }
        if ((imageField.ImageData ?? Array.Empty<byte>()).AsSpan().SequenceEqual(data ?? Array.Empty<byte>())) return false;
        imageField.ImageData = data;
        return true;
    }

    /// <summary>The field's image in the asked format, or null when it holds none.</summary>
    public byte[] ExtractImageBytes(TallComponents.PDF.Forms.Fields.ImageField field, Messages.ImageFormat format)
    {
        var data = field.ImageData;
        if (data == null || data.Length == 0) return null;
        return StoredFormat(data) == format ? data : Encode(data, format);
    }

    public static string FileExtension(Messages.ImageFormat format) => format switch
    {
        Messages.ImageFormat.Jpeg => ".jpg",
        Messages.ImageFormat.Bmp => ".bmp",
        Messages.ImageFormat.Gif => ".gif",
        Messages.ImageFormat.Webp => ".webp",
        _ => ".png"
    };

    private static Messages.ImageFormat? StoredFormat(byte[] data) =>
        data?.Length > 3 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G' ? Messages.ImageFormat.Png
        : data?.Length > 2 && data[0] == 0xFF && data[1] == 0xD8 ? Messages.ImageFormat.Jpeg
        : null;

    // Skia encodes PNG, JPEG and WebP but has no BMP or GIF encoder, so those two are written here.
    private static byte[] Encode(byte[] data, Messages.ImageFormat format)
    {
        using var bitmap = SKBitmap.Decode(data);
        if (bitmap == null) return null;
        if (format == Messages.ImageFormat.Bmp) return EncodeBmp(bitmap);
        if (format == Messages.ImageFormat.Gif) return EncodeGif(bitmap);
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

    // 32-bit BGRA, bottom-up rows.
    private static byte[] EncodeBmp(SKBitmap bitmap)
    {
        int width = bitmap.Width, height = bitmap.Height, size = width * height * 4;
        var pixels = bitmap.Pixels;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write((short)0x4D42); writer.Write(54 + size); writer.Write(0); writer.Write(54);
        writer.Write(40); writer.Write(width); writer.Write(height); writer.Write((short)1); writer.Write((short)32);
        writer.Write(0); writer.Write(size); writer.Write(2835); writer.Write(2835); writer.Write(0); writer.Write(0);
        for (int y = height - 1; y >= 0; y--)
            for (int x = 0; x < width; x++)
            {
                var c = pixels[y * width + x];
                writer.Write(c.Blue); writer.Write(c.Green); writer.Write(c.Red); writer.Write(c.Alpha);
            }
        writer.Flush();
        return stream.ToArray();
    }

    // A fixed 3-3-2 RGB palette, each pixel a literal 9-bit LZW code with a clear code before the table would need 10 bits.
    private static byte[] EncodeGif(SKBitmap bitmap)
    {
        int width = bitmap.Width, height = bitmap.Height;
        var pixels = bitmap.Pixels;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("GIF89a"u8);
        writer.Write((short)width); writer.Write((short)height); writer.Write((byte)0xF7); writer.Write((short)0);
        for (int i = 0; i < 256; i++)
        {
            writer.Write((byte)((i >> 5) * 255 / 7)); writer.Write((byte)((i >> 2 & 7) * 255 / 7)); writer.Write((byte)((i & 3) * 85));
        }
        writer.Write((byte)0x2C); writer.Write(0); writer.Write((short)width); writer.Write((short)height); writer.Write((byte)0);
        writer.Write((byte)8);
        var codes = new MemoryStream();
        int buffer = 0, bits = 0;
        void Put(int code)
        {
            buffer |= code << bits;
            for (bits += 9; bits >= 8; bits -= 8, buffer >>= 8) codes.WriteByte((byte)buffer);
        }
        for (int i = 0; i < pixels.Length; i++)
        {
            if (i % 250 == 0) Put(256);
            var c = pixels[i];
            Put((c.Red * 7 + 127) / 255 << 5 | (c.Green * 7 + 127) / 255 << 2 | (c.Blue * 3 + 127) / 255);
        }
        Put(257);
        if (bits > 0) codes.WriteByte((byte)buffer);
        var body = codes.ToArray();
        for (int i = 0; i < body.Length; i += 255)
        {
            int n = Math.Min(255, body.Length - i);
            writer.Write((byte)n); writer.Write(body, i, n);
        }
        writer.Write((byte)0); writer.Write((byte)0x3B);
        writer.Flush();
        return stream.ToArray();
    }
}
