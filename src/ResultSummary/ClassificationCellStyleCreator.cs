/*
 * Styles a classification result cell so that its background shows the colour stored on the row as
 * a packed integer. Text colour and strikethrough follow the same disabled and saturated rules as
 * the other style creators.
 */
using System.Windows.Media;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Calculations;

namespace Brimerel.MIP.Reader.ApplicationServices.ResultSummary
{
    public class ClassificationCellStyleCreator : ISummaryCellStyleCreator
    {
        public SummaryCellStyle CreateStyle(Reader.ResultDataStructures.ResultRow result)
        {
            var classificationResult = result as Reader.ResultDataStructures.ClassificationResultRow;
            // Only ClassificationResultRow carries the packed colour, so any other row type is
            // refused.
            if (classificationResult == null)
            {
                throw new System.NotSupportedException("Classification cell style creator supports only classification result rows");
            }

            var colorInt = classificationResult.Color;
            // The integer is read as ARGB with alpha in the top byte. For example, 0x80FF0000
            // unpacks to A=0x80, R=0xFF, G=0x00, B=0x00.
            var color = Color.FromArgb((byte)((colorInt >> 24) & 0xFF),
                                        (byte)((colorInt >> 16) & 0xFF),
                                        (byte)((colorInt >> 8) & 0xFF),
                                         (byte)(colorInt & 0xFF));

            // The background is always set here, even for disabled rows, which are additionally
            // greyed and struck through.
            var cellStyle = new SummaryCellStyle
                                {
                                    BackgroundColor = color,
                                    ForegroundColor = classificationResult.Disabled ? Colors.Gray : (Color?)null,
                                    Strikethrough = classificationResult.Disabled || classificationResult.Saturated
                                };
           return cellStyle;
        }
    }
}
