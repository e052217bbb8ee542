/*
 * Exercises ReportingService through one provider object that serves as every reporting provider
 * and records the arguments of its last call. Each test builds the services with a Manager
 * authorization, runs an export, verification or step builder, then checks what reached the
 * provider or the built step's defaults. The provider answers one fixed array, so reference checks
 * show the service returned those bytes unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.ApplicationServices;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.Domain.Summary;
using Brimerel.MIP.Reader.ResultDataStructures;
using Xunit;
using ReportingService = Brimerel.MIP.Reader.ApplicationServices.ReportingService;
using SessionService = Brimerel.MIP.Reader.ApplicationServices.SessionService;

namespace Tests
{
    /// <summary>The plainest providers: they record what they receive and answer fixed bytes.</summary>
    public class RecordingProvider : IReportingProviderCreator, IExcelProvider, IXmlProvider, IPdfProvider, ITxtProvider, IExcelVerificationProvider
    {
        /// <summary>
        /// Created once per provider, so each call returns the same array instance and Assert.Same
        /// can check it was passed through.
        /// </summary>
        public byte[] Answer { get; } = { 1, 2, 3 };
        /// <summary>
        /// Each call replaces the list, so it holds only the last call's arguments, and each method
        /// fills it in its own order; an index means something different per method.
        /// </summary>
        public List<object> Received { get; private set; }

        public T Create<T>()
        {
            // The service gets this same object for every provider interface it asks for; a T this
            // class does not implement throws InvalidCastException.
            return (T)(object)this;
        }

        public byte[] GetSessionsAsByteArray(IDomainTypeCatalog catalog, List<Session> sessions, IList<AuditTrailSession> auditTrailSessions, IList<SessionSignature> signatures, ISessionService sessionService, List<ReportExportType> exportTypes, ReportExportUiData uiData, IList<ExecutionLog> executionLogs, IResultTree resultTree, SummaryResponse summary, bool isManager)
        {
            // Order here is sessions, audit trails, signatures, execution logs, result tree,
            // summary, isManager, session service; the export test reads them by these positions.
            Received = new List<object> { sessions, auditTrailSessions, signatures, executionLogs, resultTree, summary, isManager, sessionService };
            return Answer;
        }

        public bool TryGetSessionsToTemplateAsByteArray(IDomainTypeCatalog catalog, List<Session> sessions, IList<AuditTrailSession> auditTrailSessions, IList<SessionSignature> signatures, List<ReportExportType> exportTypes, ReportExportUiData uiData, IList<ExecutionLog> executionLogs, IResultTree resultTree, SummaryResponse summary, bool isManager, string templateFileName, out byte[] sessionsByteArray, out string errorMsg)
        {
            // Records sessions, template name and summary, then fails with a message naming the
            // template, so the test can check the service hands back both the failure and the
            // message.
            Received = new List<object> { sessions, templateFileName, summary };
            sessionsByteArray = null;
            errorMsg = "no template " + templateFileName;
            return false;
        }

        public bool VerifyExcelFile(List<Session> sessions, byte[] verificationFileStream)
        {
            Received = new List<object> { sessions, verificationFileStream };
            return true;
        }

        public byte[] ExportResults(List<Session> sessions, IResultTree resultTree, ReportExportUiData uiData, byte[] verificationFileStream, bool isManager)
        {
            Received = new List<object> { sessions, resultTree, verificationFileStream, isManager };
            return Answer;
        }
    }

    public class ReportingServiceTests
    {
        private readonly TestSession _test = new TestSession();
        private readonly RecordingProvider _provider = new RecordingProvider();
        /// <summary>
        /// With the Manager version the export test expects isManager to arrive as true.
        /// </summary>
        private readonly TestAuthorization _authorization = new TestAuthorization { ApplicationVersion = ApplicationVersion.Manager };
        private readonly SessionService _sessionService;
        private readonly ReportingService _service;

        public ReportingServiceTests()
        {
            _sessionService = new SessionService(new TestLog(), new TestEventPublisher(), _authorization);
            _service = new ReportingService(_provider, null, _sessionService, null, null, null, null, new TestLog(), new TestEventPublisher(), _authorization);
        }

        [Fact]
        public void ExportsHandTheSessionResultsAndSortedSummaryToTheProvider()
        {
            var resultService = new ResultService(_sessionService, new TestLog(), new TestEventPublisher(), _authorization);
            // The descending sort on SampleId is what the summary assertion below relies on to put
            // the U2 row first.
            var uiData = new ReportExportUiData { SummaryLayout = new SummaryLayout { SortColumn = "SampleId", Descending = true } };
            _test.Session.AddAuditTrailSession(new AuditTrailSession { Message = "audit" });
            _test.Session.GetSignatureContainer().Add(new SessionSignature { Meaning = "signed" });
            var exports = new Func<byte[]>[]
            {
                () => _service.GetExcelExport(_test.Session, new List<ReportExportType>(), uiData, resultService),
                () => _service.GetXmlExport(_test.Session, new List<ReportExportType>(), uiData, resultService),
                () => _service.GetPdfExport(_test.Session, new List<ReportExportType>(), uiData, resultService),
                () => _service.GetTxtExport(_test.Session, new List<ReportExportType>(), uiData, resultService)
            };

            // Each export overwrites Received, so every pass checks the arguments of the export it
            // just ran.
            foreach (var export in exports)
            {
                Assert.Same(_provider.Answer, export());
                var received = _provider.Received;
                Assert.Same(_test.Session, ((List<Session>)received[0]).Single());
                Assert.Equal("audit", ((IList<AuditTrailSession>)received[1]).Single().Message);
                Assert.Equal("signed", ((IList<SessionSignature>)received[2]).Single().Meaning);
                Assert.Same(_test.Session.ExecutionLogs, received[3]);
                Assert.IsType<ResultTree>(received[4]);
                Assert.Equal("U2", ((SummaryResponse)received[5]).ReplicateSummaries[0].Rows[0]["SampleId"].Text);
                Assert.Equal(true, received[6]);
                Assert.Same(_sessionService, received[7]);
            }

            // The failing template export must give null bytes and the provider's message
            // unchanged; the template name sits at index 1 in that method's list.
            Assert.False(_service.TryGetExcelExportToTemplate(_test.Session, new List<ReportExportType>(), uiData, resultService, "t.xlsx", out var bytes, out var message));
            Assert.Null(bytes);
            Assert.Equal("no template t.xlsx", message);
            Assert.Equal("t.xlsx", _provider.Received[1]);
        }

        [Fact]
        public void VerificationRunsOnTheSessionLoadedFromThePath()
        {
            // A new Guid in the name gives each run its own session file.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".skax");
            _test.Session.SetLoadedPath(path);
            // The test relies on this submit to make the session reachable through the path.
            _sessionService.SubmitSession(_test.Session, "saved");
            var file = new byte[] { 9 };

            Assert.True(_service.VerifyExcelFile(path, file));
            // Compares by Id rather than by reference, so a session read back from the path
            // passes.
            Assert.Equal(_test.Session.Id, ((List<Session>)_provider.Received[0]).Single().Id);
            Assert.Same(file, _provider.Received[1]);

            var tree = new ResultTree(new List<ResultTreeNode>());
            Assert.Same(_provider.Answer, _service.ExportVerificationResults(path, tree, new ReportExportUiData(), file));
            Assert.Equal(path, ((List<Session>)_provider.Received[0]).Single().GetLoadedPath());
            Assert.Same(tree, _provider.Received[1]);
            File.Delete(path);
        }

        [Fact]
        public void StepBuildersBuildTheReaderDefaults()
        {
            var shake = (ShakeStep)_service.CreateShakeStep(TimeSpan.FromSeconds(30));
            // A 30-second shake becomes a low-speed linear shake named Shake; the tuple checks all
            // fields in one assertion.
            Assert.Equal((StepType.Shake, "Shake", ShakeSpeed.Low, ShakeType.Linear), (shake.Type, shake.Name, shake.Speed, shake.ShakeType));
            // The on time equals the requested duration and the off time is zero, so the whole
            // duration is shaking.
            Assert.Equal((TimeSpan.FromSeconds(30), TimeSpan.Zero, TimeSpan.FromSeconds(30)), (shake.OnTime.Value, shake.OffTime.Value, shake.ShakeDuration.Value));

            var loop = (KineticLoopStep)_service.CreateLoopStep(true, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(1));
            // These values come from the builder's defaults: high force, a 5-second on time and
            // non-continuous shaking.
            Assert.Equal((StepType.LoopStep, ShakingForce.High, TimeSpan.FromSeconds(5), false), (loop.Type, loop.ShakeForce, loop.ShakeOnTime.Value, loop.IsContinuousShake));
            // With no flag and no times, ShakeOnTime stays null rather than taking the 5-second
            // default.
            Assert.Null(((KineticLoopStep)_service.CreateLoopStep(null, null, null)).ShakeOnTime);

            // An absorbance measurement comes back as a multi-wavelength step with a non-empty id
            // and one well point.
            var absorbance = (PhotometricMultiWavelengthMeasurementStep)_service.CreateMeasurementStep((int)MeasurementType.Absorbance);
            Assert.NotEqual(Guid.Empty, absorbance.Id);
            Assert.Single(absorbance.WellPoints);
            _service.AddWavelength(absorbance, 450);
            Assert.Equal(450, absorbance.Wavelengths.Single().Wavelength);
            var filter = new PhotometricFilterMeasurementStep();
            _service.AddWavelength(filter, 620);
            // On a filter step, AddWavelength adds a filter named Filter 1 instead of a
            // wavelength.
            Assert.Equal(("Filter 1", 620), (filter.Filters.Single().Name, filter.Filters.Single().Wavelength));

            // A luminescence measurement comes back as a spectrum step, whose start, end and step
            // size are set by separate calls.
            var spectrum = (PhotometricSpectrumMeasurementStep)_service.CreateMeasurementStep((int)MeasurementType.Luminescence);
            _service.AddStartWavelength(spectrum, 400);
            _service.AddEndWavelength(spectrum, 700);
            _service.AddStep(spectrum, 5);
            Assert.Equal((400, 700, 5), (spectrum.StartWavelength, spectrum.EndWavelength, spectrum.StepSize));
            Assert.Throws<ArgumentException>(() => _service.AddStartWavelength(absorbance, 400));

            Assert.Equal(StepType.ResultStep, _service.CreateResultStep((int)MeasurementType.Fluorescence).Type);
            Assert.Null(_service.CreateResultStep(7));
        }
    }
}
