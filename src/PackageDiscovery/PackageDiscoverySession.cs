/*
 * Runs a package discovery on a file share in two stages. StartDiscovery opens a PowerShell
 * runspace, lists the candidate files under the requested root and returns at once.
 * ProcessDiscovery then continues on a background task: it turns each file into one or more
 * discovered packages, compresses their manifests and icons, and queues them through the base
 * class. Both stages share the runspace, and so do the app attach mount calls; it is disposed when
 * the start fails or after the last file. A session must be built with Create, because Create
 * stores the start message that StartDiscovery reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;
using Obrotro.VirtApp.Studio.PowerShellManager;
using Obrotro.VirtApp.Vda.Common;

namespace Obrotro.Service.PackageDiscovery
{
    /// <summary>
    /// Discovers the packages on a file share: App-V (.appv), MSIX (.msix), app attach disk images (.vhd, .vhdx) and FlexApp (.exe) packages.
    /// </summary>
    public class PackageDiscoverySession : DiscoverySession
    {
        private StartPackageDiscoveryMessage startMessage;
        /// <summary>
        /// Opened in StartDiscovery and handed to CommonAdminFunctions, which runs its commands in
        /// it. It is disposed either on the start failure path or at the end of ProcessDiscovery.
        /// </summary>
        private Runspace packageDiscoveryRunspace;
        private CommonAdminFunctions commonAdminFunctions;
        /// <summary>
        /// Filled in by StartDiscovery before the background task starts, then read by
        /// ProcessDiscovery.
        /// </summary>
        private List<FileInfo> discoveredFiles;

        private PackageDiscoverySession()
        {
        }

        public static PackageDiscoverySession Create(StartPackageDiscoveryMessage startPackageDiscoveryMessage)
        {
            return new PackageDiscoverySession
            {
                DiscoveryId = startPackageDiscoveryMessage.DiscoveryId,
                CommandName = startPackageDiscoveryMessage.CommandName,
                startMessage = startPackageDiscoveryMessage
            };
        }

        public override StartDiscoveryResult StartDiscovery()
        {
            var startDiscoveryResult = new StartDiscoveryResult(this);
            try
            {
                InitialSessionState sessionState = InitialSessionState.CreateDefault();
                sessionState.AuthorizationManager = new AuthorizationManager("MiteTo");
                packageDiscoveryRunspace = RunspaceFactory.CreateRunspace(sessionState);
                packageDiscoveryRunspace.Open();
                commonAdminFunctions = new CommonAdminFunctions(ref packageDiscoveryRunspace);
                discoveredFiles = commonAdminFunctions.InitializePackageDiscovery(
                    startMessage.DiscoveryRoot,
                    startMessage.Recurse,
                    startMessage.DiscoverAppV,
                    startMessage.DiscoverMsix,
                    startMessage.DiscoverAppAttach,
                    startMessage.DiscoverFlexApp);
                // This counts files, not packages. A disk image holding several package folders
                // counts once here but can queue several packages.
                ExpectedPackageCount = discoveredFiles.Count;
                Status = DiscoveryStatus.InProgress;
                // The task is not awaited, so the caller gets the result while Status is still
                // InProgress. The result object reads the session's status, count and message
                // live, so later reads show the progress.
                Task.Run(ProcessDiscovery);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
                // The null check is needed because the exception can be thrown before the runspace
                // was created.
                packageDiscoveryRunspace?.Dispose();
                Status = DiscoveryStatus.Failed;
                Message = ex.Message;
            }

            return startDiscoveryResult;
        }

        private void ProcessDiscovery()
        {
            foreach (var file in discoveredFiles)
            {
                // Catching per file means one failing package is logged and the remaining files
                // are still described. Message then holds a general note rather than the exception
                // text.
                try
                {
                    foreach (var discoveredPackage in Describe(file))
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "PackageDiscoverySession is discovering information for package {0}", discoveredPackage.Name));
                        // ToString on the manifest returns its original XML text, and that text is
                        // what gets GZip-compressed.
                        discoveredPackage.ZippedManifestBytes = DataCompressor.Zip(discoveredPackage.PackageManifest.ToString());
                        discoveredPackage.CompressedDataSize += discoveredPackage.CompressedManifestXml.Length;
                        if (discoveredPackage is DiscoveredSingleAdminPackage)
                        {
                            // Icons are compressed per application id only for
                            // DiscoveredSingleAdminPackage instances, which Describe creates for
                            // .appv files.
                            discoveredPackage.AppIdList.ForEach(discoveredPackage.AddCompressedIcon);
                        }

                        EnqueueDiscoveredPackage(discoveredPackage);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("An error occcured whist discovering the package details.", ex);
                    Message = "One ore more packages encountered an unexpected error during the discovery. Please check the VDA logs for details.";
                }
            }

            packageDiscoveryRunspace.Dispose();
            // The final status is set only after every file has been handled. With no package
            // queued at all, the status is NothingFound instead of PendingCompletion.
            Status = TotalDiscoveredPackageCount > 0 ? DiscoveryStatus.PendingCompletion : DiscoveryStatus.NothingFound;
        }

        private IEnumerable<DiscoveredPackage> Describe(FileInfo file)
        {
            // The extensions .appv, .msix and .exe are matched regardless of case. Any other
            // extension, such as .vhd or .vhdx, is treated as an app attach disk image.
            switch (file.Extension.ToLowerInvariant())
            {
                case ".appv":
                    return new[] { new DiscoveredSingleAdminPackage(file) };
                case ".msix":
                    return new[] { new DiscoveredMsixPackage(file) };
                case ".exe":
                    return new[] { new DiscoveredFlexAppPackage(file) };
                default:
                    return DescribeAppAttachDisk(file);
            }
        }

        /// <summary>
        /// Mounts the disk image and describes each package folder (one holding AppxManifest.xml) on its volume;
        /// dismounts it again unless it was mounted already.
        /// </summary>
        private List<DiscoveredPackage> DescribeAppAttachDisk(FileInfo file)
        {
            // alreadyMounted reports whether the image was attached before this call, so that the
            // finally block leaves such an image attached.
            string volume = commonAdminFunctions.MountAppAttachDisk(file.FullName, false, out bool alreadyMounted);
            try
            {
                // Every AppxManifest.xml anywhere on the volume becomes one package. ToList forces
                // the search and each package's construction to run before the finally block
                // dismounts the volume.
                return new DirectoryInfo(volume).GetFiles("AppxManifest.xml", SearchOption.AllDirectories)
                    .Select(manifest => (DiscoveredPackage)new DiscoveredAppAttachPackage(file.FullName, manifest))
                    .ToList();
            }
            finally
            {
                if (!alreadyMounted)
                {
                    commonAdminFunctions.DismountAppAttachDisk(file.FullName);
                }
            }
        }
    }
}
