/*
 * Describes one MSIX package file found during discovery. The constructor reads its manifest,
 * compresses its "Logo" icon into the base-class icon store and collects the application ids. When
 * the compressed data is larger than a report may be, SplitOversizePackage drops icons that could
 * never fit in a report, then moves the largest remaining icons into a new part until this object
 * fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.VirtApp.Studio.PowerShellManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Obrotro.Service.PackageDiscovery
{
    public class DiscoveredMsixPackage : DiscoveredPackage
    {
        protected DiscoveredMsixPackage()
        {
        }

        /// <summary>
        /// PackageManifest must be set before AddCompressedIcon, because that call reaches GetIcon,
        /// which reads the manifest. When the manifest yields no applications, AppIdList stays the
        /// empty list the base class starts with.
        /// </summary>
        public DiscoveredMsixPackage(System.IO.FileInfo discoveredPackageFileInfo)
        {
            DiscoveredPackageInfo = discoveredPackageFileInfo;
            PackageManifest = new AppxPackageManifest(discoveredPackageFileInfo.FullName);
            AddCompressedIcon("Logo");
            var applications = PackageManifest.GetApplications();
            if (applications == null)
            {
                Logger.LogMessage("The Package does not contain any applications.", ".ctor");
                return;
            }

            AppIdList = applications.Keys.ToList();
        }

        /// <summary>
        /// Returns null once this object fits, else the part split off. Example with a 1000 limit
        /// and icons of 1200, 600 and 500 characters (2300 in all): the 1200 icon is dropped (1100
        /// left), More is set, then the 600 icon moves to the part, leaving 500, so the loop stops.
        /// </summary>
        public override DiscoveredPackage SplitOversizePackage(int maxDataSize)
        {
            if (CompressedDataSize <= maxDataSize)
            {
                return null;
            }

            // ToList copies the entries first, since removing from a dictionary while enumerating
            // it throws.
            var removeIcons = CompressedIcons.Where(v => v.Value.Length > maxDataSize).ToList();
            foreach (var removeIcon in removeIcons)
            {
                CompressedIcons.Remove(removeIcon.Key);
                CompressedDataSize -= removeIcon.Value.Length;
            }

            if (CompressedDataSize <= maxDataSize)
            {
                return null;
            }

            More = true;
            // The part shares this object's AppIdList instance, gets a one-byte manifest array so
            // its CompressedManifestXml can be encoded, and is numbered one past this object.
            var oversizePackage = new DiscoveredMsixPackage
            {
                DiscoveredPackageInfo = DiscoveredPackageInfo, AppIdList = AppIdList, ZippedManifestBytes = new byte[1],
                OversizePart = OversizePart + 1
            };

            foreach (var icon in CompressedIcons.OrderBy(o => o.Value.Length).Reverse().ToList())
            {
                oversizePackage.CompressedIcons.Add(icon.Key, icon.Value);
                oversizePackage.CompressedDataSize += icon.Value.Length;
                CompressedDataSize -= icon.Value.Length;
                CompressedIcons.Remove(icon.Key);
                if (CompressedDataSize <= maxDataSize)
                {
                    break;
                }
            }

            return oversizePackage;
        }

        public override byte[] GetIcon(string appId)
        {
            return PackageManifest.GetIcon(appId);
        }
    }
}
