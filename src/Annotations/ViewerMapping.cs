using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TallComponents.PDF;
using TCColor = TallComponents.PDF.Colors.Color;

namespace CaldaTra;

/// <summary>Shared conversions between library values (PDF coordinates, colours) and message values.</summary>
internal static class ViewerMapping
{
    /// <summary>Null stays null (no stroke, no fill), unlike Converters.ConvertColor which falls back to black.</summary>
    public static string Color(TCColor color) => color == null ? null : Converters.ConvertColor(color);

    /// <summary>"#rrggbb" or "#rrggbbaa"; anything else gives null.</summary>
    public static TCColor ParseColor(string color)
    {
        if (color == null || color.Length is not (7 or 9) || color[0] != '#'
            || !uint.TryParse(color.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            return null;
        if (color.Length == 7) v = (v << 8) | 0xff;
        return new TCColor((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    public static Position ToViewer(Page page, Point p) => new(p.X, page.Height - p.Y);
    public static Point ToPdf(Page page, Position p) => new(p.X, page.Height - p.Y);

    public static void Deconstruct(this Point p, out double x, out double y) => (x, y) = (p.X, p.Y);

    public static List<Position> ToViewer(Page page, IEnumerable<Point> points) => points?.Select(p => ToViewer(page, p)).ToList();
    public static List<Point> ToPdf(Page page, IEnumerable<Position> points) => points?.Select(p => ToPdf(page, p)).ToList();
}
