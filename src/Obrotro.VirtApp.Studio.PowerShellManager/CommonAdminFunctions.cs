/*
 * Drives App-V, MSIX App Attach and related client administration by building PowerShell script
 * text or parameterized scripts and running them through the inherited RunScript, mostly on the
 * shared runspace held in _mRunspace. Error strings that RunScript reports are turned into typed
 * exceptions, boolean results or log entries, depending on the operation. Remote server checks run
 * Test-Connection, New-PSSession and Invoke-Command against management and publishing hosts, with
 * ResolveRemotePowerShellHost trying DNS names and reverse-lookup aliases until a session opens.
 * Package maintenance compares dynamic deployment configuration files, unpublishes a package for
 * user profiles, then removes and re-adds it, falling back to Set-AppvClientPackage. App Attach
 * disk and staging operations instead open a private runspace per call and dispose it before
 * returning.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Collections.Generic;
using System.Text;

using System.ServiceProcess;
using Obrotro.Service;
using System.Collections;
using Obrotro.Service.PackageDiscovery;
using Obrotro.VirtApp.Vda.Common;
using System.IO;
using System.Globalization;
using Obrotro.VirtApp.Studio.PowerShellManager;
using System.Net;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    public class CommonAdminFunctions : CommonFunctions
    {
        /// <summary>
        /// The three helpers get lambdas that read the _mRunspace field at call time and pass it by
        /// ref, so they always run on whatever runspace the field currently holds rather than on a
        /// copy taken at construction.
        /// </summary>
        public CommonAdminFunctions(ref Runspace runspace) : base(ref runspace)
        {
            PowerShellHelper = new PowerShellHelper((string script, out List<string> encountered) => RunScript(ref _mRunspace, script, out encountered));
            SingleAdminHelper = new SingleAdminHelper((string script, out List<string> encountered) => RunScript(ref _mRunspace, script, out encountered));
            IsolationGroupHelper = new IsolationGroupHelper((string script, out List<string> encountered) => RunScript(ref _mRunspace, script, out encountered));
        }

        public void AddPublishingServer(string publishingServer)
        {
            Logger.LogEntry(nameof(AddPublishingServer));
            try
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The PublishingServerURL passed is {0}", publishingServer), nameof(AddPublishingServer));

                string url;
                string[] settings = null;

                // Only the first semicolon separates the URL from the settings; everything after
                // it is split again on semicolons.
                if (publishingServer.IndexOf(';') != -1)
                {
                    url = publishingServer.Substring(0, publishingServer.IndexOf(';'));
                    settings = publishingServer.Substring(publishingServer.IndexOf(';') + 1).Split(';');
                }
                else
                {
                    url = publishingServer;
                }

                // Relative strings and anything Uri cannot parse are rejected here; the scheme
                // test that follows additionally rejects absolute URIs such as file or ftp.
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                {
                    throw new ArgumentException("The publishingServer path must be a valid http(s) address", nameof(publishingServer));
                }

                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                {
                    throw new ArgumentException("The publishingServer path must be a valid http(s) address", nameof(publishingServer));
                }

                if (settings != null)
                {
                    // The count must be exactly eight because the values are later mapped by
                    // position to eight cmdlet parameters; seven or nine values are rejected.
                    if (settings.Length != 8)
                    {
                        throw new ArgumentException("Exactly 8 publishing server settings values must be supplied", nameof(publishingServer));
                    }

                    foreach (var setting in settings)
                    {
                        // The settings are appended to the script unquoted, so this parse check is
                        // what limits each of them to a token that int.TryParse accepts.
                        if (!int.TryParse(setting, out var _))
                        {
                            throw new ArgumentException("The publishingServer settings must be a valid list of integer values", nameof(publishingServer));
                        }
                    }
                }

                // A fresh GUID is used as the server name on every call, so calling twice with the
                // same URL adds two separately named entries.
                string appVServerNameGuid = Guid.NewGuid().ToString();
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The Publishing Server Name Guid is {0}", appVServerNameGuid), nameof(AddPublishingServer));

                var publishingServerScript = new StringBuilder();
                publishingServerScript.Append("Add-AppVPublishingServer");
                publishingServerScript.Append(" -URL '");
                // The URL is placed inside a single-quoted PowerShell literal and escaped, so a
                // quote inside the URL stays part of the string.
                publishingServerScript.Append(EscapeSingleQuoted(url));
                publishingServerScript.Append('\'');
                publishingServerScript.Append(" -Name ");
                publishingServerScript.Append(appVServerNameGuid);

                // This log entry is written before the settings are appended, so it shows only the
                // base command; settings?.Length prints as empty when no settings were given.
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Publishing Server configuration script is {0} {1}", publishingServerScript.ToString(), settings?.Length), nameof(AddPublishingServer));

                // settings is only non-null when a semicolon was present, so the two conditions
                // are true together.
                if (settings != null && publishingServer.IndexOf(';') != -1)
                {
                    // The positional mapping is fixed: settings[0] through settings[7] go to the
                    // global refresh enabled, on-logon, interval and unit values, then the same
                    // four user refresh values. Reordering the input therefore changes their
                    // meaning.
                    publishingServerScript.Append(" -GlobalRefreshEnabled ");
                    publishingServerScript.Append(settings[0]);

                    publishingServerScript.Append(" -GlobalRefreshOnLogon ");
                    publishingServerScript.Append(settings[1]);

                    publishingServerScript.Append(" -GlobalRefreshInterval ");
                    publishingServerScript.Append(settings[2]);

                    publishingServerScript.Append(" -GlobalRefreshIntervalUnit ");
                    publishingServerScript.Append(settings[3]);

                    publishingServerScript.Append(" -UserRefreshEnabled ");
                    publishingServerScript.Append(settings[4]);

                    publishingServerScript.Append(" -UserRefreshOnLogon ");
                    publishingServerScript.Append(settings[5]);

                    publishingServerScript.Append(" -UserRefreshInterval ");
                    publishingServerScript.Append(settings[6]);

                    publishingServerScript.Append(" -UserRefreshIntervalUnit ");
                    publishingServerScript.Append(settings[7]);
                }

                string serverCommand = publishingServerScript.ToString();
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Publishing Server configuration script is {0}", serverCommand), nameof(AddPublishingServer));
                try
                {
                    // This RunScript overload takes no error list; any exception it throws is
                    // logged with context and rethrown unchanged.
                    RunScript(ref _mRunspace, serverCommand);
                }
                catch (Exception e)
                {
                    Logger.LogError($"Exception while calling {nameof(RunScript)}", e, nameof(AddPublishingServer));
                    throw;
                }
            }
            finally
            {
                Logger.LogExit(nameof(AddPublishingServer));
            }
        }

        /// <summary>
        /// Only the host part of the URI is pinged. Any reported error fails the check, and only
        /// the first error message is carried in the exception, whose type depends on
        /// isManagementServer.
        /// </summary>
        internal void TestConnection(Uri managementServerUri, bool isManagementServer)
        {
            Logger.LogEntry(nameof(TestConnection));
            List<string> encountered;
            try
            {
                // The host name is placed inside double quotes in the script text rather than
                // being passed as a bound parameter.
                var command = $"Test-Connection -ComputerName \"{managementServerUri.Host}\"";
                RunScript(ref _mRunspace, command, out encountered);

                if (encountered.Any())
                {
                    if (isManagementServer)
                    {
                        throw new InvalidAppVManagementServerException(encountered.First());
                    }
                    else
                    {
                        throw new InvalidAppVPublishingServerException(encountered.First());
                    }
                }
            }
            finally
            {
                Logger.LogExit(nameof(TestConnection));
            }
        }

        /// <summary>
        /// Lists enabled App-V packages on a management server that have at least one application
        /// and at least one entitlement, returning objects restricted to the selected identity, URL
        /// and version properties. The host name and credential are bound as script parameters
        /// instead of being spliced into the text. Any reported error becomes an
        /// InvalidAppVManagementServerException carrying the first message.
        /// </summary>
        internal Collection<PSObject> InitializeAppVServerDiscovery(string managementServerPowerShellHost, PSCredential credential)
        {
            // The "$(throw ...)" default makes the script fail if computerName is not bound. The
            // -Credential clause is only emitted when a credential exists, which must stay in step
            // with the conditional parameter added below.
            var script = string.Concat(
                @"Param(
[string]$computerName = $(throw "" - computerName is required.""),
[PSCredential]$credential
)
Invoke-Command -ComputerName $computerName", credential == null ? string.Empty : " -Credential $credential", @" -ScriptBlock {
    return Get-AppVServerPackage |
        Where { $_.Enabled -eq $true -and $_.Applications.Count -gt 0 -and $_.Entitlements.Count -gt 0} |
        Select ID, Name, Description, PackageUrl, PackageGuid, Enabled, VersionGuid, Version
}");

            var runScriptParameters = new CommandParameterCollection();
            runScriptParameters.Add(new CommandParameter("computerName", managementServerPowerShellHost));

            // Binding credential only when it is non-null mirrors the conditional -Credential text
            // in the script; the two must change together.
            if (credential != null)
            {
                runScriptParameters.Add(new CommandParameter("credential", credential));
            }

            var psObjects = RunScript(ref _mRunspace, script, out var encountered, runScriptParameters);

            if (encountered.Any())
            {
                throw new InvalidAppVManagementServerException(encountered.First());
            }

            return psObjects;
        }

        /// <summary>
        /// Fetches the applications and entitlements of one package version from the management
        /// server and appends each application's AppId and each entitlement's GroupName to the
        /// lists on the passed package object. The lists are appended to and never cleared, so
        /// calling twice for the same package duplicates the entries. The remote block copies only
        /// the needed fields into new PSObjects held in generic lists before returning them.
        /// </summary>
        internal void DiscoverAppVServerPackageDetails(DiscoveredDualAdminPackage discoveredDualAdminPackage, string managementServerPowerShellHost, PSCredential credential)
        {
            var script = string.Concat(
                @"Param(
    [string]$computerName = $(throw "" - computerName is required.""),
    [PSCredential]$credential,
    [System.Guid]$packageId = $(throw "" - packageId is required.""),
    [System.Guid]$versionId = $(throw "" - versionId is required."")
)
Invoke-Command -ComputerName $computerName", credential == null ? string.Empty : " -Credential $credential", @" -ScriptBlock {
Param(
    [System.Guid]$packageId,
    [System.Guid]$versionId
)
    $package = Get-AppVServerPackage -PackageId $packageId -VersionId $versionId | Select ID, Applications, Entitlements

    $pSPackage = New-Object PSObject | Select Applications, Entitlements

    $applications = New-Object System.Collections.Generic.List[PSObject]
    ForEach ($application in $package.Applications)
    {
        $pSApplication = New-Object PSObject | Select Id, Name, AppId, Enabled, Description, Target
        $pSApplication.Id = $application.Id
        $pSApplication.Name = $application.Name
        $pSApplication.AppId = $application.AppId
        $pSApplication.Enabled = $application.Enabled
        $pSApplication.Description = $application.Description
        $pSApplication.Target = $application.Target

        $applications.Add($pSApplication)
    }
    $pSPackage.Applications = $applications

    $entitlements = New-Object System.Collections.Generic.List[PSObject]
    ForEach ($entitlement in $package.Entitlements)
    {
        $pSEntitlement = New-Object PSObject | Select Id, GroupName
        $pSEntitlement.Id = $entitlement.Id
        $pSEntitlement.GroupName = $entitlement.GroupName

        $entitlements.Add($pSEntitlement)
    }
    $pSPackage.Entitlements = $entitlements

    return $pSPackage
} -ArgumentList $packageId, $versionId");

            var runScriptParameters = new CommandParameterCollection();
            runScriptParameters.Add(new CommandParameter("computerName", managementServerPowerShellHost));

            if (credential != null)
            {
                runScriptParameters.Add(new CommandParameter("credential", credential));
            }
            // The GUIDs are passed as strings and converted by the [System.Guid] types declared in
            // the outer Param block.
            runScriptParameters.Add(new CommandParameter("packageId", discoveredDualAdminPackage.PackageGuid.ToString()));
            runScriptParameters.Add(new CommandParameter("versionId", discoveredDualAdminPackage.VersionGuid.ToString()));

            // SingleOrDefault throws InvalidOperationException if more than one object comes back.
            // If none comes back and no error was recorded, psObject is null and the Members
            // access below throws NullReferenceException.
            var psObject = RunScript(ref _mRunspace, script, out var encountered, runScriptParameters).SingleOrDefault();

            // Errors are checked before the result is read, so a remote failure surfaces as
            // InvalidAppVManagementServerException rather than as a null or cast failure.
            if (encountered.Any())
            {
                throw new InvalidAppVManagementServerException(encountered.First());
            }

            // The casts expect each list to arrive as a PSObject wrapping an ArrayList; any other
            // shape throws InvalidCastException.
            foreach (var application in (ArrayList)((PSObject)psObject.Members["Applications"].Value).BaseObject)
            {
                // ToString is called on the AppId value directly, so an application whose AppId is
                // null throws NullReferenceException.
                discoveredDualAdminPackage.AppIdList.Add(((PSObject)application).Properties["AppId"].Value.ToString());
            }

            foreach (var entitlement in (ArrayList)((PSObject)psObject.Members["Entitlements"].Value).BaseObject)
            {
                discoveredDualAdminPackage.EntitlementList.Add(((PSObject)entitlement).Properties["GroupName"].Value.ToString());
            }
        }

        /// <summary>
        /// Checks that each machine has its App-V server registry key by reading that key remotely;
        /// a missing key or unreachable host yields an error and an exception. The same script text
        /// is reused for both hosts and only the bound parameters change. The management host must
        /// pass without any error, while the publishing host's check is more lenient, as described
        /// below.
        /// </summary>
        internal void ValidateAppVServerConfigurations(string managementServerPowerShellHost, string publishingServerPowerShellHost, PSCredential credential)
        {
            var managementRegistryLocation = @"HKLM:\SOFTWARE\Microsoft\AppV\Server\ManagementService";
            var script = string.Concat(
                @"Param(
    [string]$computerName = $(throw "" - computerName is required.""),
    [PSCredential]$credential,
    [string]$registryLocation = $(throw "" - registryLocation is required."")
)
Invoke-Command -ComputerName $computerName", credential == null ? string.Empty : " -Credential $credential", @" -ScriptBlock {
    Param($path)
    return Get-ItemProperty -Path $path
} -ArgumentList $registryLocation");

            var runScriptParameters = new CommandParameterCollection();
            runScriptParameters.Add(new CommandParameter("computerName", managementServerPowerShellHost));

            if (credential != null)
            {
                runScriptParameters.Add(new CommandParameter("credential", credential));
            }
            runScriptParameters.Add(new CommandParameter("registryLocation", managementRegistryLocation));

            // The returned objects are discarded; only the presence of errors matters here.
            RunScript(ref _mRunspace, script, out var encountered, runScriptParameters);

            if (encountered.Any())
            {
                throw new InvalidAppVManagementServerException("The machine was not recognized as an App-V Management Server: " + encountered.First());
            }

            var publishingRegistryLocation = @"HKLM:\SOFTWARE\Microsoft\AppV\Server\PublishingService";
            // A new collection is built so the management host's computerName and registryLocation
            // values are not carried into the second call.
            runScriptParameters = new CommandParameterCollection();
            runScriptParameters.Add(new CommandParameter("computerName", publishingServerPowerShellHost));

            if (credential != null)
            {
                runScriptParameters.Add(new CommandParameter("credential", credential));
            }
            runScriptParameters.Add(new CommandParameter("registryLocation", publishingRegistryLocation));

            RunScript(ref _mRunspace, script, out encountered, runScriptParameters);

            // If any error mentions "WinRM cannot process the request", every error from the
            // publishing host is ignored. For example, errors ["Access is denied", "WinRM cannot
            // process the request ..."] do not throw, while ["Cannot find path ..."] alone does.
            if (encountered.Any() && !encountered.Any(e => e.Contains("WinRM cannot process the request")))
            {
                throw new InvalidAppVManagementServerException("The machine was not recognized as an App-V Management Server: " + encountered.First());
            }
        }

        /// <summary>
        /// Returns a host name to use for remote PowerShell. ResolveHostOrAlias may return a name
        /// it never connected to, so the result is checked again here. For a management server an
        /// unreachable result throws; for a publishing server it is logged and returned anyway.
        /// Exceptions raised during resolution, including DNS failures and the bad-password
        /// exception from CanConnectRemotePowerShellSession, are wrapped as the inner exception of
        /// the server-type exception.
        /// </summary>
        internal string ResolveRemotePowerShellHost(Uri serverUri, PSCredential credential, bool isManagementServer)
        {
            Logger.LogEntry(nameof(ResolveRemotePowerShellHost));
            string powerShellHost = null;

            try
            {
                try
                {
                    powerShellHost = ResolveHostOrAlias(serverUri.Host, credential);
                }

                catch (Exception e)
                {
                    // If no aliased host could be found we will fail, although this may not be strictly necessary
                    if (isManagementServer)
                    {
                        throw new InvalidAppVManagementServerException("No hostname could be resolved that could establish a remote powershell connection.", e);
                    }
                    else
                    {
                        throw new InvalidAppVPublishingServerException("No hostname could be resolved that could establish a remote powershell connection.", e);
                    }
                }

                // This repeats New-PSSession even for a name that ResolveHostOrAlias already
                // connected to, because its fallback result is not verified.
                if (CanConnectRemotePowerShellSession(powerShellHost, credential))
                {
                    return powerShellHost;
                }

                if (isManagementServer)
                {
                    throw new InvalidAppVManagementServerException("No hostname could be resolved that could establish a remote powershell connection.");
                }

                Logger.LogMessage("No hostname could be resolved that could establish a remote powershell connection.", nameof(ResolveRemotePowerShellHost));
                // The publishing-server path returns the resolved but unverified name, so callers
                // must tolerate later connection failures against it.
                return powerShellHost;
            }
            finally
            {
                Logger.LogExit(nameof(ResolveRemotePowerShellHost));
            }
        }

        /// <summary>
        /// Opens a remote session with New-PSSession and reports whether it succeeded; the session
        /// object returned by the script is discarded. Any error yields false, except a first error
        /// containing "The user name or password is incorrect.", which throws instead.
        /// </summary>
        private bool CanConnectRemotePowerShellSession(string hostName, PSCredential credential)
        {
            var script = string.Concat(
                @"param(
    [String]$computerName = $(throw "" - computerName is required.""),
    [PSCredential]$credential
)
New-PSSession -ComputerName $computerName", credential == null ? string.Empty : " -Credential $credential");

            var commandParameters = new CommandParameterCollection();
            commandParameters.Add("computerName", hostName);

            if (credential != null)
            {
                commandParameters.Add("credential", credential);
            }

            RunScript(ref _mRunspace, script, out var encountered, commandParameters);

            // Only the first error is inspected for the credential message; a credential error
            // that appears later in the list is treated as an ordinary failure and returns false.
            if (encountered.Any())
            {
                if (encountered.First().Contains("The user name or password is incorrect."))
                {
                    // Inside the alias loop of ResolveHostOrAlias this exception is caught and
                    // logged like any other per-address error. When raised from the first check
                    // there, it propagates to ResolveRemotePowerShellHost and is wrapped.
                    throw new InvalidAppVManagementServerException(encountered.First());
                }

                Logger.LogMessage("Could not connect to remote Powershell sesion: " + encountered.First(), nameof(CanConnectRemotePowerShellSession));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tries names in this order: the given name, its DNS canonical name, then the
        /// reverse-lookup name of each resolved address, recursing into an alias that itself fails.
        /// For example, "app" fails, DNS returns "app.corp" which also fails, and the first address
        /// reverse-resolves to "srv01", which connects, so "srv01" is returned. When nothing
        /// connects, the canonical name is returned unverified.
        /// </summary>
        private string ResolveHostOrAlias(string hostName, PSCredential credential)
        {
            Logger.LogEntry(nameof(ResolveHostOrAlias));
            try
            {
                if (CanConnectRemotePowerShellSession(hostName, credential))
                {
                    return hostName;
                }

                // DNS failures here are outside the per-address try block, so they propagate to
                // the caller.
                var ipHostEntry = Dns.GetHostEntry(hostName);
                var resolvedHostName = ipHostEntry.HostName;

                // The canonical name is retried only when it differs from the input, avoiding a
                // second identical New-PSSession attempt.
                if (resolvedHostName != hostName && CanConnectRemotePowerShellSession(resolvedHostName, credential))
                {
                    Logger.LogMessage("Resolved hostname for server as '" + resolvedHostName + "'", nameof(ResolveHostOrAlias));
                    return resolvedHostName;
                }
                Logger.LogMessage("Attempting to resolve host name aliases for '" + resolvedHostName + "'", nameof(ResolveHostOrAlias));

                foreach (var ipAddress in ipHostEntry.AddressList)
                {
                    try
                    {
                        var alias = Dns.GetHostEntry(ipAddress).HostName;
                        Logger.LogMessage("Aliased host name: '" + alias + "'", nameof(ResolveHostOrAlias));

                        // An address that reverse-resolves back to the canonical name adds nothing
                        // new, so it is skipped.
                        if (alias == resolvedHostName)
                        {
                            continue;
                        }

                        if (CanConnectRemotePowerShellSession(alias, credential))
                        {
                            Logger.LogMessage("Using aliased host name '" + alias + "' to contact the server", nameof(ResolveHostOrAlias));
                            return alias;
                        }

                        // The alias itself failed, so the recursion examines the alias's own
                        // canonical name and addresses in the same way.
                        var resolvedAlias = ResolveHostOrAlias(alias, credential);

                        // Getting the alias back means the recursion fell through to its fallback
                        // without finding a better name, so the loop moves on to the next address.
                        if (resolvedAlias == alias)
                        {
                            continue;
                        }

                        Logger.LogMessage("A suitable alias '" + resolvedAlias + "' was found from the hostname '" + alias + "'", nameof(ResolveHostOrAlias));

                        return resolvedAlias;
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("A non terminating error occured whilst evaluating aliased host names: ", e, nameof(ResolveHostOrAlias));
                    }
                }

                // This fallback has not been shown to accept a session;
                // ResolveRemotePowerShellHost checks it again.
                return resolvedHostName;
            }
            finally
            {
                Logger.LogExit(nameof(ResolveHostOrAlias));
            }
        }

        /// <summary>
        /// A path to an existing file returns just that file, regardless of its extension or the
        /// discovery flags. A directory returns the files matching each enabled pattern,
        /// concatenated in the order .appv, .msix, .vhd* (covering .vhd and .vhdx) and .exe,
        /// searched recursively only when recurse is true. With all flags false the list is empty.
        /// A path that is neither a file nor a directory throws DirectoryNotFoundException.
        /// </summary>
        internal List<FileInfo> InitializePackageDiscovery(string discoveryRoot, bool recurse, bool discoverAppV, bool discoverMsix, bool discoverAppAttach, bool discoverFlexApp)
        {
            if (File.Exists(discoveryRoot))
            {
                return new List<FileInfo> { new FileInfo(discoveryRoot) };
            }

            var dir = new DirectoryInfo(discoveryRoot);
            if (dir.Exists)
            {
                var fileInfos = new List<FileInfo>();

                if (discoverAppV)
                {
                    fileInfos.AddRange(dir.GetFiles("*.appv", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
                }
                if (discoverMsix)
                {
                    fileInfos.AddRange(dir.GetFiles("*.msix", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
                }
                if (discoverAppAttach)
                {
                    fileInfos.AddRange(dir.GetFiles("*.vhd*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
                }
                if (discoverFlexApp)
                {
                    fileInfos.AddRange(dir.GetFiles("*.exe", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
                }

                return fileInfos;
            }
            else
            {
                throw new DirectoryNotFoundException(string.Format(CultureInfo.InvariantCulture, "Could not access the discovery root directory '{0}'", discoveryRoot));
            }
        }


        // Deploys dynamic (packages) configuration files for all of the applications which are currently added to the Client
        // and have been configured at a prior time via the Deployment Group policy mechinism.
        public void UpdateDeploymentConfigurationFiles()
        {
            // Each registry production blob becomes an AppVApplication, and the applications are
            // grouped by "packageGuid:versionGuid" so each package version is processed once,
            // using the first entry's details. For example, three applications from the same
            // package version lead to a single AddAppVPackageWithUpdatedDynamicDeploymentFile
            // call.
            Logger.LogEntry(nameof(UpdateDeploymentConfigurationFiles));
            try
            {
                var productionDynamicConfigPackages = PowerShellHelper.GetRegistryBinaryObjectStrings(BlobType.Production)
                                                                         .Select(o => new AppVApplication(o));
                var distinctProductionDynamicConfigPackages = productionDynamicConfigPackages.GroupBy(a => string.Format(CultureInfo.CurrentCulture, "{0}:{1}", a.PackageGuid, a.VersionGuid));

                foreach (var group in distinctProductionDynamicConfigPackages)
                {
                    var package = group.First();
                    AddAppVPackageWithUpdatedDynamicDeploymentFile(package);
                }
            }
            finally
            {
                Logger.LogExit(nameof(UpdateDeploymentConfigurationFiles));
            }
        }

        /// <summary>
        /// Public entry point that takes the serialized start details string and parses it into an
        /// AppVApplication before running the update.
        /// </summary>
        public void AddAppVPackageWithUpdatedDynamicDeploymentFile(string applicationStartDetails)
        {
            AddAppVPackageWithUpdatedDynamicDeploymentFile(new AppVApplication(applicationStartDetails));
        }

        /// <summary>
        /// Chooses among four outcomes. A package not yet on the client is added with the candidate
        /// configuration. If the existing and candidate configurations do not differ, nothing
        /// changes. Otherwise the package is unpublished for all users, removed and re-added with
        /// the new configuration. If unpublishing or removal fails, the configuration is applied in
        /// place with Set-AppvClientPackage. Any temporary copy produced by the comparison is
        /// deleted in the finally block.
        /// </summary>
        private void AddAppVPackageWithUpdatedDynamicDeploymentFile(AppVApplication appVApplication)
        {
            FileSystemInfo tempSpaceForDownloadOfDynConfig = null;

            Logger.LogEntry(nameof(AddAppVPackageWithUpdatedDynamicDeploymentFile));
            try
            {
                var candidateDeploymentConfigFilePath = DynamicConfigurationFileHelper.GetDynamicConfigFilePathOrDefault(appVApplication, DynamicConfigurationFileType.Deployment);
                // This local helper runs on _mRunspace, the same runspace as the PowerShellHelper
                // property.
                var powerShellHelper = new PowerShellHelper((string script, out List<string> encounteredErrors) => RunScript(ref _mRunspace, script, out encounteredErrors));

                if (!powerShellHelper.IsAppVPackageAddedToComputer(appVApplication.PackageGuid, appVApplication.VersionGuid))
                {
                    // A null or empty candidate path is passed on as an empty string;
                    // AddAppVClientPackage only appends a configuration when File.Exists is true,
                    // which never holds for an empty path.
                    AddAppVClientPackage(appVApplication, string.IsNullOrEmpty(candidateDeploymentConfigFilePath) ? string.Empty : candidateDeploymentConfigFilePath);
                    return;
                }

                // Builds the catalog path under CommonApplicationData, with each GUID wrapped in
                // braces by the "{{{n}}}" escapes, for example
                // ...\Packages\{packageGuid}\{versionGuid}\DeploymentConfiguration.xml.
                var existingDeploymentFilePath = string.Format(CultureInfo.InvariantCulture, @"{0}\Microsoft\AppV\Client\Catalog\Packages\{{{1}}}\{{{2}}}\DeploymentConfiguration.xml", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), appVApplication.PackageGuid, appVApplication.VersionGuid);
                var existingDeploymentFile = new FileInfo(existingDeploymentFilePath);

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "existingDeploymentFilePath= \"{0}\", candidateDeploymentConfigFilePath= \"{1}\"", existingDeploymentFilePath, candidateDeploymentConfigFilePath), nameof(AddAppVPackageWithUpdatedDynamicDeploymentFile));

                // An existing file shorter than 500 bytes is treated as absent by passing null to
                // the comparison instead of the FileInfo.
                if (existingDeploymentFile.Exists
                    && existingDeploymentFile.Length < 500)
                {
                    existingDeploymentFile = null;
                }

                // tempSpaceForDownloadOfDynConfig is assigned by this call, so the finally block
                // handles it on every return after this point, including the early "no change"
                // return.
                if (!DynamicConfigurationFileHelper.ConfigNeedsUpdating(existingDeploymentFile, candidateDeploymentConfigFilePath, out tempSpaceForDownloadOfDynConfig))
                {
                    Logger.LogMessage(String.Format(CultureInfo.CurrentCulture, "No change between \"{0}\" <--> \"{1}\" was detected", existingDeploymentFilePath ?? string.Empty, candidateDeploymentConfigFilePath ?? string.Empty), nameof(AddAppVPackageWithUpdatedDynamicDeploymentFile));
                    return;
                }

                // Instead of thinking too hard about the safest order, try to remove and subsequently re-add the package
                if (TryUnpublishPackageForAllUsers(appVApplication.PackageGuid, appVApplication.VersionGuid, appVApplication.ApplicationIdentifier,
                    appVApplication.SourcePath) && TryRemoveSingleAdminPackage(appVApplication.PackageGuid, appVApplication.VersionGuid))
                {
                    AddAppVClientPackage(appVApplication, candidateDeploymentConfigFilePath);
                    return;
                }

                Logger.LogMessage("Changes were detected in the Dynamic Depoyment Config file but it was not possible to apply them at this time.", nameof(AddAppVPackageWithUpdatedDynamicDeploymentFile));

                // Fallback when remove-and-re-add is not possible: the configuration is applied to
                // the installed package in place.
                var results = SetAppVClientPackageDeploymentFile(appVApplication, candidateDeploymentConfigFilePath);

                // Any returned object counts as success; an empty result is only logged.
                if (results.Any()) return;

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "No results when applying deployment configuration \"{0}\" to package \"{1}\"", candidateDeploymentConfigFilePath, appVApplication.SourcePath), nameof(AddAppVPackageWithUpdatedDynamicDeploymentFile));
            }
            finally
            {
                if (tempSpaceForDownloadOfDynConfig != null)
                {
                    // Only items located under the current user's temp path are deleted, so a
                    // comparison result pointing anywhere else is left alone. A failed delete,
                    // such as on a non-empty directory, which DirectoryInfo.Delete does not remove
                    // without recursion, is only logged.
                    if (tempSpaceForDownloadOfDynConfig.Exists
                        && (tempSpaceForDownloadOfDynConfig.FullName.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)))
                    {
                        try
                        {
                            tempSpaceForDownloadOfDynConfig.Delete();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(string.Format(CultureInfo.InvariantCulture, "An exeption was caught while attempting to delete temporrary File: '{0}'.", tempSpaceForDownloadOfDynConfig.FullName), ex, nameof(AddAppVPackageWithUpdatedDynamicDeploymentFile));
                        }
                    }
                }
                Logger.LogExit(nameof(AddAppVPackageWithUpdatedDynamicDeploymentFile));
            }
        }

        /// <summary>
        /// Mounts without a drive letter and discards both the returned volume and the
        /// alreadyMounted flag.
        /// </summary>
        internal void MountAppAttachDisk(AppAttachApplication package)
        {
            MountAppAttachDisk(package.SourcePath, false, out var _);
        }

        /// <summary>
        /// Uses a fresh runspace that is not shared with _mRunspace. It is opened before the helper
        /// is created and disposed in the inner finally, so every helper call happens while it is
        /// open. On success the mounted volume string is returned and alreadyMounted is set by the
        /// helper; if mounting fails a plain Exception is thrown, pointing at the messages the
        /// helper logged.
        /// </summary>
        internal string MountAppAttachDisk(string vhdPath, bool withDriveLetter, out bool alreadyMounted)
        {
            Logger.LogEntry(nameof(MountAppAttachDisk));
            try
            {
                Runspace runspace = RunspaceFactory.CreateRunspace();
                runspace.Open();
                PowerShellHelper powerShellHelper = new PowerShellHelper(PowerShellFunction);
                try
                {
                    if (!powerShellHelper.TryMountAppAttachDisk(vhdPath, withDriveLetter, out var volume, out alreadyMounted))
                    {
                        throw new Exception("The AppAttach Disk could not be mounted. See exception messages above for details.");
                    }

                    return volume;
                }
                finally
                {
                    runspace.Dispose();
                }

                // This local function captures the local runspace variable and passes it by ref to
                // RunScript; being declared after the return statement does not prevent its use
                // above.
                Collection<PSObject> PowerShellFunction(string script, out List<string> encountered)
                {
                    return RunScript(ref runspace, script, out encountered);
                }
            }
            finally
            {
                Logger.LogExit(nameof(MountAppAttachDisk));
            }
        }

        /// <summary>
        /// Runs the dismount on its own short-lived runspace. The boolean result of
        /// TryDismountAppAttachDisk is ignored, so a failed dismount does not throw here.
        /// </summary>
        internal void DismountAppAttachDisk(string vhdPath)
        {
            Logger.LogEntry(nameof(DismountAppAttachDisk));
            try
            {
                Runspace runspace = RunspaceFactory.CreateRunspace();
                runspace.Open();
                PowerShellHelper powerShellHelper = new PowerShellHelper(PowerShellFunction);
                try
                {
                    powerShellHelper.TryDismountAppAttachDisk(vhdPath);
                }
                finally
                {
                    runspace.Dispose();
                }
                return;

                Collection<PSObject> PowerShellFunction(string script, out List<string> encountered)
                {
                    return RunScript(ref runspace, script, out encountered);
                }
            }
            finally
            {
                Logger.LogExit(nameof(DismountAppAttachDisk));
            }
        }

        /// <summary>
        /// Public entry point that parses the start details string into an AppAttachApplication
        /// before staging.
        /// </summary>
        public void StageAppAttachMsixPackage(string appAttachStartDetails)
        {
            StageAppAttachMsixPackage(new AppAttachApplication(appAttachStartDetails));
        }

        /// <summary>
        /// Stages the package on a private runspace that is disposed afterwards; a false result
        /// from the helper becomes a plain Exception.
        /// </summary>
        private void StageAppAttachMsixPackage(AppAttachApplication package)
        {
            Logger.LogEntry(nameof(StageAppAttachMsixPackage));
            try
            {
                Runspace runspace = RunspaceFactory.CreateRunspace();
                runspace.Open();
                PowerShellHelper powerShellHelper = new PowerShellHelper(PowerShellFunction);
                try
                {
                    if (!powerShellHelper.TryStageAppAttachMsixPackage(package))
                    {
                        throw new System.Exception("The Msix AppAttach Package was not staged. See exception messages above for details.");
                    }
                }
                finally
                {
                    runspace.Dispose();
                }
                return;

                Collection<PSObject> PowerShellFunction(string script, out List<string> encountered)
                {
                    return RunScript(ref runspace, script, out encountered);
                }
            }
            finally
            {
                Logger.LogExit(nameof(StageAppAttachMsixPackage));
            }
        }

        /// <summary>
        /// Registration goes through the static base-class method, so unlike staging it is not tied
        /// to this instance's runspace.
        /// </summary>
        public void RegisterAppAttachMsixPackage(string appAttachStartDetails)
        {
            CommonFunctions.RegisterAppAttachMsixPackage(new AppAttachApplication(appAttachStartDetails));
        }

        /// <summary>
        /// Reapplies a package from its source path with Set-AppvClientPackage, adding
        /// -DynamicDeploymentConfiguration only when the candidate file exists; otherwise the
        /// command runs without a configuration. Every value is single-quote escaped. Errors are
        /// logged one by one and not thrown, and the caller decides success from whether the
        /// returned collection is empty.
        /// </summary>
        private Collection<PSObject> SetAppVClientPackageDeploymentFile(AppVApplication package, string candidateFilePath)
        {
            string script = string.Format(CultureInfo.CurrentCulture, "Set-AppvClientPackage -Path '{0}' -PackageId '{1}' -VersionId '{2}'", EscapeSingleQuoted(package.SourcePath), EscapeSingleQuoted(package.PackageGuid), EscapeSingleQuoted(package.VersionGuid));

            if (!string.IsNullOrEmpty(candidateFilePath)
                && File.Exists(candidateFilePath))
            {
                script = string.Format(CultureInfo.CurrentCulture, "{0} -DynamicDeploymentConfiguration '{1}'", script, EscapeSingleQuoted(candidateFilePath));
            }

            var results = RunScript(ref _mRunspace, script, out var encountered);

            if (encountered.Any())
            {
                foreach (var e in encountered)
                {
                    Logger.LogMessage(e, nameof(SetAppVClientPackageDeploymentFile));
                }
            }

            return results;
        }

        /// <summary>
        /// Refreshes IsolationGroupsOnMachine from the client for the requested kind of contents;
        /// any other enum value leaves it unchanged. The full update then runs over every group
        /// found in the registry.
        /// </summary>
        public void UpdateIsolationGroups(IsolationGroupContents isolationGroupContents)
        {
            switch (isolationGroupContents)
            {
                case IsolationGroupContents.ConnectionGroupContents:
                    IsolationGroupHelper.IsolationGroupsOnMachine = IsolationGroupHelper.GetExistingConnectionGroupsOnMachine();
                    break;

                case IsolationGroupContents.SharedPackageContainerContents:
                    IsolationGroupHelper.IsolationGroupsOnMachine = IsolationGroupHelper.GetExistingSharedPackageContainersOnMachine();
                    break;
            }

            UpdateIsolationGroups();
        }

        /// <summary>
        /// Updates a single group. The lookup parses every registry GroupId with Guid.Parse, so a
        /// malformed id throws FormatException. If no group matches, FirstOrDefault yields null,
        /// and UpdateIsolationGroup then throws NullReferenceException when it reads AppVPackages.
        /// </summary>
        public void UpdateIsolationGroups(Guid groupId, IsolationGroupContents isolationGroupContents = IsolationGroupContents.ConnectionGroupContents)
        {
            var isolationGroup = IsolationGroupHelper.IsolationGroupsFromRegistry.FirstOrDefault(ig => Guid.Parse(ig.GroupId) == groupId);

            switch (isolationGroupContents)
            {
                case IsolationGroupContents.ConnectionGroupContents:
                    IsolationGroupHelper.IsolationGroupsOnMachine = IsolationGroupHelper.GetExistingConnectionGroupsOnMachine();
                    break;

                case IsolationGroupContents.SharedPackageContainerContents:
                    IsolationGroupHelper.IsolationGroupsOnMachine = IsolationGroupHelper.GetExistingSharedPackageContainersOnMachine();
                    break;
            }

            UpdateIsolationGroup(isolationGroup);
        }

        /// <summary>
        /// Redundant groups are removed from the client before the remaining registry groups are
        /// brought up to date.
        /// </summary>
        public void UpdateIsolationGroups()
        {
            // Start by removing any Isolation Groups which are no longer required on the Client
            IsolationGroupHelper.RemoveRedundantIsolationGroupsOnVda();

            foreach (var isolationGroup in IsolationGroupHelper.IsolationGroupsFromRegistry)
            {
                UpdateIsolationGroup(isolationGroup);
            }
        }

        /// <summary>
        /// Member packages are added or refreshed with their current deployment configuration
        /// before the group itself is synchronized, so the sync runs against packages already on
        /// the client.
        /// </summary>
        private void UpdateIsolationGroup(IsolationGroup isolationGroup)
        {
            foreach (var package in isolationGroup.AppVPackages)
            {
                AddAppVPackageWithUpdatedDynamicDeploymentFile(package.StartDetailsPolicy);
            }

            IsolationGroupHelper.SyncIsolationGroup(isolationGroup);
        }

        /// <summary>
        /// Collects the ids of publishing servers whose SetByGroupPolicy value prints as "False".
        /// For example, servers 1 (True) and 2 (False) yield [2], so policy-set servers are left in
        /// place. A missing Id or SetByGroupPolicy value, or an Id that is not an integer, throws
        /// during the loop.
        /// </summary>
        private List<int> GetServerIdsforRemoval()
        {
            Logger.LogEntry(nameof(GetServerIdsforRemoval));
            try
            {
                var psScript = "Get-AppVPublishingServer";
                var serverIds = new List<int>();

                Collection<PSObject> collection;
                try
                {
                    collection = RunScript(ref _mRunspace, psScript);
                }
                catch (Exception ex)
                {
                    Logger.LogError(string.Format(CultureInfo.InvariantCulture, "Exception Caught while calling {0}", "RunScript-GetAppVPublishingServer"), ex, nameof(GetServerIdsforRemoval));
                    throw;
                }

                if (collection.Count > 0)
                {
                    foreach (var result in collection)
                    {
                        // The comparison is on the text form of the value, ignoring case.
                        if (result.Properties["SetByGroupPolicy"].Value.ToString().Equals("False", StringComparison.OrdinalIgnoreCase))
                        {
                            serverIds.Add(int.Parse(result.Properties["Id"].Value.ToString(), CultureInfo.InvariantCulture.NumberFormat));
                            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Server Id Added - {0}", result.Properties["Id"].Value.ToString()), nameof(GetServerIdsforRemoval));
                        }
                    }
                }

                return serverIds;
            }
            finally
            {
                Logger.LogExit(nameof(GetServerIdsforRemoval));
            }
        }

        /// <summary>
        /// Removes each non-policy publishing server with its own Remove-AppVPublishingServer call.
        /// The first failure is logged and rethrown, so servers later in the list stay configured
        /// while those already processed are gone.
        /// </summary>
        public void RemoveAllPublishingServers()
        {
            Logger.LogEntry(nameof(RemoveAllPublishingServers));
            try
            {
                var idsForRemoval = GetServerIdsforRemoval();
                if ((idsForRemoval != null) || (idsForRemoval.Count != 0))
                {
                    var publishingServerScript = new StringBuilder();

                    foreach (var id in idsForRemoval)
                    {
                        // Resetting Length clears the builder, so each command holds exactly one
                        // server id.
                        publishingServerScript.Length = 0;
                        publishingServerScript.Append("Remove-AppVPublishingServer -ServerId ");
                        publishingServerScript.Append(id);

                        var serverCommand = publishingServerScript.ToString();
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Publishing Server remove script is {0}", serverCommand), nameof(RemoveAllPublishingServers));
                        try
                        {
                            RunScript(ref _mRunspace, serverCommand);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError($"Exception while calling {nameof(RunScript)}", ex, nameof(RemoveAllPublishingServers));
                            throw;
                        }
                    }
                }
            }
            finally
            {
                Logger.LogExit(nameof(RemoveAllPublishingServers));
            }
        }

        /// <summary>
        /// If the package is already unpublished for all currently existing users this method returns true.
        /// If the package is added to the client and is published for at least one user then the package is unpublished for all users and the return value is true.
        /// If the package failed to unpublish for at least one user then the method returns false.
        /// </summary>
        private bool TryUnpublishPackageForAllUsers(string packageGuid, string versionGuid, string applicationName, string sourcePath)
        {
            // Only users whose registry hives are loaded under HKEY_USERS are visited. A user
            // failing to unpublish sets success to false, but the loop continues with the
            // remaining users. MethodInvocationException and ArgumentException for one SID are
            // swallowed, so that user counts neither as a success nor as a failure.
            var powerShellHelper = new PowerShellHelper((string script, out List<string> encountered) => RunScript(ref _mRunspace, script, out encountered));
            if (!powerShellHelper.IsAppVPackageAddedToComputer(packageGuid, versionGuid))
            {
                return true;
            }

            var package = new AppVApplication(packageGuid, versionGuid, applicationName, sourcePath);

            var success = true;
            var sidList = Registry.Users.GetSubKeyNames();

            // Looking up the computer name gives the machine SID; local account SIDs start with
            // it, so the check below skips local accounts.
            var machineSid = NativeMethods.LookupAccountName("", Environment.MachineName, out _, out _);

            foreach (var sidString in sidList)
            {
                try
                {
                    if (sidString.StartsWith(machineSid.Value, StringComparison.CurrentCultureIgnoreCase))
                    {
                        continue;
                    }

                    // Keys ending in "classes", such as the "_Classes" hive of each user, are
                    // skipped by name.
                    if (sidString.EndsWith("classes", StringComparison.CurrentCultureIgnoreCase))
                    {
                        continue;
                    }

                    // A cheap exact-string check runs before a SecurityIdentifier is built, for
                    // example skipping "S-1-5-18" directly.
                    if (QuickCheckIsWellKnownSid(sidString))
                    {
                        continue;
                    }

                    // The constructor throws ArgumentException on a malformed SID string, which
                    // the catch below swallows.
                    var thisSid = new SecurityIdentifier(sidString);

                    // Every WellKnownSidType value is tested, catching well-known SIDs that the
                    // string list does not contain exactly.
                    if (Enum.GetValues(typeof(WellKnownSidType)).Cast<WellKnownSidType>().Any(type => thisSid.IsWellKnown(type)))
                    {
                        continue;
                    }

                    // Only SIDs that translate to NTAccount and have account structure go on to
                    // the publishing check.
                    if (!thisSid.IsValidTargetType(typeof(NTAccount)) || !thisSid.IsAccountSid())
                    {
                        continue;
                    }

                    var friendly = (NTAccount)thisSid.Translate(typeof(NTAccount));

                    // The check uses the PowerShellHelper property while the unpublish call uses
                    // the local helper; both run on _mRunspace.
                    if (!PowerShellHelper.IsPublishedToUser(package, friendly))
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Package '{0}' is already unpublished for user '{1}'", package.ApplicationIdentifier, friendly.Value), nameof(TryUnpublishPackageForAllUsers));
                        continue;
                    }

                    Logger.LogMessage(
                        string.Format(CultureInfo.InvariantCulture, "Package {0} needs to be unpublished for user {1} as its no longer deployed via XenDesktop...", package.ApplicationIdentifier, friendly.Value),
                        nameof(TryUnpublishPackageForAllUsers));
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Attempting to unpublish package {0} for user {1}", package.ApplicationIdentifier, friendly.Value), nameof(TryUnpublishPackageForAllUsers));

                    if (powerShellHelper.TryUnpublishPackageForUser(packageGuid, versionGuid, thisSid.Value))
                    {
                        continue;
                    }

                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Could not unpublish package {0} for user {1}", package.ApplicationIdentifier, friendly.Value), nameof(TryUnpublishPackageForAllUsers));
                    success = false;
                }
                catch (MethodInvocationException)
                {
                    // we don't want to worry or even log this exception.
                }
                catch (ArgumentException)
                {
                    // same case as MethodInvocationException
                }
            }

            Logger.LogMessage(String.Format(CultureInfo.InvariantCulture, "Package {0} has been successfully unpublished for all users. It can be removed.", package.ApplicationIdentifier), nameof(TryUnpublishPackageForAllUsers));
            return success;
        }

        /// <summary>
        /// Matches whole SID strings only, ignoring case; prefixes do not count. For example
        /// "S-1-5-18" matches, while "S-1-5-21-1-2-3-1001" does not, even though "S-1-5-21" is in
        /// the list.
        /// </summary>
        private static bool QuickCheckIsWellKnownSid(string sid)
        {
            var wellKnownSids = new[] { "S-1-0-0", "S-1-1-0", "S-1-2-0", "S-1-3-0", "S-1-3-1", "S-1-5-1", "S-1-5-2", "S-1-5-3", "S-1-5-4", "S-1-5-5-X-Y", "S-1-5-6", "S-1-5-7", "S-1-5-8", "S-1-5-9", "S-1-5-10", "S-1-5-11", "S-1-5-12", "S-1-5-13", "S-1-5-18", "S-1-5-21", "S-1-5-32" };

            return wellKnownSids.Any(wellknown => sid.Equals(wellknown, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Returns true when the package is absent or SingleAdminHelper removes it, and false when
        /// removal reports failure. Any exception is logged and also turned into false, so callers
        /// never see it.
        /// </summary>
        private bool TryRemoveSingleAdminPackage(string packageGuid, string versionGuid)
        {
            Logger.LogEntry(nameof(TryRemoveSingleAdminPackage));

            try
            {
                // Only the GUIDs are needed for removal, so the name and source path are left
                // null.
                var package = new AppVApplication(packageGuid, versionGuid, null, null);

                Logger.LogMessage($"Attempting to remove package '{package.ApplicationIdentifier}' ", nameof(TryRemoveSingleAdminPackage));

                if (PowerShellHelper.IsAppVPackageAddedToComputer(package.PackageGuid, package.VersionGuid))
                {
                    if (SingleAdminHelper.RemovePackage(package))
                    {
                        return true;
                    }
                }
                else
                {
                    Logger.LogMessage("The package was not present on the machine", nameof(TryRemoveSingleAdminPackage));
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                Logger.LogError("The Package was not able to be removed: ", e, nameof(TryRemoveSingleAdminPackage));
                return false;
            }
            finally
            {
                Logger.LogExit(nameof(TryRemoveSingleAdminPackage));
            }
        }

        /// <summary>
        /// Does nothing when the package version is already on the client. Otherwise it runs
        /// Add-AppvClientPackage from the source path, adding -DynamicDeploymentConfiguration only
        /// when that file exists; File.Exists is false for null or empty paths. The command runs on
        /// its own pipeline on _mRunspace rather than through RunScript, and pipeline errors are
        /// passed to PrintAnyPipelineErrorsAndThrowFirst.
        /// </summary>
        private void AddAppVClientPackage(AppVApplication package, string deploymentConfigFilePath)
        {
            Logger.LogEntry(nameof(AddAppVClientPackage));

            try
            {
                var powerShellHelper = new PowerShellHelper((string script, out List<string> encounteredErrors) => RunScript(ref _mRunspace, script, out encounteredErrors));

                if (powerShellHelper.IsAppVPackageAddedToComputer(package.PackageGuid, package.VersionGuid))
                {
                    FileLogger.TraceMessage(String.Format(CultureInfo.CurrentCulture, "package '{0}' already added to client.", package.ApplicationIdentifier), Globals.ModuleName);
                    return;
                }

                var command = string.Format(CultureInfo.InvariantCulture, "Add-AppvClientPackage -Path '{0}'", EscapeSingleQuoted(package.SourcePath));

                if (File.Exists(deploymentConfigFilePath))
                {
                    Logger.LogMessage("Adding deployment configuration during add-appvclient package...", nameof(AddAppVClientPackage));
                    command = string.Format(CultureInfo.InvariantCulture, "{0} -DynamicDeploymentConfiguration '{1}'", command, EscapeSingleQuoted(deploymentConfigFilePath));
                }

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, " Calling Pipeline Invoke for script: {0}", command), nameof(AddAppVClientPackage));

#pragma warning disable PSv3AvoidLegacyImportCmdlet
                InitialSessionState.CreateDefault().ImportPSModule(new string[] { @"C:\Program Files\Microsoft Application Virtualization\Client\AppvClient\AppvClient.psd1" });

#pragma warning restore PSv3AvoidLegacyImportCmdlet

                Pipeline pipeLine = _mRunspace.CreatePipeline();
                pipeLine.Commands.AddScript(command);
                // A terminating error makes Invoke throw, which propagates after the exit log in
                // the finally block.
                var output = pipeLine.Invoke();

                if (PipelineState.Failed == pipeLine.PipelineStateInfo.State)
                {
                    Logger.LogMessage("Errors encountered in Pipeline invocation", nameof(AddAppVClientPackage));
                }
                PrintAnyPipelineErrorsAndThrowFirst(pipeLine);
                // An empty output is only logged as unsuccessful; it does not throw.
                Logger.LogMessage(output.Count > 0 ? "Pipeline Invoke for Add-AppvClientPackage was successful" : "Pipeline Invoke for Add-AppvClientPackage not successful", nameof(AddAppVClientPackage));
            }
            finally
            {
                Logger.LogExit(nameof(AddAppVClientPackage));
            }
        }

        /// <summary>
        /// This function enables the published applications to be created at next user logon
        /// </summary>
        /// <param name="messageBody">
        /// <para>
        /// Adds the Publish Packaged Applications at Login registry key and sets this value to
        /// either PublishAtLogon or UnPublishAtLogon(if the entire pub is  disabled)
        /// The message body has the following format
        /// publish or unpublish mode:subscriptionid:all package applications separated by \r\n on the next line
        /// </para>
        /// </param>
        public void PublishPackagedApplicationsAtLogon(string messageBody)
        {
            // The code expects "bool:subscriptionId:ids", for example "True:sub1:guidA\r\nguidB".
            // Splitting on every colon means a colon anywhere else makes more than three parts and
            // is rejected. When enabled, an HKLM Run value starts the launcher executable beside
            // this assembly with -PublishAtLogon, and the ids are stored as a multi-string named
            // after the subscription id. When disabled, only the Run value is removed and the
            // stored id list is left in place. If either key does not exist, OpenSubKey returns
            // null and reading .Name throws NullReferenceException.
            Logger.LogEntry(nameof(PublishPackagedApplicationsAtLogon));

            try
            {
                string[] messageBodyParameters = messageBody.Split(':');

                if (messageBodyParameters.Length != 3)
                {
                    throw new ArgumentException("The PublishPackagedApplicationsAtLogon message must have exactly 3 arguments. It has messageBodyParameters.Length", nameof(messageBody));
                }

                // bool.TryParse accepts "True" or "False" in any letter case; "1" or "yes" is
                // rejected.
                if (!bool.TryParse(messageBodyParameters[0], out var isEnabled))
                {
                    throw new ArgumentException("The 'Enabled' part of the PublishPackagedApplicationsAtLogon message must represent a boolean value", nameof(messageBody));
                }

                // Empty entries are ignored during validation, so blank lines do not fail the GUID
                // check.
                foreach (var id in messageBodyParameters[2].Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!Guid.TryParse(id, out var _))
                    {
                        throw new ArgumentException("one or more of the PackagedAppIds specified PublishPackagedApplicationsAtLogon message is invalid", nameof(messageBody));
                    }
                }

                const string publishAtLogonRegistryKeyName = @"Software\Microsoft\Windows\CurrentVersion\Run";
                using (var localMachineKey = Registry.LocalMachine.OpenSubKey(publishAtLogonRegistryKeyName, true))
                {
                    var publishAtLogonKeyValue = "Obrotro Publish Packaged Applications At Logon";

                    if (isEnabled)
                    {
                        string launcherPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "galretiaAppVLauncher.exe");
                        // Registry.SetValue takes the key's full name, which already includes the
                        // HKEY_LOCAL_MACHINE root, so the value is written to that same Run key.
                        Registry.SetValue(localMachineKey.Name, publishAtLogonKeyValue, $"\"{launcherPath}\" -PublishAtLogon", RegistryValueKind.String);

                        const string publishedAppsRegistryKeyName = @"Software\Obrotro\PackagedApplicationPublishing\PublishAtLogon";
                        using (var publishedAppsKey = Registry.LocalMachine.OpenSubKey(publishedAppsRegistryKeyName, true))
                        {
                            // Splitting here uses StringSplitOptions.None, so unlike the
                            // validation above, empty lines are kept. For example "a\r\n\r\nb" is
                            // stored as ["a", "", "b"].
                            Registry.SetValue(publishedAppsKey.Name, messageBodyParameters[1], messageBodyParameters[2].Split(new[] { "\r\n" }, StringSplitOptions.None), RegistryValueKind.MultiString);
                        }
                    }
                    else
                    {
                        // Passing false means an absent value is not an error, so disabling twice
                        // is harmless.
                        localMachineKey.DeleteValue(publishAtLogonKeyValue, false);
                    }
                }
            }
            finally
            {
                Logger.LogExit(nameof(PublishPackagedApplicationsAtLogon));
            }
        }

        /// <summary>
        /// Static and run on the caller's runspace rather than on _mRunspace. An empty result is
        /// logged as a failure but still returned; an exception from Invoke is logged and rethrown.
        /// </summary>
        public static Collection<PSObject> ConfigureAppVSharedContentMode(ref Runspace poshRunspace, bool state) //enable | disable
        {
            Logger.LogEntry(nameof(ConfigureAppVSharedContentMode));
            Collection<PSObject> psScriptResults = null;

            try
            {
                using (var posh = PowerShell.Create())
                {
                    posh.Runspace = poshRunspace;
                    posh.Commands.Clear();
                    posh.AddCommand("Set-AppVClientConfiguration");
                    posh.AddParameter("-SharedContentStoreMode", state);

                    try
                    {
                        psScriptResults = posh.Invoke();
                        if (psScriptResults.Count == 0)
                        {
                            Logger.LogMessage("Failed to Configure SCSM", nameof(ConfigureAppVSharedContentMode));
                        }
                        else
                        {
                            Logger.LogMessage("Configure SCSM Succeeded", nameof(ConfigureAppVSharedContentMode));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Failed to Invoke Posh cmdlet for SCSM Configuration", ex, nameof(ConfigureAppVSharedContentMode));
                        throw;
                    }

                    return psScriptResults;
                }
            }
            finally
            {
                Logger.LogExit(nameof(ConfigureAppVSharedContentMode));
            }
        }

        /// <summary>
        /// Treats null as empty and escapes the content for placement inside a single-quoted
        /// PowerShell literal, for example turning it's into it''s, so the surrounding quotes
        /// written by the callers stay balanced.
        /// </summary>
        private static string EscapeSingleQuoted(string value)
        {
            return CodeGeneration.EscapeSingleQuotedStringContent(value ?? string.Empty);
        }
    }
}
