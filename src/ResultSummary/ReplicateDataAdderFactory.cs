using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Calculations;
using Brimerel.MIP.Reader.ResultDataStructures;

namespace Brimerel.MIP.Reader.ApplicationServices.ResultSummary
{
    /// <summary>
    /// Gives the data adder for a calculation whose rows are per well: raw data and standard
    /// curves; null for the others.
    /// </summary>
    public class ReplicateDataAdderFactory
    {
        private readonly SummaryValueFormatter _valueFormatter;

        public ReplicateDataAdderFactory(SummaryValueFormatter valueFormatter)
        {
            _valueFormatter = valueFormatter;
        }

        public IReplicateDataAdder GetDataAdder(ICalculation calculation)
        {
            IReplicateDataAdder adder;
            if (calculation is RawData)
            {
                adder = new RawDataAdder();
                adder.Initialize(_valueFormatter, new CellStyleCreator());
            }
            else if (calculation is StandardCurve)
            {
                adder = new StandardCurveDataAdder();
                adder.Initialize(_valueFormatter, new StandardCurveCellStyleCreator());
            }
            else
            {
                return null;
            }
            return adder;
        }
    }

    /// <summary>
    /// Adds one column per step to the replicate table: headed by the step name and what the
    /// values are, keyed by the step id.
    /// </summary>
    public abstract class ReplicateDataAdder : IReplicateDataAdder
    {
        public SummaryValueFormatter ValueFormatter { get; private set; }
        public ISummaryCellStyleCreator StyleCreator { get; private set; }

        public void Initialize(SummaryValueFormatter valueFormatter, ISummaryCellStyleCreator styleCreator)
        {
            ValueFormatter = valueFormatter;
            StyleCreator = styleCreator;
        }

        public void AddData(ICalculation calculation, ResultRow result, ref IDictionary<string, string> columns, ref IDictionary<string, SummaryCell> row)
        {
            var step = calculation.Step;
            var key = step.Id.ToString("D");
            columns[key] = step.Name.AddLineBreak() + GetHeading(step);
            var value = GetValue(result);
            row[key] = new SummaryCell(ValueFormatter.Format(value, step.Type), value, StyleCreator.CreateStyle(result));
        }

        protected abstract string GetHeading(Step step);
        protected abstract double GetValue(ResultRow result);
    }

    /// <summary>A measurement's value, headed by its technology (Abs, RFU, RLU).</summary>
    public class RawDataAdder : ReplicateDataAdder
    {
        protected override string GetHeading(Step step)
        {
            // Measurement step types run Absorbance..DsDna, Fluorescence..TerbiumTRF, Luminescence..
            var technology = step.Type <= StepType.DsDna ? MeasurementSuperTechnologyType.Absorbance
                : step.Type >= StepType.Luminescence ? MeasurementSuperTechnologyType.Luminescence
                : MeasurementSuperTechnologyType.Fluorescence;
            return ResultSummaryUtilities.GetLocalizedTechnologyType(technology);
        }

        protected override double GetValue(ResultRow result)
        {
            return result.Value;
        }
    }

    /// <summary>A well's concentration read off the standard curve.</summary>
    public class StandardCurveDataAdder : ReplicateDataAdder
    {
        protected override string GetHeading(Step step)
        {
            return ResultSummaryUtilities.GetLocalizedSuffix(ResultField.CalculatedConcentration);
        }

        protected override double GetValue(ResultRow result)
        {
            return ((CurveFitResultRow)result).CalculatedConcentration;
        }
    }

    /// <summary>The replicate table's rows, one per plate and well, in the order first asked for.</summary>
    public class ReplicateRowRepository
    {
        private readonly OrderedDictionary<(System.Guid, System.Guid), IDictionary<string, SummaryCell>> _rows = new OrderedDictionary<(System.Guid, System.Guid), IDictionary<string, SummaryCell>>();

        public IEnumerable<IDictionary<string, SummaryCell>> Rows => _rows.Values;

        public void Clear()
        {
            _rows.Clear();
        }

        /// <summary>The row of the result's well, made on first use; null for a row without a well.</summary>
        public IDictionary<string, SummaryCell> GetRow(ResultRow result, PlateLayout plateLayout)
        {
            if (result.Plate == null || result.Well == null)
                return null;
            var key = (result.Plate.Id, result.Well.Id);
            if (!_rows.TryGetValue(key, out var row))
                _rows.Add(key, row = new Dictionary<string, SummaryCell>());
            return row;
        }
    }
}
