/*
 * Windows Installer custom actions for a PostgreSQL-backed server install: stopping a running
 * cluster, replacing a directory in three steps with a backup, deleting files and directories, and
 * editing PostgreSQL configuration files. Actions that take input read it as one '|'-separated
 * string, which is the first key of CustomActionData, while CA_ISPOSTGRESDBCLUSTER and
 * CA_SetBinPathPostgre read and write session properties directly. CA_DelDirSafe moves a directory
 * aside to a backup, and CA_DelSafeRollback or CA_DelSafeCommit later restores or discards it. All
 * three derive the backup path the same way from the first parameter. Most actions catch their
 * exceptions, log them, show them through MsgError and return Failure.
 */
using System;
using System.IO;
using System.Collections.Generic; 
using Microsoft.Deployment.WindowsInstaller;
using System.Diagnostics;
using valvivex.servercorelib;

namespace valneDor
{
    public class soltera
    {
        /// <summary>
        /// Suffix appended to a directory path after its trailing backslash is removed, so
        /// "C:\srv\db\" gets the backup "C:\srv\db_backup.tmp". CA_DelDirSafe, CA_DelSafeRollback
        /// and CA_DelSafeCommit must derive it identically to find the same backup.
        /// </summary>
        private static string TMP_FILE_EXTENSION = "_backup.tmp";

        /// <summary>
        /// Stops the PostgreSQL cluster with pg_ctl, given "postgresDir|clusterDir". The result
        /// starts as Failure and becomes Success only when there was nothing to stop, or when
        /// postmaster.pid disappears after pg_ctl has run.
        /// </summary>
        [CustomAction]
        public static ActionResult CA_POSTGRESSTOP(Session session)
        {
            ActionResult actionResult = ActionResult.Failure;
            session.Log("+CA_POSTGRESSTOP");
            try
            {
                string[] keys = new string[session.CustomActionData.Keys.Count];
                session.CustomActionData.Keys.CopyTo(keys, 0);

                if (keys.Length > 0 && keys[0] != null)
                {
                    string strData = keys[0].ToString();

                    string[] customActionData = strData.Split('|');

                    if (customActionData.Length >= 2)
                    {
                        string postgresDir = customActionData[0];
                        // The trailing backslash is removed so the quoted -D argument doesn't end
                        // in \", which Windows command-line parsing reads as an escaped quote
                        // rather than the closing one.
                        string clusterDir = customActionData[1].TrimEnd('\\');

                        session.Log(string.Format("postgresDir|{0}", postgresDir));
                        session.Log(string.Format("clusterDir|{0}", clusterDir));

                        string pgCtlPath = Path.Combine(postgresDir, "pg_ctl.exe");
                        session.Log(string.Format("pgCtlPath|{0}", pgCtlPath));

                        bool pgCtlPathExists = File.Exists(pgCtlPath);
                        session.Log(string.Format("pgCtlPathExists|{0}", pgCtlPathExists));

                        bool clusterDirExists = Directory.Exists(clusterDir);
                        session.Log(string.Format("clusterDirExists|{0}", clusterDirExists));

                        string postmasterPidFile = Path.Combine(clusterDir, "postmaster.pid");
                        bool postmasterPidFileExists = File.Exists(postmasterPidFile);
                        session.Log(string.Format("postmasterPidFileExists|{0}", postmasterPidFileExists));

                        // A running server is recognised by postmaster.pid in the cluster
                        // directory. If pg_ctl, the directory or that file is absent, there is
                        // nothing to stop and the action succeeds.
                        if (pgCtlPathExists == true && clusterDirExists == true && postmasterPidFileExists == true)
                        {

                            // -W makes pg_ctl return without waiting for the shutdown and -m f
                            // asks for a fast shutdown, which is why the loop below polls for
                            // postmaster.pid itself.
                            string commadline = string.Format("stop -W -D \"{0}\" -m f", clusterDir);
                            session.Log(string.Format("commadline|{0}", commadline));

                            ProcessStartInfo startinfo = new ProcessStartInfo()
                            {
                                Arguments = commadline,
                                CreateNoWindow = true,
                                FileName = pgCtlPath,
                                RedirectStandardError = false,
                                RedirectStandardInput = false,
                                RedirectStandardOutput = false,
                                UseShellExecute = false,
                                WorkingDirectory = clusterDir                                
                            };

                            Process proc = Process.Start(startinfo);

                            session.Log(string.Format("started|{0}", proc.Id));

                            proc.WaitForExit();

                            session.Log(string.Format("finish wait for pgctl|{0}", proc.Id));
                            proc.Dispose();

                            // Up to 10 checks 500 ms apart, about 5 seconds in all. If the pid
                            // file is gone at the third check, the action succeeds after about 1.5
                            // s. A closed session, or a file still present after the tenth check,
                            // leaves the result at Failure.
                            for (int i = 0; i < 10; i++)
                            {
                                if (session.IsClosed)
                                {
                                    session.Log("session closed - bailing out");
                                    break;
                                }
                                session.Log("waiting ...");
                                System.Threading.Thread.Sleep(500);

                                postmasterPidFileExists = File.Exists(postmasterPidFile);
                                session.Log(string.Format("postmasterPidFileExists|{0}", postmasterPidFileExists));

                                if (!postmasterPidFileExists)
                                {
                                    session.Log("postmasterPidFile NOT exists - postgres is stopped");
                                    actionResult = ActionResult.Success;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            actionResult = ActionResult.Success;
                        }
                    }
                    else
                    {
                        session.Log("parameters.Length < 2");
                    }
                }
                else
                {
                    session.Log("keys.Length == 0");
                }
            }
            catch (Exception ex)
            {
                // Exceptions here are only logged, with no error dialog, and the result stays
                // Failure.
                session.Log("-CA_POSTGRESSTOP.EX|" + ex.ToString());
            }

            session.Log("-CA_POSTGRESSTOP");
            return actionResult;
        }

        /// <summary>
        /// First step of the replace-with-backup sequence: given "sourceDir|flag", it renames
        /// sourceDir to its backup path so CA_DelSafeRollback can put it back or CA_DelSafeCommit
        /// can delete it. If sourceDir doesn't exist nothing is moved and the action still
        /// succeeds. A payload without '|' makes parameters[1] throw, which ends in Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult CA_DelDirSafe(Session session)
        {
            string strData = null;
            string strSourceDir = null;
            string strBackupDir = null;
            try
            {
                SafeFilesystemOperations safeFilesystemOperations = new SafeFilesystemOperations(new MsiLoggerAdaptor(session));
                string[] keys = new string[session.CustomActionData.Keys.Count];
                session.CustomActionData.Keys.CopyTo(keys, 0);
                strData = keys[0].ToString();
                string[] parameters = strData.Split('|');
                Boolean recursively;
                Boolean.TryParse(parameters[1], out recursively);
                strSourceDir = parameters[0];
                strBackupDir = strSourceDir.TrimEnd('\\') + TMP_FILE_EXTENSION;

                session.Log(String.Format("CA_DelDirSafe sourceDirPath {0} backupDirPath {1}", strSourceDir, strBackupDir));
                if (Directory.Exists(strSourceDir))
                {
                    session.Log("sourcedir exists "); 
                    // muze byt read only
                    foreach (string filename in Directory.GetFiles(strSourceDir, "*.*", SearchOption.AllDirectories))
                    {
                        // Covers every file in every subdirectory, so no read-only file remains
                        // anywhere in the tree that is moved or later deleted.
                        safeFilesystemOperations.FileSetAttributes(filename, FileAttributes.Normal);
                    }

                    // A backup left from an earlier run is deleted first so the move target path
                    // is free.
                    if (Directory.Exists(strBackupDir))
                    {
                        session.Log("backupDirPath exists ");
                        safeFilesystemOperations.SafeDelDir(strBackupDir, true);
                    }
                    
                    safeFilesystemOperations.DirectoryMove(strSourceDir, strBackupDir);

                    session.Log(String.Format("prejmenovani {0} na {1} se povedlo", strSourceDir, strBackupDir));


                }           

                session.Log("konec safe mazani adresare :" + strSourceDir + " tno dir name " + strBackupDir);

            }
            catch (Exception ex)
            {
                session.Log("Exception: " + ex.ToString());
                MsgError(session, ex.Message, String.Format("Selhalo CA_DelDirSafe  adresáře {0} {1}.", strSourceDir, strBackupDir));
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }


        /// <summary>
        /// Restores the backup. If sourceDir_backup.tmp exists, whatever now sits at sourceDir is
        /// deleted recursively and the backup is moved back in its place. With no backup nothing
        /// changes and the action succeeds. Only the first '|' part is used.
        /// </summary>
        [CustomAction]
        public static ActionResult CA_DelSafeRollback(Session session)
        {
            string strData = null;
            SafeFilesystemOperations safeFilesystemOperations=null; 
            try
            {
                 safeFilesystemOperations = new SafeFilesystemOperations(new MsiLoggerAdaptor(session));
                string[] keys = new string[session.CustomActionData.Keys.Count];
                session.CustomActionData.Keys.CopyTo(keys, 0);
                strData = keys[0].ToString();
                string[] parameters = strData.Split('|');
                string backupDirPath = parameters[0].TrimEnd('\\') + TMP_FILE_EXTENSION;
                session.Log(String.Format("CA_DelSafeRollback backupDirPath {0} name {1}", backupDirPath, parameters[0]));
                if (Directory.Exists(backupDirPath))     // kdyz neexistuje asi puvodni verze nebyla k dispozici
                {
                    session.Log("origin exists "+ backupDirPath);
                    session.Log(String.Format("CA_DelSafeRollback dirToDel {0} origingDirPath {1}", parameters[0], backupDirPath));
                    // The current directory has to go first because the backup is renamed onto
                    // exactly that path.
                    if (Directory.Exists(parameters[0]))
                    {                        
                        safeFilesystemOperations.SafeDelDir(parameters[0], true);
                    }
                    session.Log(String.Format("move {0} to  {1}", parameters[0], backupDirPath));
                    safeFilesystemOperations.DirectoryMove(backupDirPath, parameters[0]);                    
                }

                session.Log("konec CA_DelSafeRollback  :" + parameters[0]);

            }
            catch (Exception ex)
            {
                session.Log("Exception: " + ex.ToString());
                MsgError(session, ex.Message, String.Format("Selhalo CA_DelSafeRollback adresáře {0}.", strData));
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Discards the backup by deleting it recursively if it exists. The payload still needs a
        /// second '|' part, because the closing log line reads parameters[1] and an
        /// IndexOutOfRangeException there turns the action into Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult CA_DelSafeCommit(Session session)
        {
            string strData = null;
            SafeFilesystemOperations safeFilesystemOperations = null;
            try
            {
                safeFilesystemOperations = new SafeFilesystemOperations(new MsiLoggerAdaptor(session));
                string[] keys = new string[session.CustomActionData.Keys.Count];
                session.CustomActionData.Keys.CopyTo(keys, 0);
                strData = keys[0].ToString();
                string[] parameters = strData.Split('|');
                string backupDirPath = parameters[0].TrimEnd('\\') + TMP_FILE_EXTENSION;

                session.Log(String.Format("CA_DelSafeCommit backupDirPath {0} ", backupDirPath));
                if (Directory.Exists(backupDirPath))  // kdyz neexistuje asi puvodni verze nebyla k dispozici
                {

                    session.Log("backupDirPath existuje");    
                    safeFilesystemOperations.SafeDelDir(backupDirPath, true);
                }
                session.Log("konec mazani adresare :" + backupDirPath + " rekursivne " + parameters[1]);

            }
            catch (Exception ex)
            {
                session.Log("Exception: " + ex.ToString());
                MsgError(session, ex.Message, String.Format("Selhalo CA_DelSafeCommit adresáře {0}.", strData));
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Deletes one directory given "path|recursive". The flag goes through Boolean.TryParse, so
        /// "True" or "true" enables recursion and anything else, such as "1" or "yes", leaves it
        /// false.
        /// </summary>
        [CustomAction]
        public static ActionResult CA_DeleteDirectory(Session session)
        {
            string strSourceDir = null;
            try
            {
                SafeFilesystemOperations safeFilesystemOperations = new SafeFilesystemOperations(new MsiLoggerAdaptor(session));
                string[] keys = new string[session.CustomActionData.Keys.Count];
                session.CustomActionData.Keys.CopyTo(keys, 0);
                strSourceDir = keys[0].ToString();
                string[] parameters = strSourceDir.Split('|');
                Boolean recursively;
                Boolean.TryParse(parameters[1], out recursively);
                safeFilesystemOperations.SafeDelDir(parameters[0], recursively);
                session.Log("konec mazani adresare :" + parameters[0] + " rekursivne " + parameters[1]);
            }
            catch (Exception ex)
            {
                session.Log("Exception: " + ex.ToString());
                MsgError(session, ex.Message, String.Format("Selhalo mazání adresáře {0}.", strSourceDir));
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Sets ISPOSTGRESDBCLUSTER to "1" when TARGETDIR\data\pgsql exists and to an empty string
        /// otherwise. An empty value leaves the property unset in Windows Installer, so conditions
        /// on it evaluate false. It reads the target path and properties from the live session
        /// rather than from CustomActionData.
        /// </summary>
        [CustomAction]
        public static ActionResult CA_ISPOSTGRESDBCLUSTER(Session session)
        {
          
            session.Log("+CA_ISPOSTGRESDBCLUSTER");
            try
            {
                string targetDir = session.GetTargetPath("TARGETDIR");
                session.Log(String.Format("targetdir|{0}", targetDir));
                string pgsqlDataDir = System.IO.Path.Combine(targetDir, @"data\pgsql");

                // pokud existuje s testovanym stringem vrat 1 jinak nic
                string isPostgresClusterDir = System.IO.Directory.Exists(pgsqlDataDir) ? "1" : "";
                session.Log(String.Format("isPostgresClusterDir|{0}", isPostgresClusterDir));

                session["ISPOSTGRESDBCLUSTER"] = isPostgresClusterDir;
            }
            catch (Exception ex)
            {
                session.Log("-CA_ISPOSTGRESDBCLUSTER.EX|" + ex.ToString());
                return ActionResult.Failure;
            }
            session.Log("-CA_ISPOSTGRESDBCLUSTER");
            return ActionResult.Success;
        }

        /// <summary>
        /// Rewrites PostgreSQL settings from "postgresql.conf path|port". An empty port falls back
        /// to 12379, and a payload without the port part throws and fails.
        /// </summary>
        [CustomAction]
        public static ActionResult CA_POSTCONFSQL(Session session)
        {
            string strData = null;
            try
            {
                string[] keys = new string[session.CustomActionData.Keys.Count];
                session.CustomActionData.Keys.CopyTo(keys, 0);
                string customActionData = keys[0].ToString();
                string[] parameters = customActionData.Split('|');
                strData = parameters[0];
                string postgressConfPath = strData;
                string myPort = parameters[1];
                string globalDefaultPort = "12379";
                string port;
                if (string.IsNullOrEmpty(myPort))
                {
                    port = globalDefaultPort;
                }
                else
                {
                    port = myPort;
                }

                session.Log("zacatek upravy postgresql.conf " + postgressConfPath + " port: " + myPort); 

                File.SetAttributes(postgressConfPath, FileAttributes.Normal);

                // postgressConfPath - /databaze/data/pgsql
                string postgresDataDir = Path.GetDirectoryName(postgressConfPath); // cgmserver/databaze/data/pgsql
                session.Log("postgresDataDir: " + postgresDataDir);

                string postgresData = Directory.GetParent(postgresDataDir).FullName; // cgmserver/databaze/data 
                session.Log("postgresData: " + postgresData);

                string postgresRoot = Directory.GetParent(postgresData).FullName; // cgmserver/databaze
                session.Log("postgresRoot: " + postgresRoot);



                // The data directory receives the generated cgmserver.conf and the include line,
                // while postgresRoot, two levels above it, is the base for the logs directory in
                // the generated settings.
                postgresConfigModifykator pcm = new postgresConfigModifykator(postgresRoot,port);
                pcm.UpdatePostgresConfiguration(postgresDataDir);
                session.Log("konec upravy postgresql.conf " + postgressConfPath);

            }
            catch (Exception ex)
            {
                session.Log("Exception: " + ex.ToString());
                MsgError(session, ex.Message, String.Format("Selhala úprava souboru (nastavení logování a port postgresu): {0}.", strData));
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }


        /// <summary>
        /// Converts the BINPATHPOSTGRE property in place to forward slashes, so
        /// C:\srv\bin\pgsql\bin becomes C:/srv/bin/pgsql/bin. Running it again changes nothing
        /// further.
        /// </summary>
        [CustomAction]
        public static ActionResult CA_SetBinPathPostgre(Session session)
        {

            try
            {
                string cgmdbbinwin = (string)session["BINPATHPOSTGRE"];
                string cgmdbbinunix = cgmdbbinwin.Replace('\\', '/');
                session["BINPATHPOSTGRE"] = cgmdbbinunix;
                session.Log("konec nas_taveni unixBinPath :" + cgmdbbinunix);

            }
            catch (Exception ex)
            {
                session.Log("Exception: " + ex.ToString());
                MsgError(session, ex.Message, String.Format("Selhala nastavení BINPATHPOSTGRE."));
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Taltetix na ztinovani ipv6 adres v konfiguracnim souboru postgresu.
        /// </summary>
        [CustomAction]
        public static ActionResult CA_Commentipv6(Session session)
        {
            String strData = null;
            try
            {
                // The payload is a single file path with no '|' splitting.
                string[] keys = new string[session.CustomActionData.Keys.Count];
                session.CustomActionData.Keys.CopyTo(keys, 0);
                strData = keys[0].ToString();


                File.SetAttributes(strData, FileAttributes.Normal);


                // Copies the file line by line to path + "part", putting "#" in front of every
                // line that contains "::". For example, "host all all ::1/128 md5" becomes "#host
                // all all ::1/128 md5", and a line that is already commented gets a second "#".
                using (StreamReader stremr = new StreamReader(strData))
                {

                    using (StreamWriter stremw = new StreamWriter(strData + "part"))
                    {
                        while (!stremr.EndOfStream)
                        {
                            string strCurrentLine = stremr.ReadLine();
                            if (strCurrentLine.ToLower().Contains("::"))
                            {
                                string nstrTemp = "#";
                                nstrTemp += strCurrentLine;
                                strCurrentLine = nstrTemp;
                            }
                            stremw.WriteLine(strCurrentLine);
                        }
                    }
                }

                // Runs only after both using blocks have closed their streams, so the original is
                // no longer open when it is deleted and the finished copy is renamed onto its
                // path. A failure before this point leaves the original intact and may leave the
                // "part" file behind.
                File.Delete(strData);
                File.Move(strData + "part", strData);

                session.Log("konec commentovani pg_hba.conf " + strData);

            }
            catch (Exception ex)
            {
                session.Log("Exception: " + ex.ToString());
                MsgError(session, ex.Message, String.Format("Selhalo vypnutí používání ipv6 v souboru {0}.", strData));
                return ActionResult.Failure;

            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Deletes each '|'-separated file path, clearing attributes first because File.Delete
        /// refuses read-only files. Missing paths are skipped. The first delete that fails stops
        /// the loop, and files deleted before it stay deleted.
        /// </summary>
        [CustomAction]
        public static ActionResult DeleteFiles(Session session)
        {
            String strData = null;
            try
            {
                string[] keys = new string[session.CustomActionData.Keys.Count];
                session.CustomActionData.Keys.CopyTo(keys, 0);
                strData = keys[0].ToString();
                string[] cgmfiles = strData.Split('|');

                foreach (string file in cgmfiles)
                {
                    if (File.Exists(file) == true)
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                }

                session.Log("konec mazani :" + strData);

            }
            catch (Exception ex)
            {
                session.Log("Exception: " + ex.ToString());
                MsgError(session, ex.Message, String.Format("Selhalo mazání souboru: {0}.", strData));
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }



        /// <summary>
        /// Shows an installer error message. Field 0 is the format template, in which [1] and [2]
        /// are replaced by the readable message and the exception text. Record(2) provides fields 1
        /// and 2 alongside template field 0.
        /// </summary>
        private static void MsgError(Session session, string exceptionMessage, string message)
        {
            // Show message
            Record record = new Record(2);
            record[0] = "Chyba: [1]\n\n[2]";
            record[1] = message;
            record[2] = exceptionMessage;
            session.Message(InstallMessage.Error, record);
        }
    }
}
