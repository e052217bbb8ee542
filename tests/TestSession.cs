/*
 * Builds an in-memory session for the tests, together with stubs for logging, event publishing and
 * authorization. The constructor creates a 96-well layout from a template and then adds groups and
 * samples. AddSample gives each measured value the next free well, a replicate and a raw result
 * with the next result index. AddResultStep attaches the result steps last, since they reference
 * the groups, samples and measurement step created before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.ApplicationServices;
using Brimerel.MIP.Reader.Domain;

namespace Tests
{
    /// <summary>
    /// A 96-well plate read by one absorbance measurement: standards and unknowns in the group
    /// Assay, doses in Doses and Single, a standard curve, a dose response (ED50) and two QC rules.
    /// </summary>
    public class TestSession
    {
        /// <summary>
        /// This is the index of the next unused well on the first plate. The constructor uses 16 of
        /// the 96 wells.
        /// </summary>
        private int _nextWell;
        /// <summary>
        /// Counts up from 0, so every result added here gets a unique, increasing ResultIndex.
        /// </summary>
        private ulong _nextIndex;

        public TestSession()
        {
            var layout = new PlateLayout { Id = Guid.NewGuid() };
            layout.CreatePlateLayoutForTemplate(new PlateTemplate { Name = "96 wells", WellCountX = 12, WellCountY = 8 });
            Measurement = new PhotometricMultiWavelengthMeasurementStep { Id = Guid.NewGuid(), Name = "Abs 450", Type = StepType.Absorbance };
            Session = new Session
            {
                Id = Guid.NewGuid(),
                Name = "Test",
                State = SessionState.New,
                Protocol = new Protocol { Id = Guid.NewGuid(), ProtocolSteps = { Measurement } },
                PlateLayout = layout,
                Results = new List<Result>(),
                ExecutionLogs = new List<ExecutionLog>()
            };

            Assay = AddGroup("Assay");
            S1 = AddSample(Assay, "S1", 0, 0.09, 0.11);
            AddSample(Assay, "S2", 10, 0.29, 0.31);
            AddSample(Assay, "S3", 20, 0.51, 0.53);
            AddSample(Assay, "S4", 40, 0.89, 0.91, 2.0);
            // Disables the result added last, the 2.0 value of S4, so it must stay directly after
            // that AddSample call.
            Session.Results.Last().Disabled = true;
            // The unknowns are added without a concentration.
            AddSample(Assay, "U1", null, 0.5);
            U2 = AddSample(Assay, "U2", null, 1.5);
            Doses = AddGroup("Doses");
            AddSample(Doses, "D1", 1, 0.2);
            AddSample(Doses, "D2", 10, 0.4);
            AddSample(Doses, "D3", 100, 1.0);
            AddSample(Doses, "D4", 1000, 1.2);
            Single = AddGroup("Single");
            AddSample(Single, "D5", 5, 0.3);

            StandardCurve = AddResultStep(new StandardCurveStep { Name = "Std curve", Type = StepType.StandardCurve, SampleGroups = { Assay } });
            ED50 = new EDValue { Id = Guid.NewGuid(), Value = 50 };
            DoseResponse = AddResultStep(new DoseResponseStep { Name = "Dose response", Type = StepType.DoseResponse, SampleGroups = { Doses, Single }, EDValues = { ED50 } });
            // S1 stays within the Blank limits, while U2's 1.5 exceeds the High limit of 1, giving
            // one passing rule and one failing rule.
            QualityControl = AddResultStep(new QualityControlStep
            {
                Name = "QC",
                Type = StepType.QualityControl,
                Rules =
                {
                    new QualityControlRule { Name = "Blank", Sample = S1, LowerLimit = 0, UpperLimit = 0.2 },
                    new QualityControlRule { Name = "High", Sample = U2, LowerLimit = 0, UpperLimit = 1 }
                }
            });
        }

        public Session Session { get; }
        public Step Measurement { get; }
        public SampleGroup Assay { get; }
        public SampleGroup Doses { get; }
        public SampleGroup Single { get; }
        public Sample S1 { get; }
        public Sample U2 { get; }
        public StandardCurveStep StandardCurve { get; }
        public DoseResponseStep DoseResponse { get; }
        public QualityControlStep QualityControl { get; }
        public EDValue ED50 { get; }

        /// <summary>
        /// Only top-level steps, those without a parent, are linked to the measurement step; a
        /// child step gets a null MeasurementStep. The method is public so tests can add further
        /// steps.
        /// </summary>
        public T AddResultStep<T>(T step, Step parent = null) where T : ResultStep
        {
            step.Id = Guid.NewGuid();
            step.Parent = parent;
            step.MeasurementStep = parent == null ? Measurement : null;
            Session.Protocol.ResultSteps.Add(step);
            return step;
        }

        private SampleGroup AddGroup(string name)
        {
            var group = new SampleGroup { Id = Guid.NewGuid(), Name = name };
            Session.PlateLayout.SampleGroups.Add(group);
            return group;
        }

        /// <summary>
        /// Each value in values becomes one replicate in a new well plus one raw result for the
        /// measurement step, so a sample with three values uses three wells.
        /// </summary>
        private Sample AddSample(SampleGroup group, string name, double? concentration, params double[] values)
        {
            var sample = new Sample { Id = Guid.NewGuid(), Name = name, Unit = "ng/ml", Concentration = concentration };
            group.Samples.Add(sample);
            foreach (var value in values)
            {
                var well = Session.PlateLayout.Plates[0].Wells[_nextWell++];
                Session.PlateLayout.Replicates.Add(new Replicate { Id = Guid.NewGuid(), Sample = sample, Well = well });
                Session.Results.Add(new Result { Id = Guid.NewGuid(), ResultIndex = _nextIndex++, StepId = Measurement.Id, WellId = well.Id, Value = value });
            }
            return sample;
        }
    }

    public class TestLog : ILog
    {
    }

    public class TestEventPublisher : IEventPublisher
    {
        public List<object> Events { get; } = new List<object>();

        /// <summary>
        /// Every published event is recorded so tests can check how many events were published and
        /// of which type.
        /// </summary>
        public void Publish<TEvent>(TEvent domainEvent)
        {
            Events.Add(domainEvent);
        }
    }

    public class TestAuthorization : IAuthorization
    {
        /// <summary>
        /// Holds the enum's default value until a test sets it.
        /// </summary>
        public ApplicationVersion ApplicationVersion { get; set; }
        public User User { get; set; } = new User { Name = "tester" };
        /// <summary>
        /// Every Activity is granted by default; tests clear the list to deny everything.
        /// </summary>
        public List<Activity> Rights { get; set; } = Enum.GetValues(typeof(Activity)).Cast<Activity>().ToList();

        public User GetCurrentUser()
        {
            return User;
        }

        public bool HasRightsForAny(params Activity[] activities)
        {
            // Returns true if at least one requested activity is granted, so an empty Rights list
            // or an empty argument list gives false.
            return activities.Any(Rights.Contains);
        }
    }
}
