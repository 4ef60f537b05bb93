namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// The tasks a <see cref="Request"/> asks the service to carry out, and the command names of the discovery messages.
    /// </summary>
    public enum RequestTask
    {
        NeverRun,
        StopStreamServer,
        AddPackageWithUpdatedDynamicDeploymentFile,
        AddPublishingServer,
        RemoveAllPublishingServers,
        InitialiseIsolationGroups,
        InitialiseUserGroups,
        MountApplication,
        StageMsixPackage,
        RegisterMsixPackage,
        PrepareAppVServerDiscovery,
        StartAppVServerDiscovery,
        StartPackageDiscovery,
        ReportDiscoveryProgress,
        PublishPackagedApplicationsAtLogon,
        InitiateAppVServerDiscovery,
        InitiatePackageDiscovery,
        DiscoveryReport
    }
}
