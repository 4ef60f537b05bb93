namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// The answer the service sends back for one <see cref="Request"/>.
    /// </summary>
    public class Response
    {
        public ResponseCode ResponseCode { get; set; }

        public string MessageBody { get; set; }
    }

    public enum ResponseCode
    {
        Success,
        Custom,
        ApplicationError
    }
}
