using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// One run of a protocol on a plate layout, with its results, run log and, in the DDE
    /// edition, its audit trail and signatures.
    /// </summary>
    public class Session
    {
        private string _loadedPath;
        private List<AuditTrailSession> _auditTrail;
        private List<SessionSignature> _signatures;

        public Guid Id { get; set; }
        public string Name { get; set; }
        public Protocol Protocol { get; set; }
        public PlateLayout PlateLayout { get; set; }
        public SessionState State { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime? ExecutionStart { get; set; }
        public DateTime? ExecutionEnd { get; set; }
        public User ExecutedBy { get; set; }
        public User User { get; set; }
        public Instrument Instrument { get; set; }
        public string Version { get; set; }

        // Results and logs are kept in entries of their own, outside Session.xml.
        [IgnoreDataMember]
        public List<Result> Results { get; set; }
        [IgnoreDataMember]
        public List<ExecutionLog> ExecutionLogs { get; set; }
        [IgnoreDataMember]
        public bool IsDirty { get; set; }

        /// <summary>Checksum of the file as it was last loaded or saved.</summary>
        internal uint? Crc { get; set; }

        public void SetLoadedPath(string path)
        {
            _loadedPath = path;
        }

        public string GetLoadedPath()
        {
            return _loadedPath;
        }

        public bool HasAuditTrails()
        {
            return _auditTrail != null && _auditTrail.Count > 0;
        }

        public List<AuditTrailSession> GetAuditTrail()
        {
            return _auditTrail ?? (_auditTrail = new List<AuditTrailSession>());
        }

        public IEnumerable<AuditTrailSession> GetAuditTrailSessions()
        {
            return GetAuditTrail();
        }

        public void AddAuditTrailSession(AuditTrailSession auditTrailSession)
        {
            GetAuditTrail().Add(auditTrailSession);
        }

        public bool HasSignatures()
        {
            return _signatures != null && _signatures.Count > 0;
        }

        public List<SessionSignature> GetSignatureContainer()
        {
            return _signatures ?? (_signatures = new List<SessionSignature>());
        }

        public IEnumerable<SessionSignature> GetSignatures()
        {
            return GetSignatureContainer();
        }

        public void AddExecutionLogEntry(RunLogData logData)
        {
            if (ExecutionLogs == null)
                ExecutionLogs = new List<ExecutionLog>();
            ExecutionLogs.Add(new ExecutionLog { EntryTime = logData.Time, Severity = logData.Severity, StepId = logData.StepId, Type = logData.Type });
        }

        /// <summary>
        /// Sets the disabled flag of the listed results; true when any of them changed.
        /// </summary>
        public bool SetResultDisable(List<Guid> resultIds, bool disabled)
        {
            var changed = (Results ?? new List<Result>()).Where(r => resultIds.Contains(r.Id) && r.Disabled != disabled).ToList();
            changed.ForEach(r => r.Disabled = disabled);
            IsDirty |= changed.Any();
            return changed.Any();
        }

        /// <summary>
        /// Re-points the references that a load or a clone leaves at copies at the instances that
        /// the protocol and the plate layout hold.
        /// </summary>
        public void FixReferences()
        {
            foreach (var group in PlateLayout.SampleGroups)
                group.Samples = group.Samples.Select(s => References.Match(PlateLayout.Samples, s)).ToList();
            foreach (var replicate in PlateLayout.Replicates)
            {
                replicate.Sample = References.Match(PlateLayout.Samples, replicate.Sample);
                replicate.Well = References.Match(PlateLayout.Plates.SelectMany(p => p.Wells), replicate.Well);
            }
            foreach (var step in Protocol.Steps)
                step.FixReferences(Protocol, PlateLayout);
        }
    }

    [Flags]
    public enum SessionState
    {
        New = 1,
        FileLoaded = 2,
        ExecutionAborted = 4,
        ExecutionFinished = 8
    }

    public class User
    {
        public string Name { get; set; }
    }

    public class Instrument
    {
        public string Name { get; set; }
        public string SerialNumber { get; set; }
    }

    /// <summary>
    /// Finds the instance that a pool holds for a copy, by id.
    /// </summary>
    public static class References
    {
        public static T Match<T>(IEnumerable<T> pool, T copy) where T : class, IIdentified
        {
            return copy == null ? null : pool.FirstOrDefault(p => p.Id == copy.Id) ?? copy;
        }
    }

    public interface IIdentified
    {
        Guid Id { get; }
    }
}
