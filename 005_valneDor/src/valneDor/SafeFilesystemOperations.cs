/*
 * Wraps directory and file deletes, moves and attribute changes so that a failure triggers one
 * attempt to shut down a local Jetty server, followed by one retry of the same operation. Each
 * operation is tried once; on any exception it logs the error, calls TryStopJetty, and repeats the
 * call, letting a second failure propagate to the caller. TryStopJetty sends the stop command
 * through JettyStopTask on a fixed port with a 10 second wait. It pauses briefly when Jetty
 * confirms it stopped, and swallows its own errors so the retry always runs. SafeDelDir builds on
 * the file-attribute and directory-delete helpers.
 */
using System;
using System.IO;
using System.Threading;

using Microsoft.Deployment.WindowsInstaller;

namespace valneDor
{
    internal class SafeFilesystemOperations
    {
        private IMsiLogger logger;

        /// <summary>
        /// Fixed stop key and port that TryStopJetty hands to JettyStopTask.
        /// </summary>
        private const string CGMJETTYSTOPPASSWORD = "JETTY_STOP_KEY_PLACEHOLDER";
        private const Int32 CGMJETTYSTOPPORT = 12384;


        private const string ssIntfDisplayName = "safefilesystemoperations";
        private const bool ssIntfEnabled = true;
        public SafeFilesystemOperations(IMsiLogger logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }
            this.logger = logger;
        }

        /// <summary>
        /// Passed to StopJetty in seconds as stopWait, which multiplies it by 1000 before using it
        /// as the socket receive timeout.
        /// </summary>
        const Int32 STOP_WAIT_MILISECONDS = 10000;

        /// <summary>
        /// Deletes dirToDel, recursively when rekurse is true. The retry runs after TryStopJetty
        /// even when Jetty was not running, and the finally block logs the exit line on both
        /// success and failure.
        /// </summary>
        internal void DirectoryDelete(string dirToDel, bool rekurse)
        {
            WriteLineIf(ssIntfEnabled, string.Format("[{0}]|+DirectoryDelete|{1}|{2}|{3}", ssIntfDisplayName, DateTime.Now.ToString("o"), dirToDel, rekurse));
            try
            {
                Directory.Delete(dirToDel, rekurse);
            }
            catch (Exception e)
            {
                WriteLineIf(ssIntfEnabled, string.Format("[{0}]|DirectoryDelete - failed|{1}|{2}|{3}", ssIntfDisplayName, DateTime.Now.ToString("o"), dirToDel, rekurse));
                TraceWriteLine(e.ToString());

                // Any exception leads here, not only a locked file. Each stop attempt can take up
                // to the 10 second receive timeout plus the 1.5 second pause before the retry.
                TryStopJetty();

                try
                {
                    Directory.Delete(dirToDel, rekurse);
                }
                catch (System.Exception e1)
                {
                    WriteLineIf(ssIntfEnabled, string.Format("[{0}]|DirectoryDelete II - failed|{1}|{2}|{3}", ssIntfDisplayName, DateTime.Now.ToString("o"), dirToDel, rekurse));
                    TraceWriteLine(e1.ToString());
                    // A bare throw rethrows the second exception with its stack intact; the first
                    // exception is only logged.
                    throw;
                }
            }
            finally
            {
                WriteLineIf(ssIntfEnabled, string.Format("[{0}]|-DirectoryDelete|{1}|{2}|{3}", ssIntfDisplayName, DateTime.Now.ToString("o"), dirToDel, rekurse));
            }
        }

        /// <summary>
        /// Same try, stop, retry shape as DirectoryDelete, applied to moving the directory to
        /// backupDirPath.
        /// </summary>
        internal void DirectoryMove(string sourceDirPath, string backupDirPath)
        {
            WriteLineIf(ssIntfEnabled, string.Format("[{0}]|+DirectoryMove|{1}|{2}|{3}", ssIntfDisplayName, DateTime.Now.ToString("o"), sourceDirPath, backupDirPath));
            try
            {
                Directory.Move(sourceDirPath, backupDirPath);
            }
            catch (Exception e)
            {
                WriteLineIf(true, string.Format("[{0}]|DirectoryMove - failed|{1}", ssIntfDisplayName, DateTime.Now.ToString("o")));
                TraceWriteLine(e.ToString());

                TryStopJetty();

                try
                {
                    Directory.Move(sourceDirPath, backupDirPath);
                }
                catch (System.Exception e1)
                {
                    WriteLineIf(true, string.Format("[{0}]|DirectoryMove II - failed|{1}", ssIntfDisplayName, DateTime.Now.ToString("o")));
                    TraceWriteLine(e1.ToString());
                    throw;
                }
            }
            finally
            {
                WriteLineIf(ssIntfEnabled, string.Format("[{0}]|-DirectoryMove|{1}|{2}|{3}", ssIntfDisplayName, DateTime.Now.ToString("o"), sourceDirPath, backupDirPath));
            }
        }

        /// <summary>
        /// Unlike the directory helpers, these three log nothing on entry or exit. An exception
        /// from the retry escapes without an extra log line.
        /// </summary>
        internal void FileDelete(string inputFilePath)
        {
            try
            {
                System.IO.File.Delete(inputFilePath);
            }
            catch (Exception e)
            {
                TraceWriteLine(e.ToString());

                TryStopJetty();

                System.IO.File.Delete(inputFilePath);
            }
        }

        /// <summary>
        /// Moves the file at p to inputFilePath; the argument order is passed straight to File.Move
        /// as source, then destination.
        /// </summary>
        internal void FileMove(string p, string inputFilePath)
        {
            try
            {
                File.Move(p, inputFilePath);
            }
            catch (Exception e)
            {
                TraceWriteLine(e.ToString());

                TryStopJetty();

                File.Move(p, inputFilePath);
            }
        }

        internal void FileSetAttributes(string inputFilePath, FileAttributes fileAttributes)
        {
            try
            {
                File.SetAttributes(inputFilePath, fileAttributes);
            }
            catch (Exception e)
            {
                TraceWriteLine(e.ToString());

                TryStopJetty();

                File.SetAttributes(inputFilePath, fileAttributes);
            }
        }

        internal void SafeDelDir(string dirToDel, bool rekurse)
        {
            WriteLineIf(ssIntfEnabled, string.Format("[{0}]|+SafeDelDir|{1}|{2}|{3}", ssIntfDisplayName, DateTime.Now.ToString("o"), dirToDel, rekurse));
            try
            {
                // A missing directory is skipped silently rather than reported.
                if (System.IO.Directory.Exists(dirToDel))
                {
                    // Every file in the whole tree is set to Normal first, clearing attributes
                    // such as ReadOnly that make Directory.Delete fail. Each file that fails here
                    // can trigger its own Jetty stop and retry.
                    foreach (var filename in System.IO.Directory.GetFiles(dirToDel, @"*.*", System.IO.SearchOption.AllDirectories))
                    {
                        this.FileSetAttributes(filename, System.IO.FileAttributes.Normal);
                    }

                    // rekurse still decides whether subdirectories are removed, even though
                    // attributes were reset in all of them.
                    this.DirectoryDelete(dirToDel, rekurse);
                }
            }
            finally
            {
                WriteLineIf(ssIntfEnabled, string.Format("[{0}]|-SafeDelDir|{1}|{2}|{3}", ssIntfDisplayName, DateTime.Now.ToString("o"), dirToDel, rekurse));
            }

        }
        private void TraceWriteLine(string line)
        {
            this.logger.Log(line);
        }

        /// <summary>
        /// Best effort only: every exception is caught and logged, so callers always go on to their
        /// retry.
        /// </summary>
        private void TryStopJetty()
        {
            WriteLineIf(true, string.Format("[{0}]|+TryStopJetty|{1}", ssIntfDisplayName, DateTime.Now.ToString("o")));
            try
            {
                // STOP_WAIT_MILISECONDS / 1000 gives 10, which StopJetty turns back into a 10000
                // ms receive timeout.
                JettyStopTask.StopJettyResult result = new JettyStopTask(logger).StopJetty(CGMJETTYSTOPPORT, CGMJETTYSTOPPASSWORD, STOP_WAIT_MILISECONDS / 1000);
                WriteLineIf(true, string.Format("[{0}]|StopJetty done|{1}|{2}", ssIntfDisplayName, DateTime.Now.ToString("o"), result));

                if (result == JettyStopTask.StopJettyResult.JettyStopped)
                {
                    // Only a confirmed Stopped reply earns the 1500 ms pause; a refused connection
                    // or an unexpected result returns at once.
                    Thread.Sleep(1500);
                    WriteLineIf(true, string.Format("[{0}]|Finished wait for java cleanup|{1}", ssIntfDisplayName, DateTime.Now.ToString("o")));

                }
            }
            catch (System.Exception e)
            {
                WriteLineIf(true, e.ToString());
            }
            finally
            {
                WriteLineIf(true, string.Format("[{0}]|-TryStopJetty|{1}", ssIntfDisplayName, DateTime.Now.ToString("o")));
            }
        }

        private void WriteLineIf(bool enabled, string line)
        {
            if (enabled)
            {
                this.logger.Log(line);
            }
        }
    }
}
