/*
 * Parses and validates the JSON command that starts a server discovery with its management and
 * publishing server addresses. Validation checks the command name, then requires both addresses to
 * be absolute http or https URLs, the management one without an explicit port and the publishing
 * one with one.
 */
using System;
using System.Globalization;
using Obrotro.VirtApp.Vda.Common;
using Newtonsoft.Json;

namespace Obrotro.Service.PackageDiscovery
{
    public class StartAppVServerDiscoveryMessage : DiscoveryCommandMessage
    {
        public string ManagementServerUrl { get; set; }

        public string PublishingServerUrl { get; set; }

        private StartAppVServerDiscoveryMessage()
        {
        }

        public static StartAppVServerDiscoveryMessage Create(string commandMessage)
        {
            var startDiscoveryMessage = JsonConvert.DeserializeObject<StartAppVServerDiscoveryMessage>(commandMessage);
            startDiscoveryMessage.ValidateParameters();
            return startDiscoveryMessage;
        }

        protected override void ValidateParameters()
        {
            if (CommandName != Enum.GetName(typeof(RequestTask), RequestTask.InitiateAppVServerDiscovery))
            {
                throw new InvalidOperationException(
                    $"The Command {CommandName} is not valid for starting an AppVServer discovery session");
            }

            // new Uri throws on a null, relative or malformed address.
            var managementServerUri = new Uri(ManagementServerUrl);
            if (!managementServerUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !managementServerUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "The ManagementServerUrl must specify either an http or https scheme");
            }

            if (ManagementServerUrl.Split('/')[2].EndsWith(":" + managementServerUri.Port,
                true, CultureInfo.InvariantCulture))
            {
                throw new InvalidOperationException("The ManagementServerUrl should not specify a port number");
            }

            var publishingServerUri = new Uri(PublishingServerUrl);
            if (!publishingServerUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !publishingServerUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "The PublishingServerUrl must specify either an http or https scheme");
            }

            if (!PublishingServerUrl.Split('/')[2].EndsWith(":" + publishingServerUri.Port,
                true, CultureInfo.InvariantCulture))
            {
                throw new InvalidOperationException("The PublishingServerUrl must specify a port number");
            }
        }
    }
}
