/*
 * Static helpers that move protobuf-net data between objects, files, byte arrays and memory
 * streams, and that mostly log failures and return an empty or default result. SaveProtoBuf and
 * AppendProtoBuf return the stream offsets before and after a write. DeSerializeProtoBuf with a
 * MemoryStream reads one message back by such a pair, for instance from a stream filled by
 * LoadStream. LoadProtoBuf falls back on CheckProtoBufCorrupted, which cuts a damaged file back to
 * its last complete top-level field, and then retries once.
 */
using System;
using System.IO;
using System.Collections.Generic;
using ProtoBuf;
using DaltaDor.LogWriter;

namespace DaltaDor.Proto
{
    public static class ProtoBufSerializer
    {
        /// <summary>
        /// Overwrites the file. The list starts with 0 and gets the end offset, which is the
        /// message length, only after a successful write, so a failure returns just [0].
        /// </summary>
        public static List<long> SaveProtoBuf(object p_ToSave, string p_Path)
        {
            List<long> positions = new List<long>();
            System.Type className = p_ToSave.GetType();

            FileStream filestream = null;
            try
            {
                positions.Add(0);
                filestream = new FileStream(p_Path, FileMode.Create);
                Serializer.Serialize(filestream, p_ToSave);
                positions.Add(filestream.Position);
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, className.Name + " - Error in SaveProtoBuf() ");
            }
            finally
            {
                if (filestream != null)
                    filestream.Close();
            }

            return positions;
        }

        /// <summary>
        /// If serialization fails midway, the bytes that reached the stream are still returned,
        /// because ToArray runs in finally.
        /// </summary>
        public static byte[] SerializeProtoBuf(object p_ToSave)
        {
            byte[] dataToReturn = null;

            MemoryStream protoStream = null;
            try
            {
                protoStream = new MemoryStream();
                Serializer.Serialize(protoStream, p_ToSave);
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "Protobuff- Error in Serialize() ");
            }
            finally
            {
                if (protoStream != null)
                {
                    dataToReturn = protoStream.ToArray();
                    protoStream.Close();
                }
            }
            return dataToReturn;
        }

        /// <summary>
        /// Returns the file length before and after the write, for example [10, 25] when a 15-byte
        /// message goes onto a 10-byte file. A failed open returns an empty list, and a failed
        /// write returns only the start offset.
        /// </summary>
        public static List<long> AppendProtoBuf(object p_ToSave, string p_Path)
        {
            var positions = new List<long>();
            var className = p_ToSave.GetType();
            Stream filestream = null;
            try
            {
                filestream = new FileStream(p_Path, FileMode.Append);
                positions.Add(filestream.Position);
                Serializer.Serialize(filestream, p_ToSave);
                positions.Add(filestream.Position);
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, className.Name + " - Error in AppendProtoBuf()");
            }
            finally
            {
                if (filestream != null)
                    filestream.Close();
            }

            return positions;
        }

        /// <summary>
        /// A missing file returns default(T) without reading. On a read failure the stream is
        /// closed so the file can be reopened for repair. The load is retried once when
        /// CheckProtoBufCorrupted returns false, meaning it truncated the file or found nothing
        /// wrong. An exception from that retry is not caught.
        /// </summary>
        public static T LoadProtoBuf<T>(string p_Path)
        {
            var type = typeof(T);
            object dataToReturn = null;
            FileStream fileStream = null;
            try
            {
                if (File.Exists(p_Path))
                {
                    dataToReturn = LoadObject<T>(p_Path, out fileStream);
                }
            }
            catch (Exception firstException)
            {
                Logger.WriteLog(firstException, type.Name + " - Error in LoadProtoBuf() ");
                fileStream?.Close();
                var fixed_file = CheckProtoBufCorrupted(p_Path, true);
                if (!fixed_file)
                    dataToReturn = LoadObject<T>(p_Path, out fileStream);
            }
            finally
            {
                if (fileStream != null)
                    fileStream.Close();
            }

            return (T)dataToReturn;
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite so another writer may still hold the file. The returned
        /// stream is left at its end; a copy error returns the partly filled stream, and a missing
        /// file returns null.
        /// </summary>
        public static MemoryStream LoadStream(string filename)
        {
            MemoryStream rValue = null;
            if (File.Exists(filename))
            {
                FileStream fileStream = null;
                try
                {
                    fileStream = new FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    rValue = new MemoryStream();
                    fileStream.CopyTo(rValue);
                }
                catch (Exception ex)
                {
                    Logger.WriteLog(ex, filename + " - Error in LoadByte() ");
                }
                finally
                {
                    if (fileStream != null)
                        fileStream.Close();
                }
            }
            else
            {
                Logger.WriteLog(LogLevel.ERROR, "No file found : " + filename + " - Error in LoadByte()");
            }

            return rValue;
        }

        private static object LoadObject<T>(string p_Path, out FileStream p_FileStream)
        {
            p_FileStream = new FileStream(p_Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return Serializer.Deserialize<T>(p_FileStream);
        }

        public static string GetProto<T>()
        {
            return Serializer.GetProto<T>();
        }

        /// <summary>
        /// Any failure, a null array included, is logged and gives default(T).
        /// </summary>
        public static T DeSerializeProtoBuf<T>(byte[] p_Data)
        {
            MemoryStream memoryStream = null;
            try
            {
                memoryStream = new MemoryStream(p_Data);
                return Serializer.Deserialize<T>(memoryStream);
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "Error in DeSerializeProtoBuf()");
            }
            finally
            {
                if (memoryStream != null)
                    memoryStream.Close();
                memoryStream?.Dispose();
                memoryStream = null;
            }
            return default(T);
        }

        /// <summary>
        /// Reads p_PositionTo - p_PositionFrom bytes starting at p_PositionFrom; the pair [10, 25]
        /// reads a 15-byte message. The stream's current position is ignored and then moved. If
        /// p_PositionTo lies beyond the stream length, nothing is read and the result is
        /// default(T).
        /// </summary>
        public static T DeSerializeProtoBuf<T>(MemoryStream p_Data, int p_PositionFrom, int p_PositionTo)
        {
            try
            {
                if (p_PositionTo <= p_Data.Length)
                {
                    p_Data.Position = p_PositionFrom;

                    return Serializer.Deserialize<T>(p_Data, default(T), null, p_PositionTo - p_PositionFrom);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "Error in DeSerializeProtoBuf()");
            }

            return default(T);
        }

        /// <summary>
        /// Skips over each top-level field and records the offset after the last complete one. On a
        /// parse failure with repair asked for, the file is truncated to that offset: fields ending
        /// at 40 and 90, followed by a broken one, leave a 90-byte file. If no field completed,
        /// currentPos stays -1 and the file is cut to 0 bytes.
        /// </summary>
        public static bool CheckProtoBufCorrupted(string p_DataPath, bool p_RepairIfNeed)
        {
            var needRewrite = false;
            if (File.Exists(p_DataPath))
            {
                FileStream filestream = null;
                var currentState = default(ProtoReader.State);
                long currentPos = -1;
                try
                {
                    filestream = new FileStream(p_DataPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    currentState = ProtoReader.State.Create(filestream, ProtoBuf.Meta.RuntimeTypeModel.Default, null);
                    int field;
                    // ReadFieldHeader returns 0 at the end of the data, which ends the scan
                    // without an error.
                    while ((field = currentState.ReadFieldHeader()) > 0)
                    {
                        currentState.SkipField();
                        currentPos = currentState.GetPosition();
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLog(LogLevel.ERROR, ex.Message + Environment.NewLine + $"Data is corrupted from : Position {currentPos} - File : {p_DataPath}");
                    // The return value is true when damage was found and no repair was asked for,
                    // or when the file could not be opened to repair it.
                    if (p_RepairIfNeed && filestream != null)
                    {
                        filestream.Position = 0;
                        filestream.SetLength(Math.Max(currentPos, 0));
                        Logger.WriteLog(LogLevel.ERROR, "The file has been fixed to open protobuf - " + p_DataPath + " ");
                    }
                    else
                    {
                        needRewrite = true;
                    }
                }
                finally
                {
                    if (filestream != null)
                        filestream.Close();
                    currentState.Dispose();
                }
            }

            return needRewrite;
        }
    }
}
