using System.IO;
using System.IO.Compression;

namespace TALTEVAN.APIInteraction
{
    /// <summary>
    /// A catalogue image is a zip of the catalogue store's content.
    /// </summary>
    public static class Compression
    {
        /// <summary>
        /// Extracts every entry below directory, replacing files that already exist.
        /// </summary>
        public static void DecompressToDirectory(string file, string directory)
        {
            using (ZipArchive archive = ZipFile.OpenRead(file))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string destination = Path.Combine(directory, entry.FullName);
                    if (entry.Name == "")
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    entry.ExtractToFile(destination, true);
                }
            }
        }
    }
}
