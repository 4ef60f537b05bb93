using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Security;
using Microsoft.Win32;
using Obrotro.Service;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// Brings the isolation groups on the machine in step with those that policy holds.
    /// Policy: HKLM\SOFTWARE\Policies\Obrotro\AppV\IsolationGroups\&lt;group GUID&gt;, whose string values are the start details of the group's packages.
    /// </summary>
    public class IsolationGroupHelper
    {
        private const string IsolationGroupsRegistryKey = @"SOFTWARE\Policies\Obrotro\AppV\IsolationGroups";
        private readonly ScriptRunner runScript;
        private List<IsolationGroup> isolationGroupsOnMachine;

        public IsolationGroupHelper(ScriptRunner runScript)
        {
            this.runScript = runScript;
        }

        /// <summary>
        /// The groups on the machine; the App-V client's connection groups unless set otherwise.
        /// </summary>
        public List<IsolationGroup> IsolationGroupsOnMachine
        {
            get => isolationGroupsOnMachine ?? (isolationGroupsOnMachine = GetExistingConnectionGroupsOnMachine());
            set => isolationGroupsOnMachine = value;
        }

        public List<IsolationGroup> IsolationGroupsFromRegistry
        {
            get
            {
                var groups = new List<IsolationGroup>();
                using (var key = Registry.LocalMachine.OpenSubKey(IsolationGroupsRegistryKey))
                {
                    foreach (var groupId in key?.GetSubKeyNames() ?? new string[0])
                    {
                        using (var groupKey = key.OpenSubKey(groupId))
                        {
                            var group = new IsolationGroup { GroupId = groupId, Name = groupId };
                            foreach (var startDetails in groupKey.GetValueNames().OrderBy(n => n, StringComparer.Ordinal).Select(n => groupKey.GetValue(n)).OfType<string>())
                            {
                                var application = new AppVApplication(startDetails);
                                group.AppVPackages.Add(new IsolationGroupPackage { StartDetailsPolicy = startDetails, PackageGuid = application.PackageGuid, VersionGuid = application.VersionGuid });
                            }

                            groups.Add(group);
                        }
                    }
                }

                return groups;
            }
        }

        public List<IsolationGroup> GetExistingConnectionGroupsOnMachine()
        {
            return ReadGroups(
                "Get-AppvClientConnectionGroup -All | ForEach-Object { [pscustomobject]@{ GroupId = [string]$_.GroupId; Name = $_.Name; Packages = [string[]]@($_.Packages | ForEach-Object { \"$($_.PackageId);$($_.VersionId)\" }) } }",
                IsolationGroupContents.ConnectionGroupContents);
        }

        public List<IsolationGroup> GetExistingSharedPackageContainersOnMachine()
        {
            return ReadGroups(
                "Get-AppSharedPackageContainer | ForEach-Object { [pscustomobject]@{ GroupId = [string]$_.Id; Name = $_.Name; Packages = [string[]]@() } }",
                IsolationGroupContents.SharedPackageContainerContents);
        }

        /// <summary>
        /// Removes the groups on the machine that policy no longer holds.
        /// </summary>
        public void RemoveRedundantIsolationGroupsOnVda()
        {
            Logger.LogEntry(nameof(RemoveRedundantIsolationGroupsOnVda));
            try
            {
                var wanted = IsolationGroupsFromRegistry.Select(g => Guid.Parse(g.GroupId)).ToList();
                foreach (var group in IsolationGroupsOnMachine.Where(g => !wanted.Contains(Guid.Parse(g.GroupId))).ToList())
                {
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Removing isolation group {0}, which policy no longer holds", group.GroupId), nameof(RemoveRedundantIsolationGroupsOnVda));
                    RemoveFromMachine(group);
                }
            }
            finally
            {
                Logger.LogExit(nameof(RemoveRedundantIsolationGroupsOnVda));
            }
        }

        /// <summary>
        /// Makes the client's connection group hold exactly the group's packages, enabled.
        /// </summary>
        public void SyncIsolationGroup(IsolationGroup isolationGroup)
        {
            Logger.LogEntry(nameof(SyncIsolationGroup));
            try
            {
                var onMachine = IsolationGroupsOnMachine.FirstOrDefault(g => Guid.Parse(g.GroupId) == Guid.Parse(isolationGroup.GroupId));
                if (onMachine != null)
                {
                    if (PackageKeys(onMachine).SetEquals(PackageKeys(isolationGroup)))
                    {
                        Run(string.Format(CultureInfo.InvariantCulture, "Get-AppvClientConnectionGroup -GroupId '{0}' -All | Where-Object {{ -not $_.IsEnabledGlobally }} | Enable-AppvClientConnectionGroup -Global", onMachine.GroupId));
                        return;
                    }

                    RemoveFromMachine(onMachine);
                }

                string definition = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xml");
                try
                {
                    File.WriteAllText(
                        definition,
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<appv:AppConnectionGroup xmlns:appv=\"http://schemas.microsoft.com/appv/2010/virtualapplicationconnectiongroup\" AppConnectionGroupId=\"{0}\" VersionId=\"{1}\" Priority=\"0\" DisplayName=\"{2}\">\n<appv:Packages>\n{3}</appv:Packages>\n</appv:AppConnectionGroup>\n",
                            isolationGroup.GroupId,
                            Guid.NewGuid(),
                            SecurityElement.Escape(isolationGroup.Name),
                            string.Concat(isolationGroup.AppVPackages.Select(p => string.Format(CultureInfo.InvariantCulture, "<appv:Package PackageId=\"{0}\" VersionId=\"{1}\" />\n", p.PackageGuid, p.VersionGuid)))));
                    Run(string.Format(CultureInfo.InvariantCulture, "Add-AppvClientConnectionGroup -Path '{0}' | Enable-AppvClientConnectionGroup -Global", CodeGeneration.EscapeSingleQuotedStringContent(definition)));
                }
                finally
                {
                    File.Delete(definition);
                }

                isolationGroupsOnMachine = null;
            }
            finally
            {
                Logger.LogExit(nameof(SyncIsolationGroup));
            }
        }

        private static HashSet<string> PackageKeys(IsolationGroup group)
        {
            return new HashSet<string>(group.AppVPackages.Select(p => Guid.Parse(p.PackageGuid) + ";" + Guid.Parse(p.VersionGuid)));
        }

        private void RemoveFromMachine(IsolationGroup group)
        {
            Run(string.Format(
                CultureInfo.InvariantCulture,
                group.Contents == IsolationGroupContents.ConnectionGroupContents
                    ? "Get-AppvClientConnectionGroup -GroupId '{0}' -All | Disable-AppvClientConnectionGroup -Global; Get-AppvClientConnectionGroup -GroupId '{0}' -All | Remove-AppvClientConnectionGroup"
                    : "Remove-AppSharedPackageContainer -Name '{1}'",
                group.GroupId,
                CodeGeneration.EscapeSingleQuotedStringContent(group.Name)));
            IsolationGroupsOnMachine.Remove(group);
        }

        private void Run(string script)
        {
            runScript(script, out List<string> encountered);
            if (encountered.Any())
            {
                throw new InvalidOperationException(encountered.First());
            }
        }

        private List<IsolationGroup> ReadGroups(string script, IsolationGroupContents contents)
        {
            var groups = new List<IsolationGroup>();
            var results = runScript(script, out List<string> encountered);
            if (encountered.Any())
            {
                throw new InvalidOperationException(encountered.First());
            }

            foreach (PSObject result in results)
            {
                var group = new IsolationGroup { GroupId = (string)result.Properties["GroupId"].Value, Name = (string)result.Properties["Name"].Value, Contents = contents };
                foreach (string package in (ArrayList)((PSObject)result.Properties["Packages"].Value).BaseObject)
                {
                    var ids = package.Split(';');
                    group.AppVPackages.Add(new IsolationGroupPackage { PackageGuid = ids[0], VersionGuid = ids[1] });
                }

                groups.Add(group);
            }

            return groups;
        }
    }
}
