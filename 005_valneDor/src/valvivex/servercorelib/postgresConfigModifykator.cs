/*
 * Produces PostgreSQL settings for the server install: logging, port and listen-address values are
 * written as cgmserver.conf in the data directory, and postgresql.conf in that same directory gets
 * an include line for it unless the line is already there. UpdatePostgresConfiguration drives
 * these steps in that order, using the root path and port given to the constructor. A pg_ctl
 * service-registration routine works from the same root. Each step traces its entry and exit
 * through a BooleanSwitch.
 */
#region NameSpaces

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Text;


#endregion NameSpaces

namespace valvivex.servercorelib
{
    public class postgresConfigModifykator
    {
        #region Members

        private const string CGMSERVER_CONF_FILENAME = "cgmserver.conf";
        private const string VALVIVEX_POSTGRES_SERVICE_NAME = "valvivex.postgres";
        private const int VALVIVEX_POSTGRES_WAIT_STARTPENDING_TIMEOUT_MS = 3000;
        private const int VALVIVEX_POSTGRES_WAIT_TIMEOUT = 120000;
        private const int MAX_PRESERVED_LOGFILE_AGE_DAYS = 7;
        private const string POSTGRESQL_CONF_FILENAME = "postgresql.conf";
        private const int RETRY_START_POSTGRES_SERVICE_TIMEOUT_MS = 300;
        private const int START_POSTGRES_SERVICE_MAX_RETRY_COUNT = 5;

        /// <summary>
        /// The switch is named after the lowercased class name and has the default value "1", so
        /// tracing is on unless application configuration turns it off.
        /// </summary>
        private static BooleanSwitch ssIntf = new BooleanSwitch(typeof (postgresConfigModifykator).Name.ToLowerInvariant(),
                                                                "Protokoluje rozhranni " +
                                                                typeof (postgresConfigModifykator).ToString(), "1");

        /// <summary>
        /// Install root; the logs directory, pg_ctl and data\pgsql are all resolved under it.
        /// </summary>
        private string cgmserverpath;
        /// <summary>
        /// Port text written verbatim as the port setting, without validation.
        /// </summary>
        private string port;


        #endregion Members

        public postgresConfigModifykator(string cgmserverPath,string postgresPort)
        {
            System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled,
                                                 String.Format("[{0}]|+PostgresControl|{1}|{2}", ssIntf.DisplayName,
                                                               System.DateTime.Now.ToString("o"), cgmserverPath));
            cgmserverpath = cgmserverPath;
            port = postgresPort;            
            System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled,
                                                 String.Format("[{0}]|-PostgresControl|{1}|{2}", ssIntf.DisplayName,
                                                               System.DateTime.Now.ToString("o"), cgmserverPath));
        }


        #region Private Methods


        /// <summary>
        /// Registers the data directory as a Windows service through pg_ctl register. If pg_ctl.exe
        /// isn't found under the root, it returns without doing anything. A non-zero exit code
        /// raises an ApplicationException carrying that code.
        /// </summary>
        private void RegisterService()
        {
            System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled,
                String.Format("[{0}]|PatchPgPass saved|{1}", ssIntf.DisplayName, System.DateTime.Now.ToString("o")));

            string pgCtlPath = Path.Combine(cgmserverpath, @"bin\pgsql\bin\pg_ctl.exe");

            string postgressDataPath = GeneratePostgressDataPath();
            if (File.Exists(pgCtlPath))
            {
                // The service name given here must match VALVIVEX_POSTGRES_SERVICE_NAME.
                string arguments = string.Format(@"register -N valvivex.postgres -D ""{0}""", postgressDataPath);
                ProcessStartInfo psi = new ProcessStartInfo(pgCtlPath);

                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardError = true;
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                psi.Arguments = arguments;

                System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled,
                    string.Format("[{0}]|starting pg_ctl|{1}|{2}|{3}", ssIntf.DisplayName,
                    DateTime.Now.ToString("o"), psi.FileName, psi.Arguments));

                Process proc = System.Diagnostics.Process.Start(psi);

                System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled,
                    string.Format("[{0}]|controller started - waiting for exit|{1}", ssIntf.DisplayName,
                    DateTime.Now.ToString("o")));

                // Blocks until pg_ctl exits so that its exit code can be read.
                proc.WaitForExit();

                System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled,
                    string.Format("[{0}]|controller finished|{1}|{2}", ssIntf.DisplayName,
                    DateTime.Now.ToString("o"), proc.ExitCode));

                StringBuilder sbOutput = new StringBuilder();

                System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled,
                    string.Format("[{0}]|process output|{1}|{2}", ssIntf.DisplayName,
                    DateTime.Now.ToString("o"), sbOutput));

                if (proc.ExitCode == 0)
                {
                    System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled,
                        string.Format("[{0}]|pg_ctl finished succesfuly|{1}", ssIntf.DisplayName, DateTime.Now.ToString("o")));
                }
                else
                {
                    System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled,
                          string.Format("[{0}]|pg_ctl FAILED|{1}|{2}", ssIntf.DisplayName,
                          DateTime.Now.ToString("o"), proc.ExitCode));

                    throw new ApplicationException(string.Format("Selhalo spuštění databáze postgres. Error code:{0}", proc.ExitCode));
                }
            }
        }


        /// <summary>
        /// akualizuje konfiguraci pri instalaci ... funkce, ktera je volana ve SETUP custom akci
        /// </summary>
        /// <param name="postgressDataPath">umisteni datoveho adresare postgres</param>
        public void UpdatePostgresConfiguration(string postgressDataPath)
        {
            // Becomes "7d" as log_rotation_age.
            const int MaxPreservedLogFileAgeDays = 7;

            string logsDir=Path.Combine(cgmserverpath,"logs");            



            Dictionary<string, string> postgresParams = GeneratePostgresParameters(logsDir, MaxPreservedLogFileAgeDays,port);


            // cgmserver.conf is written before the include is added, so by the time
            // postgresql.conf names the file, it already exists.
            CreateCgmserverConfFile(postgressDataPath, postgresParams);


            // Works on the data directory passed in, not on a path derived from the root.
            PatchPostgresqlConfIfNeeded(postgressDataPath);
        }

        private string GeneratePostgressDataPath()
        {
            // For root C:\srv this gives C:\srv\data\pgsql.
            string postgressDataDirPath = Path.Combine(cgmserverpath, @"data");
            string postgressDataPath = Path.Combine(postgressDataDirPath, "pgsql");
            return postgressDataPath;
        }


        private void PatchPostgresqlConfIfNeeded(string postgressDataPath)
        {
            System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled,
                                                 String.Format("[{0}]|+PatchPostgresqlConfIfNeeded|{1}|{2}",
                                                               ssIntf.DisplayName,
                                                               System.DateTime.Now.ToString("o"), postgressDataPath));


            string postgresqlConfPath = Path.Combine(postgressDataPath, POSTGRESQL_CONF_FILENAME);

            // Makes the patch idempotent: repeated installs find the include line already present
            // and add no second copy.
            bool patchIsNeeded = IsPatchPostgresqlConfNeeded(postgresqlConfPath);
            if (patchIsNeeded == true)
            {
                PatchPostgresqlConf(postgresqlConfPath);
            }

            System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled,
                                                 String.Format("[{0}]|-PatchPostgresqlConfIfNeeded|{1}|{2}",
                                                               ssIntf.DisplayName,
                                                               System.DateTime.Now.ToString("o"), postgressDataPath));
        }

        private static bool IsPatchPostgresqlConfNeeded(string postgresqlConfPath)
        {
            System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled,
                                                 String.Format("[{0}]|+IsPatchPostgresqlConfNeeded|{1}|{2}",
                                                               ssIntf.DisplayName,
                                                               System.DateTime.Now.ToString("o"), postgresqlConfPath));


            // Starts true and turns false only when a line, trimmed and compared
            // case-insensitively, equals the include line. "  INCLUDE 'cgmserver.conf'" counts,
            // but "#include 'cgmserver.conf'" does not. OpenText throws if the file is missing.
            bool result = true;

            StreamReader streamReader = File.OpenText(postgresqlConfPath);
            try
            {
                string include_file_line = GeneratePostgresqlConfIncludeLine();
                string currentLine;
                while ((currentLine = streamReader.ReadLine()) != null)
                {
                    if (String.Compare(currentLine.Trim(), include_file_line, true) == 0)
                    {
                        result = false;
                        break;
                    }
                }
            }
            finally
            {
                streamReader.Close();
            }

            System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled,
                                                 String.Format("[{0}]|-IsPatchPostgresqlConfNeeded|{1}|{2}|{3}",
                                                               ssIntf.DisplayName,
                                                               System.DateTime.Now.ToString("o"), postgresqlConfPath, result));
            return result;
        }

        private void PatchPostgresqlConf(string postgresqlConfPath)
        {
            System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled,
                                                 String.Format("[{0}]|+PatchPostgresqlConf|{1}|{2}", ssIntf.DisplayName,
                                                               System.DateTime.Now.ToString("o"), postgresqlConfPath));
            // AppendText adds the line at the end. In PostgreSQL a setting read later overrides an
            // earlier one, so values from cgmserver.conf take precedence over the same settings
            // appearing earlier in postgresql.conf.
            StreamWriter streamWriter = File.AppendText(postgresqlConfPath);
            try
            {
                string include_file_line = GeneratePostgresqlConfIncludeLine();
                streamWriter.WriteLine(include_file_line);
            }
            finally
            {
                streamWriter.Close();
            }

            System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled,
                                                 String.Format("[{0}]|-PatchPostgresqlConf|{1}|{2}", ssIntf.DisplayName,
                                                               System.DateTime.Now.ToString("o"), postgresqlConfPath));
        }


        /// <summary>
        /// Generuje konfiguracni direktivu pro include donastaveneho souboru.
        /// </summary>
        private static string GeneratePostgresqlConfIncludeLine()
        {
            // Produces include 'cgmserver.conf'. PostgreSQL resolves a relative include against
            // the directory of the including file, which is why cgmserver.conf is written next to
            // postgresql.conf.
            string include_file_line = string.Format("include '{0}'", CGMSERVER_CONF_FILENAME);
            return include_file_line;
        }


        private static void CreateCgmserverConfFile(string postgressDataPath,
                                                    Dictionary<string, string> requestedConfParameters)
        {
            System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled,
                                                 String.Format("[{0}]|+CreateCgmserverConfFile|{1}|{2}",
                                                               ssIntf.DisplayName, System.DateTime.Now.ToString("o"),
                                                               postgressDataPath));


            // CreateText replaces any earlier cgmserver.conf, so each run overwrites the settings
            // rather than adding to them. Each pair is written as key='value', for example
            // port='12379'.
            string cgmserverConfFilePath = Path.Combine(postgressDataPath, CGMSERVER_CONF_FILENAME);
            StreamWriter sw = File.CreateText(cgmserverConfFilePath);
            try
            {
                foreach (KeyValuePair<string, string> kvp in requestedConfParameters)
                {
                    sw.WriteLine(String.Format("{0}='{1}'", kvp.Key, kvp.Value));
                }
            }
            finally
            {
                sw.Close();
            }
            System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled,
                                                 String.Format("[{0}]|-CreateCgmserverConfFile|{1}", ssIntf.DisplayName,
                                                               System.DateTime.Now.ToString("o")));
        }

        /// <summary>
        /// Generuje konfiguracni parametry pro univerzalni konfiguracni soubor postgresu.
        /// </summary>
        /// <param name="logsDir">logovaci adresar</param>
        /// <param name="logRotateDays">po kolika dnech se log pfujme</param>
        private static Dictionary<string, string> GeneratePostgresParameters(string logsDir, int logRotateDays,string port)
        {
            // PostgreSQL configuration values accept forward slashes, so C:\srv\logs becomes
            // C:/srv/logs.
            string logDir = logsDir.Replace(@"\", "/");
            string logRotationAge = string.Format("{0}d", logRotateDays);

            // Dictionary.Add throws on a repeated key; each key here is added exactly once.
            Dictionary<string, string> requestedConfParameters = new Dictionary<string, string>();
            requestedConfParameters.Add("log_directory", logDir);
            requestedConfParameters.Add("log_rotation_age", logRotationAge);
            requestedConfParameters.Add("log_min_messages", "info");
            requestedConfParameters.Add("log_min_error_statement", "info");
            requestedConfParameters.Add("log_min_duration_statement", "1s");
            requestedConfParameters.Add("log_hostname", "off");

            requestedConfParameters.Add("port", port);
            // Connections are accepted only on the IPv4 loopback address.
            requestedConfParameters.Add("listen_addresses", "127.0.0.1");
            requestedConfParameters.Add("logging_collector", "on");
            // PostgreSQL expands the % escapes from the log file's creation time, giving one file
            // name per rotation or start.
            requestedConfParameters.Add("log_filename", "postgresql-%Y-%m-%d_%H%M%S.log");
            requestedConfParameters.Add("log_line_prefix", "%m %c %l %x %v %u %a %d %p %i %e ");
            requestedConfParameters.Add("log_error_verbosity", "default");
            requestedConfParameters.Add("log_destination", "stderr");
            return requestedConfParameters;
        }

        #endregion
    }
}
