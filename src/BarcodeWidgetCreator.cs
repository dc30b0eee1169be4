/*
 * Converts a PDF barcode form field into a BarcodeWidget description and writes incoming text back
 * to the field. CreateSpecific reads the field's barcode property set and derives the display
 * flags from its text location. When that property set is absent, each barcode setting falls back
 * to a fixed literal. Update compares the incoming value with the current one and assigns it only
 * when they differ, returning whether it did.
 */
using System.Security.Cryptography;

using CaldaTra.Widgets.Util;

using TallComponents.PDF;
using TallComponents.PDF.Annotations;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.Colors;
using TallComponents.PDF.Forms.Fields;
using TallComponents.PDF.Forms.Fields.Barcodes;
using TallComponents.PDF.Forms.Fields.Barcodes.Properties;
using TallComponents.PDF.JobOptions;
using TallComponents.PDF.Shapes;
using TallComponents.PDF.Text.Fonts;

namespace CaldaTra
{
    public class BarcodeWidgetCreator : WidgetCreator
    {
        public override BaseWidget CreateSpecific(Page page, Widget widget)
        {
            var field = widget.Field as BarcodeField;

            // The value is shown by default. Only the None location hides it, and only the two
            // embed locations mark the text as embedded; any other location keeps displayValue
            // true and isTextEmbedded false.
            bool displayValue = true;
            bool isTextEmbedded = false;
            // The explicit property set wins. Without it, the field's own TextLocation is
            // converted into the property enum, so the switch below works on one enum type either
            // way.
            var tcTextLocation = field.Properties?.TextLocation ?? Converters.ConvertTextPositionInternal(field.TextLocation);
            switch (tcTextLocation)
            {
                case TallComponents.PDF.Forms.Fields.Barcodes.Properties.TextLocation.None:
                    displayValue = false;
                    break;
                case TallComponents.PDF.Forms.Fields.Barcodes.Properties.TextLocation.EmbedAbove:
                case TallComponents.PDF.Forms.Fields.Barcodes.Properties.TextLocation.EmbedBelow:
                    isTextEmbedded = true;
                    break;
            }

            // A missing property set is only logged and construction continues. Each setting below
            // then takes the literal after its ?? operator, for example DataLength 20, ModuleWidth
            // 60, ModuleHeight 3 and WideNarrowRatio "2.5".
            if (field.Properties == null)
            { 
                Serilog.Log.Error("Barcode properties null - using default properties.");
            }

            return new BarcodeWidget
            {
                Name = field.FullName,
                BarcodeType = field.Properties?.Type ?? "unknown",
                TextLocation = Converters.ConvertTextPosition(tcTextLocation),
                DisplayValue = displayValue,
                IsTextEmbedded = isTextEmbedded,
                Value = field.Value,
                Tooltip = field.ToolTip,
                CharacterEncoding = Converters.ConvertCharacterEncoding(field.Properties?.CharEncoding ?? 0),
                ChecksumAlgorithm = Converters.ConvertChecksumAlgorithm(field.Properties?.Checksum ?? 0),
                NoOfColumns = field.Properties?.DataColumnCount ?? 0,
                DataLength = field.Properties?.DataLength ?? 20,
                PreprocessingAlgorithm = Converters.ConvertPreprocessingAlgorithm(field.Properties?.DataPreprocessing ?? 0),
                NoOfRows = field.Properties?.DataRowCount ?? 0,
                EndChar = field.Properties?.EndChar ?? "",
                ErrorCorrection = field.Properties?.ErrorCorrectionLevel ?? "",
                ModuleHeight = (float)(field.Properties?.ModuleHeight ?? 3),
                ModuleWidth = (float)(field.Properties?.ModuleWidth ?? 60),
                PrintCheckDigit = field.Properties?.PrintCheckDigit ?? false,
                RowColumnRatio = field.Properties?.RowColumnRatio ?? "1",
                StartChar = field.Properties?.StartChar ?? "",
                Truncate = field.Properties?.Truncate ?? false,
                UpsMode = Converters.ConvertUpsMode(field.Properties?.UpsMode ?? 0),
                WideNarrowRatio = field.Properties?.WideNarrowRatio ?? "2.5",
                Visuals = new BaseVisualSettings()
            };
        }

        public override bool Update(Field field, UpdateParamaters updateParameters)
        {
            var barcodeField = field as BarcodeField;

            // Equal values return false without touching the field, so callers can use the result
            // to tell whether anything changed.
            if (barcodeField.Value == updateParameters.Value)
            {
                return false;
            }

            // Only a differing value reaches this assignment, so true always means the field now
            // holds updateParameters.Value.
            barcodeField.Value = updateParameters.Value;
            return true;
        }
    }
}
