/*
 * Exercises package discovery on the broker pipe. A StartPackageDiscovery request carries a JSON
 * InitiatePackageDiscovery message that names a root and the kinds of package to look for, and
 * repeated ReportDiscoveryProgress requests return JSON reports until a final status arrives. Each
 * test builds a share folder, links a UNC-style name to it with ln, and fills it with App-V zips,
 * MSIX and VHDX zips and FlexApp shell scripts. The tests then check package names, ids,
 * gzip-and-base64 manifests and icons, the splitting of oversize packages, and the error messages
 * for bad requests. Dispose removes the link and the folder before the base class stops the
 * service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Obrotro.VirtApp.Vda.Common;
using Xunit;

namespace Obrotro.Service.Tests
{
    public class PackageDiscoveryTests : ServiceTest
    {
        /// <summary>
        /// The folder inside the VHDX that holds the App Attach package; discovery reports that
        /// package under this folder name, not the file name.
        /// </summary>
        private const string AppAttachFolder = "Contoso.Notes_1.0.0.0_x64__8wekyb3d8bbwe";
        /// <summary>
        /// A unique name for each test instance, so the links and folders of different tests never
        /// collide.
        /// </summary>
        private readonly string shareName = "fileserver-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// The file share's stand-in: the folder &lt;share&gt;/packages in the working directory, which the UNC name links to
        /// (a program started from it is named by a path whose backslashes Mono turns into slashes).
        /// </summary>
        private string Share => Path.Combine(Environment.CurrentDirectory, shareName, "packages");

        /// <summary>
        /// The DiscoveryRoot handed to the service. On Linux, backslashes are ordinary name
        /// characters, so this whole string names one symlink in the working directory, which
        /// MakeShare creates and Dispose deletes.
        /// </summary>
        private string UncRoot => @"\\" + shareName + @"\packages";

        /// <summary>
        /// Creates the share with a "nested" subfolder for the recursion checks, then the symlink.
        /// The link target is relative, so it resolves against the working directory where the link
        /// itself lives. Waiting for ln to exit ensures the link exists before any request is sent.
        /// </summary>
        private string MakeShare()
        {
            Directory.CreateDirectory(Path.Combine(Share, "nested"));
            Process.Start("ln", "-s " + shareName + "/packages '" + UncRoot + "'").WaitForExit();
            return Share;
        }

        /// <summary>
        /// MSIX and App Attach discovery are always requested, and the other three flags default to
        /// true. Tests also rewrite the CommandName in this message to check validation.
        /// </summary>
        private static string StartMessage(Guid id, string root, bool recurse = true, bool appV = true, bool flexApp = true) =>
            new JObject { ["CommandName"] = "InitiatePackageDiscovery", ["DiscoveryId"] = id, ["DiscoveryRoot"] = root, ["Recurse"] = recurse, ["DiscoverAppV"] = appV, ["DiscoverMsix"] = true, ["DiscoverAppAttach"] = true, ["DiscoverFlexApp"] = flexApp }.ToString();

        private static string ReportMessage(Guid id) => new JObject { ["CommandName"] = "DiscoveryReport", ["DiscoveryId"] = id }.ToString();

        /// <summary>
        /// Reports until the discovery ends; gives every report.
        /// </summary>
        private static List<JObject> ReportUntilDone(Guid id)
        {
            var reports = new List<JObject>();
            var watch = Stopwatch.StartNew();
            do
            {
                var response = Send(Broker, RequestTask.ReportDiscoveryProgress, ReportMessage(id));
                Assert.Equal(ResponseCode.Custom, response.ResponseCode);
                reports.Add(JObject.Parse(response.MessageBody));
                System.Threading.Thread.Sleep(300);
            }
            while (!new[] { "Success", "Failed", "NothingFound" }.Contains((string)reports.Last()["Status"]) && watch.Elapsed < TimeSpan.FromMinutes(2));
            return reports;
        }

        /// <summary>
        /// Reverses the service's encoding of manifests and icons: base64 text of gzip data, read
        /// back as text through StreamReader's default UTF-8.
        /// </summary>
        private static string Unzip(string base64)
        {
            using (var zip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress))
            using (var reader = new StreamReader(zip))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// File.Delete removes the symlink itself, not its target, and does nothing if the link is
        /// absent. The folder is deleted only if MakeShare ran.
        /// </summary>
        public override void Dispose()
        {
            File.Delete(UncRoot);
            if (Directory.Exists(Path.Combine(Environment.CurrentDirectory, shareName)))
            {
                Directory.Delete(Path.Combine(Environment.CurrentDirectory, shareName), true);
            }

            base.Dispose();
        }

        [Fact]
        public void StartPackageDiscoveryFindsEachKindOfPackageOnTheShare()
        {
            string share = MakeShare();
            Guid packageId = Guid.NewGuid();
            MakeAppVPackage(share, "Editor", packageId, Guid.NewGuid(), "Edit", "Print");
            var logo = new Dictionary<string, byte[]> { ["Assets/logo.png"] = Encoding.UTF8.GetBytes("logo") };
            // One manifest serves both the MSIX and the App Attach package; the package Logo and
            // the application's Square44x44Logo both name the zip entry Assets/logo.png.
            const string appxManifest = "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\" xmlns:uap=\"http://schemas.microsoft.com/appx/manifest/uap/windows10\"><Identity Name=\"Contoso.Notes\" Version=\"1.0.0.0\" /><Properties><Logo>Assets\\logo.png</Logo></Properties><Applications><Application Id=\"Notes\"><uap:VisualElements Square44x44Logo=\"Assets\\logo.png\" /></Application></Applications></Package>";
            // Placed in "nested", so it is found only when Recurse is true.
            WriteZip(Path.Combine(share, "nested", "notes.msix"), logo, "AppxManifest.xml", appxManifest);
            // The VHDX is written as a zip whose entries all sit under AppAttachFolder.
            WriteZip(Path.Combine(share, "notes.vhdx"), logo.ToDictionary(f => AppAttachFolder + "/" + f.Key, f => f.Value), AppAttachFolder + "/AppxManifest.xml", appxManifest);
            // The FlexApp package is a shell script; the service runs it so that $2 is the
            // extraction folder, and the script writes manifest.xml and two icons there.
            File.WriteAllText(Path.Combine(share, "calc.exe"), "#!/bin/sh\n# A FlexApp package: extracts itself with --extract <folder> --skipdisk --mapicons\nmkdir -p \"$2\"\necho '<Package><Properties><Logo>logo.ico</Logo></Properties><Applications><Application Id=\"Calc\"><VisualElements Logo=\"calc.ico\" /></Application></Applications></Package>' > \"$2/manifest.xml\"\necho logo > \"$2/logo.ico\"\necho calc > \"$2/calc.ico\"\n");
            // The executable bit lets the service start the script.
            Process.Start("chmod", "+x '" + Path.Combine(share, "calc.exe") + "'").WaitForExit();
            Guid id = Guid.NewGuid();

            var started = JObject.Parse(Send(Broker, RequestTask.StartPackageDiscovery, StartMessage(id, UncRoot)).MessageBody);
            var reports = ReportUntilDone(id);

            Assert.Equal(id, (Guid)started["DiscoveryId"]);
            // Four packages are expected: App-V, MSIX, VHDX and FlexApp.
            Assert.Equal(4, (int)started["ExpectedPackageCount"]);
            Assert.Equal("Success", (string)reports.Last()["Status"]);
            Assert.Equal(100, (int)reports.Last()["PercentComplete"]);
            // Packages may arrive spread over several reports, so all reports are merged and keyed
            // by name; a duplicate name would make ToDictionary throw.
            var packages = reports.SelectMany(r => r["Packages"]).ToDictionary(p => (string)p["Name"]);
            // Ordinal order puts "Contoso…" (uppercase C) before "Editor.appv", and the lowercase
            // names after both.
            Assert.Equal(new[] { AppAttachFolder, "Editor.appv", "calc.exe", "notes.msix" }, packages.Keys.OrderBy(k => k, StringComparer.Ordinal));
            var editor = packages["Editor.appv"];
            Assert.Equal(packageId, (Guid)editor["PackageGuid"]);
            Assert.Equal("1.2.3.4", (string)editor["Version"]);
            // AppIds joins the application ids with commas, in manifest order.
            Assert.Equal("Edit,Print", (string)editor["AppIds"]);
            Assert.EndsWith("Editor.appv", (string)editor["PackageUrl"]);
            Assert.Contains("<DisplayName>Editor</DisplayName>", Unzip((string)editor["CompressedManifestXml"]));
            // CompressedIcons is keyed by application id, and each entry decompresses to the bytes
            // MakeAppVPackage wrote.
            Assert.Equal("icon of Print", Unzip((string)editor["CompressedIcons"]["Print"]));
            Assert.Equal("logo", Unzip((string)packages["notes.msix"]["CompressedIcons"]["Logo"]));
            Assert.Equal("Notes", (string)packages[AppAttachFolder]["AppIds"]);
            // The trailing newline comes from echo in the script; the key "Calc" is the
            // Application Id whose VisualElements Logo is calc.ico.
            Assert.Equal("calc\n", Unzip((string)packages["calc.exe"]["CompressedIcons"]["Calc"]));
            // Discovery leaves the VHDX image detached once it is done.
            Assert.Equal(false, RunScript("Get-DiskImage -ImagePath '" + Path.Combine(share, "notes.vhdx") + "'").Single().Properties["Attached"].Value);
            // After a discovery has ended, one more report request is answered with a "no more
            // data" message.
            Assert.Contains("no more data", (string)JObject.Parse(Send(Broker, RequestTask.ReportDiscoveryProgress, ReportMessage(id)).MessageBody)["Message"]);

            Guid onlySome = Guid.NewGuid();
            // A new id, with no recursion and with App-V and FlexApp off: the MSIX is skipped
            // because it is nested, leaving only the top-level VHDX.
            Send(Broker, RequestTask.StartPackageDiscovery, StartMessage(onlySome, UncRoot, recurse: false, appV: false, flexApp: false));
            Assert.Equal(new[] { AppAttachFolder }, ReportUntilDone(onlySome).SelectMany(r => r["Packages"]).Select(p => (string)p["Name"]));
        }

        /// <summary>
        /// Builds a manifest with one icon path per app id, fresh package and version ids on every
        /// call, and no DisplayName.
        /// </summary>
        private static string IconsManifest(string[] appIds) =>
            "<Package xmlns:appv=\"http://schemas.microsoft.com/appv/2010/manifest\"><Identity Version=\"1.0\" appv:PackageId=\"" + Guid.NewGuid() + "\" appv:VersionId=\"" + Guid.NewGuid() + "\" /><Applications>"
            + string.Concat(appIds.Select(a => "<Application Id=\"" + a + "\"><appv:VisualElements><appv:Icon>Icons/" + a + ".ico</appv:Icon></appv:VisualElements></Application>")) + "</Applications></Package>";

        [Fact]
        public void OversizePackagesArriveSplitOverSeveralReports()
        {
            string share = MakeShare();
            // A fixed seed makes every run produce the same random bytes.
            var random = new Random(1);
            string[] appIds = { "One", "Two", "Three" };
            // Random bytes barely compress, so each 450000-byte icon encodes to at least 600000
            // base64 characters (450000 × 4 / 3). No two icons fit under the 1000000 limit
            // together, which is why three parts are expected.
            WriteZip(Path.Combine(share, "Big.appv"), appIds.ToDictionary(a => "Icons/" + a + ".ico", a => { var icon = new byte[450000]; random.NextBytes(icon); return icon; }), "AppxManifest.xml", IconsManifest(appIds));

            // A package of exactly the largest size a report may hold is not split and is reported whole.
            string exactManifest = IconsManifest(new[] { "One" });
            // The icon's encoded size is the limit minus the encoded manifest, so the two add up
            // to the 1000000 asserted for Exact.appv.
            int iconSize = 1000000 - Convert.ToBase64String(PackageDiscovery.DataCompressor.Zip(exactManifest)).Length;
            var noise = new byte[iconSize];
            random.NextBytes(noise);
            // Random bytes do not compress: start just below the target by GZip's overhead, then grow a byte at a time.
            byte[] exactIcon = noise.Take(iconSize * 3 / 4).ToArray();
            // Corrects the first guess by gzip's overhead plus 10 bytes, giving 2L − Z − 10. For
            // example, with L = 300000 raw bytes zipping to Z = 300090, the next length is 299900,
            // just under the target.
            exactIcon = noise.Take(2 * exactIcon.Length - PackageDiscovery.DataCompressor.Zip(exactIcon).Length - 10).ToArray();
            // Then grows one byte at a time until the encoded length reaches iconSize.
            while (Convert.ToBase64String(PackageDiscovery.DataCompressor.Zip(exactIcon)).Length < iconSize)
            {
                exactIcon = noise.Take(exactIcon.Length + 1).ToArray();
            }

            WriteZip(Path.Combine(share, "Exact.appv"), new Dictionary<string, byte[]> { ["Icons/One.ico"] = exactIcon }, "AppxManifest.xml", exactManifest);
            Guid id = Guid.NewGuid();

            Send(Broker, RequestTask.StartPackageDiscovery, StartMessage(id, UncRoot));
            var reported = ReportUntilDone(id).SelectMany(r => r["Packages"]).ToList();
            var parts = reported.Where(p => (string)p["Name"] == "Big.appv").ToList();

            // A package exactly at the limit is reported as a single entry.
            Assert.Equal(1000000, (int)reported.Single(p => (string)p["Name"] == "Exact.appv")["CompressedDataSize"]);
            // OversizePart counts up from 0, and More is false only on the last part.
            Assert.Equal(new[] { 0, 1, 2 }, parts.Select(p => (int)p["OversizePart"]));
            Assert.Equal(new[] { true, true, false }, parts.Select(p => (bool)p["More"]));
            // The parts' icon names together must equal the three app ids, so each icon travels in
            // exactly one part.
            Assert.Equal(appIds.OrderBy(a => a), parts.SelectMany(p => ((JObject)p["CompressedIcons"]).Properties().Select(i => i.Name)).OrderBy(a => a));
            Assert.All(parts, p => Assert.True((int)p["CompressedDataSize"] <= 1000000));
        }

        [Fact]
        public void ADiscoveryWhoseLastPackageFailsAfterTheOthersWereReportedEndsSuccess()
        {
            string share = MakeShare();
            MakeAppVPackage(share, "Editor", Guid.NewGuid(), Guid.NewGuid(), "Edit");
            // This script sleeps 4 seconds and exits with code 3 without extracting anything, so
            // it fails well after the App-V package has been reported.
            File.WriteAllText(Path.Combine(share, "tool.exe"), "#!/bin/sh\n# A FlexApp package that fails: extracts nothing\nsleep 4\nexit 3\n");
            Process.Start("chmod", "+x '" + Path.Combine(share, "tool.exe") + "'").WaitForExit();
            Guid id = Guid.NewGuid();

            Send(Broker, RequestTask.StartPackageDiscovery, StartMessage(id, UncRoot));
            var reports = ReportUntilDone(id);

            // The App-V package arrives in an InProgress report, before the discovery ends.
            Assert.Equal("InProgress", (string)reports.First(r => r["Packages"].Any())["Status"]);
            Assert.Equal(new[] { "Editor.appv" }, reports.SelectMany(r => r["Packages"]).Select(p => (string)p["Name"]));
            // One failed package does not fail the discovery: the final status is Success, with a
            // message about the packages.
            Assert.Equal("Success", (string)reports.Last()["Status"]);
            Assert.Contains("One ore more packages", (string)reports.Last()["Message"]);
        }

        [Fact]
        public void StartPackageDiscoveryRefusesBadMessagesAndFailsForAMissingRoot()
        {
            Guid id = Guid.NewGuid();
            // The same id is reused throughout, because refused requests start no discovery, as
            // the next report request shows. A local folder is refused as a root.
            AssertError(Send(Broker, RequestTask.StartPackageDiscovery, StartMessage(id, StateFolder)), "must be a valid http(s), unc or network mapped path");
            AssertError(Send(Broker, RequestTask.StartPackageDiscovery, StartMessage(id, UncRoot).Replace("InitiatePackageDiscovery", "DiscoveryReport")), "is not valid for starting a package discovery session");
            AssertError(Send(Broker, RequestTask.ReportDiscoveryProgress, ReportMessage(id)), "is not running a discovery");

            // MakeShare was not called, so the root is missing. The start is answered without an
            // error code, but its body carries status Failed.
            var started = JObject.Parse(Send(Broker, RequestTask.StartPackageDiscovery, StartMessage(id, UncRoot)).MessageBody);
            Assert.Equal("Failed", (string)started["Status"]);
            Assert.Contains("Could not access the discovery root directory", (string)started["Message"]);
            // After that failed start, the id still counts as running a discovery, so a second
            // start with it is refused.
            AssertError(Send(Broker, RequestTask.StartPackageDiscovery, StartMessage(id, UncRoot)), "is already running a discovery");
            AssertError(Send(Broker, RequestTask.ReportDiscoveryProgress, ReportMessage(id).Replace("DiscoveryReport", "InitiatePackageDiscovery")), "is not valid for reporting");
        }
    }
}
