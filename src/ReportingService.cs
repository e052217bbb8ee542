/*
 * Builds report exports and protocol steps for reader sessions on top of the platform reporting
 * service. Each export method wraps one session in a single-item list, collects its execution
 * logs, audit trail sessions and signatures, and asks the result service for the result and a
 * summary. It then hands everything to a format-specific provider from the provider creator, along
 * with a flag that is true when the inherited authorization reports the Manager application
 * version. The step factory overrides create shake, kinetic loop, measurement and result steps.
 * The wavelength helpers then fill in measurement steps according to their concrete type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.Domain.Resources;
using File = System.IO.File;

namespace Brimerel.MIP.Reader.ApplicationServices
{
    /// <summary>
    /// Extends the platform reporting service and implements the reader-domain reporting interface.
    /// The dependencies it needs are passed to the base constructor and also kept in its own
    /// fields.
    /// </summary>
    public class ReportingService : Platform.ApplicationServices.ReportingService, Reader.Domain.IReportingService
    {
        /// <summary>
        /// Used both to hand to export providers and to load full sessions from a path for
        /// verification.
        /// </summary>
        private readonly ISessionService _platformSessionService;
        /// <summary>
        /// Factory for the Excel, XML, PDF, text and Excel-verification providers; a fresh provider
        /// is requested on every call.
        /// </summary>
        private readonly IReportingProviderCreator _providerCreator;
        private readonly IDomainTypeCatalog _catalog;
        private readonly IAuditTrailService _auditTrailService;

        public ReportingService(IReportingProviderCreator providerCreator,
            IServiceCreatorForReporting serviceCreator, 
            ISessionService platformSessionService, 
            ISessionBrowserService sessionBrowserService, 
            ISettingsService settingsService, 
            IAuditTrailService auditService,
            IDomainTypeCatalog typeCatalog,
            ILog log,
            IEventPublisher eventPublisher,
            IAuthorization authorization) : 
            base(providerCreator, serviceCreator, platformSessionService, 
                sessionBrowserService, settingsService, auditService, typeCatalog, log, eventPublisher, authorization)
        {
            // The same instances go to the base constructor; these fields give this class its own
            // references to them.
            _platformSessionService = platformSessionService;
            _providerCreator = providerCreator;
            _catalog = typeCatalog;
            _auditTrailService = auditService;
        }

        /// <summary>
        /// Returns the Excel bytes produced by the provider. The single session becomes both the
        /// list passed along and the session whose result and summary are computed.
        /// </summary>
        public byte[] GetExcelExport(Session session, 
            List<ReportExportType> exportTypes, 
            ReportExportUiData uiData, 
             IResultService resultService)
        {
            var listSession = new List<Session>();
            IList<ExecutionLog> executionLogs = session.ExecutionLogs;
            // Audit trail sessions and signatures are materialized with ToList so the provider
            // receives indexable lists rather than lazy sequences.
            IList<AuditTrailSession> auditTrailSessions = session.GetAuditTrailSessions().ToList();
            IList<SessionSignature> sessionSignatures = session.GetSignatures().ToList();
            listSession.Add(session);
            var excelProvider = _providerCreator.Create<IExcelProvider>();
            var result = resultService.GetResultForSession(session);
            // listSession[0] is the same session added just above; the summary layout comes from
            // the UI data.
            var summary = resultService.GetSummary(listSession[0], result, uiData.SummaryLayout);
            return excelProvider.GetSessionsAsByteArray(_catalog, listSession, auditTrailSessions, sessionSignatures,
                _platformSessionService, exportTypes, uiData, executionLogs,result, summary, Authorization.ApplicationVersion == ApplicationVersion.Manager);
        }
        /// <summary>
        /// Fills an Excel template named by templateFileName instead of building a workbook from
        /// scratch. Success or failure is reported through the bool, with the bytes and an error
        /// message in the out parameters as set by the provider. Unlike the other exports, the
        /// session service is not passed to the provider.
        /// </summary>
        public bool TryGetExcelExportToTemplate(Session session,
           List<ReportExportType> exportTypes,
           ReportExportUiData uiData,
            IResultService resultService, string templateFileName, out byte[] sessionsByteArray, out string errorMsg)
        {
            var listSession = new List<Session>();
            IList<ExecutionLog> executionLogs = session.ExecutionLogs;
            IList<AuditTrailSession> auditTrailSessions = session.GetAuditTrailSessions().ToList();
            IList<SessionSignature> sessionSignatures = session.GetSignatures().ToList();
            listSession.Add(session);
            var excelProvider = _providerCreator.Create<IExcelProvider>();
            var result = resultService.GetResultForSession(session);
            var summary = resultService.GetSummary(listSession[0], result, uiData.SummaryLayout);
            return excelProvider.TryGetSessionsToTemplateAsByteArray(_catalog, listSession, auditTrailSessions, sessionSignatures,
                exportTypes, uiData, executionLogs, result, summary, Authorization.ApplicationVersion == ApplicationVersion.Manager,
                templateFileName, out sessionsByteArray, out errorMsg);
        }

        /// <summary>
        /// Same gathering steps as the Excel export, but the bytes come from the XML provider.
        /// </summary>
        public byte[] GetXmlExport(Session session,
            List<ReportExportType> exportTypes,
            ReportExportUiData uiData,
             IResultService resultService)
        {
            var listSession = new List<Session>();
            IList<ExecutionLog> executionLogs = session.ExecutionLogs;
            IList<AuditTrailSession> auditTrailSessions = session.GetAuditTrailSessions().ToList();
            IList<SessionSignature> sessionSignatures = session.GetSignatures().ToList();
            listSession.Add(session);
            var xmlProvider = _providerCreator.Create<IXmlProvider>();
            var result = resultService.GetResultForSession(session);
            var summary = resultService.GetSummary(listSession[0], result, uiData.SummaryLayout);
            return xmlProvider.GetSessionsAsByteArray(_catalog, listSession, auditTrailSessions, sessionSignatures,
                _platformSessionService, exportTypes, uiData, executionLogs, result, summary, Authorization.ApplicationVersion == ApplicationVersion.Manager);
        }

        /// <summary>
        /// Same gathering steps as the Excel export, producing PDF bytes through the PDF provider.
        /// </summary>
        public byte[] GetPdfExport(Session session, List<ReportExportType> exportTypes, ReportExportUiData uiData,
             IResultService resultService)
        {
            var listSession = new List<Session>();
            IList<ExecutionLog> executionLogs = session.ExecutionLogs;
            IList<AuditTrailSession> auditTrailSessions = session.GetAuditTrailSessions().ToList();
            IList<SessionSignature> sessionSignatures = session.GetSignatures().ToList();
            listSession.Add(session);
            var pdfProvider = _providerCreator.Create<IPdfProvider>();
            var result = resultService.GetResultForSession(session);
            var summary = resultService.GetSummary(listSession[0], result, uiData.SummaryLayout);
            return pdfProvider.GetSessionsAsByteArray(_catalog, listSession, auditTrailSessions, sessionSignatures,
                _platformSessionService, exportTypes, uiData, executionLogs, result, summary, Authorization.ApplicationVersion == ApplicationVersion.Manager);
        }

        /// <summary>
        /// Same gathering steps as the Excel export, producing text bytes through the text
        /// provider.
        /// </summary>
        public byte[] GetTxtExport(Session session,
            List<ReportExportType> exportTypes,
            ReportExportUiData uiData,
             IResultService resultService)
        {
            var listSession = new List<Session>();
            IList<ExecutionLog> executionLogs = session.ExecutionLogs;
            IList<AuditTrailSession> auditTrailSessions = session.GetAuditTrailSessions().ToList();
            IList<SessionSignature> sessionSignatures = session.GetSignatures().ToList();
            listSession.Add(session);
            var txtProvider = _providerCreator.Create<ITxtProvider>();
            var result = resultService.GetResultForSession(session);
            var summary = resultService.GetSummary(listSession[0], result, uiData.SummaryLayout);
            return txtProvider.GetSessionsAsByteArray(_catalog, listSession, auditTrailSessions, sessionSignatures,
                _platformSessionService, exportTypes, uiData, executionLogs, result, summary, Authorization.ApplicationVersion == ApplicationVersion.Manager);
        }

        /// <summary>
        /// Loads the full session stored at path and lets the Excel verification provider compare
        /// it with the supplied verification file bytes. The bool from the provider is returned
        /// unchanged.
        /// </summary>
        public bool VerifyExcelFile(string path, byte[] verificationFileStream)
        {
            var listSession = new List<Session>();
            // The second argument of GetFullSession is passed as false here and in
            // ExportVerificationResults.
            listSession.Add(_platformSessionService.GetFullSession(path,false));
            var excelVerificationProvider = _providerCreator.Create<IExcelVerificationProvider>();
            return excelVerificationProvider.VerifyExcelFile(listSession, verificationFileStream);
        }

        /// <summary>
        /// Loads the session at path the same way as VerifyExcelFile and returns the bytes the
        /// verification provider builds. These come from the calculated result tree, the UI data
        /// and the verification file, plus the Manager-version flag.
        /// </summary>
        public byte[] ExportVerificationResults(string path, IResultTree calcResults, ReportExportUiData uiData,
            byte[] verificationFileStream)
        {
            var listSession = new List<Session>();
            listSession.Add(_platformSessionService.GetFullSession(path, false));
            var excelVerificationProvider = _providerCreator.Create<IExcelVerificationProvider>();
            return excelVerificationProvider.ExportResults(listSession, calcResults, uiData, verificationFileStream,
                    Authorization.ApplicationVersion == ApplicationVersion.Manager);
        }

        /// <summary>
        /// Builds a linear, low-speed shake step with a new Id. The same nullable duration is used
        /// as both on time and total shake duration, and off time is zero, so there is no off
        /// phase. A null duration leaves both on time and shake duration null.
        /// </summary>
        public override Step CreateShakeStep(TimeSpan? duration)
        {
            ShakeStep shakeStep = new ShakeStep();
            shakeStep.Id = Guid.NewGuid();
            shakeStep.Name = Reader_Domain.ProtocolStepNameShake;
            shakeStep.Type = StepType.Shake;
            shakeStep.Speed = ShakeSpeed.Low;
            shakeStep.ShakeType = ShakeType.Linear;
            shakeStep.OnTime = duration;
            shakeStep.OffTime = TimeSpan.Zero;
            shakeStep.ShakeDuration = duration;
            return shakeStep;
        }

        /// <summary>
        /// Builds a kinetic loop step with high force and low speed, copying the total duration and
        /// iteration interval as given. Background shake keeps the nullable value of shake.
        /// </summary>
        public override Step CreateLoopStep(bool? shake, TimeSpan? duration, TimeSpan? interval)
        {
            KineticLoopStep loopStep = new KineticLoopStep();
            loopStep.Id = Guid.NewGuid();
            loopStep.Name = Reader_Domain.ProtocolStepNameKineticLoop;
            loopStep.Type = StepType.LoopStep;
            loopStep.BackGroundShake = shake;
            loopStep.TotalDuration = duration;
            loopStep.IterationInterval = interval;
            loopStep.ShakeForce = ShakingForce.High;
            loopStep.ShakeSpeed = ShakeSpeed.Low;
            // Only an explicit true sets the 5 s on and 5 s off pattern with non-continuous
            // shaking. For false or null, those properties keep whatever the step type initializes
            // them to.
            if (shake == true)
            {
                loopStep.ShakeOnTime = TimeSpan.FromSeconds(5);
                loopStep.ShakeOffTime = TimeSpan.FromSeconds(5);
                loopStep.IsContinuousShake = false;
            }
            return loopStep;
        }

        /// <summary>
        /// Maps the integer value of MeasurementType to a new measurement step holding one well
        /// grid point with its own Id.
        /// </summary>
        public override Step CreateMeasurementStep(int measurementType)
        {
            Step measurementStep = null;
            switch (measurementType)
            {
                // Absorbance and Fluorescence produce the same multi-wavelength step with the same
                // name. Wavelengths are added later through AddWavelength.
                case (int)MeasurementType.Absorbance:
                    measurementStep = new PhotometricMultiWavelengthMeasurementStep
                    {
                        Name = Reader_Domain.MuGoImportAbsMeaName,
                        WellPoints = new List<WellGridPoint>() { new WellGridPoint { Id = Guid.NewGuid() } }
                    };
                    break;
                case (int)MeasurementType.Fluorescence:
                    measurementStep = new PhotometricMultiWavelengthMeasurementStep
                    {
                        Name = Reader_Domain.MuGoImportAbsMeaName,
                        WellPoints = new List<WellGridPoint>() { new WellGridPoint { Id = Guid.NewGuid() } }
                    };
                    break;
                // Luminescence produces a spectrum step, the only type accepted by
                // AddStartWavelength, AddEndWavelength and AddStep.
                case (int)MeasurementType.Luminescence:
                    measurementStep = new PhotometricSpectrumMeasurementStep
                    {
                        Name = Reader_Domain.MuGoImportAbsSpecName,
                        WellPoints = new List<WellGridPoint>() { new WellGridPoint { Id = Guid.NewGuid() } }
                    };
                    break;
            }
            // The step Id is set after the switch, so every step built above gets one.
            measurementStep.Id = Guid.NewGuid();
            return measurementStep;
        }

        /// <summary>
        /// Each of the three known measurement types yields a new ResultStep typed as ResultStep.
        /// Any other integer falls through to null, so callers must handle a null step.
        /// </summary>
        public override Step CreateResultStep(int measurementType)
        {
            switch (measurementType)
            {
                case (int)MeasurementType.Absorbance:
                    return new ResultStep { Type = StepType.ResultStep };
                case (int)MeasurementType.Fluorescence:
                    return new ResultStep { Type = StepType.ResultStep };
                case (int)MeasurementType.Luminescence:
                    return new ResultStep { Type = StepType.ResultStep };
            }

            return null;
        }
        /// <summary>
        /// Appends a wavelength according to the step's concrete type. For example, calling it
        /// twice with 450 and 620 on a multi-wavelength step leaves two wavelength entries. Other
        /// step types are left unchanged without an exception, unlike the spectrum setters below.
        /// </summary>
        public override void AddWavelength(Step step, int wavelength)
        {
            if (step is PhotometricFilterMeasurementStep)
            {
                var filterStep = (PhotometricFilterMeasurementStep)step;
                // Every added filter gets position 0 and the name "Filter 1", so repeated calls on
                // a filter step add entries with identical position and name that differ only in
                // Id and wavelength.
                filterStep.Filters.Add(new PhotometricFilter { Id = Guid.NewGuid(), FilterPosition = 0, Name = "Filter 1", Wavelength = wavelength });
            }
            else if (step is PhotometricMultiWavelengthMeasurementStep)
            {
                var filterStep = (PhotometricMultiWavelengthMeasurementStep)step;
                filterStep.Wavelengths.Add(new PhotometricWavelength { Id = Guid.NewGuid(), Wavelength = wavelength });
            }
        }
        /// <summary>
        /// Sets the start of the spectrum range on a spectrum step; any other step type throws
        /// ArgumentException naming the step parameter.
        /// </summary>
        public override void AddStartWavelength(Step step, int wavelength)
        {
            if (step is PhotometricSpectrumMeasurementStep)
            {
                var spectrumStep = (PhotometricSpectrumMeasurementStep)step;
                spectrumStep.StartWavelength = wavelength;
            }
            else
            {
                throw new ArgumentException("Invalid step type.", nameof(step));
            }
        }
        /// <summary>
        /// Sets the end of the spectrum range on a spectrum step; any other step type throws
        /// ArgumentException.
        /// </summary>
        public override void AddEndWavelength(Step step, int wavelength)
        {
            if (step is PhotometricSpectrumMeasurementStep)
            {
                var spectrumStep = (PhotometricSpectrumMeasurementStep)step;
                spectrumStep.EndWavelength = wavelength;
            }
            else
            {
                throw new ArgumentException("Invalid step type.", nameof(step));
            }
        }
        /// <summary>
        /// Stores wavelengthStep as the spectrum increment (StepSize). Non-spectrum steps throw
        /// ArgumentException, matching the start and end setters.
        /// </summary>
        public override void AddStep(Step step, int wavelengthStep)
        {
            if (step is PhotometricSpectrumMeasurementStep)
            {
                var spectrumStep = (PhotometricSpectrumMeasurementStep)step;
                spectrumStep.StepSize = wavelengthStep;
            }
            else
            {
                throw new ArgumentException("Invalid step type.", nameof(step));
            }
        }
        /// <summary>
        /// Cuts the text from startString through the end of the first endString after it, then
        /// removes every occurrence of that text from xml through the ref parameter. Example: xml
        /// "a&lt;x&gt;b&lt;/x&gt;c" with "&lt;x&gt;" and "&lt;/x&gt;" gives startIndex 1 and
        /// endIndex 5. The substring is (1, 5 - 1 + 4) = "&lt;x&gt;b&lt;/x&gt;", leaving "ac" and
        /// returning true.
        /// </summary>
        private bool RemoveLineWithChars(ref string xml, string startString = "", string endString = "")
        {
            int startIndex = 0;
            if (!String.IsNullOrEmpty(startString))
            { 
                startIndex = xml.IndexOf(startString);
            }
            
            // The search starts one character after startIndex so that an endString equal to
            // startString is not matched at the same position.
            int endIndex = xml.IndexOf(endString, startIndex + 1);
            string subString = string.Empty;
            // If startString is not found, startIndex is -1 and nothing is removed. The same
            // happens when no endString follows it, and the method returns false.
            if (startIndex >= 0 && endIndex > startIndex)
            {
                subString = xml.Substring(startIndex, endIndex - startIndex + endString.Length);
                // Replace removes all copies of the matched text, not only the one that was
                // located.
                xml = xml.Replace(subString, string.Empty);
            }

            return !String.IsNullOrEmpty(subString);
        }

    }
}
