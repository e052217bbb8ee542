using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Calculations;
using Brimerel.MIP.Reader.Domain.Summary;
using Brimerel.MIP.Reader.ResultDataStructures;

namespace Brimerel.MIP.Reader.ApplicationServices.ResultSummary
{
    /// <summary>
    /// Creates a quality control summary.
    /// </summary>
    public class QualityControlSummaryCreator
    {
        #region Private Properties

        /// <summary>
        /// The quality-control table has no fixed columns, only these two step columns in this
        /// order.
        /// </summary>
        private static readonly IList<ColumnType> Columns =
            new List<ColumnType>
            {
                ColumnType.Rule,
                ColumnType.PassedText
            };

        private ISummaryCellStyleCreator _cellStyleCreator = new CellStyleCreator();

        #endregion Private Properties

        #region Public Methods

        /// <summary>
        /// Creates a quality control summary.
        /// </summary>
        /// <param name="calculation">performed qc calculation.</param>
        /// <returns>quality control summary.</returns>
        public IList<SummaryItem> CreateSummary(QualityControl calculation)
        {
            IList<Tuple<string, string>> fixedColumns = new List<Tuple<string, string>>();
            IList<Tuple<string, string>> stepColumns = CreateColumns();
            IList<IDictionary<string, SummaryCell>> rows = CreateSummaryRows(calculation);

            SummaryItem item = new SummaryItem(SummaryItemType.QualityControlSummary, fixedColumns, stepColumns, rows)
            {
                Name = calculation.Step.Name,
                RelatedId = calculation.Step.Id
            };

            return new List<SummaryItem> { item };
        }
        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Creates the columns.
        /// </summary>
        /// <returns>the columns.</returns>
        private IList<Tuple<string, string>> CreateColumns()
        {
            return Columns.Select(x => new Tuple<string, string>(x.ToString(), ResultSummaryUtilities.GetLocalizedColumn(x))).ToList();
        }

        /// <summary>
        /// Creates the summary rows.
        /// </summary>
        /// <param name="calculation">Calculation to get the summary rows from.</param>
        /// <returns>the summary rows.</returns>
        private IList<IDictionary<string, SummaryCell>> CreateSummaryRows(QualityControl calculation)
        {
            var summaryRows = new List<IDictionary<string, SummaryCell>>();

            // Result rows are grouped by rule, giving one summary row per distinct rule.
            var ruleResults = calculation.Item.ResultData.Cast<QualityControlResultRow>()
                .GroupBy(x => x.Rule);

            foreach (var ruleResult in ruleResults)
            {
                var row = CreateSummaryRow(ruleResult);
                if (row != null)
                {
                    summaryRows.Add(row);
                }
            }
            return summaryRows;
        }

        /// <summary>
        /// Creates a summary row for the result rows of one rule.
        /// </summary>
        /// <param name="ruleRows">Rows of one rule to create a summary row for.</param>
        /// <returns>Summary row.</returns>
        private IDictionary<string, SummaryCell> CreateSummaryRow(IEnumerable<QualityControlResultRow> ruleRows)
        {
            // A rule passes only if all of its rows pass; one failing row makes the whole rule
            // fail.
            var isRulePassed = ruleRows.All(x => x.Passed);
            // The representative row is one whose outcome equals the rule's overall outcome, so a
            // failed rule shows the text and style of its first failing row. Since each group has
            // at least one row, this is never null for groups from GroupBy.
            var resultRow = ruleRows.FirstOrDefault(x => isRulePassed == x.Passed);

            if (resultRow == null)
            {
                return null;
            }

            var row = new Dictionary<string, SummaryCell>();
            // The rule name and pass text share one style, taken from the representative row.
            var style = _cellStyleCreator.CreateStyle(resultRow);

            row[ColumnType.Rule.ToString()] = new SummaryCell(resultRow.Rule, style);
            row[ColumnType.PassedText.ToString()] = new SummaryCell(resultRow.Text, style);

            return row;
        }
        #endregion Private Methods
    }
}
