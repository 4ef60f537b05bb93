/*
 * Parses and validates the JSON command that starts a package discovery under a root location with
 * per-type flags. A UNC root is accepted as it is, an http or https root is accepted but has the
 * MSIX and AppAttach flags cleared with a logged warning, and any other absolute root is accepted
 * only on a network drive. Validation changes the message, so flags should be read after Create
 * returns.
 */
using System;
using System.IO;
using Obrotro.VirtApp.Vda.Common;
using Newtonsoft.Json;

namespace Obrotro.Service.PackageDiscovery
{
    public class StartPackageDiscoveryMessage : DiscoveryCommandMessage
    {
        public string DiscoveryRoot { get; set; }
        public bool Recurse { get; set; }
        public bool DiscoverAppV { get; set; }
        public bool DiscoverMsix { get; set; }
        public bool DiscoverAppAttach { get; set; }

        public bool DiscoverFlexApp { get; set; }

        private StartPackageDiscoveryMessage()
        {
        }

        public static StartPackageDiscoveryMessage Create(string commandMessage)
        {
            var startDiscoveryMessage = JsonConvert.DeserializeObject<StartPackageDiscoveryMessage>(commandMessage);
            startDiscoveryMessage.ValidateParameters();
            return startDiscoveryMessage;
        }

        protected override void ValidateParameters()
        {
            if (CommandName != Enum.GetName(typeof(RequestTask), RequestTask.InitiatePackageDiscovery))
            {
                throw new InvalidOperationException(
                    $"The Command {CommandName} is not valid for starting a package discovery session");
            }

            // A relative path such as packages fails here.
            if (!Uri.TryCreate(DiscoveryRoot, UriKind.Absolute, out var root))
            {
                throw new InvalidOperationException("The value of the Discovery Root value must be a valid http(s), unc or network mapped path");
            }

            // Example: \\server\share\apps is UNC and needs no further checks.
            if (!root.IsUnc)
            {
                if (root.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                    root.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                {
                    // DiscoverAppV and DiscoverFlexApp stay as sent.
                    if (DiscoverMsix || DiscoverAppAttach)
                    {
                        Logger.LogMessage(
                            "Warning: MSIX and/or AppAttach package discovery was specified from an http(s) url. Streaming these packages over http is not supported and will be skipped.", 
                            nameof(ValidateParameters));
                        DiscoverMsix = false;
                        DiscoverAppAttach = false;
                    }
                }
                else
                {
                    // Reached by other absolute roots such as a drive path: Z:\pkgs gives the root
                    // Z:\, and a drive that is not a network drive throws.
                    var drive = new DriveInfo(Path.GetPathRoot(DiscoveryRoot));
                    if (drive.DriveType != DriveType.Network)
                    {
                        throw new InvalidOperationException(
                            "The value of the Discovery Root must be a valid http(s), unc or network mapped path");
                    }

                    Logger.LogMessage(
                        "Warning: Package discovery is occuring on a network mapped drive. Ensure that all VDAs that will publish these packages have the same drive mappings.", 
                        nameof(ValidateParameters));
                }
            }
        }
    }
}
