using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation.Language;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// App-V client and MSIX app attach queries and tasks, each run as a PowerShell script.
    /// </summary>
    public class PowerShellHelper
    {
        private const string BlobsRegistryKey = @"SOFTWARE\Policies\Obrotro\AppV\Blobs\";
        private readonly ScriptRunner runScript;

        public PowerShellHelper(ScriptRunner runScript)
        {
            this.runScript = runScript;
        }

        public bool IsAppVPackageAddedToComputer(string packageGuid, string versionGuid)
        {
            return runScript(Format("Get-AppvClientPackage -PackageId '{0}' -VersionId '{1}' -All", packageGuid, versionGuid), out _).Any();
        }

        public bool TryUnpublishPackageForUser(string packageGuid, string versionGuid, string userSid)
        {
            runScript(Format("Unpublish-AppvClientPackage -PackageId '{0}' -VersionId '{1}' -UserSID '{2}'", packageGuid, versionGuid, userSid), out List<string> encountered);
            return !encountered.Any();
        }

        /// <summary>
        /// True when the App-V client has published the package to the user: its hive then holds the package's key.
        /// </summary>
        public bool IsPublishedToUser(AppVApplication package, NTAccount account)
        {
            var sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
            using (var key = Registry.Users.OpenSubKey(Format(@"{0}\Software\Microsoft\AppV\Client\Packages\{1}\Versions\{2}", sid.Value, package.PackageGuid, package.VersionGuid)))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Mounts the disk image unless it is mounted already, and gives the volume's path.
        /// </summary>
        public bool TryMountAppAttachDisk(string vhdPath, bool withDriveLetter, out string volume, out bool alreadyMounted)
        {
            var result = runScript(
                Format(
                    "$image = Get-DiskImage -ImagePath '{0}'; $mounted = [bool]$image.Attached; if ($image -and -not $mounted) {{ $image = Mount-DiskImage -ImagePath '{0}' -Access ReadOnly -PassThru{1} }}; $volume = $image | Get-Volume; if ($volume) {{ [pscustomobject]@{{ Volume = if ($volume.DriveLetter) {{ \"$($volume.DriveLetter):\\\" }} else {{ $volume.Path }}; AlreadyMounted = $mounted }} }}",
                    vhdPath,
                    withDriveLetter ? string.Empty : " -NoDriveLetter"),
                out List<string> encountered).FirstOrDefault();
            volume = (string)result?.Properties["Volume"].Value;
            alreadyMounted = result != null && (bool)result.Properties["AlreadyMounted"].Value;
            return result != null && !encountered.Any();
        }

        public bool TryDismountAppAttachDisk(string vhdPath)
        {
            runScript(Format("Dismount-DiskImage -ImagePath '{0}'", vhdPath), out List<string> encountered);
            return !encountered.Any();
        }

        /// <summary>
        /// Mounts the package's disk image and stages the package from its folder on the volume.
        /// </summary>
        public bool TryStageAppAttachMsixPackage(AppAttachApplication package)
        {
            if (!TryMountAppAttachDisk(package.SourcePath, false, out string volume, out _))
            {
                return false;
            }

            runScript(Format("Add-AppxPackage -Stage -Path (Join-Path (Join-Path '{0}' '{1}') 'AppxManifest.xml')", volume, package.PackageFolder), out List<string> encountered);
            return !encountered.Any();
        }

        /// <summary>
        /// The strings held by the policy blobs of the type: each binary value under the type's key is one UTF-8 string.
        /// </summary>
        public IEnumerable<string> GetRegistryBinaryObjectStrings(BlobType blobType)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(BlobsRegistryKey + blobType))
            {
                return key?.GetValueNames().Select(name => key.GetValue(name)).OfType<byte[]>().Select(blob => Encoding.UTF8.GetString(blob)).ToList() ?? new List<string>();
            }
        }

        private static string Format(string format, params object[] values)
        {
            return string.Format(CultureInfo.InvariantCulture, format, values.Select(v => v is string text ? CodeGeneration.EscapeSingleQuotedStringContent(text) : v).ToArray());
        }
    }
}
