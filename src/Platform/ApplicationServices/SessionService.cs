using System;
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// The session service that each product specializes: session files, cloning and the
    /// session defaults.
    /// </summary>
    public abstract class SessionService : BaseService, ISessionService
    {
        protected SessionService(ILog log, IEventPublisher eventPublisher, IAuthorization authorization)
            : base(log, eventPublisher, authorization)
        {
        }

        public abstract ILayoutManager GetLayoutManager();
        public abstract Session GetFullSessionData(string path, bool includeResults = false, bool includeRunLog = false, bool includeAuditTrails = false, bool includeSignatures = false);
        public abstract RetValSessionBoolString SubmitSession(Session session, string message, AuditTrailActionType? actionType = null);
        public abstract RetValSessionBoolString SessionSaveAs(Session session, string message, string path);
        public abstract RetValSessionBoolString SessionSaveAsNew(Session session, string message, string path);
        public abstract Session CloneWithNewGuids(Session session);
        public abstract void AddDefaultsToPlateLayout(PlateLayout plateLayout, PlateTemplate template);
        public abstract void FixReferences(Session session);
        public abstract bool SetResultDisable(Session session, List<Guid> resultIds, bool disabled);
        public abstract IEnumerable<string> RecoverInterruptedSessions();

        public Session GetFullSession(string path, bool includeResults)
        {
            return GetFullSessionData(path, includeResults);
        }

        /// <summary>
        /// A new, unsaved session with an empty protocol and plate layout and the defaults applied.
        /// </summary>
        public Session NewSession()
        {
            var session = new Session { Protocol = new Protocol { Id = Guid.NewGuid() }, PlateLayout = new PlateLayout { Id = Guid.NewGuid() } };
            SetDefaultValues(session);
            return session;
        }

        /// <summary>
        /// A sample may leave the plate layout only when no step uses it.
        /// </summary>
        public bool CanRemoveSample(Protocol protocol, Guid sampleId)
        {
            return !GetSamplesInUse(protocol).Contains(sampleId);
        }

        /// <summary>
        /// A replicate may leave the plate layout only when no step uses it.
        /// </summary>
        public bool CanRemoveReplicate(Protocol protocol, Guid replicateId)
        {
            return !GetReplicatesInUse(protocol).Contains(replicateId);
        }

        protected virtual void SetDefaultValues(Session session)
        {
            session.Id = Guid.NewGuid();
            session.State = SessionState.New;
            session.CreationTime = DateTime.UtcNow;
            session.User = Authorization.GetCurrentUser();
        }

        protected ProtocolRules GetProtocolRules(Session session)
        {
            return new ProtocolRules();
        }

        protected abstract IList<Guid> GetSamplesInUse(Protocol protocol);
        protected abstract IList<Guid> GetReplicatesInUse(Protocol protocol);
    }
}
