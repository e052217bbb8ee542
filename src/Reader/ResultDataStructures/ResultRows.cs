using System;
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Reader.ResultDataStructures
{
    /// <summary>
    /// A calculation of one result step (or a measurement's raw data) on the rows of the step
    /// above it.
    /// </summary>
    public interface ICalculation
    {
        Step Step { get; }
        ResultItem Item { get; }
        void Calculate(IEnumerable<ResultRow> source);
    }

    public class ResultItem
    {
        public List<ResultRow> ResultData { get; set; } = new List<ResultRow>();
    }

    /// <summary>One value of one well.</summary>
    public class ResultRow
    {
        public Plate Plate { get; set; }
        public Well Well { get; set; }
        public Sample Sample { get; set; }
        public List<SampleGroup> SampleGroups { get; set; } = new List<SampleGroup>();
        public double Value { get; set; }
        public bool Disabled { get; set; }
        public bool Saturated { get; set; }

        /// <summary>Disabled and saturated rows stay in the data but are left out of calculations.</summary>
        public bool IsUsable => !Disabled && !Saturated;

        public double? GetValue(ResultField field)
        {
            return field == ResultField.Value ? Value : (double?)null;
        }
    }

    public enum ResultField
    {
        Value,
        Mean,
        Sd,
        Cv,
        FittedConcentration,
        CalculatedConcentration,
        CorrectedAbs
    }

    public enum CurveFitRowType
    {
        Replicate,
        Average
    }

    /// <summary>A row of a curve fit: a well's value with its concentration read off the curve.</summary>
    public class CurveFitResultRow : ResultRow
    {
        public CurveFitRowType RowType { get; set; }
        public double CalculatedConcentration { get; set; }
        public bool IsExtrapolated { get; set; }
    }

    /// <summary>The replicates of one standard, averaged, against the fitted curve.</summary>
    public class CurveFitAverageRow : CurveFitResultRow
    {
        public double Concentration { get; set; }
        public double AVG { get; set; }
        public double CV { get; set; }
        public double FittedSignal { get; set; }
        public double Residual { get; set; }
    }

    /// <summary>A sample group's dose at one effective dose level; the dose is the Value.</summary>
    public class DoseResponseResultRow : ResultRow
    {
        public Guid EDLevelId { get; set; }
    }

    public class QualityControlResultRow : ResultRow
    {
        public string Rule { get; set; }
        public bool Passed { get; set; }
        public string Text { get; set; }
    }

    /// <summary>A row classified into a class shown in the class's packed ARGB color.</summary>
    public class ClassificationResultRow : ResultRow
    {
        public uint Color { get; set; }
    }
}
