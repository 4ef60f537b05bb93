using System.IO;
using Newtonsoft.Json;
using Obrotro.VirtApp.Vda.Common;

namespace Obrotro.VirtApp.Vda.Service
{
    /// <summary>
    /// Turns the messages of the pipe protocol into text and back, and sends a request.
    /// </summary>
    public static class ServiceBrokerProtocolHelper
    {
        public static string Serialize(object message)
        {
            return JsonConvert.SerializeObject(message);
        }

        public static T Deserialize<T>(string message)
        {
            return JsonConvert.DeserializeObject<T>(message);
        }

        /// <summary>
        /// Sends the request on the stream and returns the response read back.
        /// </summary>
        public static Response SendRequest(Request request, Stream stream)
        {
            StreamString pipeStream = new StreamString(stream);
            pipeStream.WriteString(Serialize(request));
            return Deserialize<Response>(pipeStream.ReadString());
        }
    }
}
