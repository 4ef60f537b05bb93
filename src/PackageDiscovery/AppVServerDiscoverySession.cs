/*
 * Discovers App-V packages through remote PowerShell on a management server and a publishing
 * server. Prepare creates the session from a message, the caller sets the server URLs and an
 * optional credential whose password is RSA-encrypted and Base64-encoded, and StartDiscovery then
 * runs the setup steps in a fixed order. Those steps open a local runspace, decrypt the
 * credential, test both servers, resolve their PowerShell hosts, validate the configuration and
 * fetch the package list. A background loop then turns each package object into a
 * DiscoveredDualAdminPackage with its manifest and per-app icons, enqueues it, and sets Status and
 * Message. The runspace is disposed when that loop ends, or at once if a setup step throws.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Threading.Tasks;
using Obrotro.VirtApp.Studio.PowerShellManager;
using System.Security.Cryptography;
using System.Text;

namespace Obrotro.Service.PackageDiscovery
{
    public class AppVServerDiscoverySession : DiscoverySession
    {
        /// <summary>
        /// Filled by InitializeDiscovery and read by the background loop in ProcessDiscoveryAsync.
        /// </summary>
        private Collection<PSObject> pSDiscoveredPackages = new Collection<PSObject>();
        private Runspace appVServerDiscoveryRunspace;
        public string ManagementServerUrl { get; set; }
        public string PublishingServerUrl { get; set; }
        public CredentialManager Credential { get; set; }
        /// <summary>
        /// Exports only the public half of the key. Read it before StartDiscovery runs with a
        /// credential, because InitializeDiscoverySession then sets RSAEncryptionAlgorithm to null.
        /// </summary>
        internal RSAParameters PublicKey
        {
            get
            {
                return RSAEncryptionAlgorithm.ExportParameters(false);
            }
        }
        /// <summary>
        /// A new 2048-bit key pair is made for each session, so only this instance can decrypt a
        /// password that was encrypted with its PublicKey.
        /// </summary>
        RSACryptoServiceProvider RSAEncryptionAlgorithm = new RSACryptoServiceProvider(2048);
        private Uri managementServerUri;
        private string managementServerPowerShellHost;
        private Uri publishingServerUri;
        private string publishingServerPowerShellHost;
        private PSCredential pSCredential;
        private StartDiscoveryResult startDiscoveryResult;
        private CommonAdminFunctions commonAdminFunctions;
        public class CredentialManager
        {
            public string Username { get; set; }
            public string Password { get; set; }
        }

        private AppVServerDiscoverySession()
        {
        }

        /// <summary>
        /// Both constructors are private, so sessions are created only through Prepare, which
        /// copies the discovery id and command name.
        /// </summary>
        private AppVServerDiscoverySession(PrepareAppVServerDiscoveryMessage prepareAppVServerDiscoveryMessage)
        {
            DiscoveryId = prepareAppVServerDiscoveryMessage.DiscoveryId;
            CommandName = prepareAppVServerDiscoveryMessage.CommandName;
        }

        public static AppVServerDiscoverySession Prepare(PrepareAppVServerDiscoveryMessage prepareAppVServerDiscoveryMessage)
        {
            return new AppVServerDiscoverySession(prepareAppVServerDiscoveryMessage);
        }

        private void InitializeDiscoverySession()
        {
            // A null or malformed URL throws here; StartDiscovery catches it and reports the
            // session as Failed.
            managementServerUri = new Uri(ManagementServerUrl);
            publishingServerUri = new Uri(PublishingServerUrl);
            InitialSessionState sessionState = InitialSessionState.CreateDefault();
            // Temporarily bypass execution policy to import local imports
            sessionState.AuthorizationManager = new AuthorizationManager("MiteTo");
            appVServerDiscoveryRunspace = RunspaceFactory.CreateRunspace(sessionState);
            appVServerDiscoveryRunspace.Open();
            commonAdminFunctions = new CommonAdminFunctions(ref appVServerDiscoveryRunspace);
            if (Credential != null)
            {
                // Credential.Password must be Base64 of the RSA ciphertext. Decrypt with true uses
                // OAEP padding, and the plain bytes are read as UTF-8 characters into the
                // SecureString.
                byte[] encryptedPasswordBytes = Convert.FromBase64String(Credential.Password);
                byte[] passwordBytes = RSAEncryptionAlgorithm.Decrypt(encryptedPasswordBytes, true);
                // convert to securestring
                SecureString pwdSecureString = new SecureString();
                foreach (char c in Encoding.UTF8.GetChars(passwordBytes))
                {
                    pwdSecureString.AppendChar(c);
                }
                pSCredential = new PSCredential(Credential.Username, pwdSecureString);
                pwdSecureString.MakeReadOnly();
                // After this step only pSCredential holds the password. Without a credential,
                // pSCredential stays null and is passed as null to every remote call.
                Credential = null;
                RSAEncryptionAlgorithm = null;
            }
        }

        public override StartDiscoveryResult StartDiscovery()
        {
            // Created before the try block, so the caller always gets a result; on failure the
            // Status and Message set below carry the reason.
            startDiscoveryResult = new StartDiscoveryResult(this);
            try
            {
                InitializeDiscoverySession();
                TestConnection();
                TestRemotePowerShellConnection();
                ValidateServerConfiguration();
                InitializeDiscovery();
                // This call is not awaited. It runs until the await on Task.Run and then lets
                // StartDiscovery return while packages are still being processed. Its errors are
                // handled inside it and never reach this catch.
                ProcessDiscoveryAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
                // Uses ?. because the runspace does not exist yet when the failure comes from the
                // URL parsing before it.
                appVServerDiscoveryRunspace?.Dispose();
                Status = VirtApp.Vda.Common.DiscoveryStatus.Failed;
                Message = ex.Message;
            }
            return startDiscoveryResult;
        }

        private void TestConnection()
        {
            commonAdminFunctions.TestConnection(managementServerUri, true);

            if (!managementServerUri.Host.Equals(publishingServerUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                commonAdminFunctions.TestConnection(publishingServerUri, false);
            }
        }

        private void TestRemotePowerShellConnection()
        {
            managementServerPowerShellHost = commonAdminFunctions.ResolveRemotePowerShellHost(managementServerUri, pSCredential, true);
            // When both URLs name the same host, the resolved management PowerShell host is reused
            // instead of being resolved a second time.
            if (managementServerUri.Host.Equals(publishingServerUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                publishingServerPowerShellHost = managementServerPowerShellHost;
                return;
            }
            publishingServerPowerShellHost = commonAdminFunctions.ResolveRemotePowerShellHost(publishingServerUri, pSCredential, false);
        }

        private void ValidateServerConfiguration()
        {
            commonAdminFunctions.ValidateAppVServerConfigurations(managementServerPowerShellHost, publishingServerPowerShellHost, pSCredential);
        }

        /// <summary>
        /// Depends on managementServerPowerShellHost, so it has to run after
        /// TestRemotePowerShellConnection. ExpectedPackageCount is the number of package objects
        /// the server returned.
        /// </summary>
        public void InitializeDiscovery()
        {
            pSDiscoveredPackages = commonAdminFunctions.InitializeAppVServerDiscovery(
                managementServerPowerShellHost, pSCredential);
            this.ExpectedPackageCount = pSDiscoveredPackages.Count;
        }

        private async Task ProcessDiscoveryAsync()
        {
            try
            {
                //Task.Run used to ensure execution does not run in the same worker thread as the thread processing StartDisocveryCommandMessage
                await Task.Run(() =>
                {
                    Status = VirtApp.Vda.Common.DiscoveryStatus.Processing;
                    foreach (var appVPackage in pSDiscoveredPackages)
                    {
                        // A failure in one package is logged and changes Message, but the loop
                        // goes on with the next package and Status is not set to Failed.
                        try
                        {
                            DiscoveredDualAdminPackage discoveredPackage
                                = new DiscoveredDualAdminPackage(appVPackage);
                            Logger.LogMessage(string.Format(
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    "AppVServerDiscoverySession is discovering information for package {0}",
                                    discoveredPackage.Name));
                            commonAdminFunctions.DiscoverAppVServerPackageDetails(discoveredPackage, managementServerPowerShellHost, pSCredential);

                            // Update Manifest and Icon data
                            AppVPackageManifest manifest = new AppVPackageManifest(discoveredPackage.PackageUrl, "AppxManifest.xml");
                            string serializedManifest = manifest.ToString();
                            discoveredPackage.ZippedManifestBytes = DataCompressor.Zip(serializedManifest);
                            // CompressedDataSize adds the compressed manifest's length and each
                            // icon's Base64 length; SplitOversizePackage later compares this total
                            // with its limit.
                            discoveredPackage.CompressedDataSize += discoveredPackage.CompressedManifestXml.Length;
                            foreach (string appid in discoveredPackage.AppIdList)
                            {
                                // A failed icon drops only that AppId's icon; the package is still
                                // enqueued without it.
                                try
                                {
                                    string encodedIconData = System.Convert.ToBase64String(DataCompressor.Zip(manifest.GetIcon(appid)));
                                    discoveredPackage.CompressedIcons.Add(
                                        appid,
                                        encodedIconData);
                                    discoveredPackage.CompressedDataSize += encodedIconData.Length;
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogError(string.Format(
                                            System.Globalization.CultureInfo.InvariantCulture,
                                            "Failed to get compressed icon data for AppId {0}.", appid), ex);
                                }
                            }

                            EnqueueDiscoveredPackage(discoveredPackage);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("An error occcured whist discovering the package details.", ex);
                            Message = "One ore more packages encountered an unexpected error during the discovery. Please check the VDA logs for details.";
                        }
                    }
                    return;
                });

                // Runs after the loop ends: Finished when TotalDiscoveredPackageCount is above
                // zero, otherwise NothingFound.
                Status = TotalDiscoveredPackageCount > 0 ? VirtApp.Vda.Common.DiscoveryStatus.Finished: VirtApp.Vda.Common.DiscoveryStatus.NothingFound;
            }
            catch (Exception ex) // Needs to handle issues e.g. we were given an appv connection groups url.  
            {
                Status = VirtApp.Vda.Common.DiscoveryStatus.Failed;
                Message = ex.Message;
            }
            finally
            {
                // Disposes the runspace whatever the outcome; on the success path this is the only
                // place it is disposed.
                appVServerDiscoveryRunspace.Dispose();
            }
        }
    }
}
