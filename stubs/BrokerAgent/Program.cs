// Stand-in for the Broker Agent plug-in, the service's client: sends one Request to the Broker
// Agent pipe or to the user pipe and prints the Response's code and message body.
// Usage: BrokerAgent.exe broker|user <RequestTask> [<message body> | -]   (- reads the body from standard input)
using System;
using System.IO.Pipes;
using Obrotro.VirtApp.Vda.Common;
using Obrotro.VirtApp.Vda.Service;

namespace Obrotro.Service.BrokerAgent
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2 || !Enum.TryParse(args[1], out RequestTask task))
            {
                Console.Error.WriteLine("Usage: BrokerAgent.exe broker|user <RequestTask> [<message body> | -]");
                return 2;
            }

            var request = new Request { RequestTask = task, MessageBody = args.Length < 3 ? string.Empty : args[2] == "-" ? Console.In.ReadToEnd() : args[2] };
            string pipeName = args[0] == "user" ? "galretiaAppVSeviceUserPipe" : "galretiaAppVSeviceBrokerAgentPipe";
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                pipe.Connect(30000);
                Response response = ServiceBrokerProtocolHelper.SendRequest(request, pipe);
                Console.WriteLine(response.ResponseCode);
                Console.WriteLine(response.MessageBody);
            }

            return 0;
        }
    }
}
