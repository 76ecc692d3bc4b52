/*
 * Copies a file or folder into every user profile folder under %SYSTEMDRIVE%\Users that holds an
 * NTUSER.DAT, as a Windows Installer custom action. Its three settings arrive in CustomActionData,
 * split on '|'. A wrong count or a missing source returns Failure. Folder sources go through
 * CopyFilesRecursively, which mirrors files and subfolders. Per-file copy errors are ignored in
 * both paths, so the remaining files and profiles are still processed.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using System.IO;
using System.Text.RegularExpressions;

namespace CopyToUserProfile
{
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult CopyToUserProfile(Session session)
        {
            session.Log("Begin CopyToUserProfile");

            string data = session.CustomActionData.ToString();

            // Expects exactly "source=...|destination=...|replace=..." in that order, since each
            // element is matched against a fixed keyword by position.
            string[] dataelements = data.Split('|');
            if (dataelements.Length == 3)
            {
                // The keyword is matched without regard to case and the text after it is taken,
                // e.g. "Source=C:\Data\Cfg" splits into "" and "C:\Data\Cfg", so [1] is the path.
                string source = Regex.Split(dataelements[0], "source=", RegexOptions.IgnoreCase)[1];
                string destination = Regex.Split(dataelements[1], "destination=", RegexOptions.IgnoreCase)[1];
                string replace = Regex.Split(dataelements[2], "replace=", RegexOptions.IgnoreCase)[1];

                if (source != null && destination != null && replace != null)
                {
                    session.Log(source + "  " + destination + " " + replace);

                    // Yields the profile root, e.g. "C:\Users\".
                    string usersdir = Environment.ExpandEnvironmentVariables(@"%SYSTEMDRIVE%\Users\");

                    foreach (string dirname in Directory.GetDirectories(usersdir))
                    {
                        DirectoryInfo targetDir = new DirectoryInfo(dirname);

                        // A folder counts as a profile only if it holds an NTUSER.DAT, and these
                        // listed names are skipped even when they do; comparisons ignore case.
                        if (!String.Equals(targetDir.Name, "newuser", StringComparison.OrdinalIgnoreCase)
                            && !String.Equals(targetDir.Name, "all users", StringComparison.OrdinalIgnoreCase)
                            && !String.Equals(targetDir.Name, "default user.original", StringComparison.OrdinalIgnoreCase)
                            && !String.Equals(targetDir.Name, "localservice", StringComparison.OrdinalIgnoreCase)
                            && !String.Equals(targetDir.Name, "networkservice", StringComparison.OrdinalIgnoreCase)
                            && File.Exists(Path.Combine(Path.Combine(usersdir, targetDir.Name), @"NTUSER.DAT")))
                        {
                            session.Log(targetDir.Name);

                            // The source check repeats for each profile but gives the same answer,
                            // so a missing source fails at the first qualifying profile before
                            // anything is copied; with no qualifying profile the action returns
                            // Success without checking.
                            if (File.Exists(source))
                            {
                                FileInfo sourceFile = new FileInfo(source);
                                string targetSubDir = Path.Combine(targetDir.FullName, destination);
                                if (!Directory.Exists(targetSubDir))
                                {
                                    Directory.CreateDirectory(targetSubDir);
                                }
                                try
                                {
                                    // Convert.ToBoolean accepts "true"/"false" in any case; with
                                    // false, an existing target makes File.Copy throw, which is
                                    // caught, leaving the old file in place.
                                    File.Copy(source, Path.Combine(Path.Combine(targetDir.FullName, destination), sourceFile.Name), Convert.ToBoolean(replace));
                                }
                                catch { }
                            }
                            else if (Directory.Exists(source))
                            {
                                DirectoryInfo sourceFolder = new DirectoryInfo(source);

                                string targetSubDir = Path.Combine(targetDir.FullName, destination);
                                if (!Directory.Exists(targetSubDir))
                                {
                                    Directory.CreateDirectory(targetSubDir);
                                }
                                // The source folder's own name is appended, so source
                                // "C:\Data\Cfg" with destination "App" lands in
                                // "<profile>\App\Cfg".
                                DirectoryInfo destinationFolder = new DirectoryInfo(Path.Combine(Path.Combine(targetDir.FullName, destination), sourceFolder.Name));
                                // Here Convert.ToBoolean is outside any try, so a replace value
                                // other than true/false throws out of the custom action.
                                CopyFilesRecursively(sourceFolder, destinationFolder, Convert.ToBoolean(replace));
                            }
                            else
                            {
                                session.Log("Source does not exist");
                                return ActionResult.Failure;
                            }
                        }
                    }
                }
                else
                {
                    session.Log("Parameters could not be parsed");
                    return ActionResult.Failure;
                }
            }
            else
            {
                session.Log("Incorrect number of parameters " + data);
                return ActionResult.Failure;
            }

            session.Log("End CopyToUserProfile");

            return ActionResult.Success;
        }

        /// <summary>
        /// Copies the files at this level, then recurses into each subfolder with a matching target
        /// path, so the tree shape is mirrored.
        /// </summary>
        public static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target, bool replace)
        {
            foreach (string filename in Directory.GetFiles(source.FullName))
            {
                string destinationFilename = Path.GetFileName(filename);
                string destinationFile = Path.Combine(target.FullName, destinationFilename);

                try
                {
                    // The target is created only when a file is about to be copied, so source
                    // folders with no files anywhere below them produce no target folder.
                    if (!Directory.Exists(target.FullName))
                    {
                        Directory.CreateDirectory(target.FullName);
                    }

                    File.Copy(filename, destinationFile, replace);
                }
                catch { }
            }

            // Listing errors here are not caught and propagate to the caller.
            foreach (string subdirname in Directory.GetDirectories(source.FullName))
            {
                string destinationSubdirname = Path.GetFileName(subdirname);
                string destinationSubdir = Path.Combine(target.FullName, destinationSubdirname);
                CopyFilesRecursively(new DirectoryInfo(subdirname), new DirectoryInfo(destinationSubdir), replace);
            }

        }
    }
}
