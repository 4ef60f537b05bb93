/*
 * Describes one package read through an AppVPackageManifest over its AppxManifest.xml entry. The
 * constructor parses the manifest XML for identity values and the description and collects the
 * application ids. SplitOversizePackage drops icons larger than the limit, then moves icons into a
 * new part until this object fits, taking them in reverse enumeration order rather than by size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Obrotro.VirtApp.Studio.PowerShellManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Obrotro.Service.PackageDiscovery
{
    public class DiscoveredSingleAdminPackage : DiscoveredPackage
    {
        private DiscoveredSingleAdminPackage()
        {
        }

        /// <summary>
        /// Any missing piece throws out of the constructor: First throws without an Identity
        /// element, the indexer throws when PackageId, VersionId or Version is absent, Guid.Parse
        /// throws on a malformed value, and ToDictionary throws if two attributes share a local
        /// name. Elements are matched by local name, so namespaces are ignored; Description is null
        /// when absent.
        /// </summary>
        public DiscoveredSingleAdminPackage(FileInfo discoveredPackageInfo)
        {
            DiscoveredPackageInfo = discoveredPackageInfo;
            PackageManifest = new AppVPackageManifest(discoveredPackageInfo.FullName, "AppxManifest.xml");
            var manifest = XDocument.Parse(PackageManifest.ToString()).Descendants().ToList();
            var identity = manifest.First(e => e.Name.LocalName == "Identity").Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value);
            Description = manifest.FirstOrDefault(e => e.Name.LocalName == "Description")?.Value;
            PackageGuid = Guid.Parse(identity["PackageId"]);
            VersionGuid = Guid.Parse(identity["VersionId"]);
            Version = identity["Version"];
            var applications = PackageManifest.GetApplications();
            if (applications == null)
            {
                Logger.LogMessage("The Package does not contain any applications.", ".ctor");
                return;
            }

            AppIdList = applications.Keys.ToList();
        }

        public string Description { get; }
        public Guid PackageGuid { get; }
        public bool Enabled { get; }
        public Guid VersionGuid { get; }
        public string Version { get; }

        /// <summary>
        /// Example with a 1000 limit and icons enumerating as A (400), B (500), C (300), total
        /// 1200: none exceeds the limit, so nothing is dropped; C moves first, leaving 900, so the
        /// part holds only C.
        /// </summary>
        public override DiscoveredPackage SplitOversizePackage(int maxDataSize)
        {
            if (CompressedDataSize <= maxDataSize)
            {
                return null;
            }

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
            var oversizePackage = new DiscoveredSingleAdminPackage
            {
                DiscoveredPackageInfo = DiscoveredPackageInfo, ZippedManifestBytes = new byte[1],
                OversizePart = OversizePart + 1
            };
            // AddRange gives the part its own copy of the ids instead of sharing the list.
            oversizePackage.AppIdList.AddRange(AppIdList);

            // Reversing a ToList copy lets entries be removed inside the loop.
            foreach (var icon in CompressedIcons.Reverse().ToList())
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
