using System;
using System.Diagnostics;

namespace ERepositoryServer
{
    /// <summary>
    /// Writes to the Windows Application event log and always echoes to Trace.
    /// </summary>
    internal static class EventLogger
    {
        /// <summary>
        /// Mutable, so the source name can be set before the first write; later writes use the new
        /// source.
        /// </summary>
        internal static string EventSource = "ERepositoryServer";

        private static void WriteEntry(string message, EventLogEntryType type)
        {
            try
            {
                // Creating an event source usually needs administrative rights; failures fall to
                // the catch below.
                if (!EventLog.SourceExists(EventSource))
                    EventLog.CreateEventSource(EventSource, "Application");

                EventLog.WriteEntry(EventSource, message, type);
            }
            catch (Exception ex)
            {
                // Logging failures are swallowed and only traced, so a logging call never throws
                // to the caller.
                Trace.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Logs the exception into Application eventlog as error
        /// </summary>
        /// <param name="ex"></param>
        public static void LogException(Exception ex)
        {
            // Traced first so the exception is recorded even if the event log write fails.
            Trace.WriteLine(ex.ToString());
            WriteEntry(ex.ToString(), EventLogEntryType.Error);
        }

        /// <summary>
        /// Logs the message into Application eventlog as error
        /// </summary>
        /// <param name="error"></param>
        public static void LogError(string error)
        {
            Trace.WriteLine("Error: " + error);
            WriteEntry(error, EventLogEntryType.Error);
        }

        /// <summary>
        /// Logs the warning into Application eventlog as warning
        /// </summary>
        /// <param name="warning"></param>
        public static void LogWarning(string warning)
        {
            Trace.WriteLine("Warning: " + warning);
            WriteEntry(warning, EventLogEntryType.Warning);
        }

        /// <summary>
        /// Logs the information lo Application eventlog as information
        /// </summary>
        /// <param name="information"></param>
        public static void LogInfo(string information)
        {
            Trace.WriteLine("Information: " + information);
            WriteEntry(information, EventLogEntryType.Information);
        }
    }
}
