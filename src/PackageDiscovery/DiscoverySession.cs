/*
 * Holds the state shared by discovery sessions and hands discovered packages out in size-limited
 * reports. Subclasses start discovery and pass each package found to EnqueueDiscoveredPackage;
 * packages within the limit go to one queue, larger ones are split into a chain of parts in a
 * second queue. Each ReportDiscoveryProgress call drains the first queue into the given result up
 * to MaxProgressResultSize; only when discovery is pending completion and that queue is empty does
 * it send oversized parts, one per report, before marking the session successful.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obrotro.VirtApp.Vda.Common;

namespace Obrotro.Service.PackageDiscovery
{
    public abstract class DiscoverySession
    {
        public string CommandName { get; set; }
        public Guid DiscoveryId { get; set; }
        public int ExpectedPackageCount { get; set; }
        public int TotalDiscoveredPackageCount { get; set; }
        public int TotalReportedPackageCount { get; set; }
        public DiscoveryStatus Status { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Counted in Base64 characters, compared with the summed CompressedDataSize of the
        /// packages in one report.
        /// </summary>
        public int MaxProgressResultSize { get; set; } = 1000000;

        internal readonly Queue<DiscoveredPackage> DiscoveredPackages = new Queue<DiscoveredPackage>();
        internal readonly Queue<DiscoveredPackage> OversizeDiscoveredPackages = new Queue<DiscoveredPackage>();

        public abstract StartDiscoveryResult StartDiscovery();

        /// <summary>
        /// Counts the described package and queues it for reporting, split into parts when it is larger than a report may be.
        /// </summary>
        protected void EnqueueDiscoveredPackage(DiscoveredPackage discoveredPackage)
        {
            // Counted once even when it is later split into several parts.
            TotalDiscoveredPackageCount++;
            if (discoveredPackage.CompressedDataSize > MaxProgressResultSize)
            {
                Logger.LogMessage(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} is larger than the maximum reportable size and is being split into smaller sub-packages",
                    discoveredPackage.Name));
                DiscoveredPackage oversizeDiscoveredPackage = discoveredPackage;
                // The original goes into the queue first and each part follows it; the loop ends
                // when a split returns null, meaning the last part fits. For example, a 2300
                // package under a 1000 limit may become the original with More set plus one part
                // whose own split returns null.
                DiscoveredPackage remainingOversizeDiscoveredPackage = oversizeDiscoveredPackage.SplitOversizePackage(MaxProgressResultSize);
                OversizeDiscoveredPackages.Enqueue(oversizeDiscoveredPackage);
                while (remainingOversizeDiscoveredPackage != null)
                {
                    oversizeDiscoveredPackage = remainingOversizeDiscoveredPackage;
                    remainingOversizeDiscoveredPackage = oversizeDiscoveredPackage.SplitOversizePackage(MaxProgressResultSize);
                    OversizeDiscoveredPackages.Enqueue(oversizeDiscoveredPackage);
                }
            }
            else
            {
                DiscoveredPackages.Enqueue(discoveredPackage);
            }
        }

        public virtual void ReportDiscoveryProgress(DiscoveryProgressResult discoveryProgressResult)
        {
            if (Status == DiscoveryStatus.NotStarted)
            {
                return;
            }

            if (Status == DiscoveryStatus.Failed)
            {
                return;
            }

            if (Status == DiscoveryStatus.Success && !DiscoveredPackages.Any())
            {
                discoveryProgressResult.Message =
                    "The discovery is already finished. There is no more data to report";
                return;
            }

            try
            {
                // Packages are taken in queue order until the next would push the total past the
                // limit; the loop stops there instead of skipping ahead. Example with a 1,000,000
                // limit and queued sizes 600,000, 500,000 and 100,000: only the first is taken. A
                // total exactly at the limit still fits. The >= test needs InProgress and the
                // later states to sort at or above it in DiscoveryStatus.
                while (Status >= DiscoveryStatus.InProgress && DiscoveredPackages.Any())
                {
                    var discoveredPackage = DiscoveredPackages.Peek();
                    if (MaxProgressResultSize < discoveryProgressResult.CompressedDataSize +
                        discoveredPackage.CompressedDataSize)
                    {
                        break;
                    }

                    discoveryProgressResult.Packages.Add(DiscoveredPackages.Dequeue());
                    discoveryProgressResult.CompressedDataSize += discoveredPackage.CompressedDataSize;
                    TotalReportedPackageCount++;
                }

                if (Status == DiscoveryStatus.PendingCompletion)
                {
                    if (DiscoveredPackages.Any())
                    {
                        return;
                    }

                    // An oversized part goes out only in a report holding no regular packages, so
                    // it never shares a report; Success is set here once nothing oversized
                    // remains.
                    if (discoveryProgressResult.Packages.Any() || !OversizeDiscoveredPackages.Any())
                    {
                        if (!OversizeDiscoveredPackages.Any())
                        {
                            Status = DiscoveryStatus.Success;
                        }

                        return;
                    }

                    var oversizeDiscoveredPackage = OversizeDiscoveredPackages.Dequeue();
                    discoveryProgressResult.Packages.Add(oversizeDiscoveredPackage);
                    // Only the last part of a chain has More cleared, so each split package adds
                    // one to the reported count, matching its single count at enqueue time.
                    if (!oversizeDiscoveredPackage.More)
                    {
                        TotalReportedPackageCount++;
                    }

                    if (!OversizeDiscoveredPackages.Any())
                    {
                        Status = DiscoveryStatus.Success;
                    }
                }
            }
            catch (Exception exception)
            {
                // The error goes to the session's Message, so this and later results show it
                // through their Message fallback unless the result sets its own.
                Message =
                    string.Format(CultureInfo.InvariantCulture,
                        "The Discovery Session encountered an unexpected, but non-terminating error whilst reporting progress. Some packages may not have been reported correctly. See the VDA logs for more details. \n{0}",
                        exception.Message);
            }
        }
    }
}
