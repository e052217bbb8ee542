/*
 * Data shapes for summary tables and for the text of result numbers. A StepSummary holds one
 * step's SummaryItems; each item lists its fixed and step columns as key and heading pairs and its
 * rows as dictionaries from column key to SummaryCell, and each cell carries its text, an optional
 * numeric value and a style. ResultFormatter turns a double into text in fixed or scientific
 * notation, the choice that ApplicationSettings stores together with digit counts per data kind.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Brimerel.MIP.Platform.Domain
{
    public class SummaryCellStyle
    {
        public Color? ForegroundColor { get; set; }
        public Color? BackgroundColor { get; set; }
        public bool Strikethrough { get; set; }
        public bool Italic { get; set; }
    }

    /// <summary>A summary table cell: its text and, for a number, the value it shows.</summary>
    public class SummaryCell
    {
        public SummaryCell(string text) : this(text, new SummaryCellStyle())
        {
        }

        /// <summary>
        /// A text-only cell gets double.NaN as its Value, so it carries no number. The one-argument
        /// constructor also supplies a fresh default style.
        /// </summary>
        public SummaryCell(string text, SummaryCellStyle style) : this(text, double.NaN, style)
        {
        }

        public SummaryCell(string text, double value, SummaryCellStyle style)
        {
            Text = text;
            Value = value;
            Style = style;
        }

        public string Text { get; }
        public double Value { get; }
        public SummaryCellStyle Style { get; }
    }

    public enum SummaryItemType
    {
        ReplicateSummary,
        QualityControlSummary,
        StandardCurveSummary,
        DoseResponseSummary
    }

    /// <summary>
    /// One summary table: its fixed and step columns (key, heading) and its rows (key to cell).
    /// </summary>
    public class SummaryItem
    {
        /// <summary>
        /// The lists are stored as given, not copied, so later changes the caller makes to them
        /// show through in the item.
        /// </summary>
        public SummaryItem(SummaryItemType type, IList<Tuple<string, string>> fixedColumns, IList<Tuple<string, string>> stepColumns, IList<IDictionary<string, SummaryCell>> rows)
        {
            Type = type;
            FixedColumns = fixedColumns;
            StepColumns = stepColumns;
            Rows = rows;
        }

        public SummaryItemType Type { get; }
        public Guid RelatedId { get; set; }
        public string Name { get; set; }
        public IList<Tuple<string, string>> FixedColumns { get; set; }
        public IList<Tuple<string, string>> StepColumns { get; set; }
        public IList<IDictionary<string, SummaryCell>> Rows { get; set; }
    }

    /// <summary>The summary tables of one step.</summary>
    public class StepSummary
    {
        /// <summary>
        /// Items keeps the list it is given. The property cannot be reassigned, but the list itself
        /// can still be changed.
        /// </summary>
        public StepSummary(Guid stepId, IList<SummaryItem> items)
        {
            StepId = stepId;
            Items = items;
        }

        public Guid StepId { get; }
        public IList<SummaryItem> Items { get; }
    }

    public class ApplicationSettings
    {
        /// <summary>
        /// Holds an enum member's name as text rather than the enum value; the default is the name
        /// of Fixed.
        /// </summary>
        public string CalculatedDataNumberFormatType { get; set; } = nameof(Domain.CalculatedDataNumberFormatType.Fixed);
        /// <summary>
        /// Default digit counts are 3 for calculated and photometric data and 0 for fluorometric,
        /// TRF and luminescence data.
        /// </summary>
        public int CalculatedDataNumberFormat { get; set; } = 3;
        public int PhotometricDataNumberFormat { get; set; } = 3;
        public int FluorometricDataNumberFormat { get; set; } = 0;
        public int TrfDataNumberFormat { get; set; } = 0;
        public int LuminescenceDataNumberFormat { get; set; } = 0;
    }

    public enum CalculatedDataNumberFormatType
    {
        Fixed,
        Scientific
    }

    public enum MeasurementSuperTechnologyType
    {
        Alpha,
        Absorbance,
        Fluorescence,
        Luminescence
    }

    public static class ResultFormatter
    {
        /// <summary>
        /// Fixed: the given number of decimals; Scientific: the given number of mantissa decimals.
        /// </summary>
        public static string Format(double value, int digits, CalculatedDataNumberFormatType formatType)
        {
            // The format string is the letter plus the digit count. For example, digits 3 gives
            // F3, which turns 1.23456 into 1.235, and E3, which turns 12345.6 into 1.235E+004. The
            // current culture decides the decimal separator.
            return value.ToString((formatType == CalculatedDataNumberFormatType.Scientific ? "E" : "F") + digits);
        }
    }
}
