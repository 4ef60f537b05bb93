using System;
using Obrotro.VirtApp.Vda.Common;
using Newtonsoft.Json;

namespace Obrotro.Service.PackageDiscovery
{
    public class ReportDiscoveryMessage : DiscoveryCommandMessage
    {
        private ReportDiscoveryMessage()
        {
        }

        public static ReportDiscoveryMessage Create(string commandMessge)
        {
            var startDiscoveryMessage = JsonConvert.DeserializeObject<ReportDiscoveryMessage>(commandMessge);
            startDiscoveryMessage.ValidateParameters();
            return startDiscoveryMessage;
        }

        protected override void ValidateParameters()
        {
            if (CommandName != Enum.GetName(typeof(RequestTask), RequestTask.DiscoveryReport))
            {
                throw new InvalidOperationException(
                    $"The Command {CommandName} is not valid for reporting the status of a discovery session");
            }
        }
    }
}
