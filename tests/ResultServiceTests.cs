/*
 * Checks that ResultService turns the TestSession fixture into correct results, raises its events
 * in step order, and recomputes only what a change affects. xUnit builds a new instance of this
 * class for every test, so each test gets its own session and service, and the mutations and event
 * handlers in one test never reach another. Most tests run RecalculateResults once and then use
 * the Calculation helper to pull a calculation of a given type out of the returned tree. The last
 * tests query dependencies without calculating, through GetItemsToRecalculate and
 * StepRemoveNeedsRecalculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.ApplicationServices;
using Brimerel.MIP.Reader.Calculations;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.ResultDataStructures;
using Xunit;

namespace Tests
{
    public class ResultServiceTests
    {
        private readonly TestSession _test = new TestSession();
        /// <summary>
        /// Each test attaches its handlers to this service after construction, so the only events
        /// it records are those raised after attaching.
        /// </summary>
        private readonly ResultService _service = new ResultService(null, new TestLog(), new TestEventPublisher(), new TestAuthorization());

        /// <summary>
        /// Returns the first calculation of type T in traversal order, or null if no node holds
        /// one; the cast assumes the tree is a ResultTree.
        /// </summary>
        private static T Calculation<T>(IResultTree tree) where T : class, ICalculation
        {
            T found = null;
            ((ResultTree)tree).TraverseTree(n => found = found ?? n.Calculation as T);
            return found;
        }

        [Fact]
        public void StandardCurveFitsTheStandardAveragesAndReadsOffTheUnknowns()
        {
            var curve = Calculation<StandardCurve>(_service.RecalculateResults(_test.Session).ResultTree);

            // Ordering by concentration makes the indexes below line up with the standards from
            // lowest to highest.
            var averages = curve.StandardRows[_test.Assay.Id].OfType<CurveFitAverageRow>().OrderBy(a => a.Concentration).ToList();
            Assert.Equal(new[] { 0.10, 0.30, 0.52, 0.90 }, averages.Select(a => Math.Round(a.AVG, 6)));
            Assert.Equal(14.1421, averages[0].CV, 3);
            // signal = 0.104 + 0.0200571 * concentration
            Assert.Equal(0.505143, averages[2].FittedSignal, 5);
            // The residual is the measured average minus the fitted signal: 0.52 - 0.505143 =
            // 0.014857, with the fit taken at concentration 20.
            Assert.Equal(0.014857, averages[2].Residual, 5);

            var rows = curve.Item.ResultData.Cast<CurveFitResultRow>().ToList();
            var u1 = rows.Single(r => r.Sample.Name == "U1");
            var u2 = rows.Single(r => r.Sample.Name == "U2");
            // Fed back into the fitted line, 19.7436 gives 0.104 + 0.0200571 * 19.7436 ≈ 0.500, a
            // signal inside the 0.10 to 0.90 span of the standard averages.
            Assert.Equal(19.7436, u1.CalculatedConcentration, 3);
            Assert.False(u1.IsExtrapolated);
            // Fed back into the line, 69.6011 gives about 1.500, above the highest average of
            // 0.90, which is why the row is flagged as extrapolated.
            Assert.Equal(69.6011, u2.CalculatedConcentration, 3);
            Assert.True(u2.IsExtrapolated);
        }

        [Fact]
        public void DisabledResultStaysInTheDataButOutOfTheFit()
        {
            var curve = Calculation<StandardCurve>(_service.RecalculateResults(_test.Session).ResultTree);

            var s4 = curve.StandardRows[_test.Assay.Id].Where(r => r.Sample.Name == "S4").ToList();
            Assert.Equal(3, s4.Count(r => r.RowType == CurveFitRowType.Replicate));
            // The disabled replicate still appears as a row, but an average of 0.90 shows that its
            // value of 2.0 was left out.
            Assert.Single(s4, r => r.Disabled && r.Value == 2.0);
            Assert.Equal(0.90, s4.OfType<CurveFitAverageRow>().Single().AVG, 6);
        }

        [Fact]
        public void DoseResponseInterpolatesTheEffectiveDose()
        {
            var doseResponse = Calculation<DoseResponse>(_service.RecalculateResults(_test.Session).ResultTree);

            // halfway between 0.2 and 1.2 is 0.7: between dose 10 (0.4) and dose 100 (1.0)
            Assert.Equal(55, doseResponse.TargetRows[_test.Doses.Id].Single(r => r.EDLevelId == _test.ED50.Id).Value, 6);
            // The Single group has no pair of doses around the target, so the effective dose comes
            // back as NaN instead of a number.
            Assert.True(double.IsNaN(doseResponse.TargetRows[_test.Single.Id].Single().Value));
        }

        [Fact]
        public void QualityControlRulesPassAndFail()
        {
            var qc = Calculation<QualityControl>(_service.RecalculateResults(_test.Session).ResultTree);

            var rows = qc.Item.ResultData.Cast<QualityControlResultRow>().ToList();
            Assert.All(rows.Where(r => r.Rule == "Blank"), r => Assert.True(r.Passed));
            var high = rows.Single(r => r.Rule == "High");
            Assert.False(high.Passed);
            Assert.Equal("Failed", high.Text);
        }

        [Fact]
        public void RecalculateResultsForwardsTheEventsAndTheReportPathDoesNot()
        {
            var ready = new List<Step>();
            var updated = 0;
            _service.CalculationReady += (s, node) => ready.Add(((ResultTreeNode)node).Step);
            _service.CalculationsUpdated += (s, tree) => updated++;

            // GetResultForSession is the path for reports and must raise no events.
            _service.GetResultForSession(_test.Session);
            Assert.Empty(ready);
            Assert.Equal(0, updated);

            _service.RecalculateResults(_test.Session);
            // CalculationReady fires once per step, in protocol order, and CalculationsUpdated
            // fires once for the whole run.
            Assert.Equal(new Step[] { _test.Measurement, _test.StandardCurve, _test.DoseResponse, _test.QualityControl }, ready);
            Assert.Equal(1, updated);
        }

        [Fact]
        public void SelectiveRecalculationRecomputesOnlyTheListedNodes()
        {
            var ready = new List<Step>();
            var tree = _service.RecalculateResults(_test.Session).ResultTree;
            _service.CalculationReady += (s, node) => ready.Add(((ResultTreeNode)node).Step);
            // Both the raw value and the curve's sample groups change, but only the curve is
            // listed for recalculation.
            _test.Session.Results[0].Value = 5;
            _test.StandardCurve.SampleGroups.Clear();

            var response = _service.RecalculateResults(_test.Session, _test.StandardCurve.Id, forceFullRecalc: false);

            // A selective run updates the existing tree in place and does not build a new one.
            Assert.Same(tree, response.ResultTree);
            Assert.Equal(new Step[] { _test.StandardCurve }, ready);
            Assert.Empty(Calculation<StandardCurve>(tree).StandardRows);
            // RawData was not recomputed, so it still holds the old 0.09 and not the new value of
            // 5.
            Assert.Equal(0.09, Calculation<RawData>(tree).Item.ResultData[0].Value);
        }

        [Fact]
        public void BypassRebuildsTheTreeWithoutCalculating()
        {
            var calculated = _service.RecalculateResults(_test.Session).ResultTree;
            var events = 0;
            _service.CalculationsUpdated += (s, t) => events++;

            // Bypass builds a new tree with empty result data and raises no CalculationsUpdated.
            var bypassed = _service.RecalculateResults(_test.Session, bypassActualCalculation: true).ResultTree;

            Assert.NotSame(calculated, bypassed);
            Assert.Empty(Calculation<RawData>(bypassed).Item.ResultData);
            Assert.Equal(0, events);
        }

        [Fact]
        public void SessionWithoutPlatesGivesNoTree()
        {
            _test.Session.PlateLayout.Plates.Clear();
            // With no plates there is no tree, but the response still returns the requester's id.
            var response = _service.RecalculateResults(_test.Session, _test.StandardCurve.Id);
            Assert.Null(response.ResultTree);
            Assert.Equal(_test.StandardCurve.Id, response.Requester);
            Assert.Empty(_service.GetSummary(_test.Session, _service.GetResultForSession(_test.Session)).StepSummaries);
        }

        [Fact]
        public void SelectiveRecalculationOfAMeanStepFallsBackToFullWhenAStepReadsIt()
        {
            var mean = _test.AddResultStep(new BasicCalculationStep { Name = "Mean", Type = StepType.Mean, DataSourceA = _test.Measurement });
            var kid = _test.AddResultStep(new QualityControlStep { Name = "Mean QC", Type = StepType.QualityControl }, mean);
            var ready = new List<Step>();
            _service.CalculationReady += (s, node) => ready.Add(((ResultTreeNode)node).Step);

            _service.RecalculateResults(_test.Session);
            ready.Clear();
            // Recalculating only the Mean step reports just its QC child as ready.
            _service.RecalculateResults(_test.Session, mean.Id, forceFullRecalc: false);
            Assert.Equal(new Step[] { kid }, ready);

            // After Ratio is added and reads from Mean, a selective request for Mean turns into a
            // full run over the original steps and the child.
            _test.AddResultStep(new BasicCalculationStep { Name = "Ratio", Type = StepType.ResultStep, DataSourceA = mean });
            _service.RecalculateResults(_test.Session);
            ready.Clear();
            _service.RecalculateResults(_test.Session, mean.Id, forceFullRecalc: false);
            Assert.Equal(new Step[] { _test.Measurement, _test.StandardCurve, _test.DoseResponse, _test.QualityControl, kid }, ready);
        }

        /// <summary>
        /// Builds a root Blank step with a child Kid, plus a Mean step that reads from both Blank
        /// and Measurement.
        /// </summary>
        private (ResultStep blank, BasicCalculationStep mean, ResultStep kid) AddMeanStructure()
        {
            var blank = _test.AddResultStep(new ResultStep { Name = "Blank", Type = StepType.ResultStep });
            var kid = _test.AddResultStep(new ResultStep { Name = "Kid", Type = StepType.ResultStep }, blank);
            var mean = _test.AddResultStep(new BasicCalculationStep { Name = "Mean", Type = StepType.Mean, DataSourceA = blank, DataSourceB = _test.Measurement });
            return (blank, mean, kid);
        }

        [Fact]
        public void ItemsToRecalculateFollowTheRequesterPlace()
        {
            var (blank, mean, kid) = AddMeanStructure();
            var protocol = _test.Session.Protocol;

            // A requester at the root brings in every step of the protocol.
            var forRoot = _service.GetItemsToRecalculate(_test.Session, blank.Id).ToList();
            Assert.Equal(protocol.Steps.Select(s => s.Id).OrderBy(i => i), forRoot.OrderBy(i => i));

            var forKid = _service.GetItemsToRecalculate(_test.Session, kid.Id).ToList();
            var roots = protocol.ResultSteps.Where(s => s.Parent == null).Select(s => s.Id);
            // A child requester comes first, followed by every root result step in protocol order.
            Assert.Equal(new[] { kid.Id }.Concat(roots), forKid);

            var unknown = Guid.NewGuid();
            // An id that is not in the protocol comes back on its own.
            Assert.Equal(new[] { unknown }, _service.GetItemsToRecalculate(_test.Session, unknown));
        }

        [Fact]
        public void StepRemoveNeedsRecalculationWhenAMathStepReadsIt()
        {
            var (blank, mean, kid) = AddMeanStructure();
            // This holds even before any tree has been calculated.
            Assert.True(_service.StepRemoveNeedsRecalculation(_test.Session, blank.Id));
            _service.RecalculateResults(_test.Session);

            Assert.True(_service.StepRemoveNeedsRecalculation(_test.Session, Guid.NewGuid()));
            // Removing the standard curve or Kid needs no recalculation, but removing Blank does,
            // because Mean reads from it.
            Assert.False(_service.StepRemoveNeedsRecalculation(_test.Session, _test.StandardCurve.Id));
            Assert.True(_service.StepRemoveNeedsRecalculation(_test.Session, blank.Id));
            Assert.False(_service.StepRemoveNeedsRecalculation(_test.Session, kid.Id));

            _test.AddResultStep(new ResultStep { Name = "Ref", Type = StepType.ProtocolRef });
            // Once a ProtocolRef step exists, removing even Kid needs a recalculation.
            Assert.True(_service.StepRemoveNeedsRecalculation(_test.Session, kid.Id));
        }
    }
}
