/*
 * Result calculations, each of which fills its ResultItem's rows when Calculate is called. RawData
 * ignores its source and builds one row per measured well from stored results; StandardCurve,
 * DoseResponse and QualityControl work on the rows handed in. Every call replaces Item.ResultData,
 * and StandardCurve and DoseResponse also clear their per-group dictionaries first, so nothing
 * from an earlier call lingers. Rows are copied through Copy before they are changed, so the
 * source rows keep their values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.Domain.Resources;
using Brimerel.MIP.Reader.ResultDataStructures;

namespace Brimerel.MIP.Reader.Calculations
{
    public abstract class Calculation : ICalculation
    {
        protected Calculation(Step step)
        {
            Step = step;
        }

        public Step Step { get; }
        public ResultItem Item { get; } = new ResultItem();

        /// <summary>
        /// Implementations set Item.ResultData; they may ignore the source, as RawData does.
        /// </summary>
        public abstract void Calculate(IEnumerable<ResultRow> source);

        /// <summary>
        /// Groups are matched by Id rather than by instance, so rows that hold copies of a group
        /// still count as members.
        /// </summary>
        protected static IEnumerable<ResultRow> InGroup(IEnumerable<ResultRow> rows, SampleGroup group)
        {
            return rows.Where(r => r.SampleGroups.Any(g => g.Id == group.Id));
        }

        /// <summary>
        /// Only the shared ResultRow fields carry over. The new row references the same Plate,
        /// Well, Sample and SampleGroups list, so changes to those objects show in both rows.
        /// </summary>
        protected static T Copy<T>(ResultRow row) where T : ResultRow, new()
        {
            return new T { Plate = row.Plate, Well = row.Well, Sample = row.Sample, SampleGroups = row.SampleGroups, Value = row.Value, Disabled = row.Disabled, Saturated = row.Saturated };
        }
    }

    /// <summary>
    /// A measurement's raw data: one row per well, from its results at the reference number.
    /// </summary>
    public class RawData : Calculation
    {
        private readonly IList<Result> _results;
        private readonly PlateLayout _plateLayout;
        private readonly int _referenceNumber;

        public RawData(Step step, IList<Result> results, PlateLayout plateLayout, int referenceNumber) : base(step)
        {
            _results = results;
            _plateLayout = plateLayout;
            _referenceNumber = referenceNumber;
        }

        public override void Calculate(IEnumerable<ResultRow> source)
        {
            // Only results of this step at the reference measurement time are used, grouped by
            // well id. When a well has several such results, the first one is taken.
            var results = _results.Where(r => r.StepId == Step.Id && r.RelativeMeasurementTime == _referenceNumber).ToLookup(r => r.WellId);
            // Walks plates and wells in layout order, so rows follow that order, and a well with
            // no matching result gets no row. The sample comes from the first replicate on the
            // well, or is null for an empty well. The groups are those that hold that sample, so a
            // well without a sample belongs to no group.
            Item.ResultData = (from plate in _plateLayout.Plates
                               from well in plate.Wells
                               let result = results[well.Id].FirstOrDefault()
                               where result != null
                               let sample = _plateLayout.Replicates.FirstOrDefault(r => r.Well != null && r.Well.Id == well.Id)?.Sample
                               select new ResultRow
                               {
                                   Plate = plate,
                                   Well = well,
                                   Sample = sample,
                                   SampleGroups = _plateLayout.SampleGroups.Where(g => sample != null && g.Samples.Any(s => s.Id == sample.Id)).ToList(),
                                   Value = result.Value,
                                   Disabled = result.Disabled,
                                   Saturated = result.Saturated
                               }).ToList();
        }
    }

    /// <summary>
    /// Per sample group: the standards (samples with a concentration) averaged, a least-squares
    /// straight line of signal on concentration through them, and every well's concentration
    /// read off the line.
    /// </summary>
    public class StandardCurve : Calculation
    {
        public StandardCurve(StandardCurveStep step) : base(step)
        {
        }

        public IDictionary<Guid, List<CurveFitResultRow>> StandardRows { get; } = new Dictionary<Guid, List<CurveFitResultRow>>();

        public override void Calculate(IEnumerable<ResultRow> source)
        {
            // Clearing first means that groups from an earlier call, or groups since removed from
            // the step, do not linger.
            StandardRows.Clear();
            Item.ResultData = new List<ResultRow>();
            foreach (var group in ((StandardCurveStep)Step).SampleGroups)
            {
                // Each group works on its own copies, so a row that belongs to two groups is
                // output once per group, each time with that group's fit.
                var rows = InGroup(source, group).Select(Copy<CurveFitResultRow>).ToList();
                var standards = rows.Where(r => r.Sample != null && r.Sample.Concentration.HasValue).ToList();
                // The replicates of one standard sample are merged into a single average row by
                // Average.
                var averages = standards.GroupBy(r => r.Sample.Id).Select(g => Average(g.ToList())).ToList();
                // Averages with no usable replicate are left out of the fit, but they still get a
                // fitted signal, a residual and a concentration below.
                var fitted = averages.Where(a => !a.Disabled).ToList();

                // Least squares: signal = intercept + slope * concentration.
                double meanX = fitted.Select(a => a.Concentration).DefaultIfEmpty(double.NaN).Average();
                double meanY = fitted.Select(a => a.AVG).DefaultIfEmpty(double.NaN).Average();
                // Example: standards at concentrations 0 and 10 with averages 5 and 25 give means
                // 5 and 15, slope ((-5)(-10) + (5)(10)) / (25 + 25) = 2 and intercept 15 - 2 * 5 =
                // 5. With no fitted average, the means are NaN and so is everything derived from
                // them. With one fitted average, or with all of them at one concentration, the
                // division is 0/0 and the slope is NaN.
                double slope = fitted.Sum(a => (a.Concentration - meanX) * (a.AVG - meanY)) / fitted.Sum(a => Math.Pow(a.Concentration - meanX, 2));
                double intercept = meanY - slope * meanX;
                // The signal range of the fitted averages decides extrapolation. When nothing is
                // fitted the range is NaN, every comparison with it is false, and no row is marked
                // extrapolated.
                double minSignal = fitted.Select(a => a.AVG).DefaultIfEmpty(double.NaN).Min();
                double maxSignal = fitted.Select(a => a.AVG).DefaultIfEmpty(double.NaN).Max();

                foreach (var average in averages)
                {
                    average.FittedSignal = intercept + slope * average.Concentration;
                    average.Residual = average.AVG - average.FittedSignal;
                }
                foreach (var row in rows.Concat(averages))
                {
                    // Inverts the line. With slope 2 and intercept 5, a well reading 15 gives (15
                    // - 5) / 2 = 5, and because 15 lies within the range 5 to 25 it is not
                    // extrapolated. Averages are treated the same way, using their averaged value.
                    row.CalculatedConcentration = (row.Value - intercept) / slope;
                    row.IsExtrapolated = row.Value < minSignal || row.Value > maxSignal;
                }
                // StandardRows holds the individual standard rows first and then the averages. The
                // item's rows are only the group's well copies, without the averages.
                StandardRows[group.Id] = standards.Concat(averages).ToList();
                Item.ResultData.AddRange(rows);
            }
        }

        private static CurveFitAverageRow Average(List<CurveFitResultRow> replicates)
        {
            // Only usable replicates enter the mean and the SD. The SD divides by n - 1, so a
            // single usable value gives 0/0, which is NaN, and the CV is then NaN as well.
            var values = replicates.Where(r => r.IsUsable).Select(r => r.Value).ToList();
            double avg = values.DefaultIfEmpty(double.NaN).Average();
            double sd = Math.Sqrt(values.Sum(v => (v - avg) * (v - avg)) / (values.Count - 1));
            // The average takes its plate, well and sample from the first replicate. Its
            // concentration is read from that sample, which the caller has already filtered to
            // those that have one.
            var average = Copy<CurveFitAverageRow>(replicates[0]);
            average.RowType = CurveFitRowType.Average;
            average.Concentration = replicates[0].Sample.Concentration.Value;
            average.AVG = average.Value = avg;
            average.CV = sd / avg * 100;
            // An average with no usable replicate is disabled, which keeps it out of the fit.
            // Saturated is reset for the average whatever the replicates carried.
            average.Disabled = values.Count == 0;
            average.Saturated = false;
            return average;
        }
    }

    /// <summary>
    /// Per sample group, the dose at which the mean response reaches each effective dose level:
    /// min + ED% of (max - min), interpolated linearly between neighbouring doses.
    /// </summary>
    public class DoseResponse : Calculation
    {
        public DoseResponse(DoseResponseStep step) : base(step)
        {
        }

        public IDictionary<Guid, List<DoseResponseResultRow>> TargetRows { get; } = new Dictionary<Guid, List<DoseResponseResultRow>>();

        public IEnumerable<EDValue> EDValues => ((DoseResponseStep)Step).EDValues;

        public override void Calculate(IEnumerable<ResultRow> source)
        {
            TargetRows.Clear();
            Item.ResultData = new List<ResultRow>();
            foreach (var group in ((DoseResponseStep)Step).SampleGroups)
            {
                // Usable rows of samples that have a concentration are averaged per dose and
                // sorted by dose, giving (dose, mean response) pairs.
                var means = InGroup(source, group).Where(r => r.IsUsable && r.Sample != null && r.Sample.Concentration.HasValue)
                    .GroupBy(r => r.Sample.Concentration.Value).OrderBy(g => g.Key)
                    .Select(g => Tuple.Create(g.Key, g.Average(r => r.Value))).ToList();
                // A group with no such rows gets no entry in TargetRows and adds no rows.
                if (means.Count == 0)
                    continue;
                double min = means.Min(m => m.Item2), max = means.Max(m => m.Item2);
                // Builds one row per ED level, carrying the level's id and the group; its Value is
                // a dose, not a response. Example: means (1, 10) and (10, 50) give min 10 and max
                // 50, so ED50 targets 10 + 0.5 * 40 = 30.
                var rows = EDValues.Select(ed => new DoseResponseResultRow
                {
                    EDLevelId = ed.Id,
                    SampleGroups = new List<SampleGroup> { group },
                    Value = DoseAt(means, min + ed.Value / 100 * (max - min))
                }).ToList();
                TargetRows[group.Id] = rows;
                Item.ResultData.AddRange(rows);
            }
        }

        private static double DoseAt(List<Tuple<double, double>> means, double response)
        {
            for (int i = 0; i + 1 < means.Count; i++)
            {
                var a = means[i];
                var b = means[i + 1];
                // A segment matches when its two means differ and the target lies between them,
                // inclusive; flat segments are skipped because they would divide by zero. In the
                // example, (10 - 30)(50 - 30) = -400 <= 0, so the dose is 1 + (30 - 10) * 9 / 40 =
                // 5.5. The first match in dose order wins.
                if (a.Item2 != b.Item2 && (a.Item2 - response) * (b.Item2 - response) <= 0)
                    return a.Item1 + (response - a.Item2) * (b.Item1 - a.Item1) / (b.Item2 - a.Item2);
            }
            // When no segment crosses the target, including the case of a single dose, the result
            // is NaN.
            return double.NaN;
        }
    }

    /// <summary>
    /// A row per replicate of each rule's sample, passed when its value lies within the rule's
    /// limits; disabled and saturated rows are not judged.
    /// </summary>
    public class QualityControl : Calculation
    {
        public QualityControl(QualityControlStep step) : base(step)
        {
        }

        public override void Calculate(IEnumerable<ResultRow> source)
        {
            // Rows are produced rule by rule, each rule taking every source row of its sample in
            // source order, so a row that matches two rules appears twice. A rule or a row without
            // a sample matches nothing.
            Item.ResultData = ((QualityControlStep)Step).Rules.SelectMany(rule => source
                .Where(r => r.Sample != null && rule.Sample != null && r.Sample.Id == rule.Sample.Id)
                .Select(r =>
                {
                    var row = Copy<QualityControlResultRow>(r);
                    row.Rule = rule.Name;
                    // Rows that are not usable count as passed. Both limits are inclusive, so a
                    // value equal to either limit passes.
                    row.Passed = !r.IsUsable || (r.Value >= rule.LowerLimit && r.Value <= rule.UpperLimit);
                    row.Text = row.Passed ? Reader_Domain.QualityControlPassed : Reader_Domain.QualityControlFailed;
                    return (ResultRow)row;
                })).ToList();
        }
    }
}
