/*
 * Turns a standard curve calculation into one summary table per sample group. Each table has two
 * fixed columns (plate and aliquot) and five curve columns, and has one row per average standard
 * row. Columns are (key, localized header) pairs whose keys are the ColumnType names, and each row
 * dictionary uses those same keys, so headers and cells line up by name. Numbers are formatted
 * through the injected SummaryValueFormatter for the StandardCurve step type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Calculations;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.Domain.Summary;
using Brimerel.MIP.Reader.ResultDataStructures;

namespace Brimerel.MIP.Reader.ApplicationServices.ResultSummary
{
    public class StandardCurveSummaryCreator
    {
        /// <summary>
        /// Identifying columns, listed before the calculated step columns.
        /// </summary>
        private static readonly IList<ColumnType> FixedColumns = new List<ColumnType>
            {
                ColumnType.Plate,
                ColumnType.Aliquot
            };

        /// <summary>
        /// Order here is the display order of the calculated columns; CTAmount is the only one
        /// whose header gets a unit suffix.
        /// </summary>
        private static readonly IList<ColumnType> StepColumns = new List<ColumnType>
         {
            ColumnType.CTAmount,
            ColumnType.CTAverage,
            ColumnType.CTRSD,
            ColumnType.CTFittedValue,
            ColumnType.CTResidual,
        };

        private SummaryValueFormatter _valueFormatter;

        /// <summary>
        /// The plain creator is used, so extrapolated standards are not shown in italics in this
        /// summary.
        /// </summary>
        private ISummaryCellStyleCreator _cellStyleCreator = new CellStyleCreator();

        public StandardCurveSummaryCreator(SummaryValueFormatter valueFormatter)
        {
            _valueFormatter = valueFormatter;
        }

        public IList<SummaryItem> CreateSummary(StandardCurve calculation)
        {
            var standardCurveSummaryItems = new List<SummaryItem>();
            foreach (var sampleGroup in calculation.StandardRows.Keys)
            {
                var summaryRow = CreateSampleGroupSummary(calculation, sampleGroup);
                if (summaryRow != null)
                {
                    standardCurveSummaryItems.Add(summaryRow);
                }
            }
            // Groups that produce no rows are dropped, and the rest are sorted by their "step -
            // group" name.
            return standardCurveSummaryItems.OrderBy(x => x.Name).ToList();
        }

        public SummaryItem CreateSampleGroupSummary(StandardCurve calculation, Guid sampleGroup)
        {
            var fixedColumns = CreateColumns(calculation, sampleGroup, FixedColumns);
            var stepColumns = CreateColumns(calculation, sampleGroup, StepColumns);
            var summaryRows = CreateSummaryRows(calculation, sampleGroup);
            // A group with no average standard rows gets no summary item at all.
            if (summaryRows == null || summaryRows.Count == 0)
            {
                return null;
            }

            // If the group id is not found among the step's sample groups, the name ends in "Step
            // - " with an empty group part.
            var currentSampleGroup = (calculation.Step as StandardCurveStep).SampleGroups.FirstOrDefault(x => x.Id == sampleGroup);
            var summaryItem = new StandardCurveSummaryItem(calculation, sampleGroup, fixedColumns, stepColumns, summaryRows)
                {
                    Name = string.Format("{0} - {1}", calculation.Step.Name, currentSampleGroup != null ? currentSampleGroup.Name : string.Empty)
                };
            return summaryItem;
        }

        private IList<Tuple<string, string>> CreateColumns(StandardCurve calculation, Guid sampleGroup, IList<ColumnType> columns)
        {
            // Each tuple pairs the ColumnType name, used as the cell key in CreateSummaryRow, with
            // the text shown as the header.
            return columns.Select(x => new Tuple<string, string>(x.ToString(), GetLocalizedColumn(x, calculation, sampleGroup))).ToList();
        }

        private string GetLocalizedColumn(ColumnType column, StandardCurve calculation, Guid sampleGroup)
        {
            var result = ResultSummaryUtilities.GetLocalizedColumn(column);
            if (column == ColumnType.CTAmount)
            {
                // For example, if every standard uses unit "ng/ml", the header becomes the
                // localized CTAmount text followed by " [ng/ml]". If no unit applies, only a
                // trailing space is appended.
                result += string.Format(" {0}", GetSampleUnit(calculation, sampleGroup));
            }
            return result;
        }

        private string GetSampleUnit(StandardCurve calculation, Guid sampleGroup)
        {
            var standardSamples = GetStandardAverages(calculation, sampleGroup).Select(x => x.Sample);
            var firstSample = standardSamples.FirstOrDefault();
            if (firstSample == null)
            {
                return string.Empty;
            }

            var firstSampleUnit = firstSample.Unit;
            // A unit is shown only when all average standards share one non-empty unit. Mixed
            // units or a missing unit yield an empty string.
            if (standardSamples.Any(x => x.Unit != firstSampleUnit) || string.IsNullOrEmpty(firstSampleUnit))
            {
                return string.Empty;
            }

            return string.Format("[{0}]", firstSampleUnit);
        }

        private List<CurveFitAverageRow> GetStandardAverages(StandardCurve calculation, Guid sampleGroup)
        {
            List<CurveFitResultRow> standardRows;
            if (!calculation.StandardRows.TryGetValue(sampleGroup, out standardRows))
            {
                return new List<CurveFitAverageRow>();
            }
            // Keeps only Average rows and sorts them by sample name, with rows lacking a sample
            // sorted as an empty name and therefore first. An unknown group yields an empty list
            // instead of an error.
            return standardRows.Where(r => r.RowType == CurveFitRowType.Average).Cast<CurveFitAverageRow>().OrderBy(s => s.Sample != null ? s.Sample.Name : string.Empty).ToList();
        }

        private IList<IDictionary<string, SummaryCell>> CreateSummaryRows(StandardCurve calculation, Guid sampleGroup)
        {
            var standardAverages = GetStandardAverages(calculation, sampleGroup);
            var standardSummaryRows = new List<IDictionary<string, SummaryCell>>();
            foreach (var standardAverage in standardAverages)
            {
                var standardRow = CreateSummaryRow(standardAverage);
                if (standardRow != null)
                {
                    standardSummaryRows.Add(standardRow);
                }
            }
            return standardSummaryRows;
        }

        /// <summary>
        /// Dictionary keys must match the tuple keys from CreateColumns; one style object is shared
        /// by every cell in the row.
        /// </summary>
        private IDictionary<string, SummaryCell> CreateSummaryRow(CurveFitAverageRow standardRow)
        {
            var cellStyle = _cellStyleCreator.CreateStyle(standardRow);
            var dictionary = new Dictionary<string, SummaryCell>();
            // A missing plate or sample shows as an empty cell instead of failing.
            dictionary[ColumnType.Plate.ToString()] = standardRow.Plate != null ? CreateCell(standardRow.Plate.Name, cellStyle) : CreateCell(string.Empty, cellStyle);
            dictionary[ColumnType.Aliquot.ToString()] = standardRow.Sample != null ? CreateCell(standardRow.Sample.Name, cellStyle) : CreateCell(string.Empty, cellStyle);
            dictionary[ColumnType.CTAmount.ToString()] = CreateCell(standardRow.Concentration, cellStyle);
            dictionary[ColumnType.CTAverage.ToString()] = CreateCell(standardRow.AVG, cellStyle);
            dictionary[ColumnType.CTRSD.ToString()] = CreateCell(standardRow.CV, cellStyle);
            dictionary[ColumnType.CTFittedValue.ToString()] = CreateCell(standardRow.FittedSignal, cellStyle);
            dictionary[ColumnType.CTResidual.ToString()] = CreateCell(standardRow.Residual, cellStyle);
            return dictionary;
        }

        private SummaryCell CreateCell(double value, SummaryCellStyle cellStyle)
        {
            // Numeric cells carry both the formatted text and the raw double.
            return new SummaryCell(FormatValue(value), value, cellStyle);
        }

        private SummaryCell CreateCell(string value, SummaryCellStyle cellStyle)
        {
            // Null text is stored as an empty string.
            return new SummaryCell(value ?? string.Empty, cellStyle);
        }

        private string FormatValue(double value)
        {
            return _valueFormatter.Format(value, StepType.StandardCurve);
        }
    }
}
