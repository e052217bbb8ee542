using System;
using System.Linq;

namespace Brimerel.MIP.Platform.Domain.FileSerialization
{
    public static class AssemblyTypes
    {
        /// <summary>
        /// The known types for serializing a session: every step class, since steps are held
        /// as Step.
        /// </summary>
        public static Type[] GetTypeArrayForXMLSerialization()
        {
            return typeof(Step).Assembly.GetTypes().Where(t => typeof(Step).IsAssignableFrom(t) && !t.IsAbstract).ToArray();
        }
    }

    public static class Helpers
    {
        /// <summary>
        /// Gives the protocol, and each of its steps, a new id where it still has the empty one.
        /// </summary>
        public static void ReplaceDefaultGuids(Protocol protocol)
        {
            if (protocol.Id == Guid.Empty)
                protocol.Id = Guid.NewGuid();
            foreach (var step in protocol.Steps.Where(s => s.Id == Guid.Empty))
                step.Id = Guid.NewGuid();
        }
    }
}
