/*
 * Sends each finished log text to up to three outputs chosen by flags: the console, an append-mode
 * log file and MessageReceived subscribers. ConsoleOut is a StreamWriter over a ProgressStream
 * that wraps an in-memory buffer. When written bytes are reported, the buffered text becomes a
 * CONSOLE-level block through Logger.CreateLog, goes to the same outputs, and the buffer is
 * cleared. Once the file grows past Logger.MaxLogSize, writing moves to a new timestamped file in
 * Logger.LogPath and old files are pruned. Close flushes and releases the file and drops
 * subscribers.
 */
using System;
using System.Text;
using System.IO;
using System.Linq;

namespace DaltaDor.LogWriter
{
    /// <summary>
    /// Kezelhetjük a konzol kimeneteit
    /// </summary>
    public class StdOutManager
    {
        /// <summary>
        /// Buffer behind ConsoleOut. It holds only the text written since the last BytesWritten
        /// event, because the handler empties it.
        /// </summary>
        MemoryStream m_Stream;
        StreamWriter m_FileStreamWriter;
        bool m_EnableStandardOut;
        bool m_EnableDebug;
        bool m_EnableFileOut;
        bool m_EnableEvents;
        bool m_EnablePrefix;
        bool m_EnableSuffix;
        string m_LogFileName;
        StreamWriter m_ConsoleOut;
        ProgressStream m_PrgStream;

        /// <summary>
        /// Szöveg bejövetelekor reagáló mûveletek regisztrálása
        /// </summary>
        public event Action<string> MessageReceived;
        
        /// <summary>
        /// Std kimenetek engedélyezése
        /// </summary>
        public bool EnableStandardOut
        {
            get { return m_EnableStandardOut; }
            set { m_EnableStandardOut = value; }
        }
        /// <summary>
        /// Debug üzemmód kimeneteinek engedélyezése
        /// </summary>
        public bool EnableDebug
        {
            get { return m_EnableDebug; }
            set { m_EnableDebug = value; }
        }
        /// <summary>
        /// File kimeneteinek engedélyezése
        /// </summary>
        public bool EnableFileOut
        {
            get { return m_EnableFileOut; }
            set { m_EnableFileOut = value; }
        }
        /// <summary>
        /// Esemény kezelés engedélyezése
        /// </summary>
        public bool EnableEvents
        {
            get { return m_EnableEvents; }
            set { m_EnableEvents = value; }
        }
        /// <summary>
        /// Prefix hozzáadás engedélyezése
        /// </summary>
        public bool EnablePrefix
        {
            get { return m_EnablePrefix; }
            set { m_EnablePrefix = value; }
        }
        /// <summary>
        /// Suffix hozzáadás engedélyezése
        /// </summary>
        public bool EnableSuffix
        {
            get { return m_EnableSuffix; }
            set { m_EnableSuffix = value; }
        }
        /// <summary>
        /// Az file output elérési útja és neve
        /// </summary>
        public string LogFileName
        {
            get { return m_LogFileName; }
            set 
            { 
                m_LogFileName = value;
                // The folder is created first so the file can be opened in a folder that does not
                // exist yet.
                CheckAndCreateDirectoryFromFile(m_LogFileName);
                // The file is opened in append mode with read/write sharing, so the file can be
                // read while it is being written. Each assignment closes the previous writer and
                // opens a new one.
                m_FileStreamWriter?.Close();
                FileStream fs = new FileStream(m_LogFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                m_FileStreamWriter = new StreamWriter(fs);
                m_FileStreamWriter.AutoFlush = true;
            }
        }

        /// <summary>
        /// Console kezelési struktúra
        /// </summary>
        public StreamWriter ConsoleOut
        {
            get { return m_ConsoleOut; }
            set { m_ConsoleOut = value; }
        }

        public bool EnableLog { get; private set; }

        public StdOutManager()
        {
            m_Stream = new MemoryStream();
            m_PrgStream = new ProgressStream(m_Stream);
            m_ConsoleOut = new StreamWriter(m_PrgStream);
            // This subscription links ConsoleOut to the outputs: text written to it comes back
            // through the handler below.
            m_PrgStream.BytesWritten += M_PrgStream_BytesWritten;
            EnableLog = true;
        }
        public static void CheckAndCreateDirectoryFromFile(string p_FileName)
        {
            // Creation errors are printed to the console and not rethrown.
            string dirname = Path.GetDirectoryName(p_FileName);
            if (Directory.Exists(dirname) == false)
            {
                try
                {
                    Directory.CreateDirectory(dirname);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(" - Error: " + dirname + " könyvtár létrehozása közben hiba történt! Hiba:  " + ex.Message);
                }
            }
        }

        private void M_PrgStream_BytesWritten(object sender, ProgressStreamReportEventArgs args)
        {
            // Decodes the whole buffer as UTF-8. With AutoFlush on, as StartLogger sets it, each
            // write to ConsoleOut reaches the buffer at once.
            var str = Encoding.UTF8.GetString(m_Stream.ToArray());
            
            string Suffix = "";            
            string PreFix = "";
            
            if (m_EnablePrefix)
            {
                PreFix += GetDateTimeInFormat() + "[ " + LogLevel.CONSOLE.ToString().PadRight(9) + " ] - ";
            }
            string LogLine = Logger.CreateLog(PreFix, str, Suffix);
            SendLogToOutPuts(LogLine);
            // Emptying the buffer after sending keeps the next event from repeating text already
            // sent.
            m_Stream.SetLength(0);
            m_Stream.Position = 0;
        }

        private string GetDateTimeInFormat()
        {
            return DateTime.Now.ToString("[yyyy.MM.dd - HH:mm:ss.fff] - ");
        }

        public void SendLogToOutPuts(string p_Log)
        {
            // Outputs are tried in the order console, file, event, and a throw from one stops the
            // ones after it.
            if (EnableLog)
            {
                if (m_EnableStandardOut)
                {
                    Console.Write(p_Log);
                }
                if (m_EnableFileOut)
                {
                    FileWriter(p_Log);
                }
                if (m_EnableEvents)
                {
                    MessageReceived?.Invoke(p_Log);
                }
            }
        }

        public void Close()
        {
            if (m_FileStreamWriter != null)
            {
                m_FileStreamWriter.Flush();
                m_FileStreamWriter.Close();
                m_FileStreamWriter = null;
            }
            // Drops every subscriber so a closed manager raises no more events.
            if (MessageReceived != null)
            {
                MessageReceived = null;
            }
        }
        
        private void FileWriter(string p_logText)
        {
            // After Close the writer is null, so later text is no longer written to a file.
            if (m_FileStreamWriter != null && m_FileStreamWriter.BaseStream.CanWrite)
            {
                m_FileStreamWriter.Write(p_logText);
            }

            // The size is checked after writing, so a file can exceed MaxLogSize by the last
            // block. Going over it closes the file and assigns a new name made from the current
            // second, and the setter opens that file.
            if (m_FileStreamWriter != null && m_FileStreamWriter.BaseStream.Length > Logger.MaxLogSize)
            {
                m_FileStreamWriter.Close();
                string LogFileName = Path.Combine(Logger.LogPath, DateTime.Now.ToString("LOG_yyyyMMdd_HHmmss") + ".txt");
                this.LogFileName = LogFileName;
                var files = new DirectoryInfo(Logger.LogPath).GetFiles("*LOG*");
                // With more than ten files at this point, the single oldest by creation time is
                // deleted. Its notice is queued through Logger and comes back here through the
                // worker.
                if (files.Length > 10)
                {
                    var fileToDel = files.OrderBy(fi => fi.CreationTime).FirstOrDefault();
                    if (fileToDel != null)
                    {
                        fileToDel.Delete();
                        Logger.WriteLog(LogLevel.INFO, "Log file deleted : " + fileToDel.FullName);
                    }
                }
            }
        }     
    }
}
