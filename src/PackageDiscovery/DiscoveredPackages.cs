/*
 * Wraps packages found by discovery in DiscoveredPackage subclasses that expose a name, URL, app
 * ids and compressed icons, and can split off icons when the package data is too large. App attach
 * packages read a manifest file on disk and report URLs relative to a VHD path. Dual admin
 * packages read their fields from a PowerShell object. FlexApp packages run their own file to
 * extract a manifest into a temporary folder. SplitOversizePackage brings CompressedDataSize down
 * to the limit by dropping icons that are over the limit alone, and then moving others into a
 * remainder package with OversizePart one higher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Obrotro.VirtApp.Studio.PowerShellManager;

namespace Obrotro.Service.PackageDiscovery
{
    public class DiscoveredAppAttachPackage : DiscoveredMsixPackage
    {
        readonly string VhdPath;

        public DiscoveredAppAttachPackage(string vhdPath, FileInfo discoveredPackageManifestFileInfo)
        {
            this.VhdPath = vhdPath;
            this.DiscoveredPackageInfo = discoveredPackageManifestFileInfo;
            // The manifest is read from the folder that holds the manifest file. Only the Logo
            // icon is added here; unlike the FlexApp constructor, no icon is added per app.
            this.PackageManifest = new AppxPackageManifest(discoveredPackageManifestFileInfo.DirectoryName);
            AddCompressedIcon("Logo");
            Dictionary<string, string> applications = this.PackageManifest.GetApplications();

            // When GetApplications returns null, this constructor only logs and does not assign
            // AppIdList.
            if (applications == null)
            {
                Logger.LogMessage("The Package does not contain any applications.");
            }
            else
            {
                this.AppIdList = applications.Keys.ToList();
            }
        }

        /// <summary>
        /// The name is the folder that holds the manifest file.
        /// </summary>
        public override string Name => this.DiscoveredPackageInfo.Directory.Name;

        /// <summary>
        /// Removes the drive root from the manifest folder path and joins the rest to VhdPath: with
        /// VhdPath "C:\images\a.vhdx" and folder "E:\Pkg\App", the result is
        /// "C:\images\a.vhdx\Pkg\App".
        /// </summary>
        public override string PackageUrl => Path.Combine(VhdPath, DiscoveredPackageInfo.Directory.FullName.Replace(DiscoveredPackageInfo.Directory.Root.ToString(), String.Empty));
    }

    public class DiscoveredDualAdminPackage : DiscoveredPackage
    {
        #region PSProperties

        internal const string PSProperty_Name = "Name";
        internal const string PSProperty_Description = "Description";
        internal const string PSProperty_PackageUrl = "PackageUrl";
        internal const string PSProperty_PackageGuid = "PackageGuid";
        internal const string PSProperty_Enabled = "Enabled";
        internal const string PSProperty_VersionGuid = "VersionGuid";
        internal const string PSProperty_Version = "Version";
        internal const string PSProperty_Applications = "Applications";
        internal const string PSProperty_Entitlements = "Entitlements";
        internal const string PSProperty_Application_AppId = "AppId";
        internal const string PSProperty_Entitlement_GroupName = "GroupName";

        #endregion

        private PSObject pSDiscoveredPackage;
        
        /// <summary>
        /// A comma-joined EntitlementList: the list ["A", "B"] gives "A,B".
        /// </summary>
        public string Entitlements
        {
            get
            {
                return string.Join(",", EntitlementList);
            }
        }
        internal List<string> EntitlementList { get; } = new List<string>();
        internal DiscoveredDualAdminPackage(PSObject pSDiscoveredPackage)
        {
            // Must be set first, because PackageUrl, used on the next line, reads its value from
            // this object.
            this.pSDiscoveredPackage = pSDiscoveredPackage;
            this.PackageManifest = new AppVPackageManifest(PackageUrl, "AppxManifest.xml");
        }

        public override string Name
        {
            get
            {
                // Each getter casts the raw property value. The Guid and bool getters unbox, so
                // those values must be exactly that type or an InvalidCastException follows.
                return (string)pSDiscoveredPackage.Properties[PSProperty_Name].Value;
            }
        }

        public string Description
        {
            get
            {
                return (string)pSDiscoveredPackage.Properties[PSProperty_Description].Value;
            }
        }


        public override string PackageUrl
        {
            get
            {
                return (string)pSDiscoveredPackage.Properties[PSProperty_PackageUrl].Value;
            }
        }
        public Guid PackageGuid
        {
            get
            {
                return (Guid)pSDiscoveredPackage.Properties[PSProperty_PackageGuid].Value;
            }
        }

        public bool Enabled
        {
            get
            {
                return (bool)pSDiscoveredPackage.Properties[PSProperty_Enabled].Value;
            }
        }

        public Guid VersionGuid
        {
            get
            {
                return (Guid)pSDiscoveredPackage.Properties[PSProperty_VersionGuid].Value;
            }
        }

        public string Version
        {
            get
            {
                return (string)pSDiscoveredPackage.Properties[PSProperty_Version].Value;
            }
        }



        public override DiscoveredPackage SplitOversizePackage(int maxDataSize)
        {
            // Example with limit 100: a manifest of 20 plus icons a 150, b 60 and c 30 makes 260.
            // Dropping a leaves 110, so a remainder is still needed.
            if (CompressedDataSize > maxDataSize)
            {
                // remove any icons larger than the max size
                foreach (KeyValuePair<string, string> item in CompressedIcons.Where(v => v.Value.Length > maxDataSize).ToList())
                {
                    CompressedIcons.Remove(item.Key);
                    CompressedDataSize -= item.Value.Length;
                }

                // If we've removed enough data to be within maxSize, return
                if (CompressedDataSize <= maxDataSize)
                {
                    // Icons that are over the limit alone are discarded, not moved; if dropping
                    // them is enough, no remainder is made.
                    return null;
                }

                // Mark the data as more as it is oversize.
                More = true;

                // create a new discovered package
                DiscoveredDualAdminPackage oversizedDiscoveredPackageRemainder =
                    new DiscoveredDualAdminPackage(pSDiscoveredPackage)
                    {
                        pSDiscoveredPackage = pSDiscoveredPackage,
                        PackageManifest = PackageManifest,
                        ZippedManifestBytes = new byte[1],
                        OversizePart = OversizePart + 1
                    };

                // Copy the icons from the previous package
                foreach (KeyValuePair<string, string> kvp in CompressedIcons.Reverse().ToList())
                {
                    // Icons move in reverse enumeration order until this package fits. With a
                    // manifest of 20 and icons a 60, b 50 and c 40 (total 170, limit 100), moving
                    // c leaves 130 and moving b leaves 80, so the remainder holds c and b.
                    oversizedDiscoveredPackageRemainder.CompressedIcons.Add(kvp.Key, kvp.Value);
                    oversizedDiscoveredPackageRemainder.CompressedDataSize += kvp.Value.Length;
                    CompressedDataSize -= kvp.Value.Length;
                    CompressedIcons.Remove(kvp.Key);

                    // If we now have less than the maximum amount of data to report in our package, we are done.
                    if (CompressedDataSize <= maxDataSize)
                    {
                        break;
                    }
                }
                // Only this package is guaranteed to fit; the remainder gets a one-byte
                // ZippedManifestBytes and none of this package's manifest data.
                return oversizedDiscoveredPackageRemainder;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Icons come from the package's manifest, not from CompressedIcons.
        /// </summary>
        public override byte[] GetIcon(string appId)
        {
            return this.PackageManifest.GetIcon(appId);
        }
    }

    public class DiscoveredFlexAppPackage : DiscoveredPackage
    {
        /// <summary>
        /// Each instance, including those made by the protected constructor, gets its own random
        /// folder name under the temp path.
        /// </summary>
        private readonly string ExtractedPackageRoot = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        
        protected DiscoveredFlexAppPackage()
        {
        }

        public DiscoveredFlexAppPackage(FileInfo discoveredPackageFileInfo)
        {
            this.DiscoveredPackageInfo = discoveredPackageFileInfo;
            // The order matters: extract, compress the Logo icon and each app's icon, then delete
            // the extracted folder that the manifest reads from.
            ExtractPackage(discoveredPackageFileInfo);
            AddCompressedIcon("Logo");
            Dictionary<string, string> applications = this.PackageManifest.GetApplications();

            if (applications == null)
            {
                Logger.LogMessage("The Package does not contain any applications.");
            }
            else
            {
                this.AppIdList = applications.Keys.ToList();
                foreach(string appId in this.AppIdList)
                {
                    AddCompressedIcon(appId);
                }
            }

            // Deletes the whole extracted tree, so any icon not compressed into CompressedIcons by
            // now can no longer be read from these files.
            Directory.Delete(ExtractedPackageRoot, true);
        }

        private void ExtractPackage(FileInfo discoveredPackageFileInfo)
        {
            // Runs the package file itself as the program, with the quoted extract folder as an
            // argument, and without a shell or window.
            Process procAppVolMgr = new Process()
            {
                StartInfo = new ProcessStartInfo(discoveredPackageFileInfo.FullName, " --extract \"" + ExtractedPackageRoot + "\" --skipdisk --mapicons")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            try
            {
                // Waits for the extraction to exit without checking its exit code. A failed start
                // or an exception is only logged, and the manifest below is still built from the
                // folder.
                if (procAppVolMgr.Start())
                {
                    procAppVolMgr.WaitForExit();
                }
                else
                {
                    Logger.LogMessage("sonething else");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
            }
            finally
            {
                procAppVolMgr.Dispose();
            }
            this.PackageManifest = new FlexAppPackageManifest(ExtractedPackageRoot);
        }

        /// <summary>
        /// Moves icons off the FlexAppPackage until it does not exceed maxDataSize and returns the remainder as a new package, or null if no split is needed.
        /// </summary>
        /// <param name="maxDataSize"></param>
        /// <returns></returns>
        public override DiscoveredPackage SplitOversizePackage(int maxDataSize)
        {
            // Same limits as the dual admin split, but the largest icons move first. With a
            // manifest of 20 and icons a 60, b 50 and c 40 (limit 100), moving a leaves 110 and
            // moving b leaves 60, so the remainder holds a and b, 110 in total.
            if (CompressedDataSize > maxDataSize)
            {
                // remove any icons larger than the max size
                foreach(KeyValuePair<string, string> item in CompressedIcons.Where(v => v.Value.Length > maxDataSize).ToList())
                {
                    CompressedIcons.Remove(item.Key);
                    CompressedDataSize -= item.Value.Length;
                }

                // If we've removed enough data to be within maxSize, return
                if (CompressedDataSize <= maxDataSize)
                {
                    return null;
                }

                // Mark the data as more as it is oversize.
                More = true;

                // create a new discovered package
                DiscoveredFlexAppPackage oversizedDiscoveredPackageRemainder =
                    new DiscoveredFlexAppPackage()
                    {
                        DiscoveredPackageInfo = DiscoveredPackageInfo,
                        AppIdList = this.AppIdList,
                        ZippedManifestBytes = new byte[1],
                        OversizePart = OversizePart + 1
                    };

                // Copy the icons from the previous package

                foreach (KeyValuePair<string, string> kvp in CompressedIcons.ToList().OrderBy(o=>o.Value.Length).Reverse())
                {
                    // The loop runs over a sorted snapshot, so removing entries from
                    // CompressedIcons does not change what is being enumerated.
                    oversizedDiscoveredPackageRemainder.CompressedIcons.Add(kvp.Key,kvp.Value);
                    oversizedDiscoveredPackageRemainder.CompressedDataSize += kvp.Value.Length;
                    CompressedDataSize -= kvp.Value.Length;
                    CompressedIcons.Remove(kvp.Key);

                    // If we now have less than the maximum amount of data to report in our package, we are done.
                    if (CompressedDataSize <= maxDataSize)
                    {
                        break;
                    }
                }
                return oversizedDiscoveredPackageRemainder;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gets an icon (data stream) for the requested AppId
        /// </summary>
        /// <param name="appId">string representation of the icon</param>
        /// <returns></returns>
        public override byte[] GetIcon(string appId)
        {
            return this.PackageManifest.GetIcon(appId);

        }
    }
}
