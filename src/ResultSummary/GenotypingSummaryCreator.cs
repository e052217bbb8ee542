/*
 * Declares the contracts for styling summary cells and for adding replicate data to a summary row.
 */
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.ResultDataStructures;

namespace Brimerel.MIP.Reader.ApplicationServices.ResultSummary
{
    public interface ISummaryCellStyleCreator
    {
        SummaryCellStyle CreateStyle(ResultRow result);
    }

    /// <summary>
    /// This interface defines a replicate data adder
    /// </summary>
    public interface IReplicateDataAdder
    {
        SummaryValueFormatter ValueFormatter { get; }
        ISummaryCellStyleCreator StyleCreator { get; }


        /// <summary>
        /// Supplies the formatter and style creator that the ValueFormatter and StyleCreator
        /// properties expose.
        /// </summary>
        void Initialize(SummaryValueFormatter valueFormatter, ISummaryCellStyleCreator styleCreator);

        /// <summary>
        /// Both dictionaries are passed by ref, so an implementation can add entries or replace the
        /// dictionary the caller holds.
        /// </summary>
        void AddData(ICalculation calculation, ResultRow result, ref IDictionary<string, string> columns, ref IDictionary<string, SummaryCell> row);
    }
}
