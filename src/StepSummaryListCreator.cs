/*
 * Produces one step summary per calculation whose step type has a summary creator: quality
 * control, standard curve or dose response. Each calculation is sent by step type to a creator
 * built for that call, and calculations yielding null or empty lists are dropped. The kept
 * summaries have their columns cleaned and are ordered by the type of their first item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.ApplicationServices.ResultSummary;
using Brimerel.MIP.Reader.Calculations;
using Brimerel.MIP.Reader.ResultDataStructures;

namespace Brimerel.MIP.Reader.ApplicationServices
{
    /// <summary>
    /// Creates result summaries
    /// </summary>
    public class StepSummaryListCreator
    {
        /// <summary>
        /// Handed to the standard curve and dose response creators; the quality control creator is
        /// built without it.
        /// </summary>
        private SummaryValueFormatter _valueFormatter;

        public StepSummaryListCreator(SummaryValueFormatter valueFormatter)
        {
            _valueFormatter = valueFormatter;
        }

        /// <summary>
        /// Creates the StepSummary for each step (calculation).
        /// </summary>
        /// <param name="calculations"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public IList<StepSummary> CreateStepSummaries(IList<ICalculation> calculations, Session session)
        {
            var stepsummaries = new List<StepSummary>();

            foreach (var calc in calculations)
            {
                var list = CreateSummary(calc);
                // Dropping null and empty lists guarantees every kept summary has at least one
                // item, which the First() call in the sort relies on.
                if (list != null && list.Count != 0)
                    stepsummaries.Add(new StepSummary(calc.Step.Id, list));
            }

            foreach (var stepsummary in stepsummaries)
            {
                ResultSummaryUtilities.CleanUpColumns(stepsummary);
            }

            // Only the first item's type is compared; List.Sort is not stable, so summaries with
            // equal types may change relative order.
            var sortByTypeFirst = Comparer<StepSummary>.Create((i1, i2) => i1.Items.First().Type.CompareTo(i2.Items.First().Type)); // for now assume 1 item per list
            stepsummaries.Sort(sortByTypeFirst);
            return stepsummaries;
        }

        private IList<SummaryItem> CreateSummary(ICalculation calc)
        {
            // Step types other than these three return null and so produce no summary.
            switch (calc.Step.Type)
            {
                case StepType.QualityControl:
                    // The as casts yield null when the calculation object is not of the class
                    // expected for its step type.
                    return CreateQualityControlSummary(calc as QualityControl);
                case StepType.StandardCurve:
                    return CreateStandardCurveSummary(calc as StandardCurve);
                case StepType.DoseResponse:
                    return CreateDoseResponseSummary(calc as DoseResponse);
                default:
                    return null;
            }
        }

        private IList<SummaryItem> CreateQualityControlSummary(QualityControl qc)
        {
            var summaryCreator = new QualityControlSummaryCreator();
            return summaryCreator.CreateSummary(qc);
        }

        private IList<SummaryItem> CreateStandardCurveSummary(StandardCurve standardCurve)
        {
            var summaryCreator = new StandardCurveSummaryCreator(_valueFormatter);
            return summaryCreator.CreateSummary(standardCurve);
        }

        private IList<SummaryItem> CreateDoseResponseSummary(DoseResponse doseResponse)
        {
            var summaryCreator = new DoseResponseSummaryCreator(_valueFormatter);
            return summaryCreator.CreateSummary(doseResponse);
        }
    }
}
