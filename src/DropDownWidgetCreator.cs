/*
 * Maps a PDF drop-down list field to a DropDownWidget with parallel lists of display names and
 * export names, and applies selections back to the field. Editable lists accept any text as the
 * value. Fixed lists accept only a value that matches an option's export name.
 */
using System.Collections.Generic;

using TallComponents.PDF;
using TallComponents.PDF.Annotations;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;
using TallComponents.PDF.JobOptions;
using TallComponents.PDF.Shapes;
using TallComponents.PDF.Text.Fonts;

namespace CaldaTra
{
    public class DropDownWidgetCreator : WidgetCreator
    {
        public override BaseWidget CreateSpecific(Page page, Widget widget)
        {
            var field = widget.Field as DropDownListField;

            var dropDownWidget = new DropDownWidget
            {
                Name = field.FullName,
                Value = field.DropDownListValue != null ? field.DropDownListValue.ExportName : field.Value,
                Choices = new List<string>(),
                UniqueNames = new List<string>(),
                Tooltip = field.ToolTip,
                Visuals = new BaseVisualSettings(),
                IsEditable = field.AllowTextEntry,
            };

            // Choices and UniqueNames are filled in the same order, so index i of one always
            // belongs to index i of the other.
            foreach (var listOption in field.Options)
            {
                dropDownWidget.Choices.Add(listOption.DisplayName);
                dropDownWidget.UniqueNames.Add(listOption.ExportName);
            }

            return dropDownWidget;
        }

        public override bool Update(Field field, UpdateParamaters updateParameters)
        {
            var ddlField = field as DropDownListField;

            bool valueChanged = false;
            if (ddlField.AllowTextEntry)
            {
                valueChanged = ddlField.Value != updateParameters.Value;
                if (valueChanged)
                {
                    ddlField.Value = updateParameters.Value;
                }
            }
            else
            {
                // An unmatched value leaves the selection untouched and returns false. If export
                // names repeat, the first matching option wins.
                foreach (var option in ddlField.Options)
                {
                    if (option.ExportName == updateParameters.Value)
                    {
                        // With no current selection, the ?. yields null, so any matching option
                        // counts as a change.
                        valueChanged = ddlField.DropDownListValue?.ExportName != updateParameters.Value;
                        if (valueChanged)
                        {
                            ddlField.DropDownListValue = option;
                        }
                        break;
                    }
                }
            }
            return valueChanged;
        }
    }
}
