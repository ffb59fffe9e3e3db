/*
 * Writes lines stamped with the local date and time to text files in a log folder. Static calls
 * name a log by an RELogs value. getLogInfo creates that log's RELogInfo on first use and keeps it
 * in a static table, so its enabled and currentlyActive flags are shared by the static calls and
 * by any instance built from the same value. The first write through a table-held log in a process
 * replaces the old file contents, and later writes append. Instances built from a filename keep
 * their own RELogInfo outside the table, so static enable and disable do not reach them.
 */
using System;
using System.IO;
using CydaRia.Storage;

namespace CydaRia.Core
{
    /// <summary>
    /// currentlyActive becomes true once the first write has replaced the file. enabled starts as
    /// true, so a new log records by default.
    /// </summary>
    public class RELogInfo
    {
        public string filename { get; set; } = "";
        public string pathAndFile { get; set; } = "";
        public bool currentlyActive { get; set; }
        public bool enabled { get; set; } = true;

        public RELogInfo()
        {
        }
    }

    public class RELogger
    {
        public bool enabled { get; set; }
        /// <summary>
        /// A new folder affects only logs resolved afterwards; table entries keep the path built
        /// when they were first looked up.
        /// </summary>
        public static string MyLogFolder
        {
            get { return sLogFolder; }
            set { sLogFolder = value; }
        }

        public RELogger()
        {
            thisLogReference = RELogs.GENERIC;
            // getLogInfo returns the table's own object, so this instance's enable and disable
            // also switch the static calls for the same log.
            thisLogInfo = getLogInfo(thisLogReference);
        }

        public RELogger(RELogs log_reference)
        {
            thisLogReference    = log_reference;
            thisLogInfo         = getLogInfo(thisLogReference);
        }

        /// <summary>
        /// Creates the folder and at once replaces any existing file with the text "Log Created".
        /// The plain concatenated path is then replaced by Path.Combine, which adds a separator
        /// when the folder string lacks one.
        /// </summary>
        public RELogger(string filename)
        {
            thisLogInfo.filename            = filename;
            thisLogInfo.pathAndFile         = sLogFolder + filename;
            thisLogInfo.currentlyActive     = false;
            thisLogInfo.enabled             = true;

            Directory.CreateDirectory(sLogFolder);
            thisLogInfo.pathAndFile         = Path.Combine(sLogFolder, filename);
            System.IO.File.WriteAllText(thisLogInfo.pathAndFile, "Log Created");
            thisLogInfo.currentlyActive     = true;
        }

        /// <summary>
        /// A disabled logger touches no file here. If it is enabled later, addLogMessage appends
        /// and creates the file on its first write.
        /// </summary>
        public RELogger(string filename, bool enabled_state)
        {
            thisLogInfo.filename            = filename;
            thisLogInfo.pathAndFile         = sLogFolder + filename;
            thisLogInfo.currentlyActive     = false;
            thisLogInfo.enabled             = enabled_state;

            Directory.CreateDirectory(sLogFolder);
            thisLogInfo.pathAndFile         = Path.Combine(sLogFolder, filename);
            if (thisLogInfo.enabled)
            {
                System.IO.File.WriteAllText(thisLogInfo.pathAndFile, "Log Created");
                thisLogInfo.currentlyActive = true;
            }
        }

        public static void disableStatic()
        { disableStatic(RELogs.GENERIC); }

        /// <summary>
        /// Looking up the log adds it to the table when it is missing, so a log can be disabled
        /// before its first write. It then stays off until it is enabled again.
        /// </summary>
        public static void disableStatic( RELogs log_reference)
        {
            RELogInfo thisLog = getLogInfo(log_reference);
            thisLog.enabled = false;
            activeLogs[log_reference] = thisLog;
        }

        public static void enableStatic()
        { enableStatic(RELogs.GENERIC); }

        public static void enableStatic(RELogs log_reference)
        {
            RELogInfo thisLog = getLogInfo(log_reference);
            thisLog.enabled = true;
            activeLogs[log_reference] = thisLog;

        }

        /// <summary>
        /// On a hit, this returns the stored object itself. On a miss, it builds an enabled entry
        /// whose filename comes from RELogFilenames; any value not listed gets UNKNOWN. It joins
        /// the filename to the current folder and stores the entry.
        /// </summary>
        private static RELogInfo getLogInfo(RELogs log_reference)
        {
            RELogInfo logInfo = new RELogInfo();
            if (activeLogs.ContainsKey(log_reference))
            {
                logInfo = (RELogInfo)activeLogs[log_reference];
            }
            else
            {
                logInfo.enabled = true;
                switch (log_reference)
                {
                    case RELogs.DEVICE_SEARCH:
                        logInfo.filename = RELogFilenames.DEVICE_SEARCH;
                        break;
                    case RELogs.DATABASE:
                        logInfo.filename = RELogFilenames.DATABASE;
                        break;
                    case RELogs.CLOUD:
                        logInfo.filename = RELogFilenames.CLOUD;
                        break;
                    case RELogs.GENERIC:
                        logInfo.filename = RELogFilenames.GENERIC;
                        break;
                    case RELogs.GSPRO_CONNECTOR:
                        logInfo.filename = RELogFilenames.GSPRO_CONNECTOR;
                        break;
                    default:
                        logInfo.filename = RELogFilenames.UNKNOWN;
                        break;
                }
                logInfo.pathAndFile = Path.Combine(sLogFolder, logInfo.filename);
                activeLogs.Add(log_reference, logInfo);
            }
            return logInfo;

        }

        public static void addEntry(string message)
        { addEntry(RELogs.GENERIC, message); }
        /// <summary>
        /// A disabled log is skipped silently. On the first write in the process, WriteAllText
        /// truncates the file and writes a "Logging Started" line, and then the message is
        /// appended. So a message "ready" gives two lines, each starting with the short date and
        /// long time in the current culture.
        /// </summary>
        public static void addEntry(RELogs log_reference, string message)
        {
            RELogInfo thisLogInfo = getLogInfo(log_reference);
            if (!thisLogInfo.enabled)
                return;
            if (!thisLogInfo.currentlyActive)
            {
                Directory.CreateDirectory(sLogFolder);
                System.IO.File.WriteAllText(thisLogInfo.pathAndFile, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ": Logging Started\n");
                System.IO.File.AppendAllText(thisLogInfo.pathAndFile, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ": " + message + "\n");
                thisLogInfo.currentlyActive = true;
                activeLogs[log_reference] = thisLogInfo;
            }
            else
                System.IO.File.AppendAllText(thisLogInfo.pathAndFile, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ": " + message + "\n");
        }

        public static void addEntry(Exception ex)
        {addEntry(RELogs.GENERIC, ex, string.Empty);}
        public static void addEntry(Exception ex, string context)
        { addEntry(RELogs.GENERIC, ex, context); }
        public static void addEntry(RELogs log_reference, Exception ex)
        { addEntry(log_reference, ex, string.Empty); }
        /// <summary>
        /// The text spans several lines: the exception message, its Source, and the inner
        /// exception's ToString, which is empty when there is none. An Additional Context line is
        /// added only when context is non-empty.
        /// </summary>
        public static void addEntry(RELogs log_reference, Exception ex, string context)
        {
            RELogInfo thisLogInfo = getLogInfo(log_reference);
            if (!thisLogInfo.enabled)
                return;

            string errMessage = "Experienced exception: " + ex.Message + "\n";
            errMessage += "\tException Source: " + ex.Source + "\n";
            errMessage += "\tInnerException: " + ex.InnerException?.ToString();
            if (!context.Equals(string.Empty))
                errMessage += "\n\tAdditional Context: " + context;

            // A first write here truncates the file without a "Logging Started" line, unlike the
            // message overload.
            if (!thisLogInfo.currentlyActive)
            {
                Directory.CreateDirectory(sLogFolder);
                System.IO.File.WriteAllText(thisLogInfo.pathAndFile, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ": " + errMessage + "\n");
                thisLogInfo.currentlyActive = true;
                activeLogs[log_reference] = thisLogInfo;
            }
            else
                System.IO.File.AppendAllText(thisLogInfo.pathAndFile, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ": " + errMessage + "\n");
        }
        /// <summary>
        /// Changes only this instance's RELogInfo; when that object came from the table, static
        /// calls for that log stop too.
        /// </summary>
        public void disable()
        {
            thisLogInfo.enabled = false;
        }

        public void enable()
        {
            thisLogInfo.enabled = true;
        }

        /// <summary>
        /// Uses the instance path directly, with no start line and no folder creation. A disabled
        /// logger returns true without writing, and false comes only when no path is set.
        /// </summary>
        public bool addLogMessage(string message)
        {
            if (!thisLogInfo.enabled)
                return true;
            bool result = false;
            if (thisLogInfo.pathAndFile != string.Empty)
            {
                System.IO.File.AppendAllText(thisLogInfo.pathAndFile, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ": " + message + "\n");
                result = true;
            }
            return result;
        }
        /// <summary>
        /// The local thisLogInfo hides the field, so this writes to the table-held log named by
        /// log_reference, whatever this instance's own state is. The first write truncates the file
        /// as addEntry does. The result is true whether it writes or the log is disabled.
        /// </summary>
        public bool addLogMessage(RELogs log_reference, string message)
        {
            RELogInfo thisLogInfo = getLogInfo(log_reference);
            if (!thisLogInfo.enabled)
                return true;
            bool result = false;
            if (!thisLogInfo.currentlyActive)
            {
                Directory.CreateDirectory(sLogFolder);
                System.IO.File.WriteAllText(thisLogInfo.pathAndFile, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ": Logging Started\n");
                System.IO.File.AppendAllText(thisLogInfo.pathAndFile, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ": " + message + "\n");
                thisLogInfo.currentlyActive = true;
                activeLogs[log_reference] = thisLogInfo;
                result = true;
            }
            else
            {
                System.IO.File.AppendAllText(thisLogInfo.pathAndFile, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ": " + message + "\n");
                result = true;
            }
            return result;
        }
        public bool addExceptionLogMessage(Exception ex)
        { return addExceptionLogMessage(ex, string.Empty); }
        /// <summary>
        /// Builds the same multi-line text as the static exception addEntry and appends it to the
        /// instance path. It returns the same results as addLogMessage: true when disabled and
        /// false when no path is set.
        /// </summary>
        public bool addExceptionLogMessage(Exception ex, string context)
        {
            if (!thisLogInfo.enabled)
                return true;
            bool result = false;
            if (thisLogInfo.pathAndFile != String.Empty)
            {
                string errMessage = "Experienced exception: " + ex.Message + "\n";
                errMessage += "\tException Source: " + ex.Source + "\n";
                errMessage += "\tInnerException: " + ex.InnerException?.ToString();
                if (!context.Equals(string.Empty))
                    errMessage += "\n\tAdditional Context: " + context;
                System.IO.File.AppendAllText(thisLogInfo.pathAndFile, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ": " + errMessage + "\n");
                result = true;
            }
            return result;
        }

        private static string sLogFolder = REPaths.LogsFolder;
        private static string sLogPathAndFile = sLogFolder + RELogFilenames.GENERIC;
        /// <summary>
        /// Maps each RELogs value to its RELogInfo object. Because the table holds references, a
        /// change made through any holder is seen by all of them.
        /// </summary>
        private static System.Collections.Hashtable activeLogs = new System.Collections.Hashtable();

        private RELogs thisLogReference;
        /// <summary>
        /// Starts as a fresh entry that the filename constructors fill in; the RELogs constructors
        /// replace it with the table's object.
        /// </summary>
        private RELogInfo thisLogInfo = new RELogInfo();
        private string logFolder = String.Empty;
        private string logPathAndFile = String.Empty;
    }
}
