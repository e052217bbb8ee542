/*
 * Declares the contracts that a host program hands to the services, the editions and activities
 * that rights checks use, and the types that report how a save went. BaseService calls
 * IAuthorization.HasRightsForAny in RightsAny and throws UnauthorizedAccessException when it
 * returns false. The platform SessionService implements ISessionService by forwarding to
 * GetFullSessionData.
 */
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    // Handed in by the program that uses these services; nothing in this library implements them.

    public interface ILog
    {
    }

    public interface IEventPublisher
    {
        /// <summary>
        /// The event type is a type parameter, so any class, such as SessionUpdatedEvent, can be
        /// published without a shared base type.
        /// </summary>
        void Publish<TEvent>(TEvent domainEvent);
    }

    public interface IAuthorization
    {
        ApplicationVersion ApplicationVersion { get; }
        User GetCurrentUser();
        bool HasRightsForAny(params Activity[] activities);
    }

    public interface ISessionService
    {
        /// <summary>
        /// The platform implementation passes only includeResults on, so the run log, audit trail
        /// and signatures are not read through this call.
        /// </summary>
        Session GetFullSession(string path, bool includeResults);
    }

    public interface IReportingProviderCreator
    {
        T Create<T>();
    }

    public interface IServiceCreatorForReporting
    {
    }

    public interface ISessionBrowserService
    {
    }

    public interface ISettingsService
    {
    }

    public interface IAuditTrailService
    {
    }

    public interface IDomainTypeCatalog
    {
    }

    public interface ILayoutManager
    {
    }

    public enum ApplicationVersion
    {
        Standard,
        DDE,
        Manager
    }

    public enum Activity
    {
        EditSession,
        CreateSession,
        SaveSession,
        UnlockSession
    }

    public enum SessionSaveError
    {
        None,
        FileIsReadOnly,
        FileIsMissing,
        FileIsInUse,
        FileIsNotAccessible,
        FileIsCorrupted,
        Unknown
    }

    /// <summary>
    /// Pairs Success and Message with the saved Session, and ErrorCode gives the kind of file
    /// failure when a save does not succeed.
    /// </summary>
    public class RetValSessionBoolString
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public Session Session { get; set; }
        public SessionSaveError ErrorCode { get; set; }
    }

    public enum SessionUpdateState
    {
        Modified
    }

    public class SessionUpdatedEvent
    {
        public SessionUpdateState State { get; set; }
        public Session Session { get; set; }
    }
}
