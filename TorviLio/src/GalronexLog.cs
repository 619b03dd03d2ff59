/*
 * Provides a process-wide logger that appends timestamped, level-tagged lines to one text file per
 * day under the working path's Logs folder. The single instance is built by the static
 * constructor, which prunes old log files and writes a start line before any caller can use it.
 * Every Log call filters by the current minimum level, and the first write of a new day prunes
 * again, so files older than KeepLogsForDays are removed without a separate scheduler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TorviLio
{
    public class GalronexLog
    {
        public DateTime MinDate = new DateTime(1900, 1, 1);
        private string _logPath = string.Empty;
        /// <summary>
        /// Minimum level for Log; starts at DEBUG and changes only through SetLogLevel.
        /// </summary>
        private LoggingLevel _logLevel = LoggingLevel.DEBUG;

        // Explicit static constructor to tell C# compiler
        // not to mark type as beforefieldinit
        static GalronexLog()
        {
            Instance = new GalronexLog();
        }

        private GalronexLog()
        {
            // Set before DeleteOldLogs, which reads it; as a static property, a later assignment
            // affects every later pruning.
            KeepLogsForDays = 15;
            DeleteOldLogs();
            Log("GalronexLog Processor started");
        }

        public static GalronexLog Instance { get; }

        private void DeleteOldLogs()
        {
            var logsPath = GetLogsPath();
            Directory.CreateDirectory(logsPath);
            var files = Directory.EnumerateFiles(logsPath, "*.txt");
            foreach (var file in files)
            {
                try
                {
                    var dateCreated = File.GetCreationTime(file);
                    // Age is measured from creation time in fractional days: with 15, a file
                    // created 15.5 days ago is deleted and one created 14 days ago is kept. Files
                    // that can't be read or deleted are left in place silently.
                    if ((DateTime.Now - dateCreated).TotalDays > KeepLogsForDays)
                    {
                        File.Delete(file);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public void CleanCurrentLog()
        {
            var fileName = DateTime.Now.ToString("yyyyMMdd") + "_log.txt";
            // Uses the path cached by the first Log call rather than calling GetLogsPath.
            var filePath = Path.Combine(_logPath, fileName);
            if (File.Exists(filePath))
                File.Delete(filePath);
        }
        public static int KeepLogsForDays { get; set; }


        public void SetLogLevel(LoggingLevel level)
        {
            _logLevel = level;
        }

        public string GetLogsPath()
        {
            return Path.Combine(Utils.GetWorkingPath, "Logs");
        }

        public LoggingLevel GetLogLevel()
        {
            return _logLevel;
        }

        public void Log(string message, LoggingLevel level = LoggingLevel.INFO, bool writeToConsole = false)
        {
            // Messages whose level compares lower than the minimum are dropped, including their
            // console output.
            if (level < _logLevel)
                return;

            if (string.IsNullOrEmpty(_logPath))
                _logPath = GetLogsPath();

            message = $"{DateTime.Now}: [{GetLogLevelString(level)}] {message}";
            try
            {
                Directory.CreateDirectory(_logPath);

                var filename = DateTime.Now.ToString("yyyyMMdd") + "_log.txt";

                //Make sure we're not using up too much space.
                if (!File.Exists(Path.Combine(_logPath, filename)))
                {
                    // A missing file for today means this is the day's first write, which triggers
                    // pruning.
                    DeleteOldLogs();
                }

                // Opens and closes the file for every line, so nothing is buffered between calls.
                using (StreamWriter w = File.AppendText(Path.Combine(_logPath, filename)))
                {
                    w.WriteLine(message);
                }

                if (writeToConsole)
                    Console.WriteLine(message);
            }
            catch (Exception ex)
            {
                // Any failure, including an unwritable folder, is reported to the console and
                // never thrown to the caller.
                var str = "Error Writing to log file. " + ex.Message + ": Message: " + message;
                Console.WriteLine(@"{0}: {1}", "GalronexLab", str);
            }
        }

        public string GetLogLevelString(LoggingLevel level)
        {
            switch (level)
            {
                case LoggingLevel.INFO:
                    return "INFO";
                case LoggingLevel.WARNING:
                    return "WARNING";
                case LoggingLevel.ERROR:
                    return "ERROR";
                case LoggingLevel.FATAL:
                    return "FATAL";
                default:
                    // Any value without its own case, not only DEBUG, is named DEBUG.
                    return "DEBUG";
            }
        }

        /// <summary>
        /// Returns the name of the current log level.
        /// </summary>
        /// <returns></returns>
        public string GetLogLevelString()
        {
            return GetLogLevelString(_logLevel);
        }
        /// <summary>
        /// Logs exceptions to the log and the console.
        /// </summary>
        /// <param name="action">The action that breaks</param>
        /// <param name="e">Exception thrown</param>
        public void LogException(string action, Exception e)
        {
            // The first three lines also go to the console; the full exception text and stack
            // trace go only to the file.
            Log("Exception was thrown while executing action " + action, LoggingLevel.FATAL, true);
            Log("Exception type: " + e.GetType(), LoggingLevel.FATAL, true);
            Log("Exception Message: " + e.GetAllMessages(), LoggingLevel.FATAL, true);
            Log(e.ToString(), LoggingLevel.FATAL);
            Log("StackTrace: " + e.StackTrace, LoggingLevel.FATAL);
        }

        /// <summary>
        /// Waits the specified amount of seconds, displaying a progress indicator in the console.
        /// </summary>
        /// <param name="seconds">The amount of seconds to wait before continuing.</param>
        public void Wait(int seconds)
        {
            // Prints one dot per second, so Wait(3) blocks about three seconds and prints three
            // dots.
            for (var i = 0; i < seconds; i++)
            {
                Console.Write('.');
                Thread.Sleep(1000);
            }
            Console.WriteLine();
        }
    }
}
