/*
 * Domain model of plates, wells, samples, results and run log entries. A plate layout owns its
 * plates with their wells, its sample groups with their samples, and replicates that link a sample
 * to a well by object reference. Results and log entries refer to a step and a well only by Guid.
 * Samples is computed from the groups and marked IgnoreDataMember, so it is not serialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    public class PlateLayout
    {
        public Guid Id { get; set; }
        public List<Plate> Plates { get; set; } = new List<Plate>();
        public List<SampleGroup> SampleGroups { get; set; } = new List<SampleGroup>();
        public List<Replicate> Replicates { get; set; } = new List<Replicate>();

        [IgnoreDataMember]
        public IEnumerable<Sample> Samples => SampleGroups.SelectMany(g => g.Samples);

        /// <summary>
        /// Adds a plate of the template with all its wells.
        /// </summary>
        public void CreatePlateLayoutForTemplate(PlateTemplate template)
        {
            // Numbered from the current count: with one plate already present, the new one is
            // named "Plate 2".
            var plate = new Plate { Id = Guid.NewGuid(), Name = "Plate " + (Plates.Count + 1), PlateTemplate = template };
            // Wells are added row by row. For 12 columns, well index i has X = i % 12 and Y = i /
            // 12, so index 13 is X 1, Y 1, which GetWellAddress gives as "B2". A zero count gives
            // a plate with no wells.
            for (int y = 0; y < template.WellCountY; y++)
                for (int x = 0; x < template.WellCountX; x++)
                    plate.Wells.Add(new Well { Id = Guid.NewGuid(), WellLocationX = x, WellLocationY = y });
            Plates.Add(plate);
        }
    }

    public class PlateTemplate
    {
        public string Name { get; set; }
        public int WellCountX { get; set; }
        public int WellCountY { get; set; }
    }

    public class Plate
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public PlateTemplate PlateTemplate { get; set; }
        public List<Well> Wells { get; set; } = new List<Well>();
    }

    /// <summary>A well by its zero-based column (X) and row (Y).</summary>
    public class Well : IIdentified
    {
        public Guid Id { get; set; }
        public int WellLocationX { get; set; }
        public int WellLocationY { get; set; }
    }

    public class SampleGroup : IIdentified
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<Sample> Samples { get; set; } = new List<Sample>();
    }

    /// <summary>A sample; standards and doses carry their concentration.</summary>
    public class Sample : IIdentified
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public double? Concentration { get; set; }
    }

    /// <summary>A sample placed in a well.</summary>
    public class Replicate : IIdentified
    {
        public Guid Id { get; set; }
        public Sample Sample { get; set; }
        public Well Well { get; set; }
    }

    /// <summary>
    /// One measured value of one well by one measurement step at one relative measurement time.
    /// </summary>
    public class Result
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Disableds.data stores these indexes, and loading sets Disabled from them, so results
        /// that share an index also share their disabled state.
        /// </summary>
        public ulong ResultIndex { get; set; }
        /// <summary>
        /// On save, results are grouped by this id into one Results entry per step.
        /// </summary>
        public Guid StepId { get; set; }
        public Guid WellId { get; set; }
        public int RelativeMeasurementTime { get; set; }
        public double Value { get; set; }
        /// <summary>
        /// Written with each result, but on load it is overwritten from Disableds.data, and when
        /// that entry is missing every result is enabled.
        /// </summary>
        public bool Disabled { get; set; }
        public bool Saturated { get; set; }
    }

    public class ExecutionLog
    {
        /// <summary>
        /// The run log is read back sorted by this time, across all step entries.
        /// </summary>
        public DateTime EntryTime { get; set; }
        public Severity Severity { get; set; }
        /// <summary>
        /// Log entries are grouped by this id into one Logs entry per step when saved.
        /// </summary>
        public Guid StepId { get; set; }
        public MessageType Type { get; set; }
    }

    public class RunLogData
    {
        public DateTime Time { get; set; }
        public Severity Severity { get; set; }
        public Guid StepId { get; set; }
        public MessageType Type { get; set; }
    }

    public enum Severity
    {
        Info,
        Error
    }

    public enum MessageType
    {
        Message,
        ExecutionAborted
    }
}
