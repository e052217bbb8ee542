// The library's example: builds a small session, calculates it, prints its summary, saves it,
// opens it again and prints the summary of what it reopened.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.ApplicationServices;
using Brimerel.MIP.Reader.Domain;
using SessionService = Brimerel.MIP.Reader.ApplicationServices.SessionService;

/// <summary>
/// ILog declares no members, so an empty class satisfies it.
/// </summary>
class Log : ILog
{
}

class EventPublisher : IEventPublisher
{
    /// <summary>
    /// Discards every event, since nothing in the example listens for them.
    /// </summary>
    public void Publish<TEvent>(TEvent domainEvent)
    {
    }
}

class Authorization : IAuthorization
{
    public ApplicationVersion ApplicationVersion => ApplicationVersion.Standard;
    /// <summary>
    /// The platform's SetDefaultValues stores this user on each new session it sets up.
    /// </summary>
    public User GetCurrentUser() => new User { Name = Environment.UserName };
    /// <summary>
    /// True only when CreateSession is among the activities asked for. A check for SaveSession
    /// alone, for example, returns false, and BaseService.RightsAny then throws.
    /// </summary>
    public bool HasRightsForAny(params Activity[] activities) => activities.Contains(Activity.CreateSession);
}

static class Program
{
    static void Main()
    {
        var sessionService = new SessionService(new Log(), new EventPublisher(), new Authorization());
        // The result service is given the same session service instance that builds and saves the
        // session.
        var resultService = new ResultService(sessionService, new Log(), new EventPublisher(), new Authorization());

        var session = sessionService.NewSession();
        session.Name = "Example";
        // 12 columns by 8 rows, which makes 96 wells.
        sessionService.AddDefaultsToPlateLayout(session.PlateLayout, new PlateTemplate { Name = "96 wells", WellCountX = 12, WellCountY = 8 });
        var measurement = new PhotometricMultiWavelengthMeasurementStep { Id = Guid.NewGuid(), Name = "Abs 450", Type = StepType.Absorbance };
        session.Protocol.ProtocolSteps.Add(measurement);
        // The loop below adds results and also uses their running count, so it needs a list to
        // start from.
        session.Results = new List<Result>();

        // Standards of 0 to 40 ng/ml in duplicate and two unknowns, read at 450 nm.
        var group = new SampleGroup { Id = Guid.NewGuid(), Name = "Assay" };
        session.PlateLayout.SampleGroups.Add(group);
        // Needs at least one plate once the defaults are added, because Plates[0] throws
        // otherwise.
        var wells = session.PlateLayout.Plates[0].Wells;
        // Each tuple gives a sample's name, its concentration and one reading per replicate. U2
        // has a single reading, so it gets a single replicate.
        foreach (var (name, concentration, values) in new (string, double?, double[])[]
        {
            ("S1", 0, new[] { 0.09, 0.11 }), ("S2", 10, new[] { 0.29, 0.31 }), ("S3", 20, new[] { 0.51, 0.53 }),
            ("S4", 40, new[] { 0.89, 0.91 }), ("U1", null, new[] { 0.48, 0.52 }), ("U2", null, new[] { 1.5 })
        })
        {
            var sample = new Sample { Id = Guid.NewGuid(), Name = name, Unit = "ng/ml", Concentration = concentration };
            group.Samples.Add(sample);
            foreach (var value in values)
            {
                // The result count doubles as a well cursor. The eleven readings fill wells 0 to
                // 10 in the plate's list order, and a plate with fewer than eleven wells would
                // throw here.
                var well = wells[session.Results.Count];
                session.PlateLayout.Replicates.Add(new Replicate { Id = Guid.NewGuid(), Sample = sample, Well = well });
                // Count is read before Add, so the indexes run 0 to 10. Each result ties its
                // reading to the measurement step and to the replicate's well by id.
                session.Results.Add(new Result { Id = Guid.NewGuid(), ResultIndex = (ulong)session.Results.Count, StepId = measurement.Id, WellId = well.Id, Value = value });
            }
        }
        session.Protocol.ResultSteps.Add(new StandardCurveStep { Id = Guid.NewGuid(), Name = "Standard curve", Type = StepType.StandardCurve, MeasurementStep = measurement, SampleGroups = { group } });
        // The rule checks S1, the 0 ng/ml standard. Its readings of 0.09 and 0.11 both lie between
        // 0 and 0.2.
        session.Protocol.ResultSteps.Add(new QualityControlStep
        {
            Id = Guid.NewGuid(), Name = "QC", Type = StepType.QualityControl, MeasurementStep = measurement,
            Rules = { new QualityControlRule { Name = "Blank below 0.2", Sample = group.Samples[0], LowerLimit = 0, UpperLimit = 0.2 } }
        });

        // Printed before saving, so it can be compared with the summary of the reopened session.
        PrintSummary(resultService, session);

        // A new Guid in the file name keeps separate runs from writing to the same file.
        var path = Path.Combine(Path.GetTempPath(), "example-" + Guid.NewGuid() + ".skax");
        // SubmitSession takes no path, so the target is set on the session first. The reopen below
        // reads from the same path.
        session.SetLoadedPath(path);
        // Success is only printed, and the reopen below runs either way.
        var saved = sessionService.SubmitSession(session, "Example run");
        Console.WriteLine("Saved: " + saved.Success + " " + path);

        // includeResults asks for the result entries as well, so the reopened session carries
        // readings to summarize.
        var reopened = sessionService.GetFullSessionData(path, includeResults: true);
        Console.WriteLine("Reopened '" + reopened.Name + "': " + reopened.Protocol.Steps.Count() + " steps, " + reopened.Results.Count + " results");
        PrintSummary(resultService, reopened);
        // Removes the temporary file once both summaries have been printed.
        File.Delete(path);
    }

    static void PrintSummary(ResultService resultService, Session session)
    {
        // Results are recalculated first, and GetSummary takes the session together with the
        // returned result tree.
        var summary = resultService.GetSummary(session, resultService.RecalculateResults(session).ResultTree);
        // Replicate summaries come first, then every item of every step summary, and each one is
        // printed as its own table.
        foreach (var item in summary.ReplicateSummaries.Concat(summary.StepSummaries.SelectMany(s => s.Items)))
        {
            // Each column pairs a key in Item1, used to look up the row's cell, with a header in
            // Item2.
            var columns = item.FixedColumns.Concat(item.StepColumns).ToList();
            Console.WriteLine();
            Console.WriteLine("== " + item.Name);
            // Headers may contain CRLF line breaks. These become spaces so that the header row
            // stays on one console line.
            Console.WriteLine(string.Join(" | ", columns.Select(c => c.Item2.Replace("\r\n", " "))));
            // When a row has no cell for a column, an empty field is printed, which keeps the
            // columns aligned with the header.
            foreach (var row in item.Rows)
                Console.WriteLine(string.Join(" | ", columns.Select(c => row.TryGetValue(c.Item1, out var cell) ? cell.Text : "")));
        }
        Console.WriteLine();
    }
}
