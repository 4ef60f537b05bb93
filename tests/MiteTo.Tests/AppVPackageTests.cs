/*
 * Checks how App-V packages are added, both through the service pipes and by calling
 * CommonAdminFunctions directly. One test adds a package that has a dynamic deployment
 * configuration beside it, and shows that the catalog copy of that configuration is rewritten only
 * when its content changes. Another shows that packages listed under the production blobs registry
 * key are each added once. Start details are four fields separated by semicolons: package id,
 * version id, name and package path, as the hand-built bodies show.
 */
using System;
using System.IO;
using System.Management.Automation.Runspaces;
using System.Text;
using Microsoft.Win32;
using Obrotro.VirtApp.Studio.PowerShellManager;
using Obrotro.VirtApp.Vda.Common;
using Xunit;

namespace Obrotro.Service.Tests
{
    public class AppVPackageTests : ServiceTest
    {
        /// <summary>
        /// Builds the catalog path of one package version's DeploymentConfiguration.xml. Doubled
        /// braces in the format string produce literal braces around each GUID.
        /// </summary>
        private static string CatalogCopy(Guid packageId, Guid versionId) =>
            string.Format(@"{0}\Microsoft\AppV\Client\Catalog\Packages\{{{1}}}\{{{2}}}\DeploymentConfiguration.xml", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), packageId, versionId);

        /// <summary>
        /// Replacing each "--" in 600 dashes yields 300 "- " pairs, because an XML comment may not
        /// contain "--". The trailing space also keeps the closing "--&gt;" valid. The marker
        /// inside Subsystems shows which version of the file reached the catalog.
        /// </summary>
        private static string DeploymentConfiguration(string marker) =>
            "<?xml version=\"1.0\"?><DeploymentConfiguration><!--" + new string('-', 600).Replace("--", "- ") + "--><UserConfiguration><Subsystems>" + marker + "</Subsystems></UserConfiguration></DeploymentConfiguration>";

        [Fact]
        public void AddPackageWithUpdatedDynamicDeploymentFileAddsTheChangedConfigurationOnlyWhenItChanged()
        {
            Guid packageId = Guid.NewGuid(), versionId = Guid.NewGuid();
            string packages = Path.Combine(StateFolder, "packages");
            string startDetails = MakeAppVPackage(packages, "Editor", packageId, versionId, "Editor");
            // The file uses the package's name plus _DeploymentConfig.xml and sits beside the
            // .appv file. The assertions show its content ending up in the catalog.
            string configuration = Path.Combine(packages, "Editor_DeploymentConfig.xml");
            File.WriteAllText(configuration, DeploymentConfiguration("first"));
            try
            {
                Assert.Equal(ResponseCode.Success, Send(Broker, RequestTask.AddPackageWithUpdatedDynamicDeploymentFile, startDetails).ResponseCode);
                Assert.Single(RunScript("Get-AppvClientPackage -PackageId " + packageId + " -VersionId " + versionId));
                Assert.Contains("first", File.ReadAllText(CatalogCopy(packageId, versionId)));

                // The catalog copy is given an old timestamp so the next step can tell whether the
                // file was rewritten.
                File.SetLastWriteTimeUtc(CatalogCopy(packageId, versionId), new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                Assert.Equal(ResponseCode.Success, Send(User, RequestTask.AddPackageWithUpdatedDynamicDeploymentFile, startDetails).ResponseCode);
                // The content is unchanged, so the copy keeps its old timestamp and is not written
                // again.
                Assert.Equal(2020, File.GetLastWriteTimeUtc(CatalogCopy(packageId, versionId)).Year);

                File.WriteAllText(configuration, DeploymentConfiguration("second"));
                Assert.Equal(ResponseCode.Success, Send(User, RequestTask.AddPackageWithUpdatedDynamicDeploymentFile, startDetails).ResponseCode);
                // Changed content is copied into the catalog, and the package is still listed only
                // once.
                Assert.Contains("second", File.ReadAllText(CatalogCopy(packageId, versionId)));
                Assert.Single(RunScript("Get-AppvClientPackage -PackageId " + packageId + " -VersionId " + versionId));

                AssertError(Send(Broker, RequestTask.AddPackageWithUpdatedDynamicDeploymentFile, "not;start;details"), "start details");
                // These details are well formed but name a package file that does not exist.
                AssertError(Send(User, RequestTask.AddPackageWithUpdatedDynamicDeploymentFile, Guid.NewGuid() + ";" + Guid.NewGuid() + ";Gone;" + Path.Combine(packages, "Gone.appv")), "does not exist");
                // A new package id with the same version id counts as a separate package, so both
                // Editor and Viewer are listed.
                Assert.Equal(ResponseCode.Success, Send(Broker, RequestTask.AddPackageWithUpdatedDynamicDeploymentFile, MakeAppVPackage(packages, "Viewer", Guid.NewGuid(), versionId, "Viewer")).ResponseCode);
                Assert.Equal(new object[] { "Editor", "Viewer" }, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(RunScript("Get-AppvClientPackage"), p => p.Properties["Name"].Value)));
            }
            finally
            {
                // The catalog file lies outside the state folder, so it is deleted here even when
                // an assertion fails.
                File.Delete(CatalogCopy(packageId, versionId));
            }
        }

        [Fact]
        public void UpdateDeploymentConfigurationFilesAddsEachDistinctPackageOfTheProductionBlobs()
        {
            string packages = Path.Combine(StateFolder, "packages");
            Guid firstId = Guid.NewGuid(), secondId = Guid.NewGuid(), versionId = Guid.NewGuid();
            string first = MakeAppVPackage(packages, "First", firstId, versionId, "First");
            string second = MakeAppVPackage(packages, "Second", secondId, versionId, "Second");
            const string blobs = @"SOFTWARE\Policies\Obrotro\AppV\Blobs\Production";
            using (var key = Registry.LocalMachine.CreateSubKey(blobs))
            {
                // Values 1 and 2 hold the same start details, so First must still be added only
                // once, ahead of Second.
                key.SetValue("1", Encoding.UTF8.GetBytes(first), RegistryValueKind.Binary);
                key.SetValue("2", Encoding.UTF8.GetBytes(first), RegistryValueKind.Binary);
                key.SetValue("3", Encoding.UTF8.GetBytes(second), RegistryValueKind.Binary);
            }

            try
            {
                // A plain runspace is enough here, because CommonAdminFunctions is called directly
                // instead of through a pipe.
                Runspace runspace = RunspaceFactory.CreateRunspace();
                runspace.Open();
                new CommonAdminFunctions(ref runspace).UpdateDeploymentConfigurationFiles();

                Assert.Equal(new object[] { firstId.ToString(), secondId.ToString() }, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(RunScript("Get-AppvClientPackage"), p => p.Properties["PackageId"].Value)));
            }
            finally
            {
                // Removes the blobs key so later tests start without these entries.
                Registry.LocalMachine.DeleteSubKeyTree(blobs);
            }
        }
    }
}
