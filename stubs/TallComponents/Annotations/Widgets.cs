// Stand-in for the TallComponents PDF library: widgets (the on-page parts of form fields) and their appearances.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using TallComponents.PDF.Colors;
using TallComponents.PDF.Forms.Fields;
using TallComponents.PDF.Shapes;

namespace TallComponents.PDF.Annotations.Widgets
{
    public enum BorderStyle { None, Solid, Dash, Dot, Beveled, Engraved, Inset, Underline }

    public enum HorizontalAlignment { Left, Center, Right }

    public enum CheckMarkAppearance { Check, Circle, Cross, Diamond, Square, Star }

    [JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
    [JsonDerivedType(typeof(CheckBoxWidget), "checkBox")]
    [JsonDerivedType(typeof(RadioButtonWidget), "radioButton")]
    [JsonDerivedType(typeof(PushButtonWidget), "pushButton")]
    [JsonDerivedType(typeof(SignatureWidget), "signature")]
    public class Widget : Annotation
    {
        [JsonIgnore] public Field Field { get; internal set; }
        [JsonInclude, JsonPropertyName("page")] internal int PageIndex { get; set; }

        [JsonIgnore]
        public override Page Page
        {
            get { var pages = Field?.Document?.Pages; return pages != null && PageIndex >= 0 && PageIndex < pages.Count ? pages[PageIndex] : null; }
            set => PageIndex = value?.Index ?? 0;
        }

        public Fonts.Font Font { get; set; } = new Fonts.Font();
        public double FontSize { get; set; } = 10;
        public Color TextColor { get; set; }
        public Color BackgroundColor { get; set; }
        public Color BorderColor { get; set; }
        public BorderStyle BorderStyle { get; set; } = BorderStyle.Solid;
        public double BorderWidth { get; set; } = 1;
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public Orientation Orientation { get; set; }
        public double XfaSplitStartHeight { get; set; }
        [JsonInclude, JsonPropertyName("actions")] internal WidgetXfaInfo Actions { get; set; } = new WidgetXfaInfo();
        [JsonIgnore] public WidgetXfaInfo XfaInfo => Field?.Document?.DocumentType == DocumentType.Xfa ? Actions : null;

        public ShapeCollection CreateShapes() => CreateShapes(UserState.Normal);

        public override ShapeCollection CreateShapes(UserState state = UserState.Normal)
        {
            var sc = new ShapeCollection(Width, Height);
            sc.Add(new RectangleShape { Width = Width, Height = Height, StrokeColor = BorderStyle == BorderStyle.None ? null : BorderColor, FillColor = BackgroundColor, LineWidth = BorderWidth });
            if (Field is ImageField image && image.ImageData != null)
                sc.Add(new ImageShape { Width = Width, Height = Height, Data = image.ImageData });
            var text = Field?.DisplayText(this);
            if (!string.IsNullOrEmpty(text))
            {
                // Text width is guessed as half the font size per character, so centred and
                // right-aligned text lands only roughly; the library measures with the font's
                // metrics. Example: 10 characters at size 10 count as 50 points wide.
                double textWidth = 0.5 * FontSize * text.Length;
                double x = HorizontalAlignment switch { HorizontalAlignment.Center => (Width - textWidth) / 2, HorizontalAlignment.Right => Width - textWidth - 2, _ => 2 };
                sc.Add(new TextShape { Text = text, X = Math.Max(0, x), Y = Math.Max(0, (Height - FontSize) / 2 + 0.2 * FontSize), Font = Font, FontSize = FontSize, Color = TextColor ?? new Color(0, 0, 0) });
            }
            return sc;
        }
    }

    public class CheckBoxWidget : Widget
    {
        public CheckMarkAppearance CheckMarkAppearance { get; set; }
    }

    public class RadioButtonWidget : Widget
    {
        public ListOption Option { get; set; }
    }

    public class PushButtonWidget : Widget
    {
        public string Label { get; set; }
    }

    public class SignatureWidget : Widget { }

    public class WidgetCollection : Collection<Widget>
    {
        internal Field Owner;

        protected override void InsertItem(int index, Widget item)
        {
            item.Field = Owner;
            item.Actions.SetOwners(Owner, item);
            base.InsertItem(index, item);
        }
    }

    // The eight event action lists of a widget ("actions": {"click": [...], ...}); fields add scroll policies and edges.
    public class WidgetXfaInfo
    {
        [JsonPropertyName("click")] public XfaActionCollection ClickActions { get; set; } = new XfaActionCollection();
        [JsonPropertyName("change")] public XfaActionCollection ChangeActions { get; set; } = new XfaActionCollection();
        [JsonPropertyName("mouseEnter")] public XfaActionCollection MouseEnterActions { get; set; } = new XfaActionCollection();
        [JsonPropertyName("mouseExit")] public XfaActionCollection MouseExitActions { get; set; } = new XfaActionCollection();
        [JsonPropertyName("mouseUp")] public XfaActionCollection MouseUpActions { get; set; } = new XfaActionCollection();
        [JsonPropertyName("mouseDown")] public XfaActionCollection MouseDownActions { get; set; } = new XfaActionCollection();
        [JsonPropertyName("enter")] public XfaActionCollection EnterActions { get; set; } = new XfaActionCollection();
        [JsonPropertyName("exit")] public XfaActionCollection ExitActions { get; set; } = new XfaActionCollection();

        private IEnumerable<XfaActionCollection> All =>
            new[] { ClickActions, ChangeActions, MouseEnterActions, MouseExitActions, MouseUpActions, MouseDownActions, EnterActions, ExitActions };

        internal void SetOwners(Field field, Widget widget)
        {
            foreach (var c in All)
                if (c != null) { c.Owner = field; c.OwnerWidget = widget; }
        }
    }
}
