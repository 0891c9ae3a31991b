/*
 * Picks a run mode and returns an exit code. When started interactively, it reads command-line
 * switches to run the service until a message box is dismissed, install or uninstall it, or show
 * usage. When started by the service control manager, it hands a Service to ServiceBase.Run. In
 * interactive mode, failures are shown as a message built from the whole exception chain and
 * returned as an HRESULT exit code. The quiet switch hides the result boxes.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ERepositoryServerService
{
    static class Program
    {
        static int Main(params string[] args)
        {
            // UserInteractive is false under the service control manager, so that launch takes the
            // else branch and runs as a real service.
            if (Environment.UserInteractive)
            {
                try
                {
                    var showUsageMessage = false;
                    if (args != null)
                    {
                        // Each pattern is case-insensitive, trims surrounding whitespace and
                        // accepts either '/' or '-' with the letter or the word, so "/D" and "
                        // -debug " both match. Debug is checked first and wins over all other
                        // switches.
                        if (Array.Exists(args, X => Regex.IsMatch(X, "(?i)^\\s*[/-]d(ebug)?\\s*$")))
                        {
                            var service = new Service();
                            // Initialize opens the web service host before the modal box appears.
                            // The box blocks this thread, so the service keeps serving until OK is
                            // clicked and Uninitialize runs.
                            service.Initialize();
                            MessageBox.Show(@"eRepository service is running. Click OK to stop the service.", "Information",
                                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                            service.Uninitialize();
                        }
                        else
                        {
                            var quiet = false;
                            // Quiet is looked for on its own, so it can sit before or after -i or
                            // -u.
                            if (Array.Exists(args, X => Regex.IsMatch(X, "(?i)^\\s*[/-]q(uiet)?\\s*$")))
                            {
                                quiet = true;
                            }
                            try
                            {
                                // Install is tested before uninstall, so passing both only
                                // installs. The pattern accepts "i", "instal" and "install".
                                if (Array.Exists(args, X => Regex.IsMatch(X, "(?i)^\\s*[/-]i(nstall?)?\\s*$")))
                                {
                                    Installer.InstallService();
                                    if (!quiet)
                                    {
                                        MessageBox.Show("Service was successfuly installed.", "Information",
                                                        MessageBoxButtons.OK,
                                                        MessageBoxIcon.Information);
                                    }
                                }
                                else if (Array.Exists(args, X => Regex.IsMatch(X, "(?i)^\\s*[/-]u(ninstall?)?\\s*$")))
                                {
                                    Installer.UninstallService();
                                    if (!quiet)
                                    {
                                        MessageBox.Show("Service was successfuly uninstalled.", "Information",
                                                        MessageBoxButtons.OK,
                                                        MessageBoxIcon.Information);
                                    }
                                }
                                else
                                {
                                    // With no recognised action, for example an empty argument
                                    // array, the code ends here. Quiet returns a fixed failure
                                    // code without any box; otherwise it falls through to the
                                    // usage text.
                                    if (quiet)
                                    {
                                        return unchecked((int) 0x80070057);
                                    }
                                    showUsageMessage = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                if (!quiet)
                                {
                                    MessageBox.Show(GetExceptionMessage(ex), "Error",
                                                    MessageBoxButtons.OK,
                                                    MessageBoxIcon.Error);
                                }
                                // The exception is turned into an HRESULT and used as the exit
                                // code, so a quiet caller can still see that the operation failed.
                                return Marshal.GetHRForException(ex);
                            }
                        }
                    }
                    else
                    {
                        // A null argument array shows usage, the same as arguments with no
                        // recognised switch.
                        showUsageMessage = true;
                    }

                    if (showUsageMessage)
                    {
                        MessageBox.Show("Usage:\r\n" +
                                        "\t-d[ebug]\r\n" +
                                        "\t     Runs as a windows program\r\n" +
                                        "\r\n" +
                                        "\t-i[nstal]\r\n" +
                                        "\t     Installs the service\r\n" +
                                        "\r\n" +
                                        "\t-u[ninstal]\r\n" +
                                        "\t     Uninstalls the service\r\n" +
                                        "\r\n" +
                                        "\t-q[uiet]\r\n" +
                                        "\t     Doesn't show (un)instal result message\r\n" +
                                        "\r\n"
                            , "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(GetExceptionMessage(ex), "Error",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                    // This outer handler catches failures from debug mode and from the message
                    // boxes themselves. It reports them the same way as install errors.
                    return Marshal.GetHRForException(ex);
                }
            }
            else
            {
                var servicesToRun = new ServiceBase[]
                                    {
                                        new Service()
                                    };
                // Run blocks until the service is stopped, then execution falls through to return
                // 0.
                ServiceBase.Run(servicesToRun);
            }

            return unchecked((int) 0);
        }

        static string GetExceptionMessage(Exception ex)
        {
            var result = new StringBuilder();

            // Walks the InnerException chain from outer to inner, so an outer "A" wrapping "B"
            // gives "A ---> B".
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (result.Length > 0)
                {
                    result.Append(" ---> ");
                }
                result.Append(current.Message);
            }

            return result.ToString();
        }
    }
}
