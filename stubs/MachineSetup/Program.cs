// Stand-in for Windows and the product's installer: creates the HKLM registry keys they would
// hold and that the service writes into (Mono keeps HKLM machine-wide under /etc/mono/registry).
using Microsoft.Win32;

namespace Obrotro.Service.MachineSetup
{
    public static class Program
    {
        public static void Main()
        {
            Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Dispose();
            Registry.LocalMachine.CreateSubKey(@"Software\Obrotro\PackagedApplicationPublishing\PublishAtLogon").Dispose();
        }
    }
}
