/*
 * Runs the CopyToUserProfile custom action against a fake profile tree under a random temp folder.
 * It checks which profiles receive the copy, how the replace flag treats an existing file, and
 * which bad inputs fail with which log line. xUnit builds a new instance for each test, so every
 * test gets its own tree, which Dispose deletes.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using Xunit;

namespace CustomActions.Tests
{
    public class CopyToUserProfileTests : IDisposable
    {
        /// <summary>
        /// A random name per instance keeps tests from sharing or colliding in the temp folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string users;
        /// <summary>
        /// Collects every message the action logs through Session.Log; the failure test searches it
        /// for text.
        /// </summary>
        private readonly StringWriter log = new StringWriter();

        public CopyToUserProfileTests()
        {
            users = Path.Combine(root, "Users");
            // Three profiles carry an NTUSER.DAT file, yet the first test expects alice and bob to
            // get copies but not All Users.
            foreach (string profile in new[] { "alice", "bob", "All Users" })
            {
                Directory.CreateDirectory(Path.Combine(users, profile));
                File.WriteAllText(Path.Combine(users, profile, "NTUSER.DAT"), "");
            }
            // guest has no NTUSER.DAT, and the first test expects it to be left without an AppData
            // folder.
            Directory.CreateDirectory(Path.Combine(users, "guest"));
            Directory.CreateDirectory(Path.Combine(root, "source", "folder", "sub"));
            File.WriteAllText(Path.Combine(root, "source", "app.ini"), "new");
            File.WriteAllText(Path.Combine(root, "source", "folder", "sub", "data.txt"), "data");
            // Points SYSTEMDRIVE at root so that root\Users plays the machine's profile folder;
            // the setting applies to the whole process.
            Environment.SetEnvironmentVariable("SYSTEMDRIVE", root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private ActionResult Copy(string source, string replace = "true")
        {
            // Builds the three pieces the action splits on '|': for app.ini the source becomes
            // root\source\app.ini, and the destination is relative to each profile, as Target
            // shows.
            string data = $"source={Path.Combine(root, "source", source)}|destination=AppData\\Roaming\\Selra|replace={replace}";
            return CopyToUserProfile.CustomActions.CopyToUserProfile(new Session(data, log));
        }

        private string Target(string profile, params string[] path)
        {
            // With no path pieces, Path.Combine() gives an empty string that the outer Combine
            // skips, so Target("alice") is the Selra folder itself, which the replace test
            // creates.
            return Path.Combine(users, profile, "AppData", "Roaming", "Selra", Path.Combine(path));
        }

        [Fact]
        public void CopiesFileAndFolderIntoEveryRealProfile()
        {
            Assert.Equal(ActionResult.Success, Copy("app.ini"));
            // A folder source is expected to be copied with its subfolders, so sub\data.txt must
            // arrive too.
            Assert.Equal(ActionResult.Success, Copy("folder"));

            foreach (string profile in new[] { "alice", "bob" })
            {
                Assert.Equal("new", File.ReadAllText(Target(profile, "app.ini")));
                Assert.Equal("data", File.ReadAllText(Target(profile, "folder", "sub", "data.txt")));
            }
            Assert.False(Directory.Exists(Path.Combine(users, "All Users", "AppData")));
            Assert.False(Directory.Exists(Path.Combine(users, "guest", "AppData")));
        }

        [Fact]
        public void ReplaceDecidesWhetherAnExistingFileIsOverwritten()
        {
            // Only alice starts with an old app.ini, so one call shows both a kept file and a
            // newly created one.
            Directory.CreateDirectory(Target("alice"));
            File.WriteAllText(Target("alice", "app.ini"), "old");

            // With replace=false alice keeps "old", while bob, who had no file, still gets "new".
            Assert.Equal(ActionResult.Success, Copy("app.ini", "false"));
            Assert.Equal("old", File.ReadAllText(Target("alice", "app.ini")));
            Assert.Equal("new", File.ReadAllText(Target("bob", "app.ini")));

            // A second run with replace=true overwrites alice's file.
            Assert.Equal(ActionResult.Success, Copy("app.ini", "true"));
            Assert.Equal("new", File.ReadAllText(Target("alice", "app.ini")));
        }

        [Fact]
        public void MissingSourceOrWrongPieceCountFails()
        {
            // root\source\missing.ini does not exist, so the action fails and logs why.
            Assert.Equal(ActionResult.Failure, Copy("missing.ini"));
            Assert.Contains("Source does not exist", log.ToString());

            // Two pieces instead of three; the expected message repeats the raw data after the
            // error text.
            var session = new Session("source=a.ini|destination=AppData", log);
            Assert.Equal(ActionResult.Failure, CopyToUserProfile.CustomActions.CopyToUserProfile(session));
            Assert.Contains("Incorrect number of parameters source=a.ini|destination=AppData", log.ToString());
        }
    }
}
