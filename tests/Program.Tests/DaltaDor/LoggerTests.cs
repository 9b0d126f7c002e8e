/*
 * Tests of the static Logger and its StdOutManager, which read back the LOG_*.txt files under
 * Logger.LogPath to check what reached disk. Each test calls StartLogger(true) first. Events from
 * StdMgr.MessageReceived show when a line has passed through, and the file text is then searched
 * for framed entries such as "[ WARN      ] - | text". The tests also cover stopping the logger
 * while entries are still queued, and the line wrapping done by CreateLog.
 */
using System.IO;
using System.Linq;
using System.Threading;
using DaltaDor.LogWriter;
using Xunit;

namespace Program.Tests.DaltaDor
{
    public class LoggerTests
    {
        private static string LogFileText()
        {
            // Opens every log file with FileShare.ReadWrite so it can be read while the logger
            // still holds it open for writing. All files are joined, so a match does not depend on
            // which file the entry landed in.
            return string.Concat(Directory.GetFiles(Logger.LogPath, "LOG_*.txt")
                .Select(f => { using var r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)); return r.ReadToEnd(); }));
        }

        [Fact]
        public void WritesFramedLinesIntoTheLogFileAndConsoleOut()
        {
            Logger.StartLogger(true);
            string consoleLine = null;
            // The handler filters on the text because StdMgr is shared, and other lines raise the
            // same event.
            Logger.StdMgr.MessageReceived += p => { if (p.Contains("console text")) consoleLine = p; };

            Logger.WriteLog(LogLevel.WARN, "logger test line", true);
            Logger.StdMgr.ConsoleOut.Write("console text");

            var text = LogFileText();
            Assert.Contains("[ WARN      ] - | logger test line", text);
            Assert.Contains("[ CONSOLE   ] - | console text", consoleLine);

            // A manager made by hand has no log file, yet the test expects the framed line to
            // reach the event anyway.
            var unnamed = new StdOutManager { EnableFileOut = true, EnableEvents = true };
            unnamed.ConsoleOut.AutoFlush = true;
            unnamed.MessageReceived += p => consoleLine = p;
            unnamed.ConsoleOut.Write("no file yet");
            Assert.Contains("| no file yet", consoleLine);
        }

        [Fact]
        public void StopLoggerWritesTheEntriesStillQueued()
        {
            Logger.StartLogger(true);
            var draining = new ManualResetEventSlim();
            Logger.StdMgr.MessageReceived += p => { if (p.Contains("queued entry")) draining.Set(); };
            var last = "queued entry " + System.Guid.NewGuid();
            // A thousand entries make it likely that some are still pending when StopLogger runs.
            // The final entry carries a Guid so it cannot match lines left by earlier runs in the
            // same log folder.
            for (int i = 0; i < 1000; i++)
                Logger.WriteLog(LogLevel.INFO, "queued entry " + i);
            Logger.WriteLog(LogLevel.INFO, last);

            // Waiting for a first event confirms the logger is running before it is stopped.
            Assert.True(draining.Wait(5000));
            Logger.StopLogger();

            var text = LogFileText();
            Assert.Contains(last, text);

            // An entry written while the stopping logger drains must not end the process.
            Logger.StartLogger(true);
            // Gives the restarted logger time to begin before the writer thread and StopLogger
            // overlap.
            Thread.Sleep(300);
            var writer = new Thread(() => { for (int i = 0; i < 20; i++) { Logger.WriteLog(LogLevel.INFO, "late entry " + i); Thread.Sleep(20); } });
            writer.Start();
            Logger.StopLogger();
            writer.Join();
        }

        [Fact]
        public void CreateLogSplitsLongLinesUnderThePrefix()
        {
            // The 150 'a' characters exceed the 100-character width the test expects. The first
            // line therefore holds 100 of them with the suffix "S", the next 50 wrap under blank
            // padding as wide as "P> ", and "b" gets a line of its own.
            var log = Logger.CreateLog("P> ", new string('a', 150) + System.Environment.NewLine + "b", "S");

            var lines = log.Split(System.Environment.NewLine, System.StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, lines.Length);
            Assert.Equal("P> | " + new string('a', 100) + " | - S", lines[0]);
            Assert.StartsWith("   | " + new string('a', 50) + " ", lines[1]);
            Assert.StartsWith("   | b", lines[2]);
            // Input made of a line break alone yields an empty string, not a bare prefix.
            Assert.Equal("", Logger.CreateLog("P> ", System.Environment.NewLine));
        }
    }
}
