// Replacement for ComponentOne's C1Zip (C1.C1Zip.4.dll), which no registry serves: only what UpdateVersion calls, on System.IO.Compression.
using System.IO;
using System.IO.Compression;

namespace C1.C1Zip
{
    public class C1ZipFile
    {
        public C1ZipFile(string fileName)
        {
            Entries = new C1ZipEntryCollection(fileName);
        }

        public C1ZipEntryCollection Entries { get; private set; }
    }

    public class C1ZipEntryCollection
    {
        private readonly string fileName;

        internal C1ZipEntryCollection(string fileName)
        {
            this.fileName = fileName;
        }

        // Deletes the entry from the zip file; does nothing when there is none.
        public void Remove(string name)
        {
            using (ZipArchive zip = ZipFile.Open(fileName, ZipArchiveMode.Update))
            {
                ZipArchiveEntry entry = zip.GetEntry(name);
                if (entry != null)
                    entry.Delete();
            }
        }

        // Writes every entry under path, subfolders included, overwriting what is there.
        public void ExtractFolder(string path)
        {
            using (ZipArchive zip = ZipFile.OpenRead(fileName))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string target = Path.Combine(path, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (entry.Name.Length > 0)
                        entry.ExtractToFile(target, true);
                }
            }
        }
    }
}
