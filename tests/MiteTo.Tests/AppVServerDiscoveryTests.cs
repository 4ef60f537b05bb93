/*
 * Exercises the two-step App-V server discovery over the broker pipe. PrepareAppVServerDiscovery
 * returns a session's RSA public key, and the start message carries the password encrypted with
 * that key. ReportDiscoveryProgress is then polled until the session reports Success. The server
 * is described by files in the state folder, named by the MITETO_APPV_SERVER environment variable,
 * so each test can vary its registry keys, its packages and the credential it accepts.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Obrotro.VirtApp.Vda.Common;
using Xunit;

namespace Obrotro.Service.Tests
{
    public class AppVServerDiscoveryTests : ServiceTest
    {
        private readonly Guid packageId = Guid.NewGuid();
        /// <summary>
        /// Both packages share the same version id; the report's ids are checked against the
        /// enabled package's ids.
        /// </summary>
        private readonly Guid versionId = Guid.NewGuid();

        /// <summary>
        /// The App-V server's stand-in folder: its registry keys, one enabled package with applications and entitlements,
        /// one disabled, and the credential it accepts.
        /// </summary>
        private void MakeServer(bool managementService = true)
        {
            string server = Path.Combine(StateFolder, "server");
            // Registry keys are represented as folders under HKLM inside the server folder.
            // PublishingService always exists, while ManagementService exists only when the caller
            // asks for it.
            string keys = Path.Combine(server, "HKLM", "SOFTWARE", "Microsoft", "AppV", "Server");
            Directory.CreateDirectory(Path.Combine(keys, "PublishingService"));
            if (managementService)
            {
                Directory.CreateDirectory(Path.Combine(keys, "ManagementService"));
            }

            // The fourth semicolon-separated field of the start details is the package path, and
            // both packages use it as their PackageUrl.
            string url = MakeAppVPackage(Path.Combine(StateFolder, "content"), "Viewer", packageId, versionId, "View").Split(';')[3];
            // Builds one Packages.json entry with a single application, View, and two entitlement
            // groups.
            JObject Package(int id, string name, Guid guid, bool enabled) => new JObject
            {
                ["Id"] = id, ["Name"] = name, ["Description"] = "The " + name, ["PackageUrl"] = url, ["PackageGuid"] = guid, ["Enabled"] = enabled, ["VersionGuid"] = versionId, ["Version"] = "1.2.3.4",
                ["Applications"] = new JArray(new JObject { ["Id"] = 1, ["Name"] = "View", ["AppId"] = "View", ["Enabled"] = true, ["Description"] = "", ["Target"] = "view.exe" }),
                ["Entitlements"] = new JArray(new JObject { ["Id"] = 1, ["GroupName"] = @"CONTOSO\Readers" }, new JObject { ["Id"] = 2, ["GroupName"] = @"CONTOSO\Writers" })
            };
            // Only the first package is enabled, so discovery should expect exactly one package
            // and report exactly one.
            File.WriteAllText(Path.Combine(server, "Packages.json"), new JArray(Package(1, "Viewer", packageId, true), Package(2, "Retired", Guid.NewGuid(), false)).ToString());
            // The server accepts only this user name and the password "secret".
            File.WriteAllText(Path.Combine(server, "Credential.json"), new JObject { ["UserName"] = @"CONTOSO\admin", ["Password"] = "secret" }.ToString());
            Environment.SetEnvironmentVariable("MITETO_APPV_SERVER", server);
        }

        /// <summary>
        /// Sends the prepare request for the given id and parses the JSON body. The body holds
        /// DiscoveryId and a PublicKey with a base64 Modulus and Exponent.
        /// </summary>
        private static JObject Prepare(Guid id) =>
            JObject.Parse(Send(Broker, RequestTask.PrepareAppVServerDiscovery, new JObject { ["CommandName"] = "PrepareAppVServerDiscovery", ["DiscoveryId"] = id }.ToString()).MessageBody);

        /// <summary>
        /// The start message, with the password encrypted with the prepared session's public key.
        /// </summary>
        private static string StartMessage(JObject prepared, string password, string managementUrl = "http://localhost", string publishingUrl = "http://localhost:8080")
        {
            // Importing only the modulus and exponent is enough to encrypt. Passing true to
            // Encrypt selects OAEP padding, and the ciphertext is sent base64-encoded as Password.
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String((string)prepared["PublicKey"]["Modulus"]), Exponent = Convert.FromBase64String((string)prepared["PublicKey"]["Exponent"]) });
                return new JObject
                {
                    ["CommandName"] = "InitiateAppVServerDiscovery", ["DiscoveryId"] = prepared["DiscoveryId"], ["ManagementServerUrl"] = managementUrl, ["PublishingServerUrl"] = publishingUrl,
                    ["Credential"] = new JObject { ["Username"] = @"CONTOSO\admin", ["Password"] = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(password), true)) }
                }.ToString();
            }
        }

        [Fact]
        public void PrepareAppVServerDiscoveryAnswersWithThePublicKeyOnce()
        {
            Guid id = Guid.NewGuid();

            var prepared = Prepare(id);

            Assert.Equal(id, (Guid)prepared["DiscoveryId"]);
            // A 256-byte modulus means a 2048-bit key.
            Assert.Equal(256, Convert.FromBase64String((string)prepared["PublicKey"]["Modulus"]).Length);
            // Preparing the same id a second time is refused, because a session with that id
            // already exists.
            AssertError(Send(Broker, RequestTask.PrepareAppVServerDiscovery, new JObject { ["CommandName"] = "PrepareAppVServerDiscovery", ["DiscoveryId"] = id }.ToString()), "already running");
        }

        [Fact]
        public void StartAppVServerDiscoveryFindsTheServersEnabledPackages()
        {
            MakeServer();
            var prepared = Prepare(Guid.NewGuid());

            // A trailing slash after the publishing URL's port is accepted.
            var started = JObject.Parse(Send(Broker, RequestTask.StartAppVServerDiscovery, StartMessage(prepared, "secret", publishingUrl: "http://localhost:8080/")).MessageBody);
            var reports = new[] { JObject.Parse(Send(Broker, RequestTask.ReportDiscoveryProgress, new JObject { ["CommandName"] = "DiscoveryReport", ["DiscoveryId"] = prepared["DiscoveryId"] }.ToString()).MessageBody) }.ToList();
            // Polls up to 60 more times, 500 ms apart (about 30 seconds), and stops as soon as a
            // report says Success.
            for (int i = 0; i < 60 && (string)reports.Last()["Status"] != "Success"; i++)
            {
                System.Threading.Thread.Sleep(500);
                reports.Add(JObject.Parse(Send(Broker, RequestTask.ReportDiscoveryProgress, new JObject { ["CommandName"] = "DiscoveryReport", ["DiscoveryId"] = prepared["DiscoveryId"] }.ToString()).MessageBody));
            }

            Assert.Equal(1, (int)started["ExpectedPackageCount"]);
            Assert.Equal("Success", (string)reports.Last()["Status"]);
            // Packages are collected from every report, and Single proves that exactly one package
            // arrived in total, so the disabled one never appears.
            var package = reports.SelectMany(r => r["Packages"]).Single();
            Assert.Equal("Viewer", (string)package["Name"]);
            Assert.EndsWith("Viewer.appv", (string)package["PackageUrl"]);
            Assert.Equal(packageId, (Guid)package["PackageGuid"]);
            Assert.Equal(versionId, (Guid)package["VersionGuid"]);
            Assert.Equal("1.2.3.4", (string)package["Version"]);
            // List values are joined with commas: one app id gives "View", and two entitlement
            // groups give both names, comma-separated.
            Assert.Equal("View", (string)package["AppIds"]);
            Assert.Equal(@"CONTOSO\Readers,CONTOSO\Writers", (string)package["Entitlements"]);
            Assert.NotEmpty((string)package["CompressedManifestXml"]);
            // Compressed icons are keyed by application id.
            Assert.NotNull(package["CompressedIcons"]["View"]);
        }

        [Fact]
        public void StartAppVServerDiscoveryRefusesBadMessagesAndFailsOnTheServersRefusal()
        {
            // The ManagementService key is left out, which only the last case in this test relies
            // on.
            MakeServer(managementService: false);
            var prepared = Prepare(Guid.NewGuid());
            // DeepClone keeps the real public key but swaps in an id that was never prepared.
            var notPrepared = (JObject)prepared.DeepClone();
            notPrepared["DiscoveryId"] = Guid.NewGuid();

            AssertError(Send(Broker, RequestTask.StartAppVServerDiscovery, StartMessage(notPrepared, "secret")), "not running a discovery");
            // The management URL must not carry a port, not even the default 80, with or without a
            // trailing slash. The publishing URL, by contrast, must carry one.
            AssertError(Send(Broker, RequestTask.StartAppVServerDiscovery, StartMessage(prepared, "secret", managementUrl: "http://localhost:80")), "should not specify a port");
            AssertError(Send(Broker, RequestTask.StartAppVServerDiscovery, StartMessage(prepared, "secret", managementUrl: "http://localhost:80/")), "should not specify a port");
            AssertError(Send(Broker, RequestTask.StartAppVServerDiscovery, StartMessage(prepared, "secret", publishingUrl: "http://localhost")), "must specify a port");

            var notEncrypted = JObject.Parse(StartMessage(prepared, "secret"));
            // Plain text in base64 is not RSA output, so decryption fails. The reply is a Custom
            // response whose body is still a start result with Status Failed.
            notEncrypted["Credential"]["Password"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("secret"));
            var undecryptable = Send(Broker, RequestTask.StartAppVServerDiscovery, notEncrypted.ToString());
            Assert.Equal(ResponseCode.Custom, undecryptable.ResponseCode);
            Assert.Equal("Failed", (string)JObject.Parse(undecryptable.MessageBody)["Status"]);

            // A password that decrypts correctly but does not match the server's credential ends
            // in Failed, with the message checked below.
            var wrongPassword = JObject.Parse(Send(Broker, RequestTask.StartAppVServerDiscovery, StartMessage(prepared, "wrong")).MessageBody);
            Assert.Equal("Failed", (string)wrongPassword["Status"]);
            Assert.Contains("No hostname could be resolved", (string)wrongPassword["Message"]);

            // Uses a newly prepared session. The server was built without the ManagementService
            // key, so it is not recognized as a management server.
            var secondTry = Prepare(Guid.NewGuid());
            var noManagementService = JObject.Parse(Send(Broker, RequestTask.StartAppVServerDiscovery, StartMessage(secondTry, "secret")).MessageBody);
            Assert.Equal("Failed", (string)noManagementService["Status"]);
            Assert.Contains("not recognized as an App-V Management Server", (string)noManagementService["Message"]);
        }
    }
}
