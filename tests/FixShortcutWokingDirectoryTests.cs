/*
 * Tests the FixShortcutWokingDirectory custom action on a shell link written byte by byte. The
 * whole file after the fix is compared with one built directly with the wanted working directory.
 * Malformed data must fail, and a path with no file must succeed without creating one.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CustomActions.Tests
{
    public class FixShortcutWokingDirectoryTests : IDisposable
    {
        /// <summary>
        /// Each instance gets its own random .lnk path; File.Delete does not throw when the file is
        /// absent, as in the missing-shortcut test.
        /// </summary>
        private readonly string lnk = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".lnk");

        public void Dispose()
        {
            File.Delete(lnk);
        }

        private static ActionResult Fix(string data)
        {
            // The log goes to a throwaway writer because these tests check only the result and the
            // file.
            return FixShortcutWokingDirectory.CustomActions.FixShortcutWokingDirectory(new Session(data, new StringWriter()));
        }

        // A Unicode shell link (MS-SHLLINK) with an IDList, NAME_STRING, an optional WORKING_DIR,
        // COMMAND_LINE_ARGUMENTS and an empty ExtraData block.
        private static byte[] Link(string workingDirectory)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(0x4C);
            writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            // Flags: 0x1 IDList, 0x4 name, 0x20 arguments and 0x80 Unicode, plus 0x10 only when a
            // working directory is given.
            writer.Write(0x1u | 0x4u | 0x20u | 0x80u | (workingDirectory == null ? 0u : 0x10u));
            // Pads the header to its 0x4C (76) bytes: 4 size + 16 CLSID + 4 flags = 24 bytes
            // written so far, so 52 zero bytes follow.
            writer.Write(new byte[0x4C - 24]);
            byte[] idList = { 0x05, 0x00, 0x2F, 0x43, 0x3A, 0x00, 0x00 };
            writer.Write((ushort)idList.Length);
            writer.Write(idList);
            // Where drops a null working directory, leaving NAME_STRING then
            // COMMAND_LINE_ARGUMENTS in the order the format requires.
            foreach (string text in new[] { "Selra", workingDirectory, "--start" }.Where(text => text != null))
            {
                // The count is in characters, not bytes: "Selra" writes 5, then 10 bytes of
                // UTF-16.
                writer.Write((ushort)text.Length);
                writer.Write(Encoding.Unicode.GetBytes(text));
            }
            // Writes an int 0, four zero bytes that end the ExtraData.
            writer.Write(0);
            return stream.ToArray();
        }

        [Fact]
        public void SetsWorkingDirectoryAndKeepsTheRestOfTheShortcut()
        {
            File.WriteAllBytes(lnk, Link(null));

            Assert.Equal(ActionResult.Success, Fix($"path={lnk}|workingDirectory=C:\\Program Files\\Selra"));
            // Byte equality proves the action set flag 0x10 and inserted the directory between
            // name and arguments while leaving every other byte as it was.
            Assert.Equal(Link("C:\\Program Files\\Selra"), File.ReadAllBytes(lnk));
        }

        /// <summary>
        /// The three cases lack the working directory piece, lack the path= key, and give an empty
        /// directory.
        /// </summary>
        [Theory]
        [InlineData("path=C:\\a.lnk")]
        [InlineData("C:\\a.lnk|workingDirectory=C:\\app")]
        [InlineData("path=C:\\a.lnk|workingDirectory=")]
        public void MalformedDataFails(string data)
        {
            Assert.Equal(ActionResult.Failure, Fix(data));
        }

        [Fact]
        public void MissingShortcutIsSkipped()
        {
            Assert.Equal(ActionResult.Success, Fix($"path={lnk}|workingDirectory=C:\\app"));
            Assert.False(File.Exists(lnk));
        }
    }
}
