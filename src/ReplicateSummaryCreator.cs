/*
 * Builds one replicate summary table for a single sample group from a list of calculations. For
 * each calculation that has a step and a matching data adder, it keeps only the result rows tied
 * to the sample group and fetches a table row for each from a shared row repository. It fills the
 * four fixed columns on that row, and the adder adds the step's own cells and column headers. Step
 * columns are gathered per step id, then laid out in a depth-first walk of the protocol's
 * result-step tree. No matching rows gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.ApplicationServices.ResultSummary;
using Brimerel.MIP.Reader.Domain.Summary;
using Brimerel.MIP.Reader.ResultDataStructures;

namespace Brimerel.MIP.Reader.ApplicationServices
{
    public class ReplicateSummaryCreator
    {
        /// <summary>
        /// Built from the formatter in the constructor; when it yields no adder for a calculation,
        /// that calculation is skipped entirely.
        /// </summary>
        private readonly ReplicateDataAdderFactory _adderFactory;
        /// <summary>
        /// Instance state shared by every call; it is cleared at the start of each summary so rows
        /// from an earlier sample group do not carry over.
        /// </summary>
        private readonly ReplicateRowRepository _rowRepository = new ReplicateRowRepository();
        /// <summary>
        /// Fixed columns in display order; each enum value's ToString() is both the header key and
        /// the row cell key.
        /// </summary>
        private static readonly List<ColumnType> FixedColumns = new List<ColumnType> {ColumnType.PlateId, ColumnType.WellPosition, ColumnType.MeasurementId, ColumnType.SampleId};

        public ReplicateSummaryCreator(SummaryValueFormatter valueFormatter)
        {
            _adderFactory = new ReplicateDataAdderFactory(valueFormatter);
        }

        /// <summary>
        /// Returns null when no calculation produced a row; otherwise both header lists pass
        /// through ResultSummaryUtilities.CleanUpColumns and the item is linked to the sample group
        /// id.
        /// </summary>
        public SummaryItem CreateSummary(IList<ICalculation> calculations, SampleGroup sampleGroup, Session session)
        {
            IList<Tuple<string, string>> fixedColumns;
            IList<Tuple<string, string>> stepColumns;
            IList<IDictionary<string, SummaryCell>> rows;

            CreateSummary(calculations.ToList(), sampleGroup, session, out fixedColumns, out stepColumns, out rows);
            if (rows.Count == 0)
            {
                return null;
            }
            fixedColumns = ResultSummaryUtilities.CleanUpColumns(fixedColumns);
            stepColumns = ResultSummaryUtilities.CleanUpColumns(stepColumns);
            return new SummaryItem(SummaryItemType.ReplicateSummary, fixedColumns, stepColumns, rows) {RelatedId = sampleGroup.Id};
        }

        /// <summary>
        /// Always returns true; the caller ignores the result and uses only the out lists.
        /// </summary>
        private bool CreateSummary(IList<ICalculation> calculations, SampleGroup sampleGroup, Session session, out IList<Tuple<string, string>> fixedColumns, out IList<Tuple<string, string>> stepColumns, out IList<IDictionary<string, SummaryCell>> rows)
        {
            // reset in case this is used multiple times
            _rowRepository.Clear();

            fixedColumns = new List<Tuple<string, string>>();
            var stepColumnMap = new Dictionary<Guid, IDictionary<string, string>>();

            foreach (var calculation in calculations)
            {
                // fixedColumns is shared across calculations, so its headers are written by
                // whichever row is processed first.
                CreateSummaryForCalculation(calculation, sampleGroup, session.PlateLayout, ref fixedColumns, ref stepColumnMap);
            }

            stepColumns = SortStepColumns(stepColumnMap, session);
            rows = _rowRepository.Rows.ToList();

            return true;
        }

        /// <summary>
        /// Returns false and records nothing when the step or adder is missing; a calculation with
        /// no matching rows still records an empty column set for its step.
        /// </summary>
        private bool CreateSummaryForCalculation(ICalculation calculation, SampleGroup sampleGroup, PlateLayout plateLayout, ref IList<Tuple<string, string>> fixedColumns, ref Dictionary<Guid, IDictionary<string, string>> stepColumnMap)
        {
            var step = calculation.Step;
            if (step == null)
            {
                return false;
            }
            IDictionary<string, string> stepColumns = new Dictionary<string, string>();
            var dataAdder = _adderFactory.GetDataAdder(calculation);
            if (dataAdder == null)
            {
                return false;
            }

            // A result row qualifies when any of its sample groups has this group's id.
            var filteredResults = calculation.Item.ResultData.Where(x => x.SampleGroups.Any(y => y.Id == sampleGroup.Id));
            foreach (var resultRow in filteredResults)
            {
                var row = _rowRepository.GetRow(resultRow, plateLayout);
                if (row != null)
                {
                    AddFixedSummary(resultRow, sampleGroup, ref fixedColumns, ref row);
                    dataAdder.AddData(calculation, resultRow, ref stepColumns, ref row);
                }
            }
            // Keyed by step id, so a later calculation with the same step replaces the earlier
            // one's column set.
            stepColumnMap[step.Id] = stepColumns;
            return true;
        }

        private void AddFixedSummary(ResultRow result, SampleGroup sampleGroup, ref IList<Tuple<string, string>> fixedColumns, ref IDictionary<string, SummaryCell> row)
        {
            // Captured once before the loop: if the list was empty on entry, all four headers are
            // added in this call; later calls only fill cells.
            bool fixedColumnsIsEmpty = fixedColumns.Count == 0;

            foreach (var fixedColumn in FixedColumns)
            {
                var key = fixedColumn.ToString();

                if (fixedColumnsIsEmpty)
                {
                    var col = new Tuple<string, string>(key, ResultSummaryUtilities.GetLocalizedColumn(fixedColumn));
                    fixedColumns.Add(col);
                }

                // An existing cell is kept, so a row that already has a fixed value keeps the
                // first one written.
                if (!row.ContainsKey(key))
                {
                    var rowValue = ResultSummaryUtilities.GetFixedRowValue(result, fixedColumn, sampleGroup);
                    row[key] = new SummaryCell(rowValue);
                }
            }
        }

        /// <summary>
        /// Step ids come in tree order; steps with no entry in the map are skipped, and each step's
        /// columns are sorted by key, e.g. keys "b","a" become "a","b".
        /// </summary>
        private IList<Tuple<string, string>> SortStepColumns(Dictionary<Guid, IDictionary<string, string>> stepColumnMap, Session session)
        {
            var stepColumns = new List<Tuple<string, string>>();
            foreach (Guid id in FlattenSteps(session))
            {
                IDictionary<string, string> dictionary;
                stepColumnMap.TryGetValue(id, out dictionary);
                if (dictionary != null)
                {
                    var sortedEnumerable = dictionary.OrderBy(x => x.Key).Select(x => new Tuple<string, string>(x.Key, x.Value));
                    stepColumns.AddRange(sortedEnumerable);
                }
            }
            return stepColumns;
        }

        /// <summary>
        /// Produces a pre-order list of step ids over all roots of the result tree.
        /// </summary>
        private List<Guid> FlattenSteps(Session session)
        {
            // this need to create a tree based on the result steps
            var tree = TreeHelper.CreateResultTree(session.Protocol.ProtocolSteps, session.Protocol.ResultSteps);

            var steps = new List<Guid>();
            foreach (Node<Step> rootNode in tree.Roots)
            {
                AddStepIdsRecursively(rootNode, steps);
            }
            return steps;
        }

        private void AddStepIdsRecursively(Node<Step> node, List<Guid> ids)
        {
            // The parent id is added before its children, so a step's columns precede those of its
            // sub-steps.
            ids.Add(node.Id);
            foreach (Node<Step> childNode in node.Childs)
            {
                AddStepIdsRecursively(childNode, ids);
            }
        }
    }
}
