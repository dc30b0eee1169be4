/*
 * Base for converting a PDF form widget into a BaseWidget description and for writing user input
 * back to its field. Create calls the subclass's CreateSpecific to build the typed widget and its
 * Visuals object. PopulateVisualSettings then fills that same object with font, colors, alignment,
 * scroll policies, required mode, action flags, page position and border edges. Overrides add
 * type-specific visuals after calling the base. Update is implemented per field type and returns
 * whether the field value changed, while helpers convert appearance shapes, run change scripts and
 * assign values.
 */
using System.Collections.Generic;
using System.Linq;

using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra
{
    public abstract class WidgetCreator
    {
        public abstract BaseWidget CreateSpecific(Page page, Widget widget);

        public abstract bool Update(Field field, UpdateParamaters updateParameters);

        /// <summary>
        /// Renders the widget's appearance and converts the shapes through XfaDocument. A throwing
        /// CreateShapes is logged as a warning and, like a null collection, yields null, so callers
        /// must handle null. idRoot goes to the extraction step, and the widget height serves as
        /// the context's page height.
        /// </summary>
        protected static IList<BaseShape> CreateAppearanceShapes(Widget tcWidget, string idRoot)
        {
            TallComponents.PDF.Shapes.ShapeCollection appearanceShapeCollection;
            try
            {
                appearanceShapeCollection = tcWidget.CreateShapes();
            }
            catch (System.Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to create appearance shapes for widget {Widget}", tcWidget.Field?.FullName);
                return null;
            }
            if (appearanceShapeCollection == null) return null;

            var shapesData = new List<ExtractedShapeData>();
            XfaDocument.ExtractShapes(appearanceShapeCollection, shapesData, idRoot);
            var context = new SpatialContext
            {
                PageHeight = (float)tcWidget.Height,
                RootShape = appearanceShapeCollection,
            };
            return XfaDocument.GetShapes(context, shapesData);
        }

        public BaseWidget Create(Page page, Widget widget, int? zIndex)
        {
            // CreateSpecific must set Visuals before PopulateVisualSettings runs, because the
            // latter writes into widget.Visuals without creating it.
            BaseWidget widgetResult = CreateSpecific(page, widget);
            PopulateVisualSettings(widgetResult, page, widget, zIndex);
            return widgetResult;
        }

        protected virtual void PopulateVisualSettings(BaseWidget widget, Page page, Widget tcWidget, int? zIndex)
        {
            var borderStyle = Converters.ConvertBorderStyle(tcWidget.BorderStyle);
            BaseVisualSettings.TextAlignmentType alignment;
            // Only Left and Right are carried over; every other horizontal alignment becomes
            // Center.
            switch (tcWidget.HorizontalAlignment)
            {
                case HorizontalAlignment.Left:
                    alignment = BaseVisualSettings.TextAlignmentType.Left;
                    break;
                case HorizontalAlignment.Right:
                    alignment = BaseVisualSettings.TextAlignmentType.Right;
                    break;
                default:
                    alignment = BaseVisualSettings.TextAlignmentType.Center;
                    break;
            }

            // Populate VisualSettings
            widget.Visuals.BorderStyle = borderStyle;
            widget.Visuals.BorderWidth = tcWidget.BorderWidth;
            widget.Visuals.FontSize = tcWidget.FontSize;
            // Line height is the product of the font's Height and the font size, so Height 1.2
            // with size 10 gives 12.
            widget.Visuals.LineHeight = (tcWidget.Font.Height * tcWidget.FontSize);
            widget.Visuals.FontFamily = tcWidget.Font.FamilyName;
            widget.Visuals.Bold = tcWidget.Font.Bold;
            widget.Visuals.Italic = tcWidget.Font.Italic;
            widget.Visuals.TextColor = Converters.ConvertColor(tcWidget.TextColor);
            // Only the background conversion is given Transparent as its fallback color; text and
            // border use the converter's single-argument form.
            widget.Visuals.BackgroundColor = Converters.ConvertColor(tcWidget.BackgroundColor, System.Drawing.Color.Transparent);
            widget.Visuals.BorderColor = Converters.ConvertColor(tcWidget.BorderColor);
            widget.Visuals.TextAlignment = alignment;
            widget.Visuals.Orientation = Converters.ConvertOrientation(tcWidget.Orientation);
            widget.Visuals.PageOrientation = Converters.ConvertOrientation(page.Orientation);
            // Never maps to Off and Always maps to On. A missing XfaInfo passes null, which, like
            // any other value, maps to Auto.
            BaseVisualSettings.ScrollPolicy ConvertScrollPolicy(ScrollPolicy? policy) =>
                policy switch
                {
                    ScrollPolicy.Never  => BaseVisualSettings.ScrollPolicy.Off,
                    ScrollPolicy.Always => BaseVisualSettings.ScrollPolicy.On,
                    _                   => BaseVisualSettings.ScrollPolicy.Auto
                };
            widget.Visuals.VScrollPolicy = ConvertScrollPolicy(tcWidget.Field.XfaInfo?.VScrollPolicy);
            widget.Visuals.HScrollPolicy = ConvertScrollPolicy(tcWidget.Field.XfaInfo?.HScrollPolicy);

            // Populate Widget
            widget.ReadOnly = tcWidget.Field.ReadOnly;
            // Any unrecognized required mode maps to "disabled", the same as None.
            widget.Mandatory = tcWidget.Field.RequiredMode switch
            {
                RequiredMode.ErrorWhenMissing => "error",
                RequiredMode.WarningWhenMissing => "warning",
                RequiredMode.None => "disabled",
                _ => "disabled"
            };
            widget.ActionFlags = BuildActionFlags(tcWidget);
            // Subtracting Top from the page height flips the vertical axis. For example, page
            // height 842 and Top 800 give y 42.
            widget.Position = new Position(tcWidget.Left, page.Height - tcWidget.Top);
            widget.Dimensions = new Dimensions { Width = tcWidget.Width, Height = tcWidget.Height };
            widget.ZIndex = zIndex;

            // Set SplitStartHeight if any widget in this field has it > 0
            if (tcWidget.Field.Widgets.Any(w => w.XfaSplitStartHeight > 0))
            {
                widget.SplitStartHeight = tcWidget.XfaSplitStartHeight;
                widget.ReadOnly = widget.ReadOnly || tcWidget.XfaSplitStartHeight > 0;
            }

            // Copy border edge overrides from XfaInfo
            var xfaInfo = tcWidget.Field.XfaInfo;
            // Edge overrides are set only when the field has XfaInfo; otherwise the four edge
            // properties are left as the visual settings object holds them.
            if (xfaInfo != null)
            {
                // Any stroke not listed falls back to Solid.
                StrokePattern ConvertStrokePattern(XfaStroke stroke) => stroke switch
                {
                    XfaStroke.Solid => StrokePattern.Solid,
                    XfaStroke.Dashed => StrokePattern.Dashed,
                    XfaStroke.Dotted => StrokePattern.Dotted,
                    XfaStroke.Dash => StrokePattern.Dash,
                    XfaStroke.Dot => StrokePattern.Dot,
                    XfaStroke.Dot2 => StrokePattern.Dot2,
                    XfaStroke.Dot3 => StrokePattern.Dot3,
                    XfaStroke.Dot4 => StrokePattern.Dot4,
                    XfaStroke.DotDot => StrokePattern.DotDot,
                    _ => StrokePattern.Solid
                };
                Edge ConvertEdge(TallComponents.PDF.Forms.Fields.Edge edge)
                {
                    // A missing edge maps to null rather than to an Edge with default values.
                    if (edge == null) return null;
                    return new Edge
                    {
                        Color = Converters.ConvertColor(edge.BorderColor),
                        Width = edge.Width,
                        Margin = edge.Margin,
                        Pattern = ConvertStrokePattern(edge.Stroke)
                    };
                }
                widget.Visuals.TopEdge = ConvertEdge(xfaInfo.TopEdge);
                widget.Visuals.LeftEdge = ConvertEdge(xfaInfo.LeftEdge);
                widget.Visuals.RightEdge = ConvertEdge(xfaInfo.RightEdge);
                widget.Visuals.BottomEdge = ConvertEdge(xfaInfo.BottomEdge);
            }
        }

        /// <summary>
        /// Executes the change action of a field and returns the value produced by the script,
        /// or the new value when nothing changed.
        /// </summary>
        protected string ExecuteChangeAction(string oldValue, string newValue, Field field, Widget widget = null)
        {
            // The args describe replacing the whole old text with the new one. The selection runs
            // from 0 to the old length, so old "abc" gives SelEnd 3, and a null old value gives 0.
            // The script's NewText is taken only when the executor reports a state other than
            // Unchanged; otherwise the new value is returned as passed.
            string resultValue = newValue;
            var args = new XfaActionArgs
            {
                PrevText = oldValue,
                SelStart = 0,
                SelEnd = oldValue?.Length ?? 0,
                Change = newValue,
                FullText = newValue,
            };
            if (ActionExecutor.ExecuteAction(field, UpdateEventType.Change, widget, args) != ChangeState.Unchanged)
                resultValue = args.NewText;
            return resultValue;
        }

        private static int BuildActionFlags(Widget widget)
        {
            // A null widget yields no flags, which is 0.
            if (widget == null) return 0;

            WidgetActionFlags f = WidgetActionFlags.None;
            // Each flag is set when either the widget itself or its field carries at least one
            // action of that kind; the combined flag set is returned as an int.
            if (HasActions(widget.XfaInfo?.ChangeActions) || HasActions(widget.Field?.XfaInfo?.ChangeActions))
                f |= WidgetActionFlags.Change;
            if (HasActions(widget.XfaInfo?.ClickActions) || HasActions(widget.Field?.XfaInfo?.ClickActions))
                f |= WidgetActionFlags.Click;
            if (HasActions(widget.XfaInfo?.MouseEnterActions) || HasActions(widget.Field?.XfaInfo?.MouseEnterActions))
                f |= WidgetActionFlags.MouseEnter;
            if (HasActions(widget.XfaInfo?.MouseExitActions) || HasActions(widget.Field?.XfaInfo?.MouseExitActions))
                f |= WidgetActionFlags.MouseExit;
            if (HasActions(widget.XfaInfo?.MouseUpActions) || HasActions(widget.Field?.XfaInfo?.MouseUpActions))
                f |= WidgetActionFlags.MouseUp;
            if (HasActions(widget.XfaInfo?.MouseDownActions) || HasActions(widget.Field?.XfaInfo?.MouseDownActions))
                f |= WidgetActionFlags.MouseDown;
            if (HasActions(widget.XfaInfo?.EnterActions) || HasActions(widget.Field?.XfaInfo?.EnterActions))
                f |= WidgetActionFlags.Enter;
            if (HasActions(widget.XfaInfo?.ExitActions) || HasActions(widget.Field?.XfaInfo?.ExitActions))
                f |= WidgetActionFlags.Exit;

            return (int)f;
        }

        /// <summary>
        /// A null collection counts the same as an empty one.
        /// </summary>
        private static bool HasActions(XfaActionCollection actions) =>
            actions != null && actions.Count > 0;

        /// <summary>
        /// Lets a conditional expression assign a value and report a change in one step.
        /// </summary>
        protected bool AssignValueAndReturnTrue(ValueField field, string value)
        {
            field.Value = value;
            return true;
        }
    }
}
