namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// One request sent to the service over a named pipe.
    /// </summary>
    public class Request
    {
        public RequestTask RequestTask { get; set; }

        public string MessageBody { get; set; }
    }
}
