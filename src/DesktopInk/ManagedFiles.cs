using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace DesktopInk
{
    /// <summary>
    /// The catalog of files the app made, so that uninstall removes only those the user has not
    /// changed since.
    /// </summary>
    public static class ManagedFiles
    {
        /// <summary>
        /// Catalog path used instead of the product's own while set; null means managed-files.xml in
        /// the data folder.
        /// </summary>
        public static string TestCatalog = null;

        static string CatalogPath
        {
            get { return TestCatalog ?? Path.Combine(BuildProfile.DataDirectory, "managed-files.xml"); }
        }

        static ManagedCatalog Load(string catalog)
        {
            if (!File.Exists(catalog)) return new ManagedCatalog();
            using (FileStream s = File.OpenRead(catalog)) return (ManagedCatalog)new XmlSerializer(typeof(ManagedCatalog)).Deserialize(s);
        }

        /// <summary>
        /// Records the file with its current hash. Tracking a path again replaces its record.
        /// </summary>
        public static void Track(string path)
        {
            string full = Path.GetFullPath(path), catalog = CatalogPath;
            ManagedCatalog files = Load(catalog);
            files.Files.RemoveAll(x => string.Equals(x.Path, full, StringComparison.OrdinalIgnoreCase));
            files.Files.Add(new ManagedRecord { Path = full, Sha256 = Hash(full) });
            Directory.CreateDirectory(Path.GetDirectoryName(catalog));
            using (FileStream s = File.Create(catalog)) new XmlSerializer(typeof(ManagedCatalog)).Serialize(s, files);
        }

        /// <summary>
        /// The records whose file still exists with the recorded hash.
        /// </summary>
        public static List<ManagedRecord> Deletable(string catalog)
        {
            return Load(catalog).Files.Where(x => File.Exists(x.Path) && Hash(x.Path) == x.Sha256).ToList();
        }

        public static string Hash(string path)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
        }

        /// <summary>
        /// False when the path or any existing folder above it is a link. A path that does not
        /// exist yet is safe under plain folders.
        /// </summary>
        public static bool SafeFile(string path)
        {
            for (string p = Path.GetFullPath(path); p != null; p = Path.GetDirectoryName(p))
            {
                if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) return false;
            }
            return true;
        }
    }
}
