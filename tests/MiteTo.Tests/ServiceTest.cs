using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.IO.Pipes;
using System.Management.Automation.Runspaces;
using Obrotro.VirtApp.Vda.Common;
using Obrotro.VirtApp.Vda.Service;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.Service.Tests
{
    /// <summary>
    /// Starts the service in-process, as its host does, with the stand-ins' state in a folder of this test's own.
    /// </summary>
    public abstract class ServiceTest : IDisposable
    {
        /// <summary>
        /// Every test uses the same two pipe names and the same environment variable, so the
        /// assembly runs tests one at a time.
        /// </summary>
        protected const string Broker = "galretiaAppVSeviceBrokerAgentPipe";
        protected const string User = "galretiaAppVSeviceUserPipe";

        private readonly HostedService service = new HostedService();

        protected ServiceTest()
        {
            // Each test gets its own folder, so no state carries over from one test to the next.
            StateFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "miteto-test-" + Guid.NewGuid().ToString("N"))).FullName;
            // This is set before setup runs and before the service starts, so both use this test's
            // folder.
            Environment.SetEnvironmentVariable("MITETO_STUB_STATE", Path.Combine(StateFolder, "state"));
            MachineSetup.Program.Main();
            service.Start();
        }

        protected string StateFolder { get; }

        /// <summary>
        /// Sends one request. Off Windows a client may connect while the service closes the pipe's previous
        /// instance, and is then reset unanswered: it connects again, as a client waits for a busy pipe on Windows.
        /// </summary>
        protected static Response Send(string pipeName, RequestTask task, string body = "")
        {
            // There are at most 5 attempts, 100 ms apart. The fifth IOException reaches the
            // caller.
            for (int attempt = 1; ; attempt++)
            {
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                {
                    // A connect timeout throws TimeoutException, which is not retried.
                    pipe.Connect(30000);
                    try
                    {
                        return ServiceBrokerProtocolHelper.SendRequest(new Request { RequestTask = task, MessageBody = body }, pipe);
                    }
                    catch (IOException) when (attempt < 5)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }
        }

        protected static void AssertError(Response response, string expected)
        {
            // Refusals come back as ApplicationError with readable text, so tests match a fragment
            // of that text.
            Assert.Equal(ResponseCode.ApplicationError, response.ResponseCode);
            Assert.Contains(expected, response.MessageBody);
        }

        /// <summary>
        /// Runs a script through the project's own PowerShell runner, in a runspace as the service opens one.
        /// </summary>
        protected static System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> RunScript(string script)
        {
            Runspace runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();
            return VirtApp.Studio.PowerShellManager.CommonFunctions.RunScript(ref runspace, script);
        }

        /// <summary>
        /// Writes a small App-V package (a zip holding AppxManifest.xml) with an icon for each application, and gives its start details.
        /// </summary>
        protected string MakeAppVPackage(string folder, string name, Guid packageId, Guid versionId, params string[] appIds)
        {
            string path = Path.Combine(Directory.CreateDirectory(folder).FullName, name + ".appv");
            string applications = string.Concat(appIds.Select(id => "<Application Id=\"" + id + "\"><appv:VisualElements><appv:Name>" + id + "</appv:Name><appv:Icon>Icons/" + id + ".ico</appv:Icon></appv:VisualElements></Application>"));
            // Each icon entry is named Icons/<id>.ico to match the manifest's Icon path. A
            // repeated app id makes ToDictionary throw.
            WriteZip(path, appIds.ToDictionary(id => "Icons/" + id + ".ico", id => Encoding.UTF8.GetBytes("icon of " + id)), "AppxManifest.xml",
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><Package xmlns=\"http://schemas.microsoft.com/appx/2010/manifest\" xmlns:appv=\"http://schemas.microsoft.com/appv/2010/manifest\">"
                + "<Identity Name=\"Reserved\" Publisher=\"CN=Reserved\" Version=\"1.2.3.4\" appv:PackageId=\"" + packageId + "\" appv:VersionId=\"" + versionId + "\" />"
                + "<Properties><DisplayName>" + name + "</DisplayName><Description>The " + name + " package</Description></Properties><Applications>" + applications + "</Applications></Package>");
            // The result has the form "packageId;versionId;name;path".
            return packageId + ";" + versionId + ";" + name + ";" + path;
        }

        protected static void WriteZip(string path, System.Collections.Generic.IDictionary<string, byte[]> files, string textName, string text)
        {
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The text entry is written after the binary entries in the same archive.
                foreach (var file in files.Concat(new[] { new System.Collections.Generic.KeyValuePair<string, byte[]>(textName, Encoding.UTF8.GetBytes(text)) }))
                {
                    using (var stream = archive.CreateEntry(file.Key).Open())
                    {
                        stream.Write(file.Value, 0, file.Value.Length);
                    }
                }
            }
        }

        public virtual void Dispose()
        {
            // The stop request OnStop sends is reset as any other if it comes while a pipe instance closes (see Send).
            System.Threading.Thread.Sleep(200);
            service.Stop();
            // The folder is deleted only after the service has stopped.
            Directory.Delete(StateFolder, true);
        }

        private sealed class HostedService : MiteTo
        {
            public void Start() => OnStart(new string[0]);

            /// <summary>
            /// new hides the inherited Stop, so Dispose calls OnStop directly without going through
            /// a service controller.
            /// </summary>
            public new void Stop() => OnStop();
        }
    }
}
