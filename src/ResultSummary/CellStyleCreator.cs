/*
 * Builds the display style for a summary table cell from one result row. Disabled rows get grey
 * text, and disabled or saturated rows are struck through. The curve-fit variant applies the same
 * rules and adds italics for extrapolated rows.
 */
using System.Windows.Media;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Calculations;
using Brimerel.MIP.Reader.ResultDataStructures;

namespace Brimerel.MIP.Reader.ApplicationServices.ResultSummary
{
    public class CellStyleCreator : ISummaryCellStyleCreator
    {
        public SummaryCellStyle CreateStyle(ResultRow result)
        {
            // A null foreground leaves the text colour unset, so only disabled rows are
            // recoloured.
            var cellStyle = new SummaryCellStyle
                                {
                                    ForegroundColor = result.Disabled ? Colors.Gray : (Color?)null,
                                    Strikethrough = result.Disabled || result.Saturated
                                };
            return cellStyle;
        }
    }

    public class StandardCurveCellStyleCreator : ISummaryCellStyleCreator
    {
        public SummaryCellStyle CreateStyle(ResultRow result)
        {
            var standardResult = result as Reader.ResultDataStructures.CurveFitResultRow;
            // Rows of any other type are rejected instead of being styled without the italic flag.
            if (standardResult == null)
            {
                throw new System.NotSupportedException("Invalid result row type");
            }

            // Strikethrough covers both disabled and saturated rows, so a saturated row that is
            // still enabled keeps its normal colour but is struck through.
            var cellStyle = new SummaryCellStyle
                                {
                                    ForegroundColor = result.Disabled ? Colors.Gray : (Color?)null,
                                    Strikethrough = result.Disabled || result.Saturated,
                                    Italic = standardResult.IsExtrapolated
                                };
            return cellStyle;
        }
    }
}
