using System;
using System.IO;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// An MSIX app attach package as its start details name it: "&lt;path of the .vhd(x) disk image&gt;;&lt;package folder on the volume&gt;".
    /// The package folder is named by the package's full name, as app attach images lay it out.
    /// </summary>
    public class AppAttachApplication
    {
        public AppAttachApplication(string startDetails)
        {
            // Splits on every ';', so a disk path that itself contains ';' yields more than two
            // parts and is rejected.
            string[] parts = startDetails?.Split(';');
            if (parts == null || parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
            {
                throw new ArgumentException("The app attach start details must be '<disk image path>;<package folder on the volume>'", nameof(startDetails));
            }

            SourcePath = parts[0];
            // Slashes are trimmed from both ends, so "\Pkg_1.0\" becomes "Pkg_1.0".
            PackageFolder = parts[1].Trim('\\', '/');
        }

        public string SourcePath { get; }

        public string PackageFolder { get; }

        /// <summary>
        /// Backslashes become '/' so the last segment is taken: "Apps\Pkg_1.0" gives "Pkg_1.0".
        /// </summary>
        public string PackageFullName => Path.GetFileName(PackageFolder.Replace('\\', '/'));
    }
}
