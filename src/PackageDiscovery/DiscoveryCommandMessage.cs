/*
 * Base for JSON command messages naming a command and a discovery id; each subclass checks its own
 * fields in ValidateParameters.
 */
using System;

namespace Obrotro.Service.PackageDiscovery
{
    public abstract class DiscoveryCommandMessage
    {
        public string CommandName { get; set; }
        public Guid DiscoveryId { get; set; }
        public AppVServerDiscoverySession.CredentialManager Credential { get; set; }

        protected abstract void ValidateParameters();
    }
}
