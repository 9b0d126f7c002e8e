/*
 * Collects serialized chunks in memory for one day file, base folder/yyyy.MM.dd/name.dat, and
 * appends them to that file once enough bytes or time have gathered. FilePointer starts at the
 * file's current length and grows with every chunk, so its values before and after AddData mark
 * the byte range the chunk will occupy once appended. SaveInstant writes without clearing Data, so
 * a saved buffer is disposed and replaced rather than reused.
 */
using System;
using System.Collections.Generic;

using DaltaDor.LogWriter;
using System.IO;

namespace ZenviLorManaged.Meta
{
    public class DataBuffer : IDisposable
    {
        public DateTime BufferCreatedTime { get; set; }
        public DateTime DataDate { get; set; }
        public string DataPath { get; set; }
        public List<byte> Data { get; set; }
        /// <summary>
        /// Example: a 100-byte existing file gives 100; adding a 20-byte chunk moves it to 120, so
        /// that chunk lies at 100 to 120.
        /// </summary>
        public long FilePointer { get; set; } = 0;
        public int DataCount { get; private set; } = 0;

        private ulong m_FlushIntervalSec;

        /// <summary>
        /// Byte threshold: IsNeedToSave asks for a save once Data holds more than this many bytes.
        /// </summary>
        private int m_BufferSize = 4096;

        public DataBuffer(string p_FileName, DateTime p_FirstDataTime, string p_BaseFolder, ulong p_FlushIntervalSec, int p_BufferSize = 4096)
        {
            DataDate = p_FirstDataTime;
            BufferCreatedTime = DateTime.Now;
            DataPath = GetMetaDataPath(p_BaseFolder, DataDate, p_FileName);
            m_BufferSize = p_BufferSize;
            m_FlushIntervalSec = p_FlushIntervalSec;
            Data = new List<byte>();
            FilePointer = GetFileLength();
            DataCount = 0;
        }

        public static string GetMetaDataPath(string p_BaseFolder, DateTime p_CreateTime, string p_FileName)
        {
            return Path.Combine(p_BaseFolder, p_CreateTime.ToString("yyyy.MM.dd"), p_FileName + ".dat");
        }
        #region IDisposable Support
        private bool m_disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposedValue)
            {
                if (disposing)
                {
                    Data.Clear();
                }
                Data = null;

                m_disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable Support
        public void AddData(byte[] p_ElementData)
        {
            // An empty buffer whose flush interval has already passed gets a fresh start time, so
            // its first new chunk is not written out at once by the time rule.
            if (DataCount == 0 && MetaGeometry.CalculateAbsTimeSec(DateTime.Now, BufferCreatedTime) > m_FlushIntervalSec)
            {
                BufferCreatedTime = DateTime.Now;
            }

            Data.AddRange(p_ElementData);
            FilePointer += p_ElementData.Length;
            DataCount++;
        }

        public bool SaveNecessary(bool p_ForceToSaveInstantly = false)
        {
            bool result = false;
            if (IsNeedToSave() || p_ForceToSaveInstantly)
            {
                result = SaveInstant();
            }
            return result;
        }
   
        public bool SaveInstant()
        {
            bool result = false;
            if (DataCount > 0)
            {
                FileStream fileStream = null;
                try
                {
                    // An existing file is opened for append, so the offsets taken from FilePointer
                    // match the file; otherwise the date folder is created first.
                    if (File.Exists(DataPath))
                    {
                        fileStream = File.Open(DataPath, FileMode.Append, FileAccess.Write, FileShare.Read);
                    }
                    else
                    {
                        string dir = Path.GetDirectoryName(DataPath);
                        if(!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                        fileStream = new FileStream(DataPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                    }
                    fileStream.Write(Data.ToArray(), 0, Data.Count);
                    result = true;
                }
                catch (Exception ex)
                {
                    // Failures are logged and reported as false; the data stays in memory.
                    Logger.WriteLog(ex, "Error in MetaBuffer.Save() ");
                }
                finally
                {
                    if (fileStream != null)
                        fileStream.Close();
                }
            }
            return result;
        }
        public bool IsNeedToSave()
        {
            // Saving is due when Data exceeds m_BufferSize bytes, or when the seconds since
            // BufferCreatedTime, as computed by MetaGeometry.CalculateAbsTimeSec, pass
            // m_FlushIntervalSec.
            return Data.Count > m_BufferSize || MetaGeometry.CalculateAbsTimeSec(DateTime.Now, BufferCreatedTime) > m_FlushIntervalSec;
        }

        internal long GetFileLength()
        {
            long result = 0;

            FileInfo fi = new FileInfo(DataPath);
            if (fi.Exists)
            {
                result = fi.Length;
            }

            return result;
        }
    }
}
