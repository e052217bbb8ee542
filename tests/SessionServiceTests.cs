/*
 * Exercises the session service end to end against real files in a temporary folder. Sessions are
 * written with SubmitSession, SessionSaveAs or SessionSaveAsNew and read back with
 * GetFullSessionData to see what survives the round trip. xUnit builds a new instance for each
 * test, so the TestSession, the authorization stub and the event publisher start clean every time,
 * and Dispose removes the folder afterwards. The constructor adds one run-log entry so that round
 * trips have an execution log to compare. SaveNew is the usual first step: it points the session
 * at a file in the folder and asserts that the first save succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;
using Xunit;
using SessionService = Brimerel.MIP.Reader.ApplicationServices.SessionService;

namespace Tests
{
    public class SessionServiceTests : IDisposable
    {
        /// <summary>
        /// The folder has a Guid name, so repeated or parallel runs never share files. Nothing in
        /// this class creates it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly TestSession _test = new TestSession();
        private readonly TestAuthorization _authorization = new TestAuthorization();
        private readonly TestEventPublisher _publisher = new TestEventPublisher();
        /// <summary>
        /// The service is built in the constructor because it needs the stub instances created by
        /// the field initializers above.
        /// </summary>
        private readonly SessionService _service;

        public SessionServiceTests()
        {
            _service = new SessionService(new TestLog(), _publisher, _authorization);
            // The entry's StepId points at the measurement step. Its time is checked after the
            // round trip, and the recovery test expects the abort entry one millisecond after it.
            _test.Session.AddExecutionLogEntry(new RunLogData { Time = new DateTime(2026, 1, 2, 3, 4, 5), StepId = _test.Measurement.Id, Type = MessageType.Message });
        }

        /// <summary>
        /// The delete is recursive and only runs when a test actually wrote something into the
        /// folder.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Later tests reopen this path, so a failed first save stops the test here instead of
        /// surfacing as a confusing read error.
        /// </summary>
        private string SaveNew(string name = "run.skax")
        {
            var path = Path.Combine(_folder, name);
            _test.Session.SetLoadedPath(path);
            Assert.True(_service.SubmitSession(_test.Session, "created").Success);
            return path;
        }

        [Fact]
        public void NewSessionOpensAgainEqual()
        {
            var path = SaveNew();

            var opened = _service.GetFullSessionData(path, includeResults: true, includeRunLog: true);
            // Steps are compared as concatenated Id, Name and Type strings. This checks content
            // and order without relying on any equality defined on Step.
            Assert.Equal(_test.Session.Protocol.Steps.Select(s => s.Id + s.Name + s.Type), opened.Protocol.Steps.Select(s => s.Id + s.Name + s.Type));
            Assert.Equal(_test.Session.PlateLayout.Replicates.Select(r => r.Sample.Name + r.Well.Id), opened.PlateLayout.Replicates.Select(r => r.Sample.Name + r.Well.Id));
            Assert.Equal(_test.Session.Results.Select(r => (r.Id, r.Value, r.Disabled)), opened.Results.Select(r => (r.Id, r.Value, r.Disabled)));
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), opened.ExecutionLogs.Single().EntryTime);
            Assert.True(opened.State.HasFlag(SessionState.FileLoaded));
            Assert.Equal(path, opened.GetLoadedPath());

            // references point at the instances that the protocol and the plate layout hold
            var curve = opened.Protocol.ResultSteps.OfType<StandardCurveStep>().Single();
            // Assert.Same checks object identity. A loaded session must link the curve's
            // measurement, its groups and the QC rule's sample to the very objects held by the
            // protocol and the plate layout, not to separate copies.
            Assert.Same(opened.Protocol.ProtocolSteps[0], curve.MeasurementStep);
            Assert.Same(opened.PlateLayout.SampleGroups[0], curve.SampleGroups[0]);
            Assert.Same(opened.PlateLayout.SampleGroups[0].Samples[0], opened.Protocol.ResultSteps.OfType<QualityControlStep>().Single().Rules[0].Sample);

            // Called through ISessionService with false, so results and run logs are expected to
            // be left null rather than empty.
            var plain = ((ISessionService)_service).GetFullSession(path, false);
            Assert.Null(plain.Results);
            Assert.Null(plain.ExecutionLogs);
            // Exactly one event is expected, from the single save; the reads above publish
            // nothing.
            Assert.IsType<SessionUpdatedEvent>(_publisher.Events.Single());
        }

        [Fact]
        public void UpdateKeepsADisabledResult()
        {
            var path = SaveNew();
            var loaded = _service.GetFullSessionData(path, includeResults: true);
            // The disabled result is the 2.0 value of S4, which TestSession disables; its id must
            // survive the save.
            var created = loaded.Results.Single(r => r.Disabled);
            Assert.Equal(_test.Session.Results.Single(r => r.Disabled).Id, created.Id);
            // The disabled flags are swapped: the original one is enabled and the first result is
            // disabled, so the saved file must reflect the new state rather than the old one.
            Assert.True(_service.SetResultDisable(loaded, new List<Guid> { created.Id }, false));
            Assert.True(_service.SetResultDisable(loaded, new List<Guid> { loaded.Results[0].Id }, true));
            loaded.Name = "renamed";

            Assert.True(_service.SubmitSession(loaded, "changed").Success);

            var reopened = _service.GetFullSessionData(path, includeResults: true);
            Assert.Equal("renamed", reopened.Name);
            Assert.Equal(new[] { loaded.Results[0].Id }, reopened.Results.Where(r => r.Disabled).Select(r => r.Id));

            // Clearing the last disabled flag must also persist, leaving no result disabled after
            // reopening.
            Assert.True(_service.SetResultDisable(reopened, new List<Guid> { reopened.Results[0].Id }, false));
            Assert.True(_service.SubmitSession(reopened, "none disabled").Success);
            Assert.DoesNotContain(_service.GetFullSessionData(path, includeResults: true).Results, r => r.Disabled);
        }

        [Fact]
        public void UpdateRefusesAFileChangedOnDiskReadOnlyOrWithoutItsFolder()
        {
            // Two copies loaded from one file. Saving the second changes the file on disk, so the
            // later save of the first copy is expected to be refused with FileIsCorrupted.
            var path = SaveNew();
            var loaded = _service.GetFullSessionData(path);
            var other = _service.GetFullSessionData(path);
            other.Name = "other";
            Assert.True(_service.SubmitSession(other, "other").Success);
            var changed = _service.SubmitSession(loaded, "late");
            Assert.False(changed.Success);
            Assert.Equal(SessionSaveError.FileIsCorrupted, changed.ErrorCode);

            // Reloaded so that it matches the file on disk again; only the read-only attribute
            // should cause the next refusal.
            var reloaded = _service.GetFullSessionData(path);
            File.SetAttributes(path, FileAttributes.ReadOnly);
            Assert.Equal(SessionSaveError.FileIsReadOnly, _service.SubmitSession(reloaded, "ro").ErrorCode);
            // The attribute is reset so the following steps and the recursive delete in Dispose
            // can work on the file.
            File.SetAttributes(path, FileAttributes.Normal);

            // The "gone" subfolder is never created, so this save is expected to fail with a
            // message saying it does not exist.
            reloaded.SetLoadedPath(Path.Combine(_folder, "gone", "run.skax"));
            var missing = _service.SubmitSession(reloaded, "gone");
            Assert.False(missing.Success);
            Assert.Contains("does not exist", missing.Message);
        }

        [Fact]
        public void OpenRefusesAnEntryThatDoesNotMatchItsHash()
        {
            var path = SaveNew();
            // The saved session is opened as a zip archive, and Session.xml is written back with
            // one extra byte appended. Opening must then throw InvalidDataException because the
            // entry no longer matches its hash.
            var zip = new C1.C1Zip.C1ZipFile(path);
            zip.Entries.Add("Session.xml", zip.Entries.Read("Session.xml").Concat(new byte[] { 32 }).ToArray());
            Assert.Throws<InvalidDataException>(() => _service.GetFullSessionData(path));
        }

        [Fact]
        public void SaveAsRefusesAnEmptyOrExistingPathAndWritesACopy()
        {
            var path = SaveNew();
            // A whitespace-only path counts as empty, and an existing path is refused with its
            // file name in the message.
            Assert.Equal("The file name is empty.", _service.SessionSaveAs(_test.Session, "", " ").Message);
            Assert.Equal("The file run.skax already exists.", _service.SessionSaveAs(_test.Session, "", path).Message);

            var copyPath = Path.Combine(_folder, "copy.skax");
            // The copy gets a new session id, its loaded name is its file name, and it keeps all
            // results.
            var copy = _service.SessionSaveAs(_test.Session, "copy", copyPath).Session;
            Assert.NotEqual(_test.Session.Id, copy.Id);
            Assert.Equal("copy.skax", _service.GetFullSessionData(copyPath).Name);
            Assert.Equal(_test.Session.Results.Count, _service.GetFullSessionData(copyPath, true).Results.Count);
        }

        [Fact]
        public void SaveAsNewGivesNewIdsWithoutResultsOrLogs()
        {
            // An extra Plc step is added so the test can show that SaveAsNew leaves it out.
            _test.Session.Protocol.ProtocolSteps.Add(new Step { Id = Guid.NewGuid(), Type = StepType.Plc });
            var path = Path.Combine(_folder, "new.skax");

            var created = _service.SessionSaveAsNew(_test.Session, "new", path).Session;

            var opened = _service.GetFullSessionData(path, true, true);
            Assert.True(opened.State.HasFlag(SessionState.New));
            Assert.Empty(opened.Results);
            Assert.Empty(opened.ExecutionLogs);
            Assert.NotEqual(_test.Session.Id, opened.Id);
            // No step or sample id may be reused in the new session.
            Assert.Empty(opened.Protocol.Steps.Select(s => s.Id).Intersect(_test.Session.Protocol.Steps.Select(s => s.Id)));
            Assert.Empty(opened.PlateLayout.Samples.Select(s => s.Id).Intersect(_test.Session.PlateLayout.Samples.Select(s => s.Id)));
            Assert.DoesNotContain(opened.Protocol.ProtocolSteps, s => s.Type == StepType.Plc);
            // The result step's MeasurementStep must point at the renewed measurement id, not the
            // old one.
            Assert.Equal(opened.Protocol.ProtocolSteps[0].Id, opened.Protocol.ResultSteps[0].MeasurementStep.Id);
            // The user is taken from the authorization stub.
            Assert.Equal("tester", created.User.Name);
        }

        [Fact]
        public void DdeEditionWritesAndReadsAuditTrailAndSignatures()
        {
            // The edition is set before a second service is constructed.
            _authorization.ApplicationVersion = ApplicationVersion.DDE;
            var service = new SessionService(new TestLog(), _publisher, _authorization);
            var path = Path.Combine(_folder, "dde.skax");
            _test.Session.SetLoadedPath(path);
            // The signature is added before the first save, so it should be written and read back.
            _test.Session.GetSignatureContainer().Add(new SessionSignature { User = _authorization.User, Meaning = "reviewed" });
            service.SubmitSession(_test.Session, "created");
            var loaded = service.GetFullSessionData(path, includeAuditTrails: true, includeSignatures: true);
            loaded.Name = "renamed";
            service.SubmitSession(loaded, "renamed it");
            service.SessionSaveAs(loaded, "copied", Path.Combine(_folder, "dde copy.skax"));

            var reopened = service.GetFullSessionData(path, includeAuditTrails: true, includeSignatures: true);
            var trail = reopened.GetAuditTrailSessions().ToList();
            // The trail is expected in order: a CREATE entry, then the rename entry carrying its
            // message and a Name record from "Test" to "renamed".
            Assert.Equal(AuditTrailActionType.CREATE, trail[0].ActionType);
            Assert.Equal("renamed it", trail[1].Message);
            Assert.Contains(trail[1].Records, r => r.Property == "Name" && r.OldValue == "Test" && r.NewValue == "renamed");
            Assert.Equal("reviewed", reopened.GetSignatures().Single().Meaning);

            // The copy keeps the original's two trail entries and adds the save-as entry, which
            // has no records, followed by a CREATE entry.
            var copyTrail = service.GetFullSessionData(Path.Combine(_folder, "dde copy.skax"), includeAuditTrails: true).GetAuditTrailSessions().ToList();
            Assert.Equal("Session renamed saved as dde copy.skax.", copyTrail[2].Message);
            Assert.Empty(copyTrail[2].Records);
            Assert.Equal(AuditTrailActionType.CREATE, copyTrail[3].ActionType);
        }

        [Fact]
        public void UserWithoutRightsIsRefused()
        {
            // With no rights left, HasRightsForAny returns false for every activity.
            _authorization.Rights.Clear();
            Assert.Throws<UnauthorizedAccessException>(() => SaveNew());
            // The refused save must not leave a file behind, and recovery yields nothing.
            Assert.False(File.Exists(Path.Combine(_folder, "run.skax")));
            Assert.Empty(_service.RecoverInterruptedSessions());
        }

        [Fact]
        public void BaseReachesTheDefaultsAndTheStepsUseOfSamplesAndReplicates()
        {
            var session = _service.NewSession();
            Assert.Equal(SessionState.New, session.State);
            Assert.Equal(MeasurementOrder.RowWise, session.Protocol.MeasurementOrder);
            // A 12 by 8 template gives 12 × 8 = 96 wells on one plate.
            _service.AddDefaultsToPlateLayout(session.PlateLayout, new PlateTemplate { WellCountX = 12, WellCountY = 8 });
            Assert.Equal(96, session.PlateLayout.Plates.Single().Wells.Count);
            Assert.IsType<LayoutManager>(_service.GetLayoutManager());

            var replicate = _test.Session.PlateLayout.Replicates[0];
            var protocol = _test.Session.Protocol;
            // The formula variable references U2 and the normalization uses the first replicate as
            // B0. Both samples then become unremovable, while S2 (Assay.Samples[1]) stays
            // removable even though the curve uses its group.
            _test.AddResultStep(new CustomFormulaStep { Type = StepType.CustomFormula, Variables = { new FormulaVariable { Sample = _test.U2 } } });
            _test.AddResultStep(new NormalizationStep { Type = StepType.Normalization, B0 = replicate });
            Assert.False(_service.CanRemoveSample(protocol, _test.U2.Id));
            Assert.False(_service.CanRemoveSample(protocol, replicate.Sample.Id));
            Assert.True(_service.CanRemoveSample(protocol, _test.Assay.Samples[1].Id));
            Assert.False(_service.CanRemoveReplicate(protocol, replicate.Id));
        }

        [Fact]
        public void InterruptedRunIsRecoveredAsAborted()
        {
            // An interrupted run is simulated by unzipping a saved session into a Guid-named
            // folder under the common application data folder.
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var temp = Path.Combine(programData, @"Brimerel\MIP\ExecutionTempFiles\RE", Guid.NewGuid().ToString());
            ZipFile.ExtractToDirectory(SaveNew(), temp);

            var recovered = _service.RecoverInterruptedSessions().ToList();

            // Recovery must remove the temporary folder and write exactly one file into the
            // recovered-files folder, with a name ending in "_run.skax".
            Assert.False(Directory.Exists(temp));
            var path = Assert.Single(recovered);
            Assert.StartsWith(Path.Combine(programData, @"Brimerel\MIP\ExecutionRecoveredFiles\RE"), path);
            Assert.EndsWith("_run.skax", path);
            var session = _service.GetFullSessionData(path, true, true);
            // The file is deleted right away because it lies outside the test folder, which is the
            // only folder Dispose cleans.
            File.Delete(path);
            Assert.True(session.State.HasFlag(SessionState.ExecutionAborted) && session.State.HasFlag(SessionState.ExecutionFinished));
            var abort = session.ExecutionLogs.Last();
            Assert.Equal(MessageType.ExecutionAborted, abort.Type);
            // The abort entry is expected one millisecond after the last log entry, and
            // ExecutionEnd must equal it.
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5).AddMilliseconds(1), abort.EntryTime);
            Assert.Equal(abort.EntryTime, session.ExecutionEnd);
            Assert.Equal(_test.Session.Results.Count, session.Results.Count);
        }
    }
}
