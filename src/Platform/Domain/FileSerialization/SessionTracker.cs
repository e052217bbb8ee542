using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace Brimerel.MIP.Platform.Domain.FileSerialization
{
    /// <summary>
    /// Builds the audit trail entry for a change of a session: one record per top-level property
    /// whose value differs between the old and the new session, or one creation record when
    /// there is no old session.
    /// </summary>
    public class SessionTracker
    {
        public SessionTracker(User user, Session oldSession, Session newSession, string message, bool utc)
        {
            AuditTrail = CreateEntry(user, message, utc);
            if (oldSession == null)
            {
                AuditTrail.Records.Add(new AuditTrailRecord { Property = nameof(Session), NewValue = newSession.Name });
                return;
            }
            foreach (var property in typeof(Session).GetProperties().Where(p => p.CanWrite && !p.IsDefined(typeof(IgnoreDataMemberAttribute), true)))
            {
                var oldValue = Describe(property.GetValue(oldSession));
                var newValue = Describe(property.GetValue(newSession));
                if (oldValue != newValue)
                    AuditTrail.Records.Add(new AuditTrailRecord { Property = property.Name, OldValue = oldValue, NewValue = newValue });
            }
        }

        public AuditTrailSession AuditTrail { get; }

        public bool HasRecords => AuditTrail.Records.Any();

        /// <summary>An entry that holds only its message.</summary>
        public static AuditTrailSession CreateCommentEntry(Session session, User user, string message, bool utc = false)
        {
            return CreateEntry(user, message, utc);
        }

        private static AuditTrailSession CreateEntry(User user, string message, bool utc)
        {
            return new AuditTrailSession { User = user, Time = utc ? DateTime.UtcNow : DateTime.Now, Message = message };
        }

        // Simple values as text; complex ones by their serialized form.
        private static string Describe(object value)
        {
            if (value == null || value is IConvertible || value is Guid)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            return Encoding.UTF8.GetString(SerializationMethods.DcSerialize(value, value.GetType(), AssemblyTypes.GetTypeArrayForXMLSerialization()));
        }
    }
}
