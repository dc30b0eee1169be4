/*
 * Creates messages for plain text, numeric and password fields and writes viewer values back into
 * them. Every update ends in SetValue, which stores the value and then runs the field's change
 * action with the old and new values. The numeric creator first rejects text that does not parse
 * as an invariant-culture number, which leaves the field untouched.
 */
using System.Globalization;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra;

/// <summary>Shared update for the free-text kinds: the value is stored, then the change script runs.</summary>
public abstract class TextLikeWidgetCreator : WidgetCreator
{
    protected bool SetValue(ValueField field, string value)
    {
        var oldValue = field.Value;
        // null and "" both mean empty, so clearing an empty field reports no change.
        if ((oldValue ?? "") == (value ?? "")) return false;
        field.Value = value;
        // Runs only when the value really changed, and only after the new value is stored.
        ExecuteChangeAction(oldValue, value, field);
        return true;
    }

    public override bool Update(Field field, UpdateParamaters updateParameters) => SetValue(field as ValueField, updateParameters.Value);
}

public class TextWidgetCreator : TextLikeWidgetCreator
{
    public override BaseWidget CreateSpecific(Page page, Widget widget)
    {
        var field = widget.Field as TextField;
        return new TextWidget
        {
            Name = field.FullName,
            Value = field.Value,
            Tooltip = field.ToolTip,
            MaxCharacters = field.MaxLength,
            Multiline = field.Multiline,
            Comb = field.Comb,
            Visuals = new BaseVisualSettings()
        };
    }
}

public class NumericWidgetCreator : TextLikeWidgetCreator
{
    public override BaseWidget CreateSpecific(Page page, Widget widget)
    {
        var field = widget.Field as NumericField;
        return new NumericWidget { Name = field.FullName, Value = field.Value, Tooltip = field.ToolTip, Visuals = new BaseVisualSettings() };
    }

    public override bool Update(Field field, UpdateParamaters updateParameters)
    {
        // Only numbers in invariant form ("1234.5", "-1e3") or empty text are taken, as given.
        var value = updateParameters.Value?.Trim();
        // NumberStyles.Float allows surrounding spaces, a leading sign, a decimal point and an
        // exponent, but no thousands separators, so "1,234" is rejected.
        if (!string.IsNullOrEmpty(value) && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            Serilog.Log.Error("Unable to parse: " + updateParameters.Value + " to a number");
            return false;
        }
        // The trimmed text is stored, so " 12 " is saved as "12" and whitespace-only input clears
        // the field.
        return SetValue(field as ValueField, value);
    }
}

public class PasswordWidgetCreator : TextLikeWidgetCreator
{
    public override BaseWidget CreateSpecific(Page page, Widget widget)
    {
        var field = widget.Field as PasswordField;
        return new PasswordWidget { Name = field.FullName, Value = field.Value, Tooltip = field.ToolTip, Visuals = new BaseVisualSettings() };
    }
}
