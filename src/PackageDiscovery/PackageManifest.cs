using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Obrotro.Service.PackageDiscovery
{
    /// <summary>
    /// A package's manifest: its applications (Application elements, by Id) and their icons (the VisualElements' logo
    /// attribute or Icon element, a path in the package), and the package's logo (Properties/Logo), asked for as "Logo".
    /// </summary>
    public abstract class PackageManifest
    {
        private readonly string manifestText;
        private readonly XDocument manifest;

        /// <summary>
        /// The original text is kept so that ToString returns the manifest exactly as read, not as
        /// reserialized XML.
        /// </summary>
        protected PackageManifest(string manifestText)
        {
            this.manifestText = manifestText;
            manifest = XDocument.Parse(manifestText);
        }

        /// <summary>
        /// Matches Application elements by local name in any namespace and skips those without an
        /// Id. Duplicate Ids throw. The manifest is scanned on every call.
        /// </summary>
        public Dictionary<string, string> GetApplications()
        {
            return manifest.Descendants()
                .Where(e => e.Name.LocalName == "Application" && e.Attribute("Id") != null)
                .ToDictionary(e => (string)e.Attribute("Id"), IconPath);
        }

        public byte[] GetIcon(string appId)
        {
            // "Logo" is reserved for the package logo, so an application whose Id is "Logo" cannot
            // be fetched through this method.
            string path = appId == "Logo"
                ? manifest.Descendants().FirstOrDefault(e => e.Name.LocalName == "Logo" && e.Parent?.Name.LocalName == "Properties")?.Value
                : GetApplications().TryGetValue(appId, out var iconPath) ? iconPath : null;
            // Backslashes become forward slashes because zip entry names use '/'. A missing or
            // empty path gives null.
            return string.IsNullOrEmpty(path) ? null : ReadPackageFile(path.Replace('\\', '/'));
        }

        public override string ToString() => manifestText;

        /// <summary>
        /// The file at the path in the package, or null when there is none.
        /// </summary>
        protected abstract byte[] ReadPackageFile(string relativePath);

        protected static string ReadZipEntry(string zipPath, string entryName)
        {
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                // A missing manifest entry throws rather than returning null, so a package without
                // one cannot be constructed.
                var entry = archive.GetEntry(entryName) ?? throw new FileNotFoundException("The package holds no " + entryName, zipPath);
                using (var reader = new StreamReader(entry.Open()))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        protected static byte[] ReadZipFile(string zipPath, string relativePath)
        {
            using (var archive = ZipFile.OpenRead(zipPath))
            using (var data = new MemoryStream())
            {
                // Entry lookup is case-sensitive, so the path must match the stored name exactly.
                var entry = archive.GetEntry(relativePath);
                if (entry == null)
                {
                    return null;
                }

                using (var stream = entry.Open())
                {
                    stream.CopyTo(data);
                }

                return data.ToArray();
            }
        }

        protected static byte[] ReadFolderFile(string folder, string relativePath)
        {
            string path = Path.Combine(folder, relativePath);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        /// <summary>
        /// Takes the first attribute, in document order, whose name ends in "Logo" (for example
        /// Square150x150Logo). Otherwise it takes an Icon or Logo child element, or null if neither
        /// exists.
        /// </summary>
        private static string IconPath(XElement application)
        {
            var visualElements = application.Descendants().Where(e => e.Name.LocalName == "VisualElements").ToList();
            return visualElements.SelectMany(e => e.Attributes()).FirstOrDefault(a => a.Name.LocalName.EndsWith("Logo"))?.Value
                ?? visualElements.SelectMany(e => e.Elements()).FirstOrDefault(e => e.Name.LocalName == "Icon" || e.Name.LocalName == "Logo")?.Value;
        }
    }

    /// <summary>
    /// The manifest of an App-V package (.appv, a zip file).
    /// </summary>
    public class AppVPackageManifest : PackageManifest
    {
        private readonly string packagePath;

        public AppVPackageManifest(string packagePath, string manifestName) : base(ReadZipEntry(packagePath, manifestName))
        {
            this.packagePath = packagePath;
        }

        protected override byte[] ReadPackageFile(string relativePath) => ReadZipFile(packagePath, relativePath);
    }

    /// <summary>
    /// The manifest of an MSIX package: an .msix file, or a folder holding AppxManifest.xml (a package on an app attach volume).
    /// </summary>
    public class AppxPackageManifest : PackageManifest
    {
        private readonly string packagePath;

        /// <summary>
        /// An existing folder is read as an unpacked package; anything else is opened as a zip
        /// file.
        /// </summary>
        public AppxPackageManifest(string packagePath) : base(Directory.Exists(packagePath)
            ? File.ReadAllText(Path.Combine(packagePath, "AppxManifest.xml"))
            : ReadZipEntry(packagePath, "AppxManifest.xml"))
        {
            this.packagePath = packagePath;
        }

        /// <summary>
        /// The same folder-or-zip choice applies to icon reads, based on whether the path is a
        /// folder at read time.
        /// </summary>
        protected override byte[] ReadPackageFile(string relativePath) =>
            Directory.Exists(packagePath) ? ReadFolderFile(packagePath, relativePath) : ReadZipFile(packagePath, relativePath);
    }

    /// <summary>
    /// The manifest of a FlexApp package, read from the folder the package extracts itself into: manifest.xml at its root, icons beside it.
    /// </summary>
    public class FlexAppPackageManifest : PackageManifest
    {
        private readonly string extractedRoot;

        /// <summary>
        /// Throws if the extraction left no manifest.xml at the folder's root.
        /// </summary>
        public FlexAppPackageManifest(string extractedRoot) : base(File.ReadAllText(Path.Combine(extractedRoot, "manifest.xml")))
        {
            this.extractedRoot = extractedRoot;
        }

        protected override byte[] ReadPackageFile(string relativePath) => ReadFolderFile(extractedRoot, relativePath);
    }
}
