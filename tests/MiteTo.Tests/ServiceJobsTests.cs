/*
 * Checks the service's handling of requests over its two named pipes: which tasks each pipe
 * accepts, how bad arguments and unframed messages are answered, and what the publishing server,
 * logon publishing and shared content requests change. Results are read back through PowerShell
 * cmdlets, the state JSON files and the registry. ServiceJobsTests runs on the in-process service
 * that ServiceTest starts. ServiceHostTests instead runs MiteTo.exe under mono-service and stops
 * it with SIGTERM.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management.Automation.Runspaces;
using Microsoft.Win32;
using Obrotro.VirtApp.Studio.PowerShellManager;
using Obrotro.VirtApp.Vda.Common;
using Obrotro.VirtApp.Vda.Service;
using Xunit;

namespace Obrotro.Service.Tests
{
    public class ServiceJobsTests : ServiceTest
    {
        [Fact]
        public void PipesAnswerByTheirRules()
        {
            // NeverRun on the broker pipe succeeds with an empty body, which makes it a liveness
            // probe.
            Assert.Equal(ResponseCode.Success, Send(Broker, RequestTask.NeverRun).ResponseCode);
            Assert.Equal(string.Empty, Send(Broker, RequestTask.NeverRun).MessageBody);
            // The user pipe refuses NeverRun and every broker task in the list below;
            // InitialiseUserGroups is refused on both pipes.
            AssertError(Send(User, RequestTask.NeverRun), "does not have permission");
            AssertError(Send(Broker, RequestTask.InitialiseUserGroups), "does not have permission");
            AssertError(Send(User, RequestTask.InitialiseUserGroups), "does not have permission");
            foreach (var task in new[] { RequestTask.AddPublishingServer, RequestTask.RemoveAllPublishingServers, RequestTask.PrepareAppVServerDiscovery, RequestTask.StartAppVServerDiscovery, RequestTask.StartPackageDiscovery, RequestTask.ReportDiscoveryProgress, RequestTask.PublishPackagedApplicationsAtLogon })
            {
                AssertError(Send(User, task), "does not have permission");
            }

            // InitiatePackageDiscovery and DiscoveryReport are command names used inside discovery
            // messages; sent as tasks, they are unknown.
            AssertError(Send(Broker, RequestTask.InitiatePackageDiscovery), "Unknown message");
            AssertError(Send(User, RequestTask.DiscoveryReport), "Unknown message");
            // StopStreamServer is refused on both pipes.
            AssertError(Send(Broker, RequestTask.StopStreamServer), "not authorised to stop at this point");
            AssertError(Send(User, RequestTask.StopStreamServer), "not authorised to stop at this point");

            // Plain text that is not a framed request gets no answer: the read fails with an
            // IOException.
            using (var pipe = new NamedPipeClientStream(".", Broker, PipeDirection.InOut))
            {
                pipe.Connect(30000);
                var stream = new StreamString(pipe);
                stream.WriteString("this is not a request");
                Assert.ThrowsAny<IOException>(() => stream.ReadString());
            }

            // The broker pipe still answers after the bad message.
            Assert.Equal(ResponseCode.Success, Send(Broker, RequestTask.NeverRun).ResponseCode);
        }

        [Fact]
        public void AddPublishingServerAddsItWithItsSettingsOrRefusesBadOnes()
        {
            // A URL may stand alone or be followed by exactly 8 integers separated by semicolons;
            // here they yield global refresh enabled, a global interval of 12 and a user interval
            // unit of Day.
            Assert.Equal(ResponseCode.Success, Send(Broker, RequestTask.AddPublishingServer, "https://pub.example.com:8080;1;0;12;0;1;1;24;1").ResponseCode);
            Assert.Equal(ResponseCode.Success, Send(Broker, RequestTask.AddPublishingServer, "http://plain.example.com").ResponseCode);

            var servers = RunScript("Get-AppvPublishingServer");
            // Servers are listed in the order they were added.
            Assert.Equal(new[] { "https://pub.example.com:8080", "http://plain.example.com" }, servers.Select(s => s.Properties["URL"].Value));
            Assert.Equal(true, servers[0].Properties["GlobalRefreshEnabled"].Value);
            Assert.Equal("12", servers[0].Properties["GlobalRefreshInterval"].Value.ToString());
            Assert.Equal("Day", servers[0].Properties["UserRefreshIntervalUnit"].Value);

            // Three refusals: a non-http scheme, 3 integers instead of 8, and a non-integer value.
            AssertError(Send(Broker, RequestTask.AddPublishingServer, "ftp://pub.example.com"), "valid http(s) address");
            AssertError(Send(Broker, RequestTask.AddPublishingServer, "http://pub.example.com;1;0;12"), "Exactly 8");
            AssertError(Send(Broker, RequestTask.AddPublishingServer, "http://pub.example.com;1;0;12;0;1;1;24;x"), "integer values");
        }

        [Fact]
        public void RemoveAllPublishingServersKeepsThoseSetByGroupPolicy()
        {
            Directory.CreateDirectory(Path.Combine(StateFolder, "state", "AppvClient"));
            // Seeds one server marked SetByGroupPolicy before the two added over the pipe.
            File.WriteAllText(Path.Combine(StateFolder, "state", "AppvClient", "PublishingServers.json"), "[{\"Id\": 1, \"SetByGroupPolicy\": true, \"Name\": \"Policy\", \"URL\": \"http://policy\"}]");
            Send(Broker, RequestTask.AddPublishingServer, "http://one.example.com");
            Send(Broker, RequestTask.AddPublishingServer, "http://two.example.com");

            // Removes the two added servers and keeps only the policy server.
            Assert.Equal(ResponseCode.Success, Send(Broker, RequestTask.RemoveAllPublishingServers).ResponseCode);

            Assert.Equal(new object[] { "Policy" }, RunScript("Get-AppvPublishingServer").Select(s => s.Properties["Name"].Value));
        }

        [Fact]
        public void PublishPackagedApplicationsAtLogonWritesAndDeletesTheRunValue()
        {
            const string runValue = "Obrotro Publish Packaged Applications At Logon";
            // The ids field is two GUIDs joined by CRLF, the third colon-separated part of the
            // body "flag:subscription:ids".
            const string ids = "6f1c1d48-94a3-4f47-9f0e-1b8c2a3d4e5f\r\n0b6f7c1e-2d3a-4b5c-8d9e-0f1a2b3c4d5e";
            string subscription = "subscription-" + Guid.NewGuid().ToString("N");
            try
            {
                // True writes a Run value that starts galretiaAppVLauncher.exe, from the
                // assembly's folder, with -PublishAtLogon, and stores the ids as a value named by
                // the subscription.
                Assert.Equal(ResponseCode.Success, Send(Broker, RequestTask.PublishPackagedApplicationsAtLogon, "true:" + subscription + ":" + ids).ResponseCode);
                using (var run = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                using (var published = Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\PackagedApplicationPublishing\PublishAtLogon"))
                {
                    string launcher = Path.Combine(Path.GetDirectoryName(typeof(MiteTo).Assembly.Location), "galretiaAppVLauncher.exe");
                    Assert.Equal("\"" + launcher + "\" -PublishAtLogon", run.GetValue(runValue));
                    // The CRLF-separated ids are read back as a string array, one id per element.
                    Assert.Equal(ids.Split(new[] { "\r\n" }, StringSplitOptions.None), (string[])published.GetValue(subscription));
                }

                // False with an empty ids field deletes the Run value.
                Assert.Equal(ResponseCode.Success, Send(Broker, RequestTask.PublishPackagedApplicationsAtLogon, "false:" + subscription + ":").ResponseCode);
                using (var run = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    Assert.Null(run.GetValue(runValue));
                }

                // Three refusals: only two fields, a flag that is not a boolean, and an id that is
                // not a GUID.
                AssertError(Send(Broker, RequestTask.PublishPackagedApplicationsAtLogon, "true:" + subscription), "exactly 3 arguments");
                AssertError(Send(Broker, RequestTask.PublishPackagedApplicationsAtLogon, "yes:" + subscription + ":"), "boolean value");
                AssertError(Send(Broker, RequestTask.PublishPackagedApplicationsAtLogon, "true:" + subscription + ":not-a-guid"), "is invalid");
            }
            finally
            {
                // Opened writable; DeleteValue with false does not throw if the value is absent,
                // and the finally clause runs even after a failed assertion.
                using (var published = Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\PackagedApplicationPublishing\PublishAtLogon", true))
                {
                    published.DeleteValue(subscription, false);
                }
            }
        }

        [Fact]
        public void ConfigureAppVSharedContentModeSetsTheClientsMode()
        {
            Runspace runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();

            // Called directly rather than over a pipe; the PowerShell output it returns is
            // checked.
            var answer = CommonAdminFunctions.ConfigureAppVSharedContentMode(ref runspace, true);

            Assert.Equal(true, answer.Single().Properties["Value"].Value);
            // The setting is persisted in the client's Configuration.json under the state folder.
            Assert.Contains("\"Value\": true", File.ReadAllText(Path.Combine(StateFolder, "state", "AppvClient", "Configuration.json")));
        }
    }

    /// <summary>
    /// Does not derive from ServiceTest, because it starts the service in a separate host process.
    /// </summary>
    public class ServiceHostTests
    {
        [Fact]
        public void MonoServiceStartsTheServiceAndSigtermStopsIt()
        {
            string folder = Path.GetDirectoryName(typeof(MiteTo).Assembly.Location);
            // A unique lock file; the test reads the host's process id from it to send the signal.
            string lockFile = Path.Combine(Path.GetTempPath(), "miteto-" + Guid.NewGuid().ToString("N") + ".lock");
            // --no-daemon keeps the started process as the host, so WaitForExit observes its end.
            using (var host = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + lockFile + " " + Path.Combine(folder, "MiteTo.exe")) { UseShellExecute = false }))
            {
                try
                {
                    // An answer on both pipes shows that start-up has finished.
                    foreach (var pipeName in new[] { "galretiaAppVSeviceBrokerAgentPipe", "galretiaAppVSeviceUserPipe" })
                    {
                        using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                        {
                            pipe.Connect(30000);
                            Assert.NotNull(ServiceBrokerProtocolHelper.SendRequest(new Request { RequestTask = RequestTask.NeverRun, MessageBody = string.Empty }, pipe));
                        }
                    }

                    // The same short pause ServiceTest.Dispose takes before stopping the service.
                    System.Threading.Thread.Sleep(200);
                    Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();

                    // SIGTERM must make the host exit within 30 seconds.
                    Assert.True(host.WaitForExit(30000));
                }
                finally
                {
                    // Kills a host that is still running so a failed test leaves no process
                    // behind; the lock file is deleted in every case.
                    if (!host.HasExited)
                    {
                        host.Kill();
                    }

                    File.Delete(lockFile);
                }
            }
        }
    }
}
