/*
 * Holds what each discovered package reports: its file, manifest, application ids and Base64 text
 * of compressed icons. CompressedDataSize sums the icon text lengths, and report batching and
 * splitting compare it with the size limit; subclasses supply GetIcon and the split rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Obrotro.VirtApp.Studio.PowerShellManager;
using Newtonsoft.Json;

namespace Obrotro.Service.PackageDiscovery
{
    public abstract class DiscoveredPackage
    {
        internal List<string> AppIdList { get; set; } = new List<string>();

        public Dictionary<string, string> CompressedIcons { get; } = new Dictionary<string, string>();

        public abstract DiscoveredPackage SplitOversizePackage(int maxDataSize);

        internal PackageManifest PackageManifest { get; set; }
        internal System.IO.FileInfo DiscoveredPackageInfo { get; set; }

        internal byte[] ZippedManifestBytes { get; set; }

        /// <summary>
        /// Needs ZippedManifestBytes to be non-null, as Convert.ToBase64String rejects null.
        /// </summary>
        public string CompressedManifestXml => Convert.ToBase64String(ZippedManifestBytes);
        /// <summary>
        /// An empty id list yields an empty string.
        /// </summary>
        public string AppIds => string.Join(",", AppIdList);

        public int CompressedDataSize { get; set; }

        public int OversizePart { get; set; }

        public bool More { get; set; }

        public virtual string Name => DiscoveredPackageInfo.Name;

        public virtual string PackageUrl => DiscoveredPackageInfo.FullName;

        public abstract byte[] GetIcon(string appId);

        /// <summary>
        /// The size grows only after Add succeeds, so a duplicate id, which makes Add throw, is
        /// logged and leaves the total unchanged; a null icon adds nothing.
        /// </summary>
        internal void AddCompressedIcon(string appId)
        {
            var icon = GetIcon(appId);
            if (icon == null)
            {
                return;
            }

            try
            {
                var compressedIcon = Convert.ToBase64String(DataCompressor.Zip(icon));
                CompressedIcons.Add(appId, compressedIcon);
                CompressedDataSize += compressedIcon.Length;
            }
            catch (Exception exception)
            {
                Logger.LogError(string.Format(CultureInfo.InvariantCulture, "Failed to get compressed icon data for AppId {0}.", appId), exception, nameof(AddCompressedIcon));
            }
        }
    }
}
