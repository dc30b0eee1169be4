/*
 * Turns radio-button and list-box fields into viewer widgets and writes the viewer's edits back to
 * them. Each Update returns false and leaves the field as it is when the edit is invalid or
 * changes nothing. Otherwise it sets the new value and calls ExecuteChangeAction with the old and
 * new values before returning true.
 */
using System.Collections.Generic;
using System.Linq;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra;

/// <summary>One message per button, named "group.exportName" as XfaDocument.GetField resolves it.</summary>
public class RadioButtonWidgetCreator : WidgetCreator
{
    public override BaseWidget CreateSpecific(Page page, Widget widget)
    {
        var field = widget.Field as RadioButtonField;
        // Null when the widget is not a library radio button or has no option; such a button is
        // never Selected.
        var exportName = (widget as TallComponents.PDF.Annotations.Widgets.RadioButtonWidget)?.Option?.ExportName;
        return new RadioButtonWidget
        {
            Name = field.FullName + "." + exportName,
            GroupName = field.FullName,
            Value = exportName,
            Selected = exportName != null && field.Value == exportName,
            Tooltip = field.ToolTip,
            Visuals = new BaseVisualSettings()
        };
    }

    public override bool Update(Field field, UpdateParamaters updateParameters)
    {
        var radioField = field as RadioButtonField;
        // A button cannot be switched off on its own; another one must be selected.
        if (bool.TryParse(updateParameters.Value, out bool on) && !on) return false;
        var buttons = radioField.Widgets.OfType<TallComponents.PDF.Annotations.Widgets.RadioButtonWidget>().Where(b => b.Option != null).ToList();
        // The button named by "group.exportName" wins; otherwise the value may be the export name.
        var button = buttons.FirstOrDefault(b => updateParameters.Name == radioField.FullName + "." + b.Option.ExportName)
            ?? buttons.FirstOrDefault(b => b.Option.ExportName == updateParameters.Value);
        if (button == null)
        {
            Serilog.Log.Error("Radio button not found: " + updateParameters.Name + " = " + updateParameters.Value);
            return false;
        }
        var exportName = button.Option.ExportName;
        // Choosing the button that is already selected changes nothing and runs no change action.
        if (radioField.Value == exportName) return false;
        var oldValue = radioField.Value;
        radioField.Value = exportName;
        ExecuteChangeAction(oldValue, exportName, field, button);
        return true;
    }
}

/// <summary>The viewer posts export names: one, or several joined by ',' when the list allows it.</summary>
public class ListBoxWidgetCreator : WidgetCreator
{
    public override BaseWidget CreateSpecific(Page page, Widget widget)
    {
        var field = widget.Field as ListBoxField;
        var selected = new List<string>(field.SelectedExportNames ?? new List<string>());
        return new ListBoxWidget
        {
            Name = field.FullName,
            Value = string.Join(",", selected),
            Choices = field.Options.Select(o => o.DisplayName).ToList(),
            UniqueNames = field.Options.Select(o => o.ExportName).ToList(),
            SelectedValues = selected,
            MultiSelect = field.MultiSelect,
            Tooltip = field.ToolTip,
            Visuals = new BaseVisualSettings()
        };
    }

    public override bool Update(Field field, UpdateParamaters updateParameters)
    {
        var listField = field as ListBoxField;
        var value = updateParameters.Value ?? "";
        // An empty value clears the selection. A single-select list takes the whole value as one
        // name, even if it contains a comma.
        var names = value.Length == 0 ? new string[0] : listField.MultiSelect ? value.Split(',') : new[] { value };
        var exportNames = listField.Options.Select(o => o.ExportName).ToList();
        // One unknown name rejects the whole update.
        if (names.Any(n => !exportNames.Contains(n)))
        {
            Serilog.Log.Error("Unknown list box choice in: " + value);
            return false;
        }
        var current = listField.SelectedExportNames ?? new List<string>();
        // Order and repeats are ignored, so "b,a" against a current selection of a and b is no
        // change.
        if (current.ToHashSet().SetEquals(names)) return false;
        // Stored in option order, each name once.
        var selected = exportNames.Where(n => names.Contains(n)).Distinct().ToList();
        listField.SelectedExportNames = selected;
        // The change action receives the old and new values as comma-joined strings.
        ExecuteChangeAction(string.Join(",", current), string.Join(",", selected), field);
        return true;
    }
}
