/*
 * Parses the JSON command asking for a progress report; Create throws unless CommandName exactly
 * matches the DiscoveryReport member name of RequestTask.
 */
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

        /// <summary>
        /// JSON text of null makes DeserializeObject return null, so the validation call then
        /// throws NullReferenceException.
        /// </summary>
        public static ReportDiscoveryMessage Create(string commandMessage)
        {
            var reportDiscoveryMessage = JsonConvert.DeserializeObject<ReportDiscoveryMessage>(commandMessage);
            reportDiscoveryMessage.ValidateParameters();
            return reportDiscoveryMessage;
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
