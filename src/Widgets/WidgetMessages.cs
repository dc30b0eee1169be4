/*
 * Declares the message types that carry form widgets to the viewer. BaseWidget holds what every
 * kind shares, each subclass adds the state of one field kind, and looks go in BaseVisualSettings
 * or its check-box variant. These are property bags with no behaviour apart from value equality on
 * radio buttons. Creators fill them from PDF fields, and Converters maps library enums onto the
 * enums here by member name.
 */
using System;
using System.Collections.Generic;

namespace CaldaTra;

public enum OrientationType { Portrait, Landscape }

public enum StrokePattern { Solid, Dashed, Dotted, Dash, Dot, Dot2, Dot3, Dot4, DotDot }

/// <summary>
/// Values are powers of two so events combine in one mask; for example, Click | Exit = 2 + 128 =
/// 130, which is the int ActionFlags holds.
/// </summary>
[Flags]
public enum WidgetActionFlags
{
    None = 0, Change = 1, Click = 2, MouseEnter = 4, MouseExit = 8, MouseUp = 16, MouseDown = 32, Enter = 64, Exit = 128
}

/// <summary>One side of an XFA border; colours are "#rrggbb" strings.</summary>
public class Edge
{
    public string Color { get; set; }
    public double Width { get; set; }
    public double Margin { get; set; }
    public StrokePattern Pattern { get; set; }
}

/// <summary>
/// The creators here send a fresh default instance: BorderStyle None, zero widths and font size,
/// Left alignment, Portrait, and null colours, font and edges.
/// </summary>
public class BaseVisualSettings
{
    public enum TextAlignmentType { Left, Right, Center }
    public enum ScrollPolicy { Off, On, Auto }
    /// <summary>
    /// ConvertBorderStyle matches the library's border style against these names and falls back to
    /// Solid.
    /// </summary>
    public enum BorderStyleType { None, Solid, Dash, Dot, Beveled, Engraved, Inset, Underline }

    public BorderStyleType BorderStyle { get; set; }
    public double BorderWidth { get; set; }
    public double FontSize { get; set; }
    public double LineHeight { get; set; }
    public string FontFamily { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public string TextColor { get; set; }
    public string BackgroundColor { get; set; }
    public string BorderColor { get; set; }
    public TextAlignmentType TextAlignment { get; set; }
    public OrientationType Orientation { get; set; }
    public OrientationType PageOrientation { get; set; }
    public ScrollPolicy VScrollPolicy { get; set; }
    public ScrollPolicy HScrollPolicy { get; set; }
    public Edge TopEdge { get; set; }
    public Edge LeftEdge { get; set; }
    public Edge RightEdge { get; set; }
    public Edge BottomEdge { get; set; }
}

public class CheckBoxVisualSettings : BaseVisualSettings
{
    public enum CheckMarkStyle { Check, Circle, Cross, Diamond, Square, Star }
    public enum CheckMarkBoxStyle { Round, Square }

    public CheckMarkStyle CheckStyle { get; set; }
    public CheckMarkBoxStyle BoxStyle { get; set; }
}

/// <summary>What every widget message carries; Position is in viewer coordinates (top-left origin).</summary>
public abstract class BaseWidget
{
    public string Name { get; set; }
    public string Value { get; set; }
    public string Tooltip { get; set; }
    public BaseVisualSettings Visuals { get; set; }
    public bool ReadOnly { get; set; }
    /// <summary>"error", "warning" or "disabled".</summary>
    public string Mandatory { get; set; }
    /// <summary>Bit mask of <see cref="WidgetActionFlags"/>.</summary>
    public int ActionFlags { get; set; }
    public Position Position { get; set; }
    public Dimensions Dimensions { get; set; }
    public int? ZIndex { get; set; }
    public double SplitStartHeight { get; set; }
    public string EmbeddedFontId { get; set; }
}

public class TextWidget : BaseWidget
{
    public int MaxCharacters { get; set; }
    public bool Multiline { get; set; }
    public bool Comb { get; set; }
}

public class NumericWidget : BaseWidget { }

public class PasswordWidget : BaseWidget { }

public class CheckboxWidget : BaseWidget
{
    public bool Checked { get; set; }
}

/// <summary>One button of a radio group: Name is "group.exportName", Value the export name.</summary>
public class RadioButtonWidget : BaseWidget, IEquatable<RadioButtonWidget>
{
    public bool Selected { get; set; }
    public string GroupName { get; set; }

    /// <summary>
    /// Only Name, Value and Selected take part in equality. GroupName, visuals, position and the
    /// other base properties are ignored, so buttons that differ only there compare equal.
    /// </summary>
    public bool Equals(RadioButtonWidget other) =>
        other != null && Name == other.Name && Value == other.Value && Selected == other.Selected;

    /// <summary>
    /// Null and objects that are not radio buttons give false through the as cast.
    /// </summary>
    public override bool Equals(object obj) => Equals(obj as RadioButtonWidget);

    /// <summary>
    /// Uses the same three properties as Equals, so equal buttons hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Name, Value, Selected);
}

/// <summary>Choices (display names) and UniqueNames (export names) run in parallel.</summary>
public class DropDownWidget : BaseWidget
{
    public IList<string> Choices { get; set; }
    public IList<string> UniqueNames { get; set; }
    public bool IsEditable { get; set; }
}

/// <summary>Value is the selected export names joined by ','.</summary>
public class ListBoxWidget : BaseWidget
{
    public IList<string> Choices { get; set; }
    public IList<string> UniqueNames { get; set; }
    public IList<string> SelectedValues { get; set; }
    public bool MultiSelect { get; set; }
}

public class DateTimeWidget : BaseWidget
{
    public string FormattedValue { get; set; }
    public bool IsValueValid { get; set; }
    public DateTimeWidgetFormat Format { get; set; }
    public int MaxCharacters { get; set; }
    public bool Comb { get; set; }
}

public class PushButtonWidget : BaseWidget
{
    public string Label { get; set; }
}

/// <summary>The image itself is fetched with XfaDocument.ExtractImage.</summary>
public class ImageWidget : BaseWidget
{
    /// <summary>
    /// ImageWidgetCreator sets this true only when the field holds at least one byte, the same test
    /// it uses for sending Value.
    /// </summary>
    public bool HasImage { get; set; }
    /// <summary>"png", "jpeg", or null when there is no image or its format is unknown.</summary>
    public string ImageFormat { get; set; }
}

/// <summary>
/// SignatureWidgetCreator copies SignerName and SigningTime here even for an unsigned field, while
/// the widget's Value is null then; Signed tells the cases apart.
/// </summary>
public class SignatureData
{
    public bool Signed { get; set; }
    public string SignerName { get; set; }
    public DateTime? SigningTime { get; set; }
}

public class SignatureWidget : BaseWidget
{
    public SignatureData SignatureData { get; set; }
}

public class BarcodeWidget : BaseWidget
{
    public string BarcodeType { get; set; }
    /// <summary>
    /// The converters that produce these enum types fall back to Below for TextLocation and to None
    /// for CharacterEncoding, ChecksumAlgorithm and PreprocessingAlgorithm. UpsMode falls back to
    /// Auto. So these values also stand for library names that did not match.
    /// </summary>
    public BarcodeTextPosition TextLocation { get; set; }
    public bool DisplayValue { get; set; }
    public bool IsTextEmbedded { get; set; }
    public BarcodeCharacterEncoding CharacterEncoding { get; set; }
    public BarcodeChecksumAlgorithm ChecksumAlgorithm { get; set; }
    public int NoOfColumns { get; set; }
    public int NoOfRows { get; set; }
    public int DataLength { get; set; }
    public BarcodePreprocessingAlgorithm PreprocessingAlgorithm { get; set; }
    public string StartChar { get; set; }
    public string EndChar { get; set; }
    public string ErrorCorrection { get; set; }
    public float ModuleHeight { get; set; }
    public float ModuleWidth { get; set; }
    public bool PrintCheckDigit { get; set; }
    public string RowColumnRatio { get; set; }
    public bool Truncate { get; set; }
    public BarcodeUpsMode UpsMode { get; set; }
    public string WideNarrowRatio { get; set; }
}
