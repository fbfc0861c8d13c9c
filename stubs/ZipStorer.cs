// Stand-in for the ZipStorer library (outside code, not served here): only the members that
// EdProcessor and JPKLib call, handing the work on to System.IO.Compression.ZipArchive.
using System.IO;

namespace System.IO.Compression
{
    public class ZipStorer : IDisposable
    {
        public enum Compression : ushort { Store = 0, Deflate = 8 }

        private ZipArchive archive;

        public static ZipStorer Create(Stream stream, string comment)
        {
            ZipStorer zip = new ZipStorer();
            zip.archive = new ZipArchive(stream, ZipArchiveMode.Create, true);
            return zip;
        }

        public void AddStream(Compression method, string filenameInZip, Stream source, DateTime modTime, string comment)
        {
            ZipArchiveEntry entry = archive.CreateEntry(filenameInZip,
                method == Compression.Store ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
            entry.LastWriteTime = modTime;
            using (Stream target = entry.Open())
                source.CopyTo(target);
        }

        public void Dispose()
        {
            archive.Dispose();
        }
    }
}
