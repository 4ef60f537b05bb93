namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// The state of a discovery session. The order matters: a status from InProgress on reports packages.
    /// </summary>
    public enum DiscoveryStatus
    {
        NotStarted,
        Failed,
        NothingFound,
        InProgress,
        PendingCompletion,
        Success,
        Processing = InProgress,
        Finished = PendingCompletion
    }
}
