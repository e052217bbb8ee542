/*
 * Plain data types of the audit trail. SessionTracker fills an AuditTrailSession with one
 * AuditTrailRecord per changed property. SerializationMethods writes these entries, and the
 * SessionSignature list, to AuditTrail.xml and Signatures.xml.
 */
using System;
using System.Collections.Generic;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>One audit trail entry: who, when, why, and the recorded changes.</summary>
    public class AuditTrailSession
    {
        public User User { get; set; }
        public DateTime Time { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Nullable, because SubmitSession's actionType defaults to null.
        /// </summary>
        public AuditTrailActionType? ActionType { get; set; }
        public List<AuditTrailRecord> Records { get; set; } = new List<AuditTrailRecord>();
    }

    public class AuditTrailRecord
    {
        public string Property { get; set; }
        /// <summary>
        /// Left null in the single creation record, which SessionTracker writes when there is no
        /// old session.
        /// </summary>
        public string OldValue { get; set; }
        public string NewValue { get; set; }
    }

    public enum AuditTrailActionType
    {
        CREATE,
        ABORT,
        ARCHIVE
    }

    public class SessionSignature
    {
        public User User { get; set; }
        public DateTime Time { get; set; }
        public string Meaning { get; set; }
    }
}
