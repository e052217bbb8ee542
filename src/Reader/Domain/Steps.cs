/*
 * Reader step types built on the platform's Step and ResultStep: shake and kinetic loop settings,
 * photometric measurements, and result steps for formulas, normalization, sample-group curves and
 * quality control. Every FixReferences override here calls the base first, which re-points Parent
 * and MeasurementStep. It then swaps its own references to steps, samples, replicates or sample
 * groups for the instances that the protocol or plate layout holds, through References.Match. A
 * reference that matches nothing in the pool keeps its copy, and a null reference stays null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Reader.Domain
{
    public class ShakeStep : Step
    {
        public ShakeSpeed Speed { get; set; }
        public ShakeType ShakeType { get; set; }
        public TimeSpan? OnTime { get; set; }
        public TimeSpan? OffTime { get; set; }
        public TimeSpan? ShakeDuration { get; set; }
    }

    public class KineticLoopStep : Step
    {
        public bool? BackGroundShake { get; set; }
        public TimeSpan? TotalDuration { get; set; }
        public TimeSpan? IterationInterval { get; set; }
        public ShakingForce ShakeForce { get; set; }
        public ShakeSpeed ShakeSpeed { get; set; }
        public TimeSpan? ShakeOnTime { get; set; }
        public TimeSpan? ShakeOffTime { get; set; }
        public bool IsContinuousShake { get; set; }
    }

    public class PhotometricFilterMeasurementStep : Step
    {
        public List<PhotometricFilter> Filters { get; set; } = new List<PhotometricFilter>();
    }

    public class PhotometricMultiWavelengthMeasurementStep : Step
    {
        public List<WellGridPoint> WellPoints { get; set; } = new List<WellGridPoint>();
        public List<PhotometricWavelength> Wavelengths { get; set; } = new List<PhotometricWavelength>();
    }

    public class PhotometricSpectrumMeasurementStep : Step
    {
        public List<WellGridPoint> WellPoints { get; set; } = new List<WellGridPoint>();
        public int StartWavelength { get; set; }
        public int EndWavelength { get; set; }
        public int StepSize { get; set; }
    }

    public class PhotometricFilter
    {
        public Guid Id { get; set; }
        public int FilterPosition { get; set; }
        public string Name { get; set; }
        public int Wavelength { get; set; }
    }

    public class PhotometricWavelength
    {
        public Guid Id { get; set; }
        public int Wavelength { get; set; }
    }

    public class WellGridPoint
    {
        public Guid Id { get; set; }
    }

    public enum MeasurementType
    {
        Absorbance,
        Fluorescence,
        Luminescence
    }

    public enum ShakeSpeed
    {
        Low,
        Medium,
        High
    }

    public enum ShakeType
    {
        Linear,
        Orbital
    }

    public enum ShakingForce
    {
        Low,
        High
    }

    /// <summary>A math step on one or two data sources, such as the mean of two steps.</summary>
    public class BasicCalculationStep : ResultStep
    {
        public Step DataSourceA { get; set; }
        public Step DataSourceB { get; set; }

        /// <summary>
        /// The data sources are matched against protocol.Steps, which covers both protocol steps
        /// and result steps, so either kind of step resolves as a source.
        /// </summary>
        public override void FixReferences(Protocol protocol, PlateLayout plateLayout)
        {
            base.FixReferences(protocol, plateLayout);
            DataSourceA = References.Match(protocol.Steps, DataSourceA);
            DataSourceB = References.Match(protocol.Steps, DataSourceB);
        }
    }

    public class CustomFormulaStep : ResultStep
    {
        public List<FormulaVariable> Variables { get; set; } = new List<FormulaVariable>();

        public override void FixReferences(Protocol protocol, PlateLayout plateLayout)
        {
            base.FixReferences(protocol, plateLayout);
            foreach (var variable in Variables)
            {
                // Sample and Replicate are matched independently of each other; whichever one is
                // null stays null.
                variable.Sample = References.Match(plateLayout.Samples, variable.Sample);
                variable.Replicate = References.Match(plateLayout.Replicates, variable.Replicate);
            }
        }
    }

    /// <summary>A formula's variable, bound to a sample or to one replicate.</summary>
    public class FormulaVariable
    {
        public string Name { get; set; }
        public Sample Sample { get; set; }
        public Replicate Replicate { get; set; }
    }

    public class NormalizationStep : ResultStep
    {
        /// <summary>The replicate that the values are normalized on.</summary>
        public Replicate B0 { get; set; }

        public override void FixReferences(Protocol protocol, PlateLayout plateLayout)
        {
            base.FixReferences(protocol, plateLayout);
            // B0 is looked up among the layout's replicates, not among its samples.
            B0 = References.Match(plateLayout.Replicates, B0);
        }
    }

    /// <summary>A step that works on some of the plate layout's sample groups.</summary>
    public class SampleGroupStep : ResultStep
    {
        public List<SampleGroup> SampleGroups { get; set; } = new List<SampleGroup>();

        public override void FixReferences(Protocol protocol, PlateLayout plateLayout)
        {
            base.FixReferences(protocol, plateLayout);
            // A new list replaces the old one, so anyone still holding the previous list keeps the
            // unmatched copies.
            SampleGroups = SampleGroups.Select(g => References.Match(plateLayout.SampleGroups, g)).ToList();
        }
    }

    public class StandardCurveStep : SampleGroupStep
    {
    }

    public class DoseResponseStep : SampleGroupStep
    {
        /// <summary>
        /// Each level's Value is a percentage of the response range. DoseResponse builds one result
        /// row per entry, in list order.
        /// </summary>
        public List<EDValue> EDValues { get; set; } = new List<EDValue>();
    }

    /// <summary>An effective dose level, such as 50 for ED50.</summary>
    public class EDValue
    {
        public Guid Id { get; set; }
        public double Value { get; set; }
    }

    public class QualityControlStep : ResultStep
    {
        public List<QualityControlRule> Rules { get; set; } = new List<QualityControlRule>();

        public override void FixReferences(Protocol protocol, PlateLayout plateLayout)
        {
            base.FixReferences(protocol, plateLayout);
            // Rules are updated in place, and only their Sample is re-pointed; names and limits
            // stay as they are.
            Rules.ForEach(r => r.Sample = References.Match(plateLayout.Samples, r.Sample));
        }
    }

    /// <summary>Passes when every value of the sample lies within the limits.</summary>
    public class QualityControlRule
    {
        /// <summary>
        /// QualityControl treats both limits as inclusive when it judges a value.
        /// </summary>
        public string Name { get; set; }
        public Sample Sample { get; set; }
        public double LowerLimit { get; set; }
        public double UpperLimit { get; set; }
    }

    public static class ReaderStepTypeExtensions
    {
        /// <summary>
        /// The result step types whose results no other step reads.
        /// </summary>
        public static bool IsLeafResultStepType(this StepType type)
        {
            // Exactly three step types count as leaves here: QualityControl, StandardCurve and
            // DoseResponse.
            return type == StepType.QualityControl || type == StepType.StandardCurve || type == StepType.DoseResponse;
        }
    }

    public class LayoutManager : ILayoutManager
    {
    }
}
