/*
 * Runs as a Windows Installer custom action that changes the working directory stored in an
 * existing shortcut file. It reads both values from the session's CustomActionData, opens the
 * shortcut through the WSH shortcut interface, sets WorkingDirectory and saves it. Parse and COM
 * errors are logged and returned as Failure.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Text.RegularExpressions;

namespace FixShortcutWokingDirectory
{
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult FixShortcutWokingDirectory(Session session)
        {
            session.Log("Begin FixShortcutWokingDirectory");

            try
            {
                string customActionData = session.CustomActionData.ToString();
                string[] customActionDatas = customActionData.Split('|');
                // Needs exactly two pipe-separated parts, e.g.
                // "path=C:\a.lnk|workingDirectory=C:\app".
                if (customActionDatas.Length == 2)
                {
                    // Taking index 1 keeps the text after the key; a part without the key splits
                    // into one element, so indexing throws and the catch returns Failure.
                    string path = Regex.Split(customActionDatas[0], "path=", RegexOptions.IgnoreCase)[1];
                    string workingDirectory = Regex.Split(customActionDatas[1], "workingDirectory=", RegexOptions.IgnoreCase)[1];

                    if (IsNotEmpty(path) && IsNotEmpty(workingDirectory))
                    {
                        // A missing shortcut file is skipped and still ends in Success.
                        if (System.IO.File.Exists(path))
                        {
                            var shell = new IWshRuntimeLibrary.WshShell();
                            var shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(path);

                            shortcut.WorkingDirectory = workingDirectory;
                            shortcut.Save();
                        }
                    }
                    else
                    {
                        session.Log("Parameters could not be parsed.");
                        return ActionResult.Failure;
                    }
                }
                else
                {
                    session.Log($"Incorrect number of parameters {customActionData}");
                    return ActionResult.Failure;
                }
            }
            catch (Exception ex)
            {
                session.Log($"Error occured in FixShortcutWokingDirectory: {ex.Message}");
                return ActionResult.Failure;
            }

            session.Log("End FixShortcutWokingDirectory");
            return ActionResult.Success;
        }

        public static bool IsNotEmpty(string stringValue)
        {
            // Whitespace-only text counts as not empty.
            return stringValue != null && stringValue != string.Empty;
        }
    }
}
