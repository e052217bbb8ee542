using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using C1.C1Zip;

namespace Brimerel.MIP.Platform.Domain.FileSerialization
{
    /// <summary>
    /// Session files: a zip of Header.xml, Session.xml, the result and log entries,
    /// Disableds.data and, in the DDE edition, AuditTrail.xml and Signatures.xml. Each entry's
    /// hash is kept in the header and checked when the entry is read.
    /// </summary>
    public static class SerializationMethods
    {
        public static byte[] DcSerialize(object value, Type type, Type[] knownTypes)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream))
                    new DataContractSerializer(type, knownTypes ?? Type.EmptyTypes).WriteObject(writer, value);
                return stream.ToArray();
            }
        }

        public static T DcDeserialize<T>(byte[] data, Type[] knownTypes)
        {
            using (var reader = XmlReader.Create(new MemoryStream(data)))
                return (T)new DataContractSerializer(typeof(T), knownTypes ?? Type.EmptyTypes).ReadObject(reader);
        }

        public static int Hash(byte[] data)
        {
            return unchecked((int)Crc32.HashToUInt32(data));
        }

        /// <summary>Writes the value as an entry of the zip file and returns the entry's hash.</summary>
        public static int DcSaveToZipFile<T>(this T value, C1ZipFile zipFile, string entryName, Type[] knownTypes = null)
        {
            var data = DcSerialize(value, typeof(T), knownTypes);
            zipFile.Entries.Add(entryName, data);
            return Hash(data);
        }

        /// <summary>Reads an entry of the zip file; the default value when there is none.</summary>
        public static T DcGetFromZipFile<T>(C1ZipFile zipFile, string entryName, Type[] knownTypes, int hash)
        {
            return Read<T>(zipFile.Entries.Read, entryName, knownTypes, hash);
        }

        public static void XmlSaveToZipFile<T>(this T value, C1ZipFile zipFile, string entryName, Type[] extraTypes)
        {
            using (var stream = new MemoryStream())
            {
                new XmlSerializer(typeof(T), extraTypes).Serialize(stream, value);
                zipFile.Entries.Add(entryName, stream.ToArray());
            }
        }

        public static SessionContainer DeserializeSessionContainer(this C1ZipFile zipFile)
        {
            return ReadContainer(zipFile.Entries.Read("Header.xml"));
        }

        /// <summary>
        /// Writes the results and the run log, one entry per step, and the disabled results'
        /// indexes, and lists the entries in the container.
        /// </summary>
        public static void AddResultsAndLogs2SessionZip(this Session session, C1ZipFile zipFile, SessionContainer container)
        {
            var knownTypes = AssemblyTypes.GetTypeArrayForXMLSerialization();
            foreach (var results in session.Results.GroupBy(r => r.StepId))
                container.ResultEntries[results.ToList().DcSaveToZipFile(zipFile, SessionContainer.ResultEntryName(results.Key), knownTypes)] = results.Key;
            foreach (var logs in (session.ExecutionLogs ?? new List<ExecutionLog>()).GroupBy(l => l.StepId))
                container.LogEntries[logs.ToList().DcSaveToZipFile(zipFile, SessionContainer.LogEntryName(logs.Key), knownTypes)] = logs.Key;
            var disabled = session.Results.Where(r => r.Disabled).Select(r => r.ResultIndex).ToList();
            if (disabled.Any())
                container.DisabledHash = disabled.DcSaveToZipFile(zipFile, "Disableds.data");
        }

        /// <summary>Records the checksum of the whole file in the session.</summary>
        public static void SetCrc(this Session session, C1ZipFile zipFile)
        {
            session.Crc = Crc32.HashToUInt32(File.ReadAllBytes(zipFile.FileName));
        }

        /// <summary>True when the file is still the one the session was loaded from or saved to.</summary>
        public static bool CheckCrc(this Session session, C1ZipFile zipFile)
        {
            return session.Crc == Crc32.HashToUInt32(File.ReadAllBytes(zipFile.FileName));
        }

        /// <summary>
        /// Opens a session file, with what the flags ask for; null when there is no such file.
        /// </summary>
        public static Session GetSession(this string path, bool includeResults, bool includeRunLog, bool includeAuditTrails, bool includeSignatures)
        {
            if (!File.Exists(path))
                return null;
            var zipFile = new C1ZipFile(path);
            var session = Load(zipFile.Entries.Read, includeResults, includeRunLog, includeAuditTrails, includeSignatures, out _);
            session.State |= SessionState.FileLoaded;
            session.SetLoadedPath(path);
            session.SetCrc(zipFile);
            return session;
        }

        /// <summary>
        /// Reads the folder that an interrupted run left, which holds a session file's entries as
        /// plain files; null when it holds no header.
        /// </summary>
        public static Session RecoverSession(this string folder, bool isDDE)
        {
            Func<string, byte[]> read = name => File.Exists(Path.Combine(folder, name)) ? File.ReadAllBytes(Path.Combine(folder, name)) : null;
            if (read("Header.xml") == null)
                return null;
            var session = Load(read, true, true, isDDE, isDDE, out var container);
            session.SetLoadedPath(container.OriginalLoadPath);
            return session;
        }

        /// <summary>Writes the session to a new session file at path.</summary>
        public static void SaveSession(this Session session, bool isDDE, string path)
        {
            var knownTypes = AssemblyTypes.GetTypeArrayForXMLSerialization();
            var zipFile = new C1ZipFile(path);
            var container = new SessionContainer { TempFolder = path, OriginalLoadPath = path };
            session.State |= SessionState.FileLoaded;
            if (isDDE && session.HasAuditTrails())
                container.AuditTrailHash = session.GetAuditTrail().DcSaveToZipFile(zipFile, "AuditTrail.xml", knownTypes);
            if (isDDE && session.HasSignatures())
                container.SignatureHash = session.GetSignatureContainer().DcSaveToZipFile(zipFile, "Signatures.xml", knownTypes);
            if (session.Results != null && session.Results.Any())
                session.AddResultsAndLogs2SessionZip(zipFile, container);
            container.DictionariesToList();
            container.SessionHash = session.DcSaveToZipFile(zipFile, "Session.xml", knownTypes);
            container.XmlSaveToZipFile(zipFile, "Header.xml", new[] { typeof(SessionContainer.IntGuidPair) });
            session.SetLoadedPath(path);
            session.SetCrc(zipFile);
        }

        /// <summary>A deep copy with results, run log, audit trail, signatures and loaded path.</summary>
        public static Session CloneWithResults(this Session session)
        {
            var knownTypes = AssemblyTypes.GetTypeArrayForXMLSerialization();
            var clone = DcClone(session, knownTypes);
            clone.Results = session.Results == null ? null : DcClone(session.Results, knownTypes);
            clone.ExecutionLogs = session.ExecutionLogs == null ? null : DcClone(session.ExecutionLogs, knownTypes);
            clone.GetAuditTrail().AddRange(session.GetAuditTrail());
            clone.GetSignatureContainer().AddRange(session.GetSignatureContainer());
            clone.SetLoadedPath(session.GetLoadedPath());
            clone.IsDirty = session.IsDirty;
            clone.FixReferences();
            return clone;
        }

        /// <summary>
        /// A copy of the protocol and plate layout whose every id is new, without results or logs.
        /// </summary>
        public static Session CloneWithNewGuids(this Session session)
        {
            var clone = DcClone(session, AssemblyTypes.GetTypeArrayForXMLSerialization());
            clone.FixReferences();
            clone.Id = Guid.NewGuid();
            clone.Protocol.Id = Guid.NewGuid();
            clone.Protocol.Steps.ToList().ForEach(s => s.Id = Guid.NewGuid());
            clone.PlateLayout.Id = Guid.NewGuid();
            clone.PlateLayout.Plates.ForEach(p => { p.Id = Guid.NewGuid(); p.Wells.ForEach(w => w.Id = Guid.NewGuid()); });
            clone.PlateLayout.SampleGroups.ForEach(g => g.Id = Guid.NewGuid());
            clone.PlateLayout.Samples.Distinct().ToList().ForEach(s => s.Id = Guid.NewGuid());
            clone.PlateLayout.Replicates.ForEach(r => r.Id = Guid.NewGuid());
            return clone;
        }

        private static T DcClone<T>(T value, Type[] knownTypes)
        {
            return DcDeserialize<T>(DcSerialize(value, typeof(T), knownTypes), knownTypes);
        }

        private static SessionContainer ReadContainer(byte[] header)
        {
            var container = (SessionContainer)new XmlSerializer(typeof(SessionContainer), new[] { typeof(SessionContainer.IntGuidPair) }).Deserialize(new MemoryStream(header));
            container.ListsToDictionaries();
            return container;
        }

        private static T Read<T>(Func<string, byte[]> read, string entryName, Type[] knownTypes, int hash)
        {
            var data = read(entryName);
            if (data == null)
                return default(T);
            if (Hash(data) != hash)
                throw new InvalidDataException(entryName + " does not match the hash recorded for it.");
            return DcDeserialize<T>(data, knownTypes);
        }

        private static Session Load(Func<string, byte[]> read, bool includeResults, bool includeRunLog, bool includeAuditTrails, bool includeSignatures, out SessionContainer container)
        {
            var knownTypes = AssemblyTypes.GetTypeArrayForXMLSerialization();
            container = ReadContainer(read("Header.xml"));
            var session = Read<Session>(read, "Session.xml", knownTypes, container.SessionHash);
            if (includeResults)
            {
                session.Results = container.ResultEntryList.SelectMany(e => Read<List<Result>>(read, SessionContainer.ResultEntryName(e.Value), knownTypes, e.Key)).ToList();
                // Disableds.data is the one record of the disabled results; without it none is.
                var disabled = Read<List<ulong>>(read, "Disableds.data", null, container.DisabledHash) ?? new List<ulong>();
                session.Results.ForEach(r => r.Disabled = disabled.Contains(r.ResultIndex));
            }
            if (includeRunLog)
                session.ExecutionLogs = container.LogEntryList.SelectMany(e => Read<List<ExecutionLog>>(read, SessionContainer.LogEntryName(e.Value), knownTypes, e.Key)).OrderBy(l => l.EntryTime).ToList();
            if (includeAuditTrails)
                session.GetAuditTrail().AddRange(Read<List<AuditTrailSession>>(read, "AuditTrail.xml", knownTypes, container.AuditTrailHash) ?? new List<AuditTrailSession>());
            if (includeSignatures)
                session.GetSignatureContainer().AddRange(Read<List<SessionSignature>>(read, "Signatures.xml", knownTypes, container.SignatureHash) ?? new List<SessionSignature>());
            session.FixReferences();
            return session;
        }
    }
}
