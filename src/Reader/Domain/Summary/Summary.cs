/*
 * Holds a session's summary tables and reorders their rows for display. SummaryResponse pairs the
 * replicate tables with the step summaries, and SortSummaryRows walks both kinds, replacing each
 * table's Rows with a list sorted on one column key. The two SummaryItem subclasses tie a table to
 * its calculation and set RelatedId: a standard curve table to a sample group, a dose-response
 * table to its step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Calculations;

namespace Brimerel.MIP.Reader.Domain.Summary
{
    /// <summary>A session's summary: a replicate table per sample group, then the step summaries.</summary>
    public class SummaryResponse
    {
        public SummaryResponse() : this(new List<SummaryItem>(), new List<StepSummary>())
        {
        }

        public SummaryResponse(IList<SummaryItem> replicateSummaries, IList<StepSummary> stepSummaries)
        {
            ReplicateSummaries = replicateSummaries;
            StepSummaries = stepSummaries;
        }

        public IList<SummaryItem> ReplicateSummaries { get; }
        public IList<StepSummary> StepSummaries { get; }
    }

    /// <summary>How the summary tables are shown: the rows sorted by one column.</summary>
    public class SummaryLayout
    {
        public string SortColumn { get; set; }
        public bool Descending { get; set; }

        /// <summary>
        /// Sorts the rows of every summary table by the sort column: by value where both cells
        /// hold a number, else by text; rows without the column come first.
        /// </summary>
        public void SortSummaryRows(ref SummaryResponse summary)
        {
            // A null cell counts as 0 and a present one as 1, so in ascending order a row lacking
            // the column sorts first; if either value is NaN the pair falls back to ordinal text
            // order, so 2.5 against NaN compares their Text while 2.5 against 10 compares the
            // numbers.
            var comparer = Comparer<SummaryCell>.Create((a, b) =>
                a == null || b == null ? (a == null ? 0 : 1) - (b == null ? 0 : 1)
                : double.IsNaN(a.Value) || double.IsNaN(b.Value) ? string.CompareOrdinal(a.Text, b.Text) : a.Value.CompareTo(b.Value));
            foreach (var item in summary.ReplicateSummaries.Concat(summary.StepSummaries.SelectMany(s => s.Items)))
            {
                Func<IDictionary<string, SummaryCell>, SummaryCell> cell = row => row.TryGetValue(SortColumn, out var c) ? c : null;
                // OrderByDescending reverses the whole comparer, so with Descending set the rows
                // lacking the column end up last; both LINQ sorts are stable, so rows with equal
                // cells keep their earlier order, and the sorted list replaces Rows on each item
                // in place.
                item.Rows = (Descending ? item.Rows.OrderByDescending(cell, comparer) : item.Rows.OrderBy(cell, comparer)).ToList();
            }
        }
    }

    public enum ColumnType
    {
        Plate,
        Well,
        Group,
        Sample,
        Rule,
        PassedText,
        Concentration,
        AverageSignal,
        CV,
        FittedSignal,
        Residual,
        PlateId,
        WellPosition,
        MeasurementId,
        SampleId,
        Aliquot,
        CTAmount,
        CTAverage,
        CTRSD,
        CTFittedValue,
        CTResidual
    }

    public class StandardCurveSummaryItem : SummaryItem
    {
        public StandardCurveSummaryItem(StandardCurve calculation, Guid sampleGroupId, IList<Tuple<string, string>> fixedColumns, IList<Tuple<string, string>> stepColumns, IList<IDictionary<string, SummaryCell>> rows)
            : base(SummaryItemType.StandardCurveSummary, fixedColumns, stepColumns, rows)
        {
            Calculation = calculation;
            RelatedId = sampleGroupId;
        }

        public StandardCurve Calculation { get; }
    }

    public class DoseResponseSummaryItem : SummaryItem
    {
        public DoseResponseSummaryItem(DoseResponse calculation, IList<Tuple<string, string>> fixedColumns, IList<Tuple<string, string>> stepColumns, IList<IDictionary<string, SummaryCell>> rows)
            : base(SummaryItemType.DoseResponseSummary, fixedColumns, stepColumns, rows)
        {
            Calculation = calculation;
            // The step is read from the calculation, so a null calculation throws here; RelatedId
            // holds the step id, where the standard curve table holds a sample group id.
            RelatedId = calculation.Step.Id;
        }

        public DoseResponse Calculation { get; }
    }
}
