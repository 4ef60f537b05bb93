/*
 * Gives the caller a discovery session's command name, id, status, expected package count and
 * message. Each property reads the session on every access, so the values track the session as it
 * runs rather than freezing at start.
 */
using Obrotro.VirtApp.Vda.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Obrotro.Service.PackageDiscovery
{
    public class StartDiscoveryResult
    {
        private readonly DiscoverySession parentDiscoverySession;

        internal StartDiscoveryResult(DiscoverySession discoverySession)
        {
            parentDiscoverySession = discoverySession;
        }

        public string CommandName => parentDiscoverySession.CommandName;

        public System.Guid DiscoveryId => parentDiscoverySession.DiscoveryId;

        /// <summary>
        /// The status is serialized as its name, for example "Failed" or "Success", and the tests
        /// compare it as a string.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DiscoveryStatus Status => parentDiscoverySession.Status;

        public int ExpectedPackageCount => parentDiscoverySession.ExpectedPackageCount;

        public string Message => parentDiscoverySession.Message;
    }
}
