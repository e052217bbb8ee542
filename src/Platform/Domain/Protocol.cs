using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    public class Protocol
    {
        public Guid Id { get; set; }
        public List<Step> ProtocolSteps { get; set; } = new List<Step>();
        public List<ResultStep> ResultSteps { get; set; } = new List<ResultStep>();
        public MeasurementOrder MeasurementOrder { get; set; }

        [IgnoreDataMember]
        public IEnumerable<Step> Steps => ProtocolSteps.Concat<Step>(ResultSteps);

        /// <summary>
        /// Adds the result steps below a step to kids: with traverseDownstream their descendants
        /// too, with parentOfMods the step itself first. Disabled steps are left out, with their
        /// descendants, when skipDisabledSteps is set.
        /// </summary>
        public void GetChildren(Step step, List<Step> kids, bool parentOfMods, bool traverseDownstream, bool skipDisabledSteps = false)
        {
            if (parentOfMods)
                kids.Add(step);
            foreach (var child in ResultSteps.Where(r => r.IsChildOf(step) && !(skipDisabledSteps && r.Disabled)))
            {
                kids.Add(child);
                if (traverseDownstream)
                    GetChildren(child, kids, false, true, skipDisabledSteps);
            }
        }

        /// <summary>
        /// Removes the plate loading controller's steps, which only an executed run needs.
        /// </summary>
        public void RemovePLCSteps()
        {
            ProtocolSteps.RemoveAll(s => s.Type == StepType.Plc);
        }
    }

    public class Step : IIdentified
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public StepType Type { get; set; }
        public Step Parent { get; set; }
        public bool Disabled { get; set; }

        public virtual void FixReferences(Protocol protocol, PlateLayout plateLayout)
        {
            Parent = References.Match(protocol.Steps, Parent);
        }
    }

    /// <summary>
    /// A step that calculates on results: a root one reads a measurement step, the others their
    /// Parent.
    /// </summary>
    public class ResultStep : Step
    {
        public Step MeasurementStep { get; set; }

        public bool IsChildOf(Step step)
        {
            return Parent == null ? MeasurementStep != null && MeasurementStep.Id == step.Id : Parent.Id == step.Id;
        }

        public override void FixReferences(Protocol protocol, PlateLayout plateLayout)
        {
            base.FixReferences(protocol, plateLayout);
            MeasurementStep = References.Match(protocol.Steps, MeasurementStep);
        }
    }

    public enum StepType
    {
        ResultStep,
        Shake,
        LoopStep,
        Plc,
        // Measurement step types, from Absorbance to LuminescenceRatio.
        Absorbance,
        AbsorbanceRatio,
        ColorimetricDnaQuantitation,
        DsDna,
        Fluorescence,
        FluorescenceRatio,
        EuropiumTRF,
        SamariumTRF,
        TerbiumTRF,
        Luminescence,
        LuminescenceRatio,
        ProtocolRef,
        Mean,
        CustomFormula,
        Normalization,
        QualityControl,
        StandardCurve,
        DoseResponse
    }

    public static class StepTypeExtensions
    {
        public static bool IsMeasurementStepType(this StepType type)
        {
            return type >= StepType.Absorbance && type <= StepType.LuminescenceRatio;
        }
    }

    public enum MeasurementOrder
    {
        RowWise,
        ColumnWise
    }

    public class ProtocolRules
    {
        public MeasurementOrder GetDefaultMeasurementOrder()
        {
            return MeasurementOrder.RowWise;
        }
    }
}
