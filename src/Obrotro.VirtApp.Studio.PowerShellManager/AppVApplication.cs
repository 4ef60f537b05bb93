using System;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// An App-V package as its start details name it: "&lt;package GUID&gt;;&lt;version GUID&gt;;&lt;application name&gt;;&lt;path of the .appv file&gt;".
    /// </summary>
    public class AppVApplication
    {
        public AppVApplication(string startDetails)
        {
            // Splits into at most four parts, so the path in the last part may itself contain ';'.
            string[] parts = startDetails?.Split(new[] { ';' }, 4);
            // Only the two GUIDs and the path are checked; the application name in the third part
            // may be empty.
            if (parts == null || parts.Length != 4 || !Guid.TryParse(parts[0], out _) || !Guid.TryParse(parts[1], out _) || string.IsNullOrWhiteSpace(parts[3]))
            {
                throw new ArgumentException("The App-V start details must be '<package GUID>;<version GUID>;<application name>;<package path>'", nameof(startDetails));
            }

            PackageGuid = parts[0];
            VersionGuid = parts[1];
            ApplicationIdentifier = parts[2];
            SourcePath = parts[3];
        }

        /// <summary>
        /// Does no validation; callers pass null for the name and path when only the GUIDs matter.
        /// </summary>
        public AppVApplication(string packageGuid, string versionGuid, string applicationName, string sourcePath)
        {
            PackageGuid = packageGuid;
            VersionGuid = versionGuid;
            ApplicationIdentifier = applicationName;
            SourcePath = sourcePath;
        }

        public string PackageGuid { get; }

        public string VersionGuid { get; }

        public string ApplicationIdentifier { get; }

        public string SourcePath { get; }
    }
}
