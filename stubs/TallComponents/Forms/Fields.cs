// Stand-in for the TallComponents PDF library: form fields, their values and XFA info, barcodes and the XFA submit event.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Linq;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Colors;
using TallComponents.PDF.Forms.Fields;

namespace TallComponents.PDF.Forms
{
    public enum XfaSubmitFormat { Xdp, FormData, Pdf, Xml, Unknown, UrlEncoded }

    public enum XfaTextEncoding { Utf8, Utf16 }

    public class XfaSubmitEventArgs : EventArgs
    {
        public string Target { get; set; }
        public XfaSubmitFormat Format { get; set; }
        public XfaTextEncoding TextEncoding { get; set; }
        public string XdpContent { get; set; }
    }

    public delegate void XfaSubmitEventHandler(FieldCollection sender, XfaSubmitEventArgs args);
}

namespace TallComponents.PDF.Forms.Fields
{
    public enum RequiredMode { None, WarningWhenMissing, ErrorWhenMissing }

    public enum ScrollPolicy { Auto, Never, Always }

    public enum XfaStroke { Solid, Dashed, Dotted, Dash, Dot, Dot2, Dot3, Dot4, DotDot }

    public enum DateTimeFormat { Date, Time, DateTime }

    public class Edge
    {
        public Color BorderColor { get; set; }
        public XfaStroke Stroke { get; set; }
        public double Width { get; set; }
        public double Margin { get; set; }
    }

    public class FieldXfaInfo : WidgetXfaInfo
    {
        public ScrollPolicy VScrollPolicy { get; set; }
        public ScrollPolicy HScrollPolicy { get; set; }
        public Edge TopEdge { get; set; }
        public Edge LeftEdge { get; set; }
        public Edge RightEdge { get; set; }
        public Edge BottomEdge { get; set; }
    }

    [JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
    [JsonDerivedType(typeof(TextField), "text")]
    [JsonDerivedType(typeof(NumericField), "numeric")]
    [JsonDerivedType(typeof(PasswordField), "password")]
    [JsonDerivedType(typeof(CheckBoxField), "checkBox")]
    [JsonDerivedType(typeof(RadioButtonField), "radioButton")]
    [JsonDerivedType(typeof(DropDownListField), "dropDownList")]
    [JsonDerivedType(typeof(ListBoxField), "listBox")]
    [JsonDerivedType(typeof(DateTimeField), "dateTime")]
    [JsonDerivedType(typeof(PushButtonField), "pushButton")]
    [JsonDerivedType(typeof(ImageField), "image")]
    [JsonDerivedType(typeof(SignatureField), "signature")]
    [JsonDerivedType(typeof(Barcodes.BarcodeField), "barcode")]
    public abstract class Field
    {
        private readonly FieldXfaInfo xfa = new FieldXfaInfo();

        protected Field() { Widgets = new WidgetCollection { Owner = this }; }

        public string FullName { get; set; }
        public string ToolTip { get; set; }
        public bool ReadOnly { get; set; }
        public RequiredMode RequiredMode { get; set; }
        [JsonInclude, JsonPropertyName("actions")] internal WidgetXfaInfo Actions => xfa;
        [JsonInclude] internal ScrollPolicy VScrollPolicy { get => xfa.VScrollPolicy; set => xfa.VScrollPolicy = value; }
        [JsonInclude] internal ScrollPolicy HScrollPolicy { get => xfa.HScrollPolicy; set => xfa.HScrollPolicy = value; }
        [JsonInclude] internal Edge TopEdge { get => xfa.TopEdge; set => xfa.TopEdge = value; }
        [JsonInclude] internal Edge LeftEdge { get => xfa.LeftEdge; set => xfa.LeftEdge = value; }
        [JsonInclude] internal Edge RightEdge { get => xfa.RightEdge; set => xfa.RightEdge = value; }
        [JsonInclude] internal Edge BottomEdge { get => xfa.BottomEdge; set => xfa.BottomEdge = value; }
        [JsonPropertyOrder(1)] public WidgetCollection Widgets { get; }
        [JsonIgnore] public Document Document { get; internal set; }
        [JsonIgnore] public FieldXfaInfo XfaInfo => Document?.DocumentType == DocumentType.Xfa ? xfa : null;

        protected void Changed() => Document?.RaiseFieldValueChanged(FullName);

        internal virtual string DisplayText(Widget widget) => null;

        internal void Attach(Document document)
        {
            Document = document;
            xfa.SetOwners(this, null);
            foreach (var w in Widgets) { w.Field = this; w.Actions.SetOwners(this, w); }
        }
    }

    public abstract class ValueField : Field
    {
        private string value;

        public virtual string Value
        {
            get => value;
            set { if (this.value == value) return; this.value = value; Changed(); }
        }

        internal override string DisplayText(Widget widget) => Value;
    }

    public class TextField : ValueField
    {
        public int MaxLength { get; set; }
        public bool Multiline { get; set; }
        public bool Comb { get; set; }
    }

    public class NumericField : ValueField { }

    public class PasswordField : ValueField
    {
        internal override string DisplayText(Widget widget) => new string('•', Value?.Length ?? 0);
    }

    public class CheckBoxField : ValueField
    {
        public string OnValue { get; set; } = "On";
        public string OffValue { get; set; } = "Off";
        internal override string DisplayText(Widget widget) => Value == OnValue ? "X" : null;
    }

    public class RadioButtonField : ValueField
    {
        internal override string DisplayText(Widget widget) =>
            Value != null && (widget as RadioButtonWidget)?.Option?.ExportName == Value ? "●" : null;
    }

    public class ListOption
    {
        public string DisplayName { get; set; }
        public string ExportName { get; set; }
    }

    public class ListOptionCollection : Collection<ListOption> { }

    public class DropDownListField : ValueField
    {
        public ListOptionCollection Options { get; } = new ListOptionCollection();
        public bool AllowTextEntry { get; set; }

        [JsonIgnore]
        public ListOption DropDownListValue
        {
            get => Options.FirstOrDefault(o => o.ExportName == Value);
            set => Value = value?.ExportName;
        }

        internal override string DisplayText(Widget widget) => DropDownListValue?.DisplayName ?? Value;
    }

    public class ListBoxField : ValueField
    {
        private List<string> selected = new List<string>();

        public ListOptionCollection Options { get; } = new ListOptionCollection();
        public bool MultiSelect { get; set; }

        [JsonObjectCreationHandling(JsonObjectCreationHandling.Replace)]
        public IList<string> SelectedExportNames
        {
            get => selected.AsReadOnly();
            set
            {
                var names = value?.ToList() ?? new List<string>();
                if (names.SequenceEqual(selected)) return;
                selected = names;
                Changed();
            }
        }

        [JsonIgnore]
        public override string Value
        {
            get => selected.FirstOrDefault();
            set => SelectedExportNames = value == null ? new List<string>() : new List<string> { value };
        }

        internal override string DisplayText(Widget widget) =>
            string.Join(", ", selected.Select(n => Options.FirstOrDefault(o => o.ExportName == n)?.DisplayName ?? n));
    }

    public class DateTimeField : ValueField
    {
        public DateTimeFormat Format { get; set; }
        public int MaxLength { get; set; }
        public bool Comb { get; set; }

        private string Pattern => Format switch { DateTimeFormat.Date => "yyyy-MM-dd", DateTimeFormat.Time => "HH:mm:ss", _ => "yyyy-MM-ddTHH:mm:ss" };

        [JsonIgnore]
        public DateTime DateTimeValue
        {
            get => DateTime.TryParseExact(Value, Pattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;
            set => Value = value == DateTime.MinValue ? null : value.ToString(Pattern, CultureInfo.InvariantCulture);
        }

        [JsonIgnore] public string FormattedValue => Value;
    }

    public class PushButtonField : Field
    {
        internal override string DisplayText(Widget widget) => Text((widget as PushButtonWidget)?.Label);

        // An XFA rich-text label (XHTML) is drawn as its text; a plain label as it is.
        private static string Text(string label)
        {
            if (label?.TrimStart().StartsWith("<") != true) return label;
            try { return XElement.Parse(label).Value; } catch (XmlException) { return label; }
        }
    }

    public class ImageField : Field
    {
        private byte[] imageData;

        public byte[] ImageData
        {
            get => imageData;
            set
            {
                if (imageData == value || imageData != null && value != null && imageData.AsSpan().SequenceEqual(value)) return;
                imageData = value;
                Changed();
            }
        }
    }

    public class SignatureField : Field
    {
        [JsonIgnore] public bool IsSigned => SignerName != null;
        public string SignerName { get; set; }
        public DateTime? SigningTime { get; set; }

        /// <summary>
        /// Records only the signer, stored as an empty string when null, and the current local time
        /// cut to whole seconds, then raises the change event. No digital signature is produced
        /// here, whereas the real library signs through a signature handler when the document is
        /// written.
        /// </summary>
        public void Sign(string signer)
        {
            var now = DateTime.Now;
            SignerName = signer ?? "";
            SigningTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
            Changed();
        }

        public void ClearSignature()
        {
            if (!IsSigned) return;
            SignerName = null;
            SigningTime = null;
            Changed();
        }

        internal override string DisplayText(Widget widget) => IsSigned ? "Signed by " + SignerName : null;
    }

    public class FieldCollection : Collection<Field>
    {
        internal Document Owner;

        public event Forms.XfaSubmitEventHandler XfaSubmit;

        public Field this[string fullName] => this.FirstOrDefault(f => f.FullName == fullName);

        public bool Contains(string fullName) => this[fullName] != null;

        public void RaiseXfaSubmit(Forms.XfaSubmitEventArgs args) => XfaSubmit?.Invoke(this, args);

        protected override void InsertItem(int index, Field item)
        {
            item.Attach(Owner);
            base.InsertItem(index, item);
        }
    }
}

namespace TallComponents.PDF.Forms.Fields.Barcodes
{
    public enum BarcodeTextLocation { None, Above, Below, EmbedAbove, EmbedBelow }

    public class BarcodeField : ValueField
    {
        public Properties.BarcodeProperties Properties { get; set; }
        public BarcodeTextLocation TextLocation { get; set; } = BarcodeTextLocation.Below;
    }
}

namespace TallComponents.PDF.Forms.Fields.Barcodes.Properties
{
    public enum TextLocation { None, Above, Below, EmbedAbove, EmbedBelow }

    public enum CharEncodingKind { None, Utf8, Utf16, ShiftJis }

    public enum ChecksumKind { None, Auto, Mod10, Mod43, Mod11 }

    public enum PreprocessingKind { None, Auto, Compact }

    public enum UpsModeKind { Auto, Secondary, Primary, Reader }

    public class BarcodeProperties
    {
        public string Type { get; set; }
        public TextLocation TextLocation { get; set; } = TextLocation.Below;
        public CharEncodingKind CharEncoding { get; set; }
        public ChecksumKind Checksum { get; set; }
        public int DataColumnCount { get; set; }
        public int DataLength { get; set; }
        public PreprocessingKind DataPreprocessing { get; set; }
        public int DataRowCount { get; set; }
        public string EndChar { get; set; }
        public string ErrorCorrectionLevel { get; set; }
        public double ModuleHeight { get; set; }
        public double ModuleWidth { get; set; }
        public bool PrintCheckDigit { get; set; }
        public string RowColumnRatio { get; set; }
        public string StartChar { get; set; }
        public bool Truncate { get; set; }
        public UpsModeKind UpsMode { get; set; }
        public string WideNarrowRatio { get; set; }
    }
}
