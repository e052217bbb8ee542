/*
 * Checks that SummaryValueFormatter chooses the number of decimals from the settings entry for
 * each step type's measurement family, and the notation for calculated steps from the configured
 * type name. It also checks that an unknown notation name is rejected when the formatter is
 * constructed. The culture is fixed to invariant so the expected texts hold on any machine.
 */
using System.Globalization;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.ApplicationServices;
using Xunit;

namespace Tests
{
    public class SummaryValueFormatterTests
    {
        public SummaryValueFormatterTests()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        [Fact]
        public void MeasurementTypesUseTheirOwnDigitsAndNotation()
        {
            // Absorbance with 2 digits comes out in scientific notation. Fluorescence ratio, TRF
            // and luminescence come out in fixed notation with 1, 0 and 3 decimals.
            var settings = new ApplicationSettings { PhotometricDataNumberFormat = 2, FluorometricDataNumberFormat = 1, TrfDataNumberFormat = 0, LuminescenceDataNumberFormat = 3, CalculatedDataNumberFormatType = "Scientific" };
            var formatter = new SummaryValueFormatter(settings);

            Assert.Equal("1.23E+003", formatter.Format(1234.5678, StepType.Absorbance));
            Assert.Equal("1234.6", formatter.Format(1234.5678, StepType.FluorescenceRatio));
            Assert.Equal("1235", formatter.Format(1234.5678, StepType.TerbiumTRF));
            Assert.Equal("1234.568", formatter.Format(1234.5678, StepType.Luminescence));
        }

        [Fact]
        public void CalculatedStepsFollowTheConfiguredNotation()
        {
            // With no notation type set, the output is fixed: 2 digits turn 1234.5678 into
            // "1234.57".
            var settings = new ApplicationSettings { CalculatedDataNumberFormat = 2 };
            Assert.Equal("1234.57", new SummaryValueFormatter(settings).Format(1234.5678, StepType.StandardCurve));
            settings.CalculatedDataNumberFormatType = "Scientific";
            Assert.Equal("1.23E+003", new SummaryValueFormatter(settings).Format(1234.5678, StepType.Mean));
        }

        [Fact]
        public void UnknownNotationSettingIsRefused()
        {
            // The notation name is checked in the constructor, so "Engineering" fails before any
            // Format call.
            Assert.ThrowsAny<System.ArgumentException>(() => new SummaryValueFormatter(new ApplicationSettings { CalculatedDataNumberFormatType = "Engineering" }));
        }
    }
}
