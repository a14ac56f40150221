// Stand-in for the outside ZipStorer class, which NuGet doesn't serve here: only the members that
// Program.ThreadUnzip calls, handing the work on to the framework's ZipArchive.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace System.IO.Compression
{
    public class ZipStorer
    {
        public class ZipFileEntry
        {
            public string FilenameInZip;
            internal ZipArchiveEntry Entry;
        }

        private ZipArchive archive;

        public static ZipStorer Open(string filename, FileAccess access)
        {
            // The archive opens read-only whatever access is passed, so unlike the public
            // ZipStorer, which can add files when opened for writing, this one cannot.
            return new ZipStorer { archive = new ZipArchive(new FileStream(filename, FileMode.Open, access), ZipArchiveMode.Read) };
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            List<ZipFileEntry> entries = new List<ZipFileEntry>();
            foreach (ZipArchiveEntry entry in archive.Entries)
                entries.Add(new ZipFileEntry { FilenameInZip = entry.FullName, Entry = entry });
            return entries;
        }

        public bool ExtractFile(ZipFileEntry entry, string filename)
        {
            if (entry.FilenameInZip.EndsWith("/"))
            {
                Directory.CreateDirectory(filename);
                return true;
            }
            using (Stream input = entry.Entry.Open())
            using (FileStream output = new FileStream(filename, FileMode.Create))
                input.CopyTo(output);
            int mode = (entry.Entry.ExternalAttributes >> 16) & 0xFFF;
            if (mode != 0 && Environment.OSVersion.Platform == PlatformID.Unix) chmod(filename, mode);
            return true;
        }

        public void Close()
        {
            archive.Dispose();
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, int mode);
    }
}
