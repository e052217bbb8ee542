/*
 * Maps result fields, column types and technology types to localized header text from the platform
 * resources, reads the text of fixed row cells from a result row, and filters summary columns.
 * Every mapping returns an empty string for values it does not handle. CleanUpColumns later drops
 * each column whose header (Item2) is null or empty, so a column type without localized text
 * disappears from an item's FixedColumns and StepColumns. Several column types share one header,
 * for example CV and CTRSD both give the CV text. Well text is built from the row's well
 * coordinates and the Y well count of its plate's template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain.Summary;
using Brimerel.MIP.Reader.ResultDataStructures;
using PlatformResources = Brimerel.MIP.Platform.ApplicationServices.Resources.ApplicationServices;

namespace Brimerel.MIP.Reader.ApplicationServices.ResultSummary
{

    /// <summary>
    /// a class for result class and summary helpers.
    /// </summary>
    public static class ResultSummaryUtilities
    {
        #region Public Methods

        /// <summary>
        /// Gets the localized suffix.
        /// </summary>
        /// <param name="resultField">The result field.</param>
        /// <returns>The suffix.</returns>
        public static string GetLocalizedSuffix(ResultField resultField)
        {
            // Only six fields have a suffix, e.g. Mean gives the Avg text; any other field, such
            // as Value, gives an empty string.
            switch (resultField)
            {
                case ResultField.Mean:
                    return PlatformResources.SummaryColumnAvg;
                case ResultField.Sd:
                    return PlatformResources.SummaryColumnSD;
                case ResultField.Cv:
                    return PlatformResources.SummaryColumnCV;
                case ResultField.FittedConcentration:
                    return PlatformResources.SummaryColumnFittedConcentration;
                case ResultField.CalculatedConcentration:
                    return PlatformResources.SummaryColumnCalculatedConcentration;
                case ResultField.CorrectedAbs:
                    return PlatformResources.SummaryColumnCorrectedAbs;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Gets the localized column.
        /// </summary>
        /// <param name="columnType">The column type.</param>
        /// <returns>The localized column.</returns>
        public static string GetLocalizedColumn(ColumnType columnType)
        {
            // Related types share one header: Plate and PlateId, Well and WellPosition, Sample,
            // SampleId and Aliquot, and each CT type with its non-CT counterpart. Any type not
            // listed returns an empty header, and CleanUpColumns then removes that column.
            switch (columnType)
            {
                case ColumnType.Plate:
                case ColumnType.PlateId:
                    return PlatformResources.SummaryColumnPlate;
                case ColumnType.Well:
                case ColumnType.WellPosition:
                    return PlatformResources.SummaryColumnWell;
                case ColumnType.Group:
                    return PlatformResources.SummaryColumnGroup;
                case ColumnType.Sample:
                case ColumnType.SampleId:
                case ColumnType.Aliquot:
                    return PlatformResources.SummaryColumnSample;
                case ColumnType.Rule:
                    return PlatformResources.SummaryColumnRule;
                case ColumnType.PassedText:
                    return PlatformResources.SummaryColumnPassedText;
                case ColumnType.Concentration:
                case ColumnType.CTAmount:
                    return PlatformResources.SummaryColumnConcentration;
                case ColumnType.AverageSignal:
                case ColumnType.CTAverage:
                    return PlatformResources.SummaryColumnAverageSignal;
                case ColumnType.CV:
                case ColumnType.CTRSD:
                    return PlatformResources.SummaryColumnCV;
                case ColumnType.FittedSignal:
                case ColumnType.CTFittedValue:
                    return PlatformResources.SummaryColumnFittedSignal;
                case ColumnType.Residual:
                case ColumnType.CTResidual:
                    return PlatformResources.SummaryColumnResidual;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Gets the localized technology type.
        /// </summary>
        /// <param name="techType">Type of the tech.</param>
        /// <returns>The localized string.</returns>
        public static string GetLocalizedTechnologyType(MeasurementSuperTechnologyType techType)
        {
            // Only four technology types have a localized label; any other type gives an empty
            // string.
            switch (techType)
            {
                case MeasurementSuperTechnologyType.Alpha:
                    return PlatformResources.SummaryColumnTechnologyTypeAlpha;
                case MeasurementSuperTechnologyType.Absorbance:
                    return PlatformResources.SummaryColumnTechnologyTypeAbs;
                case MeasurementSuperTechnologyType.Fluorescence:
                    return PlatformResources.SummaryColumnTechnologyTypeRFU;
                case MeasurementSuperTechnologyType.Luminescence:
                    return PlatformResources.SummaryColumnTechnologyTypeRLU;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Gets the fixed row value.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <param name="columnType">Type of the column.</param>
        /// <param name="sampleGroup">The sample group.</param>
        /// <returns>The string value.</returns>
        public static string GetFixedRowValue(ResultRow result, ColumnType columnType, SampleGroup sampleGroup)
        {
            // Each case returns an empty string instead of null when the referenced object is
            // missing, so callers always receive text.
            switch (columnType)
            {
                case ColumnType.Plate:
                case ColumnType.PlateId:
                    return result.Plate == null ? string.Empty : result.Plate.Name;
                case ColumnType.Well:
                case ColumnType.WellPosition:
                    return GetWellDescription(result);
                case ColumnType.Group:
                    // The name is taken from the row's own group list, using the first group with
                    // the same id as sampleGroup. The result is empty when the row has no groups
                    // or none match. sampleGroup is only dereferenced when the row's group list is
                    // not null.
                    return (result.SampleGroups != null && result.SampleGroups.Any(x => x.Id == sampleGroup.Id)) ? result.SampleGroups.First(x => x.Id == sampleGroup.Id).Name : string.Empty;
                case ColumnType.Sample:
                case ColumnType.SampleId:
                    return result.Sample == null ? string.Empty : result.Sample.Name;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Adds the line break.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <returns>The string with line break.</returns>
        public static string AddLineBreak(this string str)
        {
            // Appends CRLF only to non-empty text, e.g. "A" becomes "A\r\n"; null and "" are
            // returned unchanged.
            return !string.IsNullOrEmpty(str) ? str + "\r\n" : str;
        }

        /// <summary>
        /// Cleans up the columns.
        /// </summary>
        /// <param name="summary">The step summary.</param>
        public static void CleanUpColumns(this StepSummary summary)
        {
            // Filters the fixed and step columns of each item in the summary.
            foreach (var item in summary.Items)
            {
                item.CleanUpColumns();
            }
        }

        /// <summary>
        /// Cleans up the columns.
        /// </summary>
        /// <param name="item">The summary item.</param>
        public static void CleanUpColumns(this SummaryItem item)
        {
            // Both lists are replaced by newly built filtered lists, and the item's rows are left
            // as they are.
            item.FixedColumns = item.FixedColumns.CleanUpColumns();
            item.StepColumns = item.StepColumns.CleanUpColumns();
        }

        /// <summary>
        /// Cleans up the columns.
        /// </summary>
        /// <param name="columns">The columns.</param>
        /// <returns>The columns.</returns>
        public static IList<Tuple<string, string>> CleanUpColumns(this IList<Tuple<string, string>> columns)
        {
            // Keeps, in their original order, only the columns whose header (Item2) is non-empty;
            // the key in Item1 is not checked. For example, [(Group, "Group"), (X, "")] becomes
            // [(Group, "Group")].
            return columns.Where(x => !string.IsNullOrEmpty(x.Item2)).ToList();
        }
        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Gets the well description.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns>The well description.</returns>
        private static string GetWellDescription(ResultRow result)
        {
            var well = result.Well;
            var plate = result.Plate;
            // The null-conditional access lets a missing plate fall into the same empty-result
            // check as a missing template.
            var template = plate?.PlateTemplate;

            // A row with no well, no plate, or a plate without a template gives an empty well
            // description.
            if (well == null || template == null)
            {
                return string.Empty;
            }

            // The address is built from the well's Y location, the template's Y well count and the
            // well's X location.
            return CommonHelpers.GetWellAddress(well.WellLocationY, template.WellCountY, well.WellLocationX);
        }

        #endregion Private Methods

    }
}
