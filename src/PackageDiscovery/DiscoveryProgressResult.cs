/*
 * Carries one progress report of a discovery session. Most properties read straight through to the
 * parent session, so they show its state at the moment they are read, while Packages and the
 * JSON-ignored CompressedDataSize are filled by the session's ReportDiscoveryProgress for this
 * report alone.
 */
using System.Collections.Generic;
using Obrotro.VirtApp.Studio.PowerShellManager;
using Obrotro.VirtApp.Vda.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Obrotro.Service.PackageDiscovery
{
    public class DiscoveryProgressResult
    {
        public string CommandName => parentDiscoverySession.CommandName;

        public System.Guid DiscoveryId => parentDiscoverySession.DiscoveryId;
        [JsonIgnore]
        public int CompressedDataSize { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public DiscoveryStatus Status => parentDiscoverySession.Status;

        public int ExpectedPackageCount => parentDiscoverySession.ExpectedPackageCount;
        public int TotalDiscoveredPackageCount => parentDiscoverySession.TotalDiscoveredPackageCount;
        public int TotalReportedPackageCount => parentDiscoverySession.TotalReportedPackageCount;

        public List<DiscoveredPackage> Packages = new List<DiscoveredPackage>();
        private readonly DiscoverySession parentDiscoverySession;
        private string message;

        /// <summary>
        /// A message set on this report wins; otherwise the session's current message is shown.
        /// </summary>
        public string Message
        {
            get => message ?? parentDiscoverySession.Message;
            set => message = value;
        }

        /// <summary>
        /// Based on reported, not discovered, packages. Example: 3 reported of 8 expected gives
        /// 37.5, which Convert.ToInt32 rounds to the even 38. An expected count of 0 returns 100,
        /// which also avoids dividing by zero, and nothing discovered yet returns 0.
        /// </summary>
        public int PercentComplete
        {
            get
            {
                if (Status == DiscoveryStatus.NotStarted)
                {
                    return 0;
                }

                if (Status == DiscoveryStatus.Success || ExpectedPackageCount == 0)
                {
                    return 100;
                }

                if (TotalDiscoveredPackageCount == 0)
                {
                    return 0;
                }

                return System.Convert.ToInt32(System.Convert.ToDecimal(TotalReportedPackageCount) /
                                              System.Convert.ToDecimal(ExpectedPackageCount) * 100);
            }
        }

        private DiscoveryProgressResult()
        {
        }

        internal DiscoveryProgressResult(DiscoverySession discoverySession)
        {
            parentDiscoverySession = discoverySession;
        }
    }
}
