namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// The policy blobs kept in the registry, under SOFTWARE\Policies\Obrotro\AppV\Blobs\&lt;blob type&gt;.
    /// </summary>
    public enum BlobType
    {
        /// <summary>
        /// The member name is the last registry key segment under Blobs.
        /// </summary>
        Production
    }
}
