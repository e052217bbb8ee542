/*
 * Turns numeric values into summary text, choosing precision and notation by step type.
 * Photometric, fluorometric, time-resolved fluorescence and luminescence steps each read their own
 * precision setting from application settings; all other steps use the calculated-data setting.
 * The two lookups are combined and handed to ResultFormatter.
 */
using System;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.Reader.ApplicationServices
{
    public class SummaryValueFormatter
    {
        private readonly ApplicationSettings _appSettings;
        /// <summary>
        /// Parsed once in the constructor; Enum.Parse throws if the settings string is not a member
        /// name of the enum.
        /// </summary>
        private readonly CalculatedDataNumberFormatType _defaultNumberFormatType;

        public SummaryValueFormatter(ApplicationSettings appSettings)
        {
            _appSettings = appSettings;
            _defaultNumberFormatType = (CalculatedDataNumberFormatType)Enum.Parse(typeof(CalculatedDataNumberFormatType), _appSettings.CalculatedDataNumberFormatType);
        }

        /// <summary>
        /// For example, a Fluorescence value uses FluorometricDataNumberFormat with Fixed notation,
        /// while an unlisted step type uses CalculatedDataNumberFormat with the configured
        /// notation.
        /// </summary>
        public string Format(double value, StepType stepType)
        {
            int numberFormat = GetNumberFormat(stepType);
            CalculatedDataNumberFormatType numberFormatType = GetNumberFormatType(stepType);
            return ResultFormatter.Format(value, numberFormat, numberFormatType);
        }

        /// <summary>
        /// Groups here must match those in GetNumberFormatType so each step type gets precision and
        /// notation from the same family.
        /// </summary>
        private int GetNumberFormat(StepType stepType)
        {
            switch (stepType)
            {
                case StepType.Absorbance:
                case StepType.AbsorbanceRatio:
                case StepType.ColorimetricDnaQuantitation:
                case StepType.DsDna:
                    return _appSettings.PhotometricDataNumberFormat;
                case StepType.Fluorescence:
                case StepType.FluorescenceRatio:
                    return _appSettings.FluorometricDataNumberFormat;
                case StepType.EuropiumTRF:
                case StepType.SamariumTRF:
                case StepType.TerbiumTRF:
                    return _appSettings.TrfDataNumberFormat;
                case StepType.Luminescence:
                case StepType.LuminescenceRatio:
                    return _appSettings.LuminescenceDataNumberFormat;
                default:
                    return _appSettings.CalculatedDataNumberFormat;
            }
        }

        /// <summary>
        /// Notation is fixed per family regardless of settings: scientific for photometric steps
        /// and fixed for fluorescence, time-resolved fluorescence and luminescence; only the
        /// default case follows the configured type.
        /// </summary>
        private CalculatedDataNumberFormatType GetNumberFormatType(StepType stepType)
        {
            switch (stepType)
            {
                case StepType.Absorbance:
                case StepType.AbsorbanceRatio:
                case StepType.ColorimetricDnaQuantitation:
                case StepType.DsDna:
                    return CalculatedDataNumberFormatType.Scientific;
                case StepType.Fluorescence:
                case StepType.FluorescenceRatio:
                    return CalculatedDataNumberFormatType.Fixed;
                case StepType.EuropiumTRF:
                case StepType.SamariumTRF:
                case StepType.TerbiumTRF:
                    return CalculatedDataNumberFormatType.Fixed;
                case StepType.Luminescence:
                case StepType.LuminescenceRatio:
                    return CalculatedDataNumberFormatType.Fixed;
                default:
                    return _defaultNumberFormatType;
            }
        }
    }
}
