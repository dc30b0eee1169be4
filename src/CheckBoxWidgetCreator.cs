/*
 * Maps a PDF check box field to a CheckboxWidget and applies boolean updates back to the field.
 * CreateSpecific reports the box as checked when the field value equals its OnValue. Update turns
 * "true" or "false" text into the field's on or off value and then runs the field's change action.
 * PopulateVisualSettings first applies the shared base settings, then adds the check mark shape
 * and box style. It writes into the CheckBoxVisualSettings object that CreateSpecific created, so
 * the two must stay paired.
 */
using TallComponents.PDF;
using TallComponents.PDF.Annotations;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Colors;
using TallComponents.PDF.Forms.Fields;
using TallComponents.PDF.JobOptions;
using TallComponents.PDF.Shapes;
using TallComponents.PDF.Text.Fonts;

namespace CaldaTra
{
    public class CheckBoxWidgetCreator : WidgetCreator
    {
        public override BaseWidget CreateSpecific(Page page, Widget widget)
        {
            var field = widget.Field as CheckBoxField;
    
            return new CheckboxWidget
            {
                Name = field.FullName,
                Checked = field.Value == field.OnValue,
                Tooltip = field.ToolTip,
                Visuals = new CheckBoxVisualSettings()
            };
        }

        public override bool Update(Field field, UpdateParamaters updateParameters)
        {
            var chkBxField = field as CheckBoxField;

            // bool.TryParse accepts only "true" or "false", ignoring case and surrounding
            // whitespace. Any other text, including null, is logged, and the method returns false
            // without changing the field.
            if (bool.TryParse(updateParameters.Value, out bool result))
            {
                // The boolean is mapped to the field's own export values: "true" on a field whose
                // OnValue is "Yes" stores "Yes", and "false" stores OffValue.
                var correctValue = result ? chkBxField.OnValue : chkBxField.OffValue;
                // When the field already holds the mapped value, the method returns false and no
                // change action runs.
                if (correctValue != chkBxField.Value)
                {
                    // The previous value is captured before the assignment so the change action
                    // receives both the old and the new text.
                    var oldValue = chkBxField.Value;
                    chkBxField.Value = correctValue;
                    // Execute change action; its result is not applied to the field
                    ExecuteChangeAction(oldValue, correctValue, field);
                    // True is returned after the change action regardless of what the script
                    // produced.
                    return true;
                }
            }
            else
            {
                Serilog.Log.Error("Unable to parse: " + updateParameters.Value + " to boolean");
            }
            return false;
        }

        protected override void PopulateVisualSettings(BaseWidget widget, Page page, Widget tcWidget, int? zIndex)
        {
            base.PopulateVisualSettings(widget, page, tcWidget, zIndex);
            // The cast only works because CreateSpecific created a CheckBoxVisualSettings. The
            // base call must come first, because it fills the shared settings on this same object.
            var visuals = widget.Visuals as CheckBoxVisualSettings;
            var tcCheckBoxWidget = tcWidget as CheckBoxWidget;

            var tcCheckMarkAppearance = tcCheckBoxWidget.CheckMarkAppearance;
            switch (tcCheckMarkAppearance)
            {
                case CheckMarkAppearance.Check:
                    visuals.CheckStyle = CheckBoxVisualSettings.CheckMarkStyle.Check;
                    break;
                case CheckMarkAppearance.Circle:
                    visuals.CheckStyle = CheckBoxVisualSettings.CheckMarkStyle.Circle;
                    break;
                case CheckMarkAppearance.Cross:
                    visuals.CheckStyle = CheckBoxVisualSettings.CheckMarkStyle.Cross;
                    break;
                case CheckMarkAppearance.Diamond:
                    visuals.CheckStyle = CheckBoxVisualSettings.CheckMarkStyle.Diamond;
                    break;
                case CheckMarkAppearance.Square:
                    visuals.CheckStyle = CheckBoxVisualSettings.CheckMarkStyle.Square;
                    break;
                case CheckMarkAppearance.Star:
                    visuals.CheckStyle = CheckBoxVisualSettings.CheckMarkStyle.Star;
                    break;
                // Any appearance not listed above falls back to the check mark style, the same as
                // Check.
                default:
                    visuals.CheckStyle = CheckBoxVisualSettings.CheckMarkStyle.Check;
                    break;
            }
            
            var tcBorderStyle = tcCheckBoxWidget.BorderStyle;
            switch (tcBorderStyle)
            {
                case BorderStyle.Beveled:
                case BorderStyle.Dash:
                case BorderStyle.Dot:
                case BorderStyle.Engraved:
                case BorderStyle.Inset:
                    visuals.BoxStyle = CheckBoxVisualSettings.CheckMarkBoxStyle.Round;
                    break;
                default:
                    visuals.BoxStyle = CheckBoxVisualSettings.CheckMarkBoxStyle.Square;
                    break;
            }
        }
    }
}
