using System;
using System.Linq;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Holds what every service is handed by its caller and checks the current user's rights.
    /// </summary>
    public abstract class BaseService
    {
        protected BaseService(ILog log, IEventPublisher eventPublisher, IAuthorization authorization)
        {
            Log = log;
            EventPublisher = eventPublisher;
            Authorization = authorization;
        }

        protected ILog Log { get; }
        protected IEventPublisher EventPublisher { get; }
        protected IAuthorization Authorization { get; }

        /// <summary>
        /// Throws when the current user holds none of the given rights.
        /// </summary>
        protected void RightsAny(params Activity[] activities)
        {
            if (!Authorization.HasRightsForAny(activities))
                throw new UnauthorizedAccessException("The current user has none of the rights " + string.Join(", ", activities.Select(a => a.ToString())) + ".");
        }
    }
}
