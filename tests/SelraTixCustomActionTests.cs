/*
 * Drives the SelraTix Install and Uninstall custom actions with a pnputil executable copied from
 * the test output's Data folder and three sample INF files. Each test then checks the resulting
 * DriverStore folder or the message logged for a failure. xUnit makes a new instance per test, so
 * each test builds a fresh root, and Dispose removes it after putting back the old current
 * directory.
 */
using Microsoft.Deployment.WindowsInstaller;
using SelraTix.CustomActions;
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace CustomActions.Tests
{
    // Runs pnputil's stand-in from a folder laid out as the code's path C:\Windows\system32\pnputil.exe
    // needs under Mono, and keeps that folder as the current directory while a test runs.
    public class SelraTixCustomActionTests : IDisposable
    {
        /// <summary>
        /// Saved before the constructor changes the current directory, so Dispose can restore it.
        /// </summary>
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly StringWriter log = new StringWriter();

        public SelraTixCustomActionTests()
        {
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            // A folder literally named C: under root, so the Windows path resolves here once root
            // is the current directory.
            Directory.CreateDirectory(Path.Combine(root, "C:", "Windows", "system32"));
            string pnputil = Path.Combine(root, "C:", "Windows", "system32", "pnputil.exe");
            File.Copy(Path.Combine(data, "pnputil"), pnputil);
            // MONO_IOMAP turns the backslashes of a managed path into folders, so libc makes this name.
            link(pnputil, root + "/C:\\Windows\\system32\\pnputil.exe");

            // signed.inf points at a catalog copied from Data, unsigned.inf at a plain text file,
            // and nocatalog.inf names none, one for each failure message below.
            Directory.CreateDirectory(Path.Combine(root, "drivers"));
            WriteInf("signed.inf", "CatalogFile=signed.cat");
            File.Copy(Path.Combine(data, "signed.cat"), Path.Combine(root, "drivers", "signed.cat"));
            WriteInf("unsigned.inf", "CatalogFile=unsigned.cat");
            File.WriteAllText(Path.Combine(root, "drivers", "unsigned.cat"), "not signed");
            WriteInf("nocatalog.inf", "");

            // Done last, after the setup above has used absolute paths; the tests then expect
            // DriverStore to appear under root.
            Directory.SetCurrentDirectory(root);
        }

        /// <summary>
        /// libc's link makes a hard link, so both names share one file.
        /// </summary>
        [DllImport("libc")]
        private static extern int link(string existingPath, string newPath);

        public void Dispose()
        {
            // Leaves root before deleting it, so the process is not left in a deleted folder.
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(root, true);
        }

        private void WriteInf(string name, string catalogLine)
        {
            // A minimal INF: a [Version] section with a Signature and the given line,
            // CRLF-separated; an empty catalogLine leaves a blank line.
            File.WriteAllText(Path.Combine(root, "drivers", name), "[Version]\r\nSignature=\"$WINDOWS NT$\"\r\n" + catalogLine + "\r\n");
        }

        private string Driver(string name)
        {
            // Driver("") returns root\drivers with no trailing separator, which the {0}/name
            // patterns of the theory complete.
            return Path.Combine(root, "drivers", name);
        }

        [Fact]
        public void InstallAddsSignedDriver()
        {
            Assert.Equal(ActionResult.Success, CustomAction.Install(new Session(Driver("signed.inf"), log)));
            // The test expects the installed INF to be copied to DriverStore\oem0 under the
            // current directory.
            Assert.True(File.Exists(Path.Combine(root, "DriverStore", "oem0", "signed.inf")));
        }

        [Fact]
        public void UninstallRemovesDriver()
        {
            Assert.Equal(ActionResult.Success, CustomAction.Install(new Session(Driver("signed.inf"), log)));

            Assert.Equal(ActionResult.Success, CustomAction.Uninstall(new Session(Driver("signed.inf"), log)));
            // After uninstall the DriverStore folder must still exist but hold nothing.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "DriverStore")));
        }

        [Theory]
        [InlineData("Install", "", "List of drivers to install is not set.")]
        [InlineData("Install", "{0}/missing.inf", "Driver file does not exist: ")]
        [InlineData("Install", "{0}/nocatalog.inf", "Catalog file not found in INF: ")]
        [InlineData("Install", "{0}/unsigned.inf", "is not digitally signed.")]
        [InlineData("Install", "true|{0}/signed.inf", "Certificate chain could not be validated; certificate not imported.")]
        [InlineData("Uninstall", "{0}/signed.inf", "with exit code: 2")]
        public void FailsWithItsMessage(string entry, string drivers, string message)
        {
            // For "{0}/missing.inf" this gives root/drivers/missing.inf; the empty case leaves the
            // data empty, which Install must report as no driver list.
            string data = string.Format(drivers, Driver(""));
            var session = new Session(data, log);

            // The Uninstall case runs on a fresh root where nothing was installed, and expects
            // pnputil's exit code 2 in the log.
            Assert.Equal(ActionResult.Failure, entry == "Install" ? CustomAction.Install(session) : CustomAction.Uninstall(session));
            Assert.Contains(message, log.ToString());
        }
    }
}
