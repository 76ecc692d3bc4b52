using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Deployment.WindowsInstaller;

namespace SelraTix.CustomActions
{
    public class CustomAction
    {
        private static readonly string SysnativePath = "C:\\Windows\\sysnative\\pnputil.exe";
        private static readonly string PnputilExePath = "C:\\Windows\\system32\\pnputil.exe";

        [CustomAction]
        public static ActionResult Install(Session session)
        {
            return Execute(session, "/add-driver", "/install");
        }

        [CustomAction]
        public static ActionResult Uninstall(Session session)
        {
            return Execute(session, "/delete-driver", "/uninstall /force", true);
        }

        /// <summary>
        /// Executes pnputil.exe to manage driver packages.
        /// </summary>
        /// <param name="session">The MSI installation session.</param>
        /// <param name="commandArgs">Command arguments passed to pnputil.exe.</param>
        /// <param name="appendArgs">Additional arguments to append.</param>
        /// <param name="isUninstall">Indicates if the action is uninstalling.</param>
        /// <returns>ActionResult.Success or ActionResult.Failure.</returns>
        private static ActionResult Execute(Session session, string commandArgs, string appendArgs, bool isUninstall = false)
        {
            string actionName = "MP_InstallDriver";
            bool containsWHQLDriver = false;
            if (isUninstall)
            {
                actionName = "MP_UninstallDriver";
            }
            session.Log("Begin " + actionName);

            // Determine the path to pnputil.exe based on OS architecture
            string pnputilPath;
            // The sysnative alias exists only for a 32-bit process on 64-bit Windows; going
            // through it reaches the 64-bit pnputil instead of the redirected 32-bit copy.
            if (File.Exists(SysnativePath))
            {
                pnputilPath = SysnativePath;
            }
            else
            {
                pnputilPath = PnputilExePath;
            }

            // CustomActionData is a '|'-separated list of INF paths and "true"/"false" flags, set
            // by the scheduling action because deferred actions cannot read properties directly.
            string driverList = session.CustomActionData.ToString();
            if (string.IsNullOrEmpty(driverList))
            {
                session.Log("List of drivers to install is not set.");
                return ActionResult.Failure;
            }

            // Split the driver list into individual driver paths
            string[] driversList = driverList.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            // Processing stops at the first failing driver; drivers already added stay added,
            // since no rollback is done here.
            foreach (string driverPath in driversList)
            {
                // A "true" entry sets the flag for every driver listed after it, and it stays set;
                // drivers listed before it are checked without certificate import. Example:
                // "a.inf|true|b.inf" imports only for b.inf.
                if ("true".Equals(driverPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Indicate that the driver package is a WHQL driver
                    containsWHQLDriver = true;
                    continue;
                }
                if ("false".Equals(driverPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Skip this entry if marked as false
                    continue;
                }

                session.Log("Processing driver: " + driverPath);
                // The INF must exist even when uninstalling, though only its file name is used there,
                // to find the published name that pnputil deletes.
                if (!File.Exists(driverPath))
                {
                    session.Log("Driver file does not exist: " + driverPath);
                    return ActionResult.Failure;
                }

                // Signature checks apply only to adding; removal goes straight to pnputil.
                if (!isUninstall)
                {
                    session.Log("Verifying catalog signature");
                    string catalogFilePath = GetCatalogFileValue(driverPath, session);
                    // GetCatalogFileValue returns null both when no CatalogFile entry exists and
                    // when the named file is missing, so this branch covers both cases.
                    if (string.IsNullOrEmpty(catalogFilePath))
                    {
                        session.Log("Catalog file not found in INF: " + driverPath);
                        return ActionResult.Failure;
                    }

                    if (!File.Exists(catalogFilePath))
                    {
                        session.Log("Catalog file does not exist: " + catalogFilePath);
                        return ActionResult.Failure;
                    }

                    // Verify digital signature of the catalog file
                    try
                    {
                        // Only the signer certificate of the catalog is read here; whether the
                        // signature chains to a trusted root is checked only on the import path.
                        X509Certificate2 signerCert = GetSignerCertificate(catalogFilePath);
                        if (signerCert == null)
                        {
                            session.Log($"The catalog file \"{catalogFilePath}\" is not digitally signed.");
                            return ActionResult.Failure;
                        }

                        // Import into Trusted Publishers happens only once a "true" entry has been
                        // seen, and only after the chain builds against the machine's roots; a
                        // signed catalog with an untrusted publisher and no flag still goes on to
                        // pnputil.
                        if (containsWHQLDriver && !IsCertificateTrusted(signerCert, session))
                        {
                            session.Log("Attempting to import driver certificate to trusted publishers.");
                            session.Log("Certificate Subject: " + signerCert.Subject);
                            session.Log("Certificate Issuer: " + signerCert.Issuer);

                            if (!IsCertificateChainValid(signerCert, session))
                            {
                                session.Log("Certificate chain could not be validated; certificate not imported.");
                                return ActionResult.Failure;
                            }

                            // Add certificate to Trusted Publishers store
                            X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
                            // ReadWrite on the LocalMachine store needs elevation, so this runs
                            // only in an elevated deferred action; a denied open ends up in the
                            // catch below.
                            store.Open(OpenFlags.ReadWrite);
                            store.Add(signerCert);
                            store.Close();
                            session.Log("Certificate successfully imported to Trusted Publishers.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from reading the signature or writing the store fails the
                        // whole action.
                        session.Log("Error: " + ex.Message);
                        return ActionResult.Failure;
                    }
                }

                // Construct arguments for pnputil.exe; a driver package is deleted by its published
                // oemNN.inf name, not by the path of the INF it was added from
                string driverName = isUninstall ? GetPublishedName(pnputilPath, driverPath) : driverPath;
                string arguments = $"{commandArgs} \"{driverName}\" {appendArgs}";
                session.Log("Executing process: pnputil.exe " + arguments);

                // Execute pnputil.exe and collect output
                int exitCode = RunProcess(pnputilPath, arguments, out StringBuilder outputBuilder);
                // Output is logged once the process has exited, so a hanging pnputil leaves
                // nothing in the log.
                if (outputBuilder.Length > 0)
                {
                    string output = outputBuilder.ToString();
                    if (!string.IsNullOrEmpty(output))
                    {
                        session.Log(output);
                    }
                }

                session.Log($"Finished executing process: pnputil.exe {arguments} with exit code: {exitCode}");
                // Any other nonzero exit code fails the action; 3010 (ERROR_SUCCESS_REBOOT_REQUIRED)
                // is pnputil's success with a pending reboot.
                if (exitCode != 0 && exitCode != 3010)
                {
                    return ActionResult.Failure;
                }
            }

            session.Log("End " + actionName);
            return ActionResult.Success;
        }

        /// <summary>
        /// Runs an external process and captures its output.
        /// </summary>
        /// <param name="executable">The executable to run.</param>
        /// <param name="arguments">The command-line arguments.</param>
        /// <param name="outputBuilder">Captured output from the process.</param>
        /// <returns>Exit code of the process.</returns>
        private static int RunProcess(string executable, string arguments, out StringBuilder outputBuilder)
        {
            StringBuilder localOutputBuilder = new StringBuilder();

            ProcessStartInfo processInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                Arguments = arguments,
                FileName = executable
            };

            // Stdout and stderr feed one builder, so the logged lines interleave in arrival order.
            Process exeProcess = new Process
            {
                StartInfo = processInfo,
                EnableRaisingEvents = true
            };

            // Capture standard output and error
            exeProcess.OutputDataReceived += (o, e) => ReadOutput(e, localOutputBuilder);
            exeProcess.ErrorDataReceived += (o, e) => ReadOutput(e, localOutputBuilder);

            exeProcess.Start();
            exeProcess.BeginOutputReadLine();
            exeProcess.BeginErrorReadLine();
            // WaitForExit with no timeout blocks until pnputil ends; after it returns, the
            // redirected streams have been read to the end, so the builder is complete.
            exeProcess.WaitForExit();
            exeProcess.CancelOutputRead();
            exeProcess.CancelErrorRead();

            outputBuilder = localOutputBuilder;
            using (exeProcess)
            {
                return exeProcess.ExitCode;
            }
        }

        /// <summary>
        /// Finds the published name (oemNN.inf) under which pnputil added the given INF.
        /// </summary>
        /// <param name="pnputilPath">The path to pnputil.exe.</param>
        /// <param name="infFilePath">Path to the .inf file that was added.</param>
        /// <returns>The published name, or the INF path itself when no added package has its name.</returns>
        private static string GetPublishedName(string pnputilPath, string infFilePath)
        {
            // Each package of /enum-drivers lists its published name and then its original INF name;
            // the labels are localized, so only the values after ':' are compared.
            string infFileName = Path.GetFileName(infFilePath);
            string publishedName = null;
            RunProcess(pnputilPath, "/enum-drivers", out StringBuilder outputBuilder);
            foreach (string line in outputBuilder.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                string value = line.Substring(line.IndexOf(':') + 1).Trim();
                if (publishedName != null && string.Equals(value, infFileName, StringComparison.OrdinalIgnoreCase))
                {
                    return publishedName;
                }
                if (value.StartsWith("oem", StringComparison.OrdinalIgnoreCase) && value.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
                {
                    publishedName = value;
                }
            }

            return infFilePath;
        }

        /// <summary>
        /// Reads output data from the process and appends it to the output builder.
        /// </summary>
        /// <param name="e">Data received event arguments.</param>
        /// <param name="outputBuilder">StringBuilder object to store output.</param>
        private static void ReadOutput(DataReceivedEventArgs e, StringBuilder outputBuilder)
        {
            // Null Data marks end of stream and is dropped along with blank lines. Stdout and
            // stderr arrive on different threads, so appends to the shared builder take its lock.
            string dataLine = e.Data;
            if (!string.IsNullOrEmpty(dataLine))
            {
                lock (outputBuilder)
                {
                    outputBuilder.Append(dataLine + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Retrieves the "CatalogFile" value from the Version section of the INF file.
        /// </summary>
        /// <param name="infFilePath">Path to the .inf file.</param>
        /// <param name="session">The MSI installation session.</param>
        /// <returns>Full path to the .cat file or null.</returns>
        private static string GetCatalogFileValue(string infFilePath, Session session)
        {
            // Read the .inf file line-by-line
            var isInVersionSection = false;
            var infDirectory = Path.GetDirectoryName(infFilePath);

            // Only the [Version] section is searched; a CatalogFile line in any other section is
            // ignored.
            foreach (var line in File.ReadLines(infFilePath))
            {
                var trimmedLine = line.Trim();

                // Skip empty lines and comments
                if (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine.StartsWith(";"))
                {
                    // OK: ignore
                }
                // Check if this is a section header
                else if (trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]"))
                {
                    // Update the flag
                    isInVersionSection = string.Equals(trimmedLine, "[Version]", StringComparison.OrdinalIgnoreCase);
                }
                // If we are in the [Version] section, see if the line has CatalogFile=
                else if (isInVersionSection && trimmedLine.StartsWith("CatalogFile", StringComparison.OrdinalIgnoreCase))
                {
                    // Format: "CatalogFile=filename.cat"
                    var segments = trimmedLine.Split(new[] { '=' }, 2);
                    if (segments.Length == 2)
                    {
                        // The value is resolved against the INF's folder, so "CatalogFile=drv.cat"
                        // beside C:\d\drv.inf gives C:\d\drv.cat. Quotes or a trailing ";" comment
                        // are kept and make the lookup miss.
                        var catalogFileName = segments[1].Trim();
                        // Return the full path to the .cat
                        var catalogFullPath = Path.Combine(infDirectory, catalogFileName);
                        if (File.Exists(catalogFullPath))
                        {
                            return catalogFullPath;
                        }
                    }
                }
            }

            session.Log($"Catalog file not found in INF: {infFilePath}");
            return null;
        }

        /// <summary>
        /// Retrieves and converts the digital signature of a file to an X509Certificate2 object.
        /// </summary>
        /// <param name="filePath">Path to the signed file.</param>
        /// <returns>X509Certificate2 object or null.</returns>
        private static X509Certificate2 GetSignerCertificate(string filePath)
        {
            try
            {
                // Extract the X509Certificate2 from the signed file
                X509Certificate cert = X509Certificate.CreateFromSignedFile(filePath);
                // CreateFromSignedFile throws CryptographicException for an unsigned file, which
                // is turned into null here.
                return new X509Certificate2(cert);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds and validates the certificate chain of the given certificate.
        /// </summary>
        /// <param name="cert">The X509 certificate to validate.</param>
        /// <param name="session">The MSI installation session.</param>
        /// <returns>True if the chain is valid; otherwise, false.</returns>
        private static bool IsCertificateChainValid(X509Certificate2 cert, Session session)
        {
            X509Chain chain = new X509Chain();
            // Build uses the default policy, including online revocation checking, so it can fail
            // on machines with no network access.
            bool isValid = chain.Build(cert);
            if (!isValid)
            {
                foreach (X509ChainStatus status in chain.ChainStatus)
                {
                    session.Log("Certificate chain status: " + status.Status + " " + status.StatusInformation);
                }
            }
            // Reset releases the chain's native state; the result is already captured.
            chain.Reset();
            return isValid;
        }

        /// <summary>
        /// Checks if the certificate is already trusted.
        /// </summary>
        /// <param name="cert">The X509 certificate to check.</param>
        /// <param name="session">The MSI installation session.</param>
        /// <returns>True if trusted; otherwise, false.</returns>
        private static bool IsCertificateTrusted(X509Certificate2 cert, Session session)
        {
            // Microsoft WHQL certificate is always trusted
            if (cert != null && cert.Subject != null &&
                ("CN=Microsoft Windows, O=Microsoft Corporation, L=Redmond, S=Washington, C=US".Equals(cert.Subject, StringComparison.OrdinalIgnoreCase) ||
                "CN=Microsoft Windows Hardware Compatibility Publisher, O=Microsoft Corporation, L=Redmond, S=Washington, C=US".Equals(cert.Subject, StringComparison.OrdinalIgnoreCase)))
            {
                session.Log("Certificate is signed with Microsoft WHQL certificate.");
                return true;
            }

            X509Store store = null;
            try
            {
                store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);

                // Check if the certificate exists in the Trusted Publishers store
                bool isTrusted = store.Certificates
                    .OfType<X509Certificate2>()
                    .Any(c => string.Equals(c.Thumbprint, cert.Thumbprint, StringComparison.OrdinalIgnoreCase));

                if (isTrusted)
                {
                    session.Log("Certificate is already in the Trusted Publishers store.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                session.Log("Failed to check Trusted Publishers store: " + ex.Message);
            }
            finally
            {
                store?.Close();
            }

            return false;
        }
    }
}
