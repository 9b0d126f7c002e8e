/*
 * Turns a finished MetaLife into stored records. Each LifeCycle element is serialized with
 * protobuf into a day buffer for its MapLocationName. The byte range that element takes in the day
 * file goes into a MetaElementFilePointer on a new MetaLifePointer. The pointer record is written
 * to the MetaLifePointer.FileName buffer for its birth day and, when the life ends on another day,
 * again for its death day. Buffers that have been saved are disposed and replaced by fresh ones.
 */
using DaltaDor.LogWriter;
using DaltaDor.Proto;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenviLorManaged.Meta
{
    public class MetaLifeStorageHandler
    {
        /// <summary>
        /// Per MapLocationName, a list holding at most one DataBuffer per calendar date, since
        /// GetAndAddBuffer picks by date.
        /// </summary>
        private Dictionary<string, List<DataBuffer>> m_MetaLifeElementBuffer;

        /// <summary>
        /// Stays null until the first life is cached, which SaveBuffers tolerates.
        /// </summary>
        private List<DataBuffer> m_MetaLifePointerBuffer;

        private string m_DeviceBaseFolder;

        private ulong m_StorageFlusherIntervalSec;

        public MetaLifeStorageHandler(string p_BaseFolder, ulong p_StorageFlusherIntervalSec)
        {
            m_DeviceBaseFolder = p_BaseFolder;
            m_StorageFlusherIntervalSec = p_StorageFlusherIntervalSec;

            m_MetaLifeElementBuffer = new Dictionary<string, List<DataBuffer>>();
        }

        private static MetaElementFilePointer CreateMetaPointer(MetaElement iElement, FilePointer fp)
        {
            return new MetaElementFilePointer()
            {
                FilePositionFrom = (int)fp.PositionFrom,
                FilePositionTo = (int)fp.PositionTo,
                TimeStamp = iElement.CenterTimeStamp,
                Center = iElement.Center
            };
        }

        private DataBuffer GetAndAddBuffer(DateTime p_DataDate, List<DataBuffer> p_BufferList, string p_BufferName)
        {
            var result = p_BufferList.Where(b => b.DataDate.Date == p_DataDate.Date).FirstOrDefault();

            if (result == null)
            {
                result = new DataBuffer(p_BufferName, p_DataDate, m_DeviceBaseFolder, m_StorageFlusherIntervalSec);
                p_BufferList.Add(result);
            }
            return result;
        }

        private FilePointer AddDataToBuffer<T>(T p_Data, DateTime p_DataTime, string p_DataName, ref List<DataBuffer> p_Buffer)
        {
            FilePointer fp = null;
            if (p_Data != null)
            {
                fp = new FilePointer();
                var buff = GetAndAddBuffer(p_DataTime, p_Buffer, p_DataName);

                // The buffer's FilePointer before and after AddData gives the byte range this
                // record will occupy once the buffer is appended to its file.
                fp.PositionFrom = buff.FilePointer;

                // The value is wrapped in a one-item list before serialization.
                byte[] bb_Data = ProtoBufSerializer.SerializeProtoBuf(new List<T>() { p_Data });

                buff.AddData(bb_Data);

                fp.PositionTo = buff.FilePointer;

                // Every add may flush due buffers of this name. A flushed buffer is replaced by a
                // new one that starts its FilePointer at the file length, so later ranges stay
                // correct.
                SaveBuffers(p_DataTime, p_Buffer, p_DataName);
            }

            return fp;
        }

        private List<DataBuffer> CreateAndCheckBufferList(DateTime p_DataTime, string p_DataName)
        {
            var metaBuffer = new List<DataBuffer>();

            string filePath = DataBuffer.GetMetaDataPath(m_DeviceBaseFolder, p_DataTime, p_DataName);

            // Only the file for the date of the first record of this name is checked; the returned
            // list starts empty.
            ProtoBufSerializer.CheckProtoBufCorrupted(filePath, true);

            return metaBuffer;
        }


        private int SaveBuffers(DateTime p_DataDate, List<DataBuffer> p_Buffers, string p_BufferName, bool p_ForceToSaveInstantly = false)
        {
            int result = 0;
            if (p_Buffers != null)
            {
                var buf_Count = 0;
                while (buf_Count < p_Buffers.Count)
                {
                    var buf = p_Buffers[buf_Count];

                    // A saved buffer is removed and disposed without advancing the index, since
                    // SaveInstant does not clear its Data and reusing it would write the same
                    // bytes again. The returned count is that of the last buffer saved, not a sum.
                    if (buf.SaveNecessary(p_ForceToSaveInstantly))
                    {
                        result = buf.DataCount;
                        p_Buffers.RemoveAt(buf_Count);
                        buf.Dispose();
                    }
                    else
                        buf_Count++;
                }
                // Ensures a buffer for p_DataDate exists after removals, so the next add for that
                // date has somewhere to go.
                GetAndAddBuffer(p_DataDate, p_Buffers, p_BufferName);
            }
            return result;
        }

        public void CacheMetaLifeToStorageMemory(MetaLife p_MetaLife)
        {
            MetaLifePointer mlp = new MetaLifePointer();
            mlp.CameraID = p_MetaLife.CameraID;
            mlp.TargetID = p_MetaLife.TargetID;
            mlp.Descriptor = p_MetaLife.Descriptor;

            foreach (var iElement in p_MetaLife.LifeCycle)
            {
                if (!m_MetaLifeElementBuffer.ContainsKey(iElement.MapLocationName))
                {
                    m_MetaLifeElementBuffer.Add(iElement.MapLocationName, CreateAndCheckBufferList(iElement.CenterTimeStamp, iElement.MapLocationName));
                }

                var buff = m_MetaLifeElementBuffer[iElement.MapLocationName];

                var fp = AddDataToBuffer(iElement, iElement.CenterTimeStamp, iElement.MapLocationName, ref buff);

                var metaPointer = CreateMetaPointer(iElement, fp);

                mlp.MetaPointers.Add(metaPointer);
            }

            if (m_MetaLifePointerBuffer == null)
            {
                m_MetaLifePointerBuffer = CreateAndCheckBufferList(mlp.DateOfBirthOfLifeCycle, MetaLifePointer.FileName);
            }

            AddDataToBuffer(mlp, mlp.DateOfBirthOfLifeCycle, MetaLifePointer.FileName, ref m_MetaLifePointerBuffer);

            if (mlp.DateOfBirthOfLifeCycle.Date != mlp.DateOfDeathOfLifeCycle.Date)
            {
                AddDataToBuffer(mlp, mlp.DateOfDeathOfLifeCycle, MetaLifePointer.FileName, ref m_MetaLifePointerBuffer);
            }
        }
        public void SaveMetaLife(bool p_ForceToSaveInstantly = false)
        {
            // DateTime.Now only sets the date of the replacement buffers that SaveBuffers creates.
            var dt = DateTime.Now;
            foreach (var key in m_MetaLifeElementBuffer.Keys)
            {
                SaveBuffers(dt, m_MetaLifeElementBuffer[key], key, p_ForceToSaveInstantly);
            }

            SaveBuffers(dt, m_MetaLifePointerBuffer, MetaLifePointer.FileName, p_ForceToSaveInstantly);
        }

        private class FilePointer
        {
            /// <summary>
            /// Half-open byte range in a day file: PositionFrom is the offset before the record and
            /// PositionTo the offset after it.
            /// </summary>
            public long PositionFrom = 0;
            public long PositionTo = 0;

            public FilePointer()
            { }
        }
    }
}
