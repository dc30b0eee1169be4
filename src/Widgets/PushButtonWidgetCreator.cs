using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra;

/// <summary>Push buttons carry a label and no value; clicks go through the action events.</summary>
public class PushButtonWidgetCreator : WidgetCreator
{
    public override BaseWidget CreateSpecific(Page page, Widget widget) => new PushButtonWidget
    {
        Name = widget.Field.FullName,
        Label = (widget as TallComponents.PDF.Annotations.Widgets.PushButtonWidget)?.Label,
        Tooltip = widget.Field.ToolTip,
        Visuals = new BaseVisualSettings()
    };

    public override bool Update(Field field, UpdateParamaters updateParameters) => false;
}
