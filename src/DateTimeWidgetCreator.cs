/*
 * Converts a PDF date/time field to a DateTimeWidget and parses incoming text back into the field.
 * CreateSpecific serializes the stored DateTimeValue with a fixed pattern chosen by the field
 * format, and flags a default DateTime as not valid. Update parses with an exact pattern per
 * format. On success it sets DateTimeValue; otherwise it stores the raw text through Value, so
 * unparsable entries still reach the field.
 */
using System;
using System.Globalization;

using CaldaTra.Widgets.Util;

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
    public class DateTimeWidgetCreator : WidgetCreator
    {
        /// <summary>
        /// default(DateTime) is midnight of year 1. A field holding exactly this value is reported
        /// with IsValueValid false.
        /// </summary>
        private static readonly DateTime defaultDateTime = default(DateTime);

        public override BaseWidget CreateSpecific(Page page, Widget widget)
        {
            var field = widget.Field as DateTimeField;
            string datetimeValue;
            // Date uses "yyyy-MM-dd" and Time uses "HH:mm:ss". DateTime and any unlisted format
            // use the "R" pattern, which is the RFC 1123 form with weekday, day, month name, year,
            // time and GMT.
            switch (field.Format)
            {
                case DateTimeFormat.Date:
                    datetimeValue = field.DateTimeValue.ToString("yyyy-MM-dd");
                    break;
                case DateTimeFormat.Time:
                    datetimeValue = field.DateTimeValue.ToString("HH:mm:ss");
                    break;
                case DateTimeFormat.DateTime:
                default:
                    datetimeValue = field.DateTimeValue.ToString("R");
                    break;
            }

            return new DateTimeWidget
            {
                Name = field.FullName,
                Value = datetimeValue,
                FormattedValue = field.FormattedValue,
                IsValueValid = field.DateTimeValue != defaultDateTime,
                Format = Converters.ConvertDateTimeFormat(field.Format),
                Tooltip = field.ToolTip,
                MaxCharacters = field.MaxLength,
                Comb = field.Comb,
                Visuals = new BaseVisualSettings()
            };
        }

        public override bool Update(Field field, UpdateParamaters updateParameters)
        {
            var dateTimeField = field as DateTimeField;

            DateTime? dateTime = null;
            try
            {
                // The pattern expected here depends on the format: date-only text, hours and
                // minutes for Time, or a 'T'-joined date and time otherwise. Text such as
                // "14:30:00" fails the Time pattern "HH:mm".
                switch (dateTimeField.Format)
                {
                    case DateTimeFormat.Date:
                        if (DateTime.TryParseExact(updateParameters.Value, "yyyy-MM-dd", null, DateTimeStyles.None, out var date))
                        {
                            dateTime = date;
                        }
                        break;
                    case DateTimeFormat.Time:
                        // A parsed time-only string gets the current date as its date part. The
                        // comparison below therefore also compares dates.
                        if (DateTime.TryParseExact(updateParameters.Value, "HH:mm", null, DateTimeStyles.None, out var time))
                        {
                            dateTime = time;
                        }
                        break;
                    default:
                        if (DateTime.TryParseExact(updateParameters.Value, "yyyy-MM-dd'T'HH:mm", null, DateTimeStyles.None, out var dateTime_parsed))
                        {
                            dateTime = dateTime_parsed;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception raised while parsing is logged and reported as no change.
                Serilog.Log.Error("Error parsing datetime value: {0}", ex.Message);
                return false;
            }
                
            // Unparsable text is stored as the raw string when it differs from the current Value;
            // identical text returns false.
            if (!dateTime.HasValue)
            {
                return dateTimeField.Value != updateParameters.Value ? AssignValueAndReturnTrue(dateTimeField, updateParameters.Value) : false;
            }
                
            // Parsed values are compared as DateTime, so differently formatted text for the same
            // moment counts as unchanged.
            bool valueChanged = dateTimeField.DateTimeValue != dateTime.Value;
            if (valueChanged)
            {
                dateTimeField.DateTimeValue = dateTime.Value;
            }

            return valueChanged;
        }
    }
}
