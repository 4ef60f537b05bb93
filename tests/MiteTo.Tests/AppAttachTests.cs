/*
 * Drives the app attach request tasks over the broker and user pipes against a disk image written
 * to the test's state folder, and checks each outcome with PowerShell queries. Request bodies hold
 * the image path and the package folder name separated by a semicolon.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrotro.VirtApp.Vda.Common;
using Xunit;

namespace Obrotro.Service.Tests
{
    public class AppAttachTests : ServiceTest
    {
        private const string PackageFolder = "Contoso.Notes_1.0.0.0_x64__8wekyb3d8bbwe";

        /// <summary>
        /// A disk image (the stand-in's: a zip file with the .vhdx name) holding one MSIX package folder.
        /// </summary>
        private string MakeDiskImage()
        {
            string image = Path.Combine(StateFolder, "notes.vhdx");
            // The manifest sits inside a folder named after the package's full name, which is the
            // folder the requests name.
            WriteZip(image, new Dictionary<string, byte[]>(), PackageFolder + "/AppxManifest.xml",
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\"><Identity Name=\"Contoso.Notes\" Publisher=\"CN=Contoso\" Version=\"1.0.0.0\" /></Package>");
            return image;
        }

        [Fact]
        public void MountApplicationMountsTheDiskImageOnBothPipes()
        {
            string image = MakeDiskImage();

            Assert.Equal(ResponseCode.Success, Send(Broker, RequestTask.MountApplication, image + ";" + PackageFolder).ResponseCode);
            // The disk image query confirms that the broker's mount really attached the image.
            Assert.Equal(true, RunScript("Get-DiskImage -ImagePath '" + image + "'").Single().Properties["Attached"].Value);
            // Mounting the same, already attached image through the user pipe succeeds as well.
            Assert.Equal(ResponseCode.Success, Send(User, RequestTask.MountApplication, image + ";" + PackageFolder).ResponseCode);

            AssertError(Send(User, RequestTask.MountApplication, Path.Combine(StateFolder, "missing.vhdx") + ";" + PackageFolder), "could not be mounted");
            string notAnImage = Path.Combine(StateFolder, "notes.txt.vhdx");
            File.WriteAllText(notAnImage, "not a disk image");
            AssertError(Send(User, RequestTask.MountApplication, notAnImage + ";" + PackageFolder), "could not be mounted");
            AssertError(Send(Broker, RequestTask.MountApplication, notAnImage + ";" + PackageFolder), "could not be mounted");
            // Mounting a file that is not a valid image fails on both pipes, and the failed
            // attempt leaves the file detached.
            Assert.Equal(false, RunScript("Get-DiskImage -ImagePath '" + notAnImage + "'").Single().Properties["Attached"].Value);
            // Without the ";package folder" part, the body is refused as bad start details before
            // any mount happens.
            AssertError(Send(Broker, RequestTask.MountApplication, image), "start details");
        }

        [Fact]
        public void StageMsixPackageStagesThePackageFromTheMountedImage()
        {
            string image = MakeDiskImage();

            Assert.Equal(ResponseCode.Success, Send(User, RequestTask.StageMsixPackage, image + ";" + PackageFolder).ResponseCode);
            Assert.Equal(PackageFolder, RunScript("Get-AppxPackage -AllUsers").Single().Properties["PackageFullName"].Value);

            // A package folder that the image does not contain is reported as not staged.
            AssertError(Send(Broker, RequestTask.StageMsixPackage, image + ";Other.Package_1.0.0.0_x64__8wekyb3d8bbwe"), "was not staged");
        }

        [Fact]
        public void RegisterMsixPackageRegistersTheStagedPackageForTheUserOnly()
        {
            string image = MakeDiskImage();
            Send(Broker, RequestTask.StageMsixPackage, image + ";" + PackageFolder);
            // Staging through the broker registers nothing for the current user, since
            // Get-AppxPackage without -AllUsers returns nothing.
            Assert.Empty(RunScript("Get-AppxPackage"));

            Assert.Equal(ResponseCode.Success, Send(User, RequestTask.RegisterMsixPackage, image + ";" + PackageFolder).ResponseCode);
            Assert.Equal("Contoso.Notes", RunScript("Get-AppxPackage").Single().Properties["Name"].Value);

            // The broker pipe does not know RegisterMsixPackage; only the user pipe handles it.
            AssertError(Send(Broker, RequestTask.RegisterMsixPackage, image + ";" + PackageFolder), "Unknown message");
            AssertError(Send(User, RequestTask.RegisterMsixPackage, image + ";Other.Package_1.0.0.0_x64__8wekyb3d8bbwe"), "Error occured");
        }
    }
}
