using System.Collections.Generic;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    public enum IsolationGroupContents
    {
        ConnectionGroupContents,
        SharedPackageContainerContents
    }

    /// <summary>
    /// A group of packages that run in one virtual environment: an App-V connection group or an MSIX shared package container.
    /// </summary>
    public class IsolationGroup
    {
        public string GroupId { get; set; }

        public string Name { get; set; }

        public IsolationGroupContents Contents { get; set; }

        public List<IsolationGroupPackage> AppVPackages { get; } = new List<IsolationGroupPackage>();
    }

    /// <summary>
    /// A package of an isolation group, named by its start details (as policy holds them) or by its ids (as the machine reports them).
    /// </summary>
    public class IsolationGroupPackage
    {
        public string StartDetailsPolicy { get; set; }

        public string PackageGuid { get; set; }

        public string VersionGuid { get; set; }
    }
}
