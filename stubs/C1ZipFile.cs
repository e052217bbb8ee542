// Stand-in for ComponentOne's C1.C1Zip (a commercial zip library that no registry serves here):
// a zip file over System.IO.Compression that is created when absent and writes every change
// through to disk at once. Only the members this project calls.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace C1.C1Zip
{
    public class C1ZipFile
    {
        public C1ZipFile(string fileName)
        {
            FileName = fileName;
            if (!File.Exists(fileName))
                using (ZipFile.Open(fileName, ZipArchiveMode.Create)) { }
            Entries = new C1ZipEntryCollection(this);
        }

        public string FileName { get; }
        public C1ZipEntryCollection Entries { get; }
    }

    public class C1ZipEntryCollection
    {
        private readonly C1ZipFile _zip;

        internal C1ZipEntryCollection(C1ZipFile zip)
        {
            _zip = zip;
        }

        /// <summary>Adds the entry, replacing one of the same name.</summary>
        public void Add(string name, byte[] data)
        {
            using (var archive = ZipFile.Open(_zip.FileName, ZipArchiveMode.Update))
            {
                archive.GetEntry(name)?.Delete();
                using (var stream = archive.CreateEntry(name).Open())
                    stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>The entry's bytes, or null when the file holds no such entry.</summary>
        public byte[] Read(string name)
        {
            using (var archive = ZipFile.OpenRead(_zip.FileName))
            {
                var entry = archive.GetEntry(name);
                if (entry == null)
                    return null;
                using (var stream = entry.Open())
                using (var copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    return copy.ToArray();
                }
            }
        }

        /// <summary>Removes the named entries; names the file does not hold are ignored.</summary>
        public void Remove(IEnumerable<string> names)
        {
            using (var archive = ZipFile.Open(_zip.FileName, ZipArchiveMode.Update))
                foreach (var name in names)
                    archive.GetEntry(name)?.Delete();
        }
    }
}
