/*
 * Abstract base for a product's reporting service, through which a derived class builds protocol
 * steps and sets their wavelengths. The constructor passes the log, event publisher and
 * authorization on to BaseService, whose RightsAny checks the current user's rights.
 */
using System;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// The reporting service that each product specializes: its exports and the protocol step
    /// builders with the product's defaults.
    /// </summary>
    public abstract class ReportingService : BaseService
    {
        protected ReportingService(IReportingProviderCreator providerCreator,
            IServiceCreatorForReporting serviceCreator,
            ISessionService sessionService,
            ISessionBrowserService sessionBrowserService,
            ISettingsService settingsService,
            IAuditTrailService auditTrailService,
            IDomainTypeCatalog typeCatalog,
            ILog log,
            IEventPublisher eventPublisher,
            IAuthorization authorization)
            : base(log, eventPublisher, authorization)
        {
        }

        public abstract Step CreateShakeStep(TimeSpan? duration);
        /// <summary>
        /// All three arguments are nullable, so a derived class decides what to build when shake,
        /// duration or interval is null.
        /// </summary>
        public abstract Step CreateLoopStep(bool? shake, TimeSpan? duration, TimeSpan? interval);
        /// <summary>
        /// The measurement type arrives as an int, and each derived class maps it to its own step
        /// kinds.
        /// </summary>
        public abstract Step CreateMeasurementStep(int measurementType);
        public abstract Step CreateResultStep(int measurementType);
        /// <summary>
        /// These setters act on a step that was already built, such as one from
        /// CreateMeasurementStep.
        /// </summary>
        public abstract void AddWavelength(Step step, int wavelength);
        public abstract void AddStartWavelength(Step step, int wavelength);
        public abstract void AddEndWavelength(Step step, int wavelength);
        public abstract void AddStep(Step step, int wavelengthStep);
    }
}
