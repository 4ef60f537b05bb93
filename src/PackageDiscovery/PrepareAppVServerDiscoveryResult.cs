using System.Security.Cryptography;

namespace Obrotro.Service.PackageDiscovery
{
    /// <summary>
    /// The answer to PrepareAppVServerDiscovery: the session's RSA public key, with which the caller encrypts
    /// the password of the credential it sends to start the discovery (RSA-OAEP, base64).
    /// </summary>
    public class PrepareAppVServerDiscoveryResult
    {
        private readonly AppVServerDiscoverySession parentDiscoverySession;

        /// <summary>
        /// Every property forwards to the session, so values reflect the session when read.
        /// </summary>
        internal PrepareAppVServerDiscoveryResult(AppVServerDiscoverySession discoverySession)
        {
            parentDiscoverySession = discoverySession;
        }

        public string CommandName => parentDiscoverySession.CommandName;

        public System.Guid DiscoveryId => parentDiscoverySession.DiscoveryId;

        public RSAParameters PublicKey => parentDiscoverySession.PublicKey;
    }
}
