/*
 * Builds a one-item summary table for a dose response calculation, with one fixed column for the
 * sample group name and one column for each ED value of the calculation. CreateSummary builds the
 * column definitions first. It then walks the step's sample groups, and for each one
 * CreateSampleGroupSummary looks up that group's result rows in calculation.TargetRows by group id
 * and fills one row dictionary. Row keys must equal the column fields: the fixed key is the Group
 * enum name, and the ED keys come from CreateField, which both CreateStepColumns and AddEDSummary
 * call. A group or ED level without results still gets a cell, holding NaN.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Calculations;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.Domain.Summary;
using Brimerel.MIP.Reader.ResultDataStructures;
using PlatformResources = Brimerel.MIP.Platform.ApplicationServices.Resources.ApplicationServices;

namespace Brimerel.MIP.Reader.ApplicationServices.ResultSummary
{
    /// <summary>
    /// Creates a dose response summary.
    /// </summary>
    public class DoseResponseSummaryCreator
    {
        #region Private Properties

        /// <summary>
        /// The Group column type supplies both the fixed column's key (its enum name) and its
        /// localized header, and AddFixedSummary writes the cell under that same key.
        /// </summary>
        private static readonly ColumnType FixedColumn = ColumnType.Group;
        /// <summary>
        /// Formats every ED cell, including the NaN cells written when no result exists.
        /// </summary>
        private SummaryValueFormatter _valueFormatter;
        /// <summary>
        /// Only used for ED cells that have a matching result row; all other cells get a default
        /// SummaryCellStyle.
        /// </summary>
        private ISummaryCellStyleCreator _cellStyleCreator = new CellStyleCreator();

        #endregion Private Properties

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DoseResponseSummaryCreator"/> class.
        /// </summary>
        /// <param name="valueFormatter">Formatter for the summary values.</param>
        public DoseResponseSummaryCreator(SummaryValueFormatter valueFormatter)
        {
            _valueFormatter = valueFormatter;
        }

        #endregion Constructor

        #region Public Methods

        /// <summary>
        /// Creates a dose response summary.
        /// </summary>
        /// <param name="calculation">performed calculation.</param>
        /// <returns>dose response summary.</returns>
        public IList<SummaryItem> CreateSummary(DoseResponse calculation)
        {
            // The step is read as a DoseResponseStep to reach its sample groups, while the item
            // name is taken from the base Step.
            var step = calculation.Step as DoseResponseStep;
            var summaryItem = new List<SummaryItem>();
            var fixedColumns = CreateFixedColumns();
            // Columns come from calculation.EDValues, and every row later iterates the same
            // EDValues, so each row has one cell per step column.
            var stepColumns = CreateStepColumns(calculation);
            IList<IDictionary<string, SummaryCell>> rows = new List<IDictionary<string, SummaryCell>>();

            // One row per sample group, in the order the step lists them.
            foreach (var sampleGroup in step.SampleGroups)
            {
                CreateSampleGroupSummary(sampleGroup, calculation, ref rows);
            }

            // The returned list always holds exactly this single item.
            var item = new DoseResponseSummaryItem(calculation, fixedColumns, stepColumns, rows) { Name = calculation.Step.Name };
            summaryItem.Add(item);
            return summaryItem;
        }
        private void CreateSampleGroupSummary(
            SampleGroup sampleGroup,
            DoseResponse calculation,
            ref IList<IDictionary<string, SummaryCell>> rows)
        {
            // When TryGetValue finds no entry for the group, results stays null and AddEDSummary
            // fills every ED cell of this row with NaN.
            calculation.TargetRows.TryGetValue(sampleGroup.Id, out List<DoseResponseResultRow> results);
            var row = new Dictionary<string, SummaryCell>();

            // The group-name cell is written first, then one cell per ED value.
            AddFixedSummary(sampleGroup, ref row);
            foreach (var edValue in calculation.EDValues)
            {
                AddEDSummary(edValue, results, ref row);
            }
            rows.Add(row);
        }
        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Creates the fixed columns.
        /// </summary>
        /// <returns>The fixed columns.</returns>
        private IList<Tuple<string, string>> CreateFixedColumns()
        {
            var column = new Tuple<string, string>(FixedColumn.ToString(), ResultSummaryUtilities.GetLocalizedColumn(FixedColumn));

            return new List<Tuple<string, string>> { column };
        }

        private void AddFixedSummary(SampleGroup sampleGroup, ref Dictionary<string, SummaryCell> row)
        {
            var field = FixedColumn.ToString();
            var value = sampleGroup.Name;
            row[field] = new SummaryCell(value);
        }
        private IList<Tuple<string, string>> CreateStepColumns(DoseResponse calculation)
        {
            var columns = new List<Tuple<string, string>>();
            foreach (var edValue in calculation.EDValues)
            {
                columns.Add(new Tuple<string, string>(CreateField(edValue), CreateHeader(edValue)));
            }
            return columns;
        }

        private void AddEDSummary(EDValue edValue, IList<DoseResponseResultRow> results, ref Dictionary<string, SummaryCell> row)
        {
            var field = CreateField(edValue);

            if (results != null)
            {
                // Takes the first result whose EDLevelId matches this ED value; any later rows
                // with the same id are ignored.
                var edValueResult = results.FirstOrDefault(x => x.EDLevelId == edValue.Id);
                // With no matching row the value becomes NaN, so the cell still exists and keeps
                // the column aligned.
                var value = edValueResult?.GetValue(ResultField.Value) ?? double.NaN;

                var formattedValue = _valueFormatter.Format(value, StepType.DoseResponse);
                // A matching result row decides the style; without one the default style is used.
                var style = edValueResult != null ? _cellStyleCreator.CreateStyle(edValueResult) : new SummaryCellStyle();
                row[field] = new SummaryCell(formattedValue, value, style);
            }
            else
            {
                // The whole group had no results, so the cell is built the same way as an
                // unmatched ED level: formatted NaN, NaN value, default style.
                row[field] = new SummaryCell(_valueFormatter.Format(double.NaN, StepType.DoseResponse), double.NaN, new SummaryCellStyle());
            }
        }

        private string CreateField(EDValue ed)
        {
            // Used both for the column definition and for every row cell key, so changing this
            // format changes both together.
            return ed.Id.ToString("D");
        }

        private string CreateHeader(EDValue ed)
        {
            // Inserts the ED value into the localized effective-dose pattern through
            // string.Format, e.g. a value of 50 replaces the pattern's {0} placeholder.
            return string.Format(PlatformResources.SummaryColumnEffectiveDose, ed.Value);
        }

        #endregion Private Methods
    }
}
