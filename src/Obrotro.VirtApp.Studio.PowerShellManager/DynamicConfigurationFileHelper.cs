using System.IO;
using System.Linq;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    public enum DynamicConfigurationFileType
    {
        Deployment
    }

    /// <summary>
    /// Finds a package's dynamic configuration file and tells whether the client's copy is out of date.
    /// </summary>
    public static class DynamicConfigurationFileHelper
    {
        /// <summary>
        /// The App-V convention: "&lt;package name&gt;_DeploymentConfig.xml" beside the .appv file; null when there is none.
        /// </summary>
        public static string GetDynamicConfigFilePathOrDefault(AppVApplication application, DynamicConfigurationFileType type)
        {
            // Example: SourcePath C:\pkgs\App.appv with Deployment gives
            // C:\pkgs\App_DeploymentConfig.xml. A source with no directory yields a path relative
            // to the current directory.
            string path = Path.Combine(
                Path.GetDirectoryName(application.SourcePath) ?? string.Empty,
                Path.GetFileNameWithoutExtension(application.SourcePath) + "_" + type + "Config.xml");
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// True when the candidate file exists and the existing copy is missing or differs from it.
        /// The candidate is read where it stands, so nothing is copied to a temporary place.
        /// </summary>
        public static bool ConfigNeedsUpdating(FileInfo existing, string candidatePath, out FileSystemInfo temporaryCopy)
        {
            // Always null, since no copy is ever made.
            temporaryCopy = null;
            if (string.IsNullOrEmpty(candidatePath) || !File.Exists(candidatePath))
            {
                return false;
            }

            // Byte-for-byte comparison; both files are read fully into memory.
            return existing == null || !existing.Exists || !File.ReadAllBytes(existing.FullName).SequenceEqual(File.ReadAllBytes(candidatePath));
        }
    }
}
