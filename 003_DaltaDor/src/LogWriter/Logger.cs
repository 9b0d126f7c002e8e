/*
 * Collects log text from any thread, formats it into boxed, timestamped blocks, and hands it to a
 * background thread that passes each block to the StdOutManager. StartLogger must run first: it
 * creates the queue, starts the worker, picks or creates the log file, enables logging and fills
 * EnabledCategories. Every write checks EnableLog and the level's entry in EnabledCategories.
 * Asynchronous writes are queued, while synchronous ones skip the queue and go out on the caller's
 * thread. StopLogger clears the run flag and closes the queue, so the worker drains what is left
 * and exits; it then closes the output manager.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using System.Threading;
using System.Reflection;
using DaltaDor.Utils;

namespace DaltaDor.LogWriter
{    
    public static class Logger
    {
        /// <summary>
        /// Queue between writers and the worker thread. It stays null until StartLogger creates a
        /// new one on each start, so asynchronous writes need the logger started.
        /// </summary>
        private static MutableBlockingCollection<string> MyLogs = null;
        /// <summary>
        /// Size limit in bytes. It is compared with file lengths both when StartLogger picks a file
        /// to reuse and when StdOutManager rolls over to a new file.
        /// </summary>
        static public readonly int MaxLogSize = 10000000;
        private static StdOutManager m_StdMgr = null;
        /// <summary>
        /// Keeps the worker loop running. StopLogger clears it before closing the queue, so the
        /// loop ends once the queue is empty.
        /// </summary>
        private static bool m_DoRun = false;
        private static Thread m_LoggerWorkerThread = null;

        /// <summary>
        /// Time of the last written message for each ID passed to WriteLogWithTimer.
        /// </summary>
        static Dictionary<string, DateTime> m_WriteWithTimerLastWroteDate;

        public static StdOutManager StdMgr
        {
            get { return m_StdMgr; }
            set { m_StdMgr = value; }
        }

        public static bool EnableLog { get; set; }
        public static Dictionary<LogLevel, bool> EnabledCategories { get; set; }
        public static bool Started { get; private set; }
        public static string LogPath { get; private set; }

        static Logger()
        {
            m_WriteWithTimerLastWroteDate = new Dictionary<string, DateTime>();
            // Logs go under Logs/MetaLog in the folder of the executing assembly, whatever the
            // current working directory is.
            LogPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Logs", "MetaLog");
        }
        public static void EnableAllLog()
        {
            // Builds a new dictionary with every LogLevel value set to true, replacing any earlier
            // choices. The write methods index this dictionary directly, so it must hold each
            // level they are called with.
            EnabledCategories = new Dictionary<LogLevel, bool>();
            foreach (var level in Enum.GetValues(typeof(LogLevel)))
            {
                EnabledCategories.Add((LogLevel)level, true);
            }
        }
        public static void WriteLog(Exception p_Ex, string p_LogText, bool p_WriteSynchronous = false)
        {
            if (EnableLog && EnabledCategories[LogLevel.EXCEPTION])
            {
                // The blank line goes straight to the console, before and apart from the queued
                // block.
                Console.WriteLine();
                string Log = CreateExceptionLog(p_Ex, p_LogText);

                WriteLogPos(LogLevel.EXCEPTION, Log, "", true, p_WriteSynchronous);
            }
        }

        private static string CreateExceptionLog(Exception p_Ex, string p_LogText)
        {            
            int MaxPrefixLength = 20;

            // Builds a block framed by two rows of 100 '=' characters, with one labelled row per
            // field and each label padded to 20 characters. A null inner exception or target site
            // leaves its row empty after the label.
            string ExceptionLog = new string('=', 100) + Environment.NewLine;
            ExceptionLog += new string(' ', 0) + "* --- ".PadRight(MaxPrefixLength) + p_LogText + Environment.NewLine;
            ExceptionLog += new string(' ', 0) + "* Ex.MESSAGE:".PadRight(MaxPrefixLength) + p_Ex.Message + Environment.NewLine;
            ExceptionLog += new string(' ', 0) + "* Ex.TYPE:".PadRight(MaxPrefixLength) + p_Ex.GetType().ToString() + Environment.NewLine;
            ExceptionLog += new string(' ', 0) + "* Ex.INNERE:".PadRight(MaxPrefixLength) + p_Ex.InnerException?.ToString() + Environment.NewLine;
            ExceptionLog += new string(' ', 0) + "* Ex.TARGETSITE :".PadRight(MaxPrefixLength) + p_Ex.TargetSite?.ToString() + Environment.NewLine;
            ExceptionLog += new string(' ', 0) + "* Ex.SOURCE :".PadRight(MaxPrefixLength) + p_Ex.Source + Environment.NewLine;
            ExceptionLog += new string(' ', 0) + "* Ex.STACK :".PadRight(MaxPrefixLength) + p_Ex.StackTrace + Environment.NewLine;
            ExceptionLog += new string('=', 100) + Environment.NewLine;

            return ExceptionLog;            
        }

        /// <summary>
        /// Log írása formázott szöveggel
        /// </summary>
        public static void WriteLog(Exception p_Ex, string format, params object[] arg)
        {
            if (EnableLog && EnabledCategories[LogLevel.EXCEPTION])
            {
                // The formatted text is passed on as a single string, which binds to the overload
                // with the optional bool in its normal form, so the text is not formatted a second
                // time.
                WriteLog(p_Ex, string.Format(format, arg));
            }
        }

        /// <summary>
        /// Log írása formázott szöveggel
        /// </summary>
        public static void WriteLog(LogLevel p_Level, string format, params object[] arg)
        {
            if (EnableLog && EnabledCategories[p_Level])
            {
                WriteLog(p_Level, string.Format(format, arg));
            }
        }

        public static void WriteLogWithTimer(LogLevel p_Level, string p_ID, int p_MinimumElapsedTimeInMS, string format, params object[] arg)
        {
            if (EnableLog && EnabledCategories[p_Level])
            {
                DateTime Now = DateTime.Now;

                bool DoWrite = true;
                // Throttle per ID: the first call for an ID always writes, and later calls write
                // only when strictly more than p_MinimumElapsedTimeInMS has passed since the last
                // write. With 1000 ms, a call 800 ms after a write is dropped, and one 1200 ms
                // after it writes and restarts the interval. Dropped calls do not move the stored
                // time.
                if (m_WriteWithTimerLastWroteDate.ContainsKey(p_ID))
                {
                    var DiffInMS = (Now - m_WriteWithTimerLastWroteDate[p_ID]).TotalMilliseconds;
                    if (DiffInMS > p_MinimumElapsedTimeInMS)
                    {
                        DoWrite = true;
                    }
                    else
                    {
                        DoWrite = false;
                    }
                }
                else
                {
                    m_WriteWithTimerLastWroteDate.Add(p_ID, DateTime.Now);
                    DoWrite = true;
                }

                if (DoWrite)
                {
                    m_WriteWithTimerLastWroteDate[p_ID] = Now;
                    // Formatting happens only for messages that pass the throttle.
                    WriteLog(p_Level, string.Format(format, arg));
                }
            }
        }

        /// <summary>
        /// Log írása
        /// </summary>
        public static void WriteLog(LogLevel p_Level, string p_LogText, bool p_WriteSynchronous = false)
        {
            try
            {
                if (EnableLog && EnabledCategories[p_Level])
                {
                    WriteLogPos(p_Level, p_LogText, "", true, p_WriteSynchronous);
                }
            }
            catch (Exception ex)
            {
                // Errors while logging are queued as an exception block instead of being thrown to
                // the caller.
                MyLogs.Add(CreateExceptionLog(ex, "ERROR in LOGGER..."));
            }
        }

        public static void WriteLogPos(LogLevel p_Level, string p_LogText, string p_Suffix = "", bool p_AddTimeStamp = true, bool p_WriteSynchronous = false)
        {
            if (EnableLog && EnabledCategories[p_Level])
            {                
                string TmpText = "";
                string PreFix = "";

                if (p_AddTimeStamp)
                {
                    PreFix += GetDateTimeInFormat();
                }
                
                // The level name is padded to 9 characters so the text column lines up; INFO
                // becomes INFO followed by five spaces inside the brackets.
                PreFix += "[ " + p_Level.ToString().PadRight(9) + " ] - ";
                TmpText = CreateLog(PreFix, p_LogText, p_Suffix);

                if (p_WriteSynchronous)
                {
                    // Synchronous writes skip the queue and reach the outputs on the caller's
                    // thread. StopLogger and the worker rely on this once the queue is closed.
                    WriteLogFile(TmpText);
                }
                else
                {
                    MyLogs.Add(TmpText);
                }
            }
        }

        public static string CreateLog(string p_PreFix, string p_LogText, string p_Suffix = "")
        {
            int MaxTextLength = 100;

            string LogLine = "";
            LogLine += p_PreFix;
            int PrefixLength = LogLine.Length;

            // Only Environment.NewLine separates lines, and empty lines are dropped. If nothing
            // remains, the result is an empty string, without even the prefix.
            string[] LogLines = p_LogText.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Countdown that places the suffix: it drops by one per emitted row, and the suffix
            // goes on the row where it reaches zero. For three lines that each fit, (3+1)/2 = 2,
            // so the suffix lands on the second row; for one line, (1+1)/2 = 1, so it lands on the
            // first.
            int LineCount = (LogLines.Length + 1) / 2;

            if (LogLines.Length == 0)
            {
                return "";
            }

            bool first = true;
            foreach (var line in LogLines)
            {
                foreach (var longliner in SplitLineForMaxLength(line, MaxTextLength))
                {
                    // Each row is boxed as '| ', then the text padded to 100, then ' |', so short
                    // rows share one width.
                    var output = "| " + longliner.PadRight(MaxTextLength, ' ') + " |";
                    LineCount--;
                    if (LineCount == 0 && p_Suffix != null && p_Suffix != "")
                    {
                        output += " - " + p_Suffix;
                    }
                    if (first)
                    {
                        LogLine += output + Environment.NewLine;
                        first = false;
                    }
                    else
                    {
                        // Rows after the first are indented by the prefix length so their boxes
                        // line up under the first row's box.
                        LogLine += output.PadLeft(PrefixLength + output.Length, ' ') + Environment.NewLine;
                    }
                }
            }
            return LogLine;
        }
        public static List<string> SplitLineForMaxLength(string p_line, int p_maxTextLength)
        {
            List<string> result = new List<string>();

            // Break points. Whitespace break points are consumed, while ';', '(' and ':' stay at
            // the start of the next piece.
            List<char> splitChars = new List<char>() { ' ', ';', '\t', '(', ':' };
            // Example with max 10 and 'aaaa ' followed by ten 'b' (15 characters): the first
            // window breaks at the space, giving 'aaaa' and resuming at 5. The window 5..14 has no
            // break point, so ten 'b' are cut hard and the start reaches 15, leaving no tail.
            if (p_line.Length > p_maxTextLength) // Sor splitting
            {
                int SplitPositionStart = 0;
                while (SplitPositionStart + p_maxTextLength <= p_line.Length)
                {
                    bool found = false;
                    // Searches backward from the last position that fits. SplitPositionStart
                    // itself is never chosen, so each piece holds at least one character and the
                    // loop always advances.
                    for (int SplitPositionEnd = (SplitPositionStart + p_maxTextLength - 1); SplitPositionEnd > SplitPositionStart; SplitPositionEnd--)
                    {
                        char chartest = p_line[SplitPositionEnd];
                        if (splitChars.Contains(chartest))
                        {
                            // Takes the characters from SplitPositionStart up to, but not
                            // including, the break character.
                            string addstr = p_line.Remove(0, SplitPositionStart);
                            addstr = addstr.Remove(SplitPositionEnd - SplitPositionStart, addstr.Length - (SplitPositionEnd - SplitPositionStart));
                            result.Add(addstr);

                            if (Char.IsWhiteSpace(chartest))
                            {
                                ++SplitPositionEnd;
                            }

                            SplitPositionStart = SplitPositionEnd;
                            found = true;
                            break;
                        }
                    }

                    // With no break point in the window, the line is cut hard at exactly
                    // p_maxTextLength characters.
                    if (!found)
                    {
                        string addstr = p_line.Remove(0, SplitPositionStart);
                        addstr = addstr.Remove(p_maxTextLength, addstr.Length - p_maxTextLength);
                        result.Add(addstr);

                        SplitPositionStart += p_maxTextLength;
                    }
                }
                // The remaining tail is shorter than p_maxTextLength and is added as the last
                // piece.
                if (SplitPositionStart < p_line.Length)
                {
                    string addstr = p_line.Remove(0, SplitPositionStart);
                    result.Add(addstr);
                }
            }
            else
            {
                result.Add(p_line);
            }
            return result;
        }

        private static string GetDateTimeInFormat()
        {
            return DateTime.Now.ToString("[yyyy.MM.dd - HH:mm:ss.fff] - ");
        }

        public static void StartLogger(bool p_EnableDebugLog)
        {
            // The setup runs only when the logger is not started or the worker has been told to
            // stop. Each run creates a new queue and a new worker thread.
            if (!Started || !m_DoRun)//Ha nem volt elindítva a logger
            {
                MyLogs = new MutableBlockingCollection<string>(2048);

                m_DoRun = true;

                // The worker starts before the output manager exists, and WriteLogFile drops text
                // while StdMgr is null.
                m_LoggerWorkerThread = new Thread(() => { FlushLogToStorage(); });
                m_LoggerWorkerThread.Name = "LoggerThread";
                m_LoggerWorkerThread.Priority = ThreadPriority.Lowest;
                m_LoggerWorkerThread.Start();

                StdOutManager sm = new StdOutManager();
                sm.EnableFileOut = true;
                sm.EnableStandardOut = true;
                sm.EnablePrefix = true;
                sm.EnableSuffix = true;
                sm.EnableEvents = true;

                sm.ConsoleOut.AutoFlush = true;
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    sm.EnableDebug = true;
                }
                // The default is a new file named after the current second. It is replaced by the
                // newest existing log when that one is still under MaxLogSize, so restarts keep
                // appending to it.
                string LogFileName = Path.Combine(LogPath, "LOG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                if (!Directory.Exists(LogPath))
                {
                    Directory.CreateDirectory(LogPath);
                }
                else
                {
                    var files = new DirectoryInfo(LogPath).GetFiles("*LOG*");
                    var lastlog = files.OrderBy(fi => fi.CreationTime).LastOrDefault();
                    if (lastlog != null && lastlog.Length < MaxLogSize)
                    {
                        LogFileName = Path.Combine(LogPath, lastlog.Name);
                    }
                    // At ten or more files, only the single oldest by creation time is deleted per
                    // start. Its notice is written only if EnableLog is already true here, since
                    // this method sets it further down.
                    if (files.Length >= 10)
                    {
                        var fileToDel = files.OrderBy(fi => fi.CreationTime).FirstOrDefault();
                        if (fileToDel != null)
                        {
                            fileToDel.Delete();
                            Logger.WriteLog(LogLevel.INFO, "Log file deleted : " + fileToDel.FullName);
                        }
                    }
                }

                sm.LogFileName = LogFileName;
                StdMgr = sm;

                // Logging is enabled after StdMgr is set, so queued text has somewhere to go.
                // DEBUG is then switched off unless requested.
                EnableLog = true;
                EnableAllLog();

                if (!p_EnableDebugLog)
                {
                    EnabledCategories[LogLevel.DEBUG] = false;
                }

                WriteLog(LogLevel.INFO, "Logger started");

                Started = true;
            }
        }

        public static void StopLogger()
        {
            m_DoRun = false;
            // Closing the queue wakes the worker. The stop messages below are written
            // synchronously because the queue is closed.
            MyLogs?.Close();
            if (m_LoggerWorkerThread != null)
            {
                // Waits at most 1.5 seconds for the worker to drain; StdMgr is closed either way.
                if (m_LoggerWorkerThread.Join(1500))
                {
                    WriteLog(LogLevel.INFO, "Logger stopped in time !", true);
                }
                else
                {
                    WriteLog(LogLevel.WARN, "Logger did not stopped in time !", true);
                }
                m_LoggerWorkerThread = null;
            }
            if (StdMgr != null)
            {
                StdMgr.Close();
            }
            Started = false;
        }

        static void FlushLogToStorage()
        {
            string Logtext = null;
            // The loop keeps taking entries after m_DoRun is cleared until the queue is empty, so
            // entries queued before StopLogger are still written.
            while (m_DoRun || MyLogs.Count() > 0)
            {
                try
                {
                    Logtext = MyLogs.Take(1000);
                }
                catch (Exception ex)
                {
                    //Dump all data to file !!!!

                    if (MyLogs.IsClosing)
                    {
                        // When the queue is closing, queued entries are written until none is left,
                        // then the loop ends; Take is not left to wait, as a wake-up while closing
                        // throws.
                        do
                        {
                            Logtext = MyLogs.Count() > 0 ? MyLogs.Take(100) : null;
                            WriteLogFile(Logtext);
                        } while (Logtext != null);
                        break;
                    }
                    else
                    {
                        // Any other failure is logged through the queue, and nothing is written
                        // this round.
                        WriteLog(ex, "Logger : FlushLogToStorage - ERROR");
                        Logtext = null;
                    }

                }
                WriteLogFile(Logtext);
            }
            // The worker's own last message is synchronous because the queue is already closed.
            WriteLog(LogLevel.INFO, "Logger stopped", true); ;
        }

        static void WriteLogFile(string Logtext)
        {
            try
            {
                if (Logtext != null)
                {
                    // Without an output manager the text is dropped. Output errors are printed to
                    // the console, so they never escape the worker loop.
                    if (m_StdMgr != null)
                    {
                        m_StdMgr.SendLogToOutPuts(Logtext);
                    }
                    Logtext = null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(CreateExceptionLog(ex, "ERROR in LogWriter!"));
            }
        }

    }
}
