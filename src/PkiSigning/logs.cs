/*
 * Appends timestamped success or failure lines to a per-day log file in a Logs folder under the
 * cache directory. PrintLog and Printerrorlog format the entry and share WriteLog. WriteLog
 * ensures the folder exists, deletes .log files created more than ten days ago, and then appends
 * the entry. Any exception in that sequence is swallowed and reported as a false return.
 */
using System;
using System.IO;
using System.Reflection;

namespace PKISigning
{
    public class logs
    {
        private static string GetLogDirectoryPath()
        {
            // Define the full path for the Logs folder
            string logDir = Path.Combine(SystemInfo.CacheDir, "Logs");


            // Ensure the Logs directory exists
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            return logDir;
        }


        private static void CleanUpOldLogs(string dirPath)
        {
            // This runs on every write, and a file's age comes from its creation time, not from
            // the date in its name.
            DateTime thresholdDate = DateTime.Now.AddDays(-10);
            string[] logFiles = Directory.GetFiles(dirPath, "*.log");

            foreach (string file in logFiles)
            {
                if (File.GetCreationTime(file) < thresholdDate)
                {
                    File.Delete(file);
                }
            }
        }

        private static bool WriteLog(string logEntry)
        {
            try
            {
                string logDirectory = GetLogDirectoryPath();
                // One file per local day, named with the dd-MMM-yyyy pattern, with the month
                // abbreviation taken from the current culture.
                string logFileName = DateTime.Now.ToString("dd-MMM-yyyy") + ".log";
                string logFilePath = Path.Combine(logDirectory, logFileName);
                CleanUpOldLogs(logDirectory);

                File.AppendAllText(logFilePath, logEntry + Environment.NewLine);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool PrintLog(string strMessage)
        {
            // hh with tt gives a 12-hour clock plus an AM/PM designator, and the fields are
            // tab-separated with Success in the middle column.
            string logEntry = string.Format(
                "{0:dd-MMM-yyyy hh:mm:ss tt} \t Success: \t {1}",
                DateTime.Now,
                strMessage
            );

            return WriteLog(logEntry);
        }

        public static bool Printerrorlog(string strMessage)
        {
            // Same layout as PrintLog, with Failed in the middle column so error entries can be
            // told apart in the same daily file.
            string logEntry = string.Format(
                "{0:dd-MMM-yyyy hh:mm:ss tt} \t Failed: \t {1}",
                DateTime.Now,
                strMessage
            );

            return WriteLog(logEntry);
        }
    }
}
