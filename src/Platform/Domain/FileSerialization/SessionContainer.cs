/*
 * Header of a session file, read and written by XmlSerializer as Header.xml. Writers fill
 * ResultEntries and LogEntries, keyed by each entry's CRC-32 hash, and must call
 * DictionariesToList before serializing, because the dictionaries are XmlIgnore'd. Readers call
 * ListsToDictionaries after deserializing. A hash field stays 0 when its entry is not written, and
 * Read then returns the default value without comparing hashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Brimerel.MIP.Platform.Domain.FileSerialization
{
    /// <summary>
    /// The header of a session file (Header.xml): the hash of each entry, and the result and log
    /// entries as hash-to-step-id dictionaries, written as lists of pairs.
    /// </summary>
    public class SessionContainer
    {
        public string TempFolder { get; set; }
        public string OriginalLoadPath { get; set; }
        public int SessionHash { get; set; }
        public int DisabledHash { get; set; }
        public int AuditTrailHash { get; set; }
        public int SignatureHash { get; set; }

        [XmlIgnore]
        public Dictionary<int, Guid> ResultEntries { get; set; } = new Dictionary<int, Guid>();
        [XmlIgnore]
        public Dictionary<int, Guid> LogEntries { get; set; } = new Dictionary<int, Guid>();

        public List<IntGuidPair> ResultEntryList { get; set; } = new List<IntGuidPair>();
        public List<IntGuidPair> LogEntryList { get; set; } = new List<IntGuidPair>();

        public void DictionariesToList()
        {
            ResultEntryList = ResultEntries.Select(e => new IntGuidPair { Key = e.Key, Value = e.Value }).ToList();
            LogEntryList = LogEntries.Select(e => new IntGuidPair { Key = e.Key, Value = e.Value }).ToList();
        }

        public void ListsToDictionaries()
        {
            // The keys are hashes, so ToDictionary throws ArgumentException when the list holds
            // the same hash twice.
            ResultEntries = ResultEntryList.ToDictionary(e => e.Key, e => e.Value);
            LogEntries = LogEntryList.ToDictionary(e => e.Key, e => e.Value);
        }

        /// <summary>
        /// Built from the step id in default Guid format, so the entry name and the container's
        /// step id always match.
        /// </summary>
        public static string ResultEntryName(Guid stepId) => "Results_" + stepId + ".xml";
        public static string LogEntryName(Guid stepId) => "Logs_" + stepId + ".xml";

        /// <summary>
        /// XmlSerializer cannot write a Dictionary, so each entry is carried as a key and value
        /// pair.
        /// </summary>
        public class IntGuidPair
        {
            public int Key { get; set; }
            public Guid Value { get; set; }
        }
    }
}
