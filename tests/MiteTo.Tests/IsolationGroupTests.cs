/*
 * Checks that the service brings App-V connection groups on the client in line with the groups
 * listed under the machine policy key. The constructor writes two policy groups, whose numbered
 * values are the "packageId;versionId;name;path" strings MakeAppVPackage returns, and seeds the
 * client's ConnectionGroups.json with a third group that no policy names. Each test then sends
 * InitialiseIsolationGroups on the broker or user pipe, or calls
 * CommonAdminFunctions.UpdateIsolationGroups directly, and reads the result back through
 * PowerShell with GroupsOnClient. Dispose deletes the policy tree before the base class stops the
 * service and removes the state folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using Microsoft.Win32;
using Obrotro.VirtApp.Studio.PowerShellManager;
using Obrotro.VirtApp.Vda.Common;
using Xunit;

namespace Obrotro.Service.Tests
{
    public class IsolationGroupTests : ServiceTest
    {
        /// <summary>
        /// HKLM key whose subkeys, each named by a group GUID, hold that group's packages as values
        /// named "1", "2" and so on.
        /// </summary>
        private const string Policy = @"SOFTWARE\Policies\Obrotro\AppV\IsolationGroups";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets fresh group ids;
        /// firstGroup gets two packages, secondGroup one, and staleGroup exists only in the
        /// client's state file.
        /// </summary>
        private readonly Guid firstGroup = Guid.NewGuid();
        private readonly Guid secondGroup = Guid.NewGuid();
        private readonly Guid staleGroup = Guid.NewGuid();

        public IsolationGroupTests()
        {
            string packages = Path.Combine(StateFolder, "packages");
            // All three packages share this version id, while each gets its own package id.
            Guid versionId = Guid.NewGuid();
            using (var first = Registry.LocalMachine.CreateSubKey(Policy + @"\" + firstGroup))
            using (var second = Registry.LocalMachine.CreateSubKey(Policy + @"\" + secondGroup))
            {
                first.SetValue("1", MakeAppVPackage(packages, "Word", Guid.NewGuid(), versionId, "Word"));
                first.SetValue("2", MakeAppVPackage(packages, "Plugin", Guid.NewGuid(), versionId, "Plugin"));
                second.SetValue("1", MakeAppVPackage(packages, "Paint", Guid.NewGuid(), versionId, "Paint"));
            }

            string client = Directory.CreateDirectory(Path.Combine(StateFolder, "state", "AppvClient")).FullName;
            // A globally enabled group with no packages and no policy key, so tests can tell
            // whether a request removes groups that the policy does not name.
            File.WriteAllText(Path.Combine(client, "ConnectionGroups.json"), "[{\"GroupId\": \"" + staleGroup + "\", \"VersionId\": \"" + Guid.NewGuid() + "\", \"Name\": \"Stale\", \"Priority\": 0, \"IsEnabledGlobally\": true, \"Packages\": []}]");
        }

        /// <summary>
        /// Gives the sorted names of the group's packages, but only while the group is enabled
        /// globally; a missing or disabled group gives an empty array. Sorting keeps assertions
        /// independent of the order in which the client lists packages.
        /// </summary>
        private static string[] GroupsOnClient(Guid group) =>
            RunScript("Get-AppvClientConnectionGroup -GroupId " + group + " | Where-Object IsEnabledGlobally | ForEach-Object { $_.Packages | ForEach-Object { (Get-AppvClientPackage -PackageId $_.PackageId -VersionId $_.VersionId).Name } }")
                .Select(p => p.ToString()).OrderBy(n => n).ToArray();

        public override void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Policy);
            base.Dispose();
        }

        [Fact]
        public void InitialiseIsolationGroupsOnTheBrokerPipeBringsEveryGroupInStep()
        {
            // With no body, the broker request covers every group under the policy key.
            Assert.Equal(ResponseCode.Success, Send(Broker, RequestTask.InitialiseIsolationGroups).ResponseCode);

            Assert.Equal(new[] { "Plugin", "Word" }, GroupsOnClient(firstGroup));
            Assert.Equal(new[] { "Paint" }, GroupsOnClient(secondGroup));
            // Broker initialisation removes the group that is absent from policy.
            Assert.Empty(RunScript("Get-AppvClientConnectionGroup -GroupId " + staleGroup));
        }

        [Fact]
        public void InitialiseIsolationGroupsOnTheUserPipeBringsTheNamedGroupInStep()
        {
            // On the user pipe the body names a single group, so only that group is created and
            // secondGroup stays absent.
            Assert.Equal(ResponseCode.Success, Send(User, RequestTask.InitialiseIsolationGroups, firstGroup.ToString()).ResponseCode);

            Assert.Equal(new[] { "Plugin", "Word" }, GroupsOnClient(firstGroup));
            Assert.Empty(GroupsOnClient(secondGroup));
            // Disabling the group and sending again shows that a repeat request re-enables an
            // existing group, since GroupsOnClient lists packages only for enabled groups.
            RunScript("Get-AppvClientConnectionGroup -GroupId " + firstGroup + " | Disable-AppvClientConnectionGroup -Global");
            Assert.Equal(ResponseCode.Success, Send(User, RequestTask.InitialiseIsolationGroups, firstGroup.ToString()).ResponseCode);
            Assert.Equal(new[] { "Plugin", "Word" }, GroupsOnClient(firstGroup));
            // A GUID with no policy key makes the user request fail with an application error.
            AssertError(Send(User, RequestTask.InitialiseIsolationGroups, Guid.NewGuid().ToString()), "Error occured");
        }

        [Fact]
        public void UpdateIsolationGroupsReadsTheMachinesGroupsOfTheKindAsked()
        {
            // Seeds one shared package container so the second call can be seen to remove it.
            string containers = Path.Combine(StateFolder, "state", "Appx", "SharedPackageContainers.json");
            Directory.CreateDirectory(Path.GetDirectoryName(containers));
            File.WriteAllText(containers, "[{\"Name\": \"StaleContainer\", \"Id\": \"" + Guid.NewGuid() + "\", \"PackageFamilyNames\": []}]");
            Runspace runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();
            var functions = new CommonAdminFunctions(ref runspace);

            // Given a group id and ConnectionGroupContents, only that group is brought in step, so
            // the stale group survives, unlike with broker initialisation.
            functions.UpdateIsolationGroups(secondGroup, IsolationGroupContents.ConnectionGroupContents);
            Assert.Equal(new[] { "Paint" }, GroupsOnClient(secondGroup));
            Assert.NotEmpty(RunScript("Get-AppvClientConnectionGroup -GroupId " + staleGroup));

            // This overload takes no group id; no container policy exists, so the seeded container
            // is removed and none remain.
            functions.UpdateIsolationGroups(IsolationGroupContents.SharedPackageContainerContents);
            Assert.Empty(RunScript("Get-AppSharedPackageContainer"));
        }
    }
}
