/*
 * Checks the summary tables that ResultService builds from the shared TestSession. Each Summary
 * call recalculates the session's results and passes the result tree, with an optional layout, to
 * GetSummary. The tests cover the replicate tables per sample group, the step summaries with their
 * order and contents, and sorting by a layout column. The culture is fixed to invariant so that
 * formatted texts compare the same on any machine.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.ApplicationServices;
using Brimerel.MIP.Reader.Domain.Summary;
using Xunit;

namespace Tests
{
    public class SummaryTests
    {
        private readonly TestSession _test = new TestSession();
        private readonly ResultService _service = new ResultService(null, new TestLog(), new TestEventPublisher(), new TestAuthorization());

        public SummaryTests()
        {
            // Without this, texts such as "69.601" could be formatted with a comma on some
            // machines.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        private SummaryResponse Summary(SummaryLayout layout = null)
        {
            // Each call recalculates from scratch, so changes a test makes to the session
            // beforehand are included.
            return _service.GetSummary(_test.Session, _service.RecalculateResults(_test.Session).ResultTree, layout);
        }

        [Fact]
        public void ReplicateTableHasPlateWellSampleAndAColumnPerCalculation()
        {
            var summary = Summary();

            // There is one replicate table for each sample group, named "Replicates - " plus the
            // group name, in group order.
            Assert.Equal(new[] { "Replicates - Assay", "Replicates - Doses", "Replicates - Single" }, summary.ReplicateSummaries.Select(i => i.Name));
            var assay = summary.ReplicateSummaries[0];
            Assert.Equal(SummaryItemType.ReplicateSummary, assay.Type);
            Assert.Equal(new[] { "Plate", "Well", "Sample" }, assay.FixedColumns.Select(c => c.Item2));
            // Step columns are keyed by the step id in "D" format and headed by the step name, a
            // CRLF and the kind of value.
            var raw = _test.Measurement.Id.ToString("D");
            var curve = _test.StandardCurve.Id.ToString("D");
            Assert.Equal(new[] { "Abs 450\r\nAbs", "Std curve\r\nCalculated concentration" }, assay.StepColumns.Select(c => c.Item2));
            Assert.Equal(new[] { raw, curve }, assay.StepColumns.Select(c => c.Item1));

            var first = assay.Rows[0];
            // The first row is S1's first replicate in well A1 of Plate 1; its 0.09 appears in
            // scientific notation with three decimals.
            Assert.Equal(new[] { "Plate 1", "A1", "S1", "9.000E-002" }, new[] { "PlateId", "WellPosition", "SampleId", raw }.Select(k => first[k].Text));
            var u2 = assay.Rows.Single(r => r["SampleId"].Text == "U2");
            Assert.Equal("69.601", u2[curve].Text);
            Assert.True(u2[curve].Style.Italic);
            // The disabled 2.0 value of S4 is shown gray and struck through.
            var disabled = assay.Rows.Single(r => r[raw].Value == 2.0)[raw].Style;
            Assert.Equal(Colors.Gray, disabled.ForegroundColor);
            Assert.True(disabled.Strikethrough);

            // The Doses table has only the raw column, because the standard curve covers only the
            // Assay group.
            Assert.Equal(new[] { "Abs 450\r\nAbs" }, summary.ReplicateSummaries[1].StepColumns.Select(c => c.Item2));
        }

        [Fact]
        public void OneSampleGroupGivesOneTableNamedReplicates()
        {
            // With a single group left, the table name drops the group suffix.
            _test.Session.PlateLayout.SampleGroups.RemoveAll(g => g != _test.Assay);
            Assert.Equal("Replicates", Summary().ReplicateSummaries.Single().Name);
        }

        [Fact]
        public void StepSummariesComeInTheOrderQualityControlStandardCurveDoseResponse()
        {
            var items = Summary().StepSummaries.Select(s => s.Items.Single()).ToList();

            Assert.Equal(new[] { SummaryItemType.QualityControlSummary, SummaryItemType.StandardCurveSummary, SummaryItemType.DoseResponseSummary }, items.Select(i => i.Type));
            // Blank passes because both S1 values (0.09 and 0.11) lie within 0 to 0.2. High fails
            // because U2's 1.5 is above its upper limit of 1.
            Assert.Equal(new[] { "Blank:Passed", "High:Failed" }, items[0].Rows.Select(r => r["Rule"].Text + ":" + r["PassedText"].Text));

            var curve = items[1];
            Assert.Equal("Std curve - Assay", curve.Name);
            Assert.Equal(_test.Assay.Id, curve.RelatedId);
            Assert.Equal(new[] { "Plate", "Sample" }, curve.FixedColumns.Select(c => c.Item2));
            Assert.Equal(new[] { "Amount [ng/ml]", "Average signal", "CV [%]", "Fitted signal", "Residual" }, curve.StepColumns.Select(c => c.Item2));
            // Third row, S3: amount 20; average of 0.51 and 0.53 is 0.52; sample standard
            // deviation 0.01414 divided by 0.52 gives a CV of 2.720 %.
            Assert.Equal(new[] { "S3", "20.000", "0.520", "2.720", "0.505", "0.015" }, new[] { "Aliquot", "CTAmount", "CTAverage", "CTRSD", "CTFittedValue", "CTResidual" }.Select(k => curve.Rows[2][k].Text));

            var doseResponse = items[2];
            var ed = _test.ED50.Id.ToString("D");
            Assert.Equal("ED50", doseResponse.StepColumns.Single().Item2);
            // The four-dose group gives 55.000, while the one-point Single group shows NaN.
            Assert.Equal(new[] { "Doses:55.000", "Single:NaN" }, doseResponse.Rows.Select(r => r["Group"].Text + ":" + r[ed].Text));
        }

        [Fact]
        public void LayoutSortsTheRowsByItsColumn()
        {
            // A descending text sort puts U2 ahead of the S samples.
            var byText = Summary(new SummaryLayout { SortColumn = "SampleId", Descending = true });
            Assert.Equal("U2", byText.ReplicateSummaries[0].Rows[0]["SampleId"].Text);

            var raw = _test.Measurement.Id.ToString("D");
            // An ascending sort by raw value puts the disabled 2.0, the largest value, last.
            var byValue = Summary(new SummaryLayout { SortColumn = raw }).ReplicateSummaries[0].Rows.Select(r => r[raw].Value).ToList();
            Assert.Equal(byValue.OrderBy(v => v), byValue);
            Assert.Equal(2.0, byValue.Last());
        }
    }
}
