/*
 * Parses the JSON command that prepares a server discovery session and validates it in Create, so
 * a wrong command name throws InvalidOperationException before the message is used.
 */
using System;
using Obrotro.VirtApp.Vda.Common;
using Newtonsoft.Json;

namespace Obrotro.Service.PackageDiscovery
{
    public class PrepareAppVServerDiscoveryMessage : DiscoveryCommandMessage
    {
        private PrepareAppVServerDiscoveryMessage()
        {
        }

        public static PrepareAppVServerDiscoveryMessage Create(string commandMessage)
        {
            var createSessionMessage = JsonConvert.DeserializeObject<PrepareAppVServerDiscoveryMessage>(commandMessage);
            createSessionMessage.ValidateParameters();
            return createSessionMessage;
        }

        protected override void ValidateParameters()
        {
            // The comparison is exact and case-sensitive against the enum member's name.
            if (CommandName != Enum.GetName(typeof(RequestTask), RequestTask.PrepareAppVServerDiscovery))
            {
                throw new InvalidOperationException(
                    $"The Command {CommandName} is not valid for starting an AppVServer discovery session");
            }
        }
    }
}
