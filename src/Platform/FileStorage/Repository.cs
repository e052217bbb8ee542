using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.FileStorage
{
    /// <summary>
    /// The program's stored settings and the instruments it knows.
    /// </summary>
    public class Repository
    {
        public static Repository Instance { get; } = new Repository();

        public ApplicationSettings StoredApplicationSettings { get; set; } = new ApplicationSettings();
        public List<Instrument> Instruments { get; } = new List<Instrument>();

        /// <summary>
        /// The known instrument with the same serial number, else (unless exactOnly) one of the
        /// same name; the given instrument when none is known.
        /// </summary>
        public Instrument FindClosestMatch(Instrument instrument, User user, bool exactOnly)
        {
            if (instrument == null)
                return null;
            return Instruments.FirstOrDefault(i => i.SerialNumber == instrument.SerialNumber)
                ?? (exactOnly ? null : Instruments.FirstOrDefault(i => i.Name == instrument.Name))
                ?? instrument;
        }
    }
}
