/*
 * Caches one camera's stored metadata in memory, loading it from disk one day at a time. Life
 * pointers are kept per day by TargetID, and raw meta streams per day by map location; both are
 * filled on first use and reread only after ClearCache. GetPointers loads each day of a range and
 * returns the pointers whose lives overlap it. LoadBackMetalife then uses their file positions to
 * deserialize meta elements from the cached streams and rebuild MetaLife objects for the requested
 * locations, while GetPointer reads only what is already cached.
 */
using ZenviLorManaged.Meta;
using DaltaDor.LogWriter;
using DaltaDor.Extensions;
using DaltaDor.Proto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;

namespace ZenviLorManaged.Calculator
{
    public class MetaCache
    {
        /// <summary>
        /// Camera folder: the device path with the camera GUID appended, from which every metadata
        /// file path is built.
        /// </summary>
        private string m_DevicePath;

        //All pointers for metas 
        public Dictionary<DateTime, Dictionary<UInt64, MetaLifePointer>> CacheLifePointers { get; set; }

        //Location - Stream of Metas
        public Dictionary<DateTime, Dictionary<Point, MemoryStream>> CacheMetaDatas { get; set; }

        public Guid CameraID { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="p_DevicePath">Device Path with Camera information</param>
        /// <param name="p_CameraGuiD">Guuid of the camera e.g. detection source</param>
        public MetaCache(string p_DevicePath, Guid p_CameraGuiD)
        {
            CacheMetaDatas = new Dictionary<DateTime, Dictionary<Point, MemoryStream>>();
            CacheLifePointers = new Dictionary<DateTime, Dictionary<ulong, MetaLifePointer>>();
            m_DevicePath = Path.Combine(p_DevicePath, p_CameraGuiD.ToString());
            CameraID = p_CameraGuiD;
        }


        /// <summary>
        /// Walks every calendar day from p_From to p_To inclusive, loading each day's pointers on
        /// first use. Example: 10:00 on day 1 to 09:00 on day 3 gives days 1, 2 and 3; day 2 is
        /// taken whole, days 1 and 3 are filtered. If p_To falls on the day before p_From, the
        /// range is empty.
        /// </summary>
        public List<MetaLifePointer> GetPointers(DateTime p_From, DateTime p_To)
        {
            List<MetaLifePointer> result = new List<MetaLifePointer>();

            // Each day is cut to midnight so it matches the cache keys, which are date-only.
            foreach (DateTime dateSpan in Enumerable.Range(0, (p_To.Date - p_From.Date).Days + 1).Select(i => p_From.AddDays(i).Date))
            {
                CheckLifePointerInCache(dateSpan);
                if (CacheLifePointers.TryGetValue(dateSpan, out var pointer) && pointer != null)
                {
                    // if is start or the stop day then filter per range based on the date 
                    if (dateSpan == p_From.Date || dateSpan == p_To.Date)
                    {
                        // Overlap test: a life is kept if it ends at or after p_From and begins
                        // before p_To. A life from 08:00 to 10:30 is kept for a range starting at
                        // 10:00, but one born exactly at p_To is not.
                        result.AddRange(pointer.Values.Where(l => l.DateOfDeathOfLifeCycle >= p_From && l.DateOfBirthOfLifeCycle < p_To));
                    }
                    else
                    {
                        result.AddRange(pointer.Values);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// For each pointer, only the meta pointers at one of p_DetectorLocations are used. Each is
        /// read from its day's location stream at the stored byte range, and the first deserialized
        /// element is kept. A pointer with no matching or readable element adds no MetaLife, so the
        /// result can be shorter than p_Pointers.
        /// </summary>
        public List<MetaLife> LoadBackMetalife(List<MetaLifePointer> p_Pointers, List<Point> p_DetectorLocations, Query p_Query)
        {
            List<MetaLife> result = new List<MetaLife>();

            foreach (var lifeP in p_Pointers)
            {
                var minList = lifeP.MetaPointers.Where(p => p_DetectorLocations.Contains(p.MapLocation)).ToList();
                if (minList != null && minList.Count > 0)
                {
                    List<MetaElement> metaElements = new List<MetaElement>();

                    foreach (var p in minList)
                    {
                        // The stream is chosen by this element's own day, which need not be the
                        // day the pointer was loaded for.
                        DateTime date = p.TimeStamp.Date;
                        CheckAndLoadCacheMeta(p.MapLocation, date);

                        // The indexer cannot miss here, because the previous call always stores an
                        // entry, an empty stream when the file is absent.
                        MetaElement mete = ProtoBufSerializer.DeSerializeProtoBuf<List<MetaElement>>(CacheMetaDatas[date][p.MapLocation], p.FilePositionFrom, p.FilePositionTo)?.FirstOrDefault();

                        if (mete != null)
                        {
                            metaElements.Add(mete);
                        }
                    }

                    if(metaElements.Count>0)
                    {
                        MetaLife metaLife = new MetaLife(this.CameraID);
                        metaLife.AddLifeSteps(metaElements, false, false);
                        metaLife.Descriptor = lifeP.Descriptor;
                        result.Add(metaLife);
                    }   
                }
            }
            return result;
        }

        /// <summary>
        /// Makes sure a stream for this day and location is cached, creating the day's map first if
        /// needed; a stream already present is never reloaded.
        /// </summary>
        private void CheckAndLoadCacheMeta(Point p_MapLocation, DateTime p_Date)
        {
            if (CacheMetaDatas.ContainsKey(p_Date))
            {
                if (!CacheMetaDatas[p_Date].ContainsKey(p_MapLocation))
                {
                    CacheLocationDate(p_MapLocation, p_Date);
                }
            }
            else
            {
                CacheMetaDatas.Add(p_Date, new Dictionary<Point, MemoryStream>());
                CacheLocationDate(p_MapLocation, p_Date);
            }
        }

        /// <summary>
        /// The day's map must exist and the location must be absent, since Dictionary.Add throws on
        /// a duplicate key. A null stream from LoadStream is replaced by an empty MemoryStream, so
        /// the missing file is not looked up again.
        /// </summary>
        private void CacheLocationDate(Point p_MapLocation, DateTime p_Date)
        {
            MemoryStream stream = ProtoBufSerializer.LoadStream(DataBuffer.GetMetaDataPath(m_DevicePath, p_Date, NetExtensions.MapLocationName(p_MapLocation)));

            if (stream != null)
            {
                CacheMetaDatas[p_Date].Add(p_MapLocation, stream);
                return;
            }

            CacheMetaDatas[p_Date].Add(p_MapLocation, new MemoryStream());
        }

        /// <summary>
        /// Loads the day's pointer file once; the day's map is added even when nothing loads, so a
        /// missing file is not retried. Pointers in the file that share a TargetID are merged into
        /// the first one, whose MetaPointers list grows.
        /// </summary>
        private void CheckLifePointerInCache(DateTime p_Date)
        {
            if (!CacheLifePointers.ContainsKey(p_Date))
            {
                var listOfPointers = ProtoBufSerializer.LoadProtoBuf<List<MetaLifePointer>>(DataBuffer.GetMetaDataPath(m_DevicePath, p_Date, MetaLifePointer.FileName));
                CacheLifePointers.Add(p_Date, new Dictionary<ulong, MetaLifePointer>());

                if (listOfPointers != null)
                {
                    foreach (MetaLifePointer mlp in listOfPointers)
                    {
                        // Add already stored meta life pointers and merge lists
                        if (CacheLifePointers[p_Date].ContainsKey(mlp.TargetID))
                        {
                            MetaLifePointer merger = CacheLifePointers[p_Date][mlp.TargetID];
                            foreach (var iStoredMefp in mlp.MetaPointers)
                            {
                                // A meta pointer counts as a duplicate when both its Center and
                                // its TimeStamp match one already held.
                                if (!merger.MetaPointers.Exists(p => p.Center.Equals(iStoredMefp.Center) && p.TimeStamp == iStoredMefp.TimeStamp))
                                {
                                    merger.MetaPointers.Add(iStoredMefp);
                                }
                            }
                        }
                        else
                        {
                            //Add missing in cache
                            CacheLifePointers[p_Date].Add(mlp.TargetID, mlp);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the cache only and never loads from disk, so a day not yet loaded by GetPointers
        /// gives null and an ERROR log. p_Date must carry no time of day to match the keys.
        /// </summary>
        public MetaLifePointer GetPointer(DateTime p_Date, UInt64 p_TargetID)
        {
            MetaLifePointer result = null;
            if (CacheLifePointers.ContainsKey(p_Date) && CacheLifePointers[p_Date].ContainsKey(p_TargetID))
            {
                result = CacheLifePointers[p_Date][p_TargetID];
            }
            else
            {
                Logger.WriteLog(LogLevel.ERROR, $"{p_Date}, {p_TargetID} - no MetaLife Pointer found !", false);
            }
            return result;
        }


        public MetaLifePointer GetPointer(MetaElement p_Meta)
        {
            return GetPointer(p_Meta.CenterTimeStamp.Date, p_Meta.TargetID);
        }

        /// <summary>
        /// Disposes cached pointers and streams and empties the cache, so later lookups load from
        /// disk again.
        /// </summary>
        public void ClearCache()
        {
            if (CacheLifePointers != null)
            {
                if (CacheLifePointers.Values != null)
                {
                    //Remove Streams
                    foreach (var lifePointers in CacheLifePointers.Values)
                    {
                        if(lifePointers!=null)
                        {
                            foreach (var item in lifePointers)
                            {
                                // Each cached MetaLifePointer is disposed; lists returned earlier
                                // by GetPointers hold these same objects.
                                item.Value.Dispose();
                            }
                        }
                    }
                }
                if ( CacheMetaDatas.Values!=null)
                {
                    //Remove Streams
                    foreach (var md in CacheMetaDatas.Values)
                    {
                        if(md.Values!=null)
                        {
                            List<MemoryStream> streams = md.Values.ToList();
                            for (int i = 0; i < streams.Count; i++)
                            {
                                streams[i]?.Close();
                                streams[i]?.Dispose();
                                streams[i] = null;
                            }
                        }
                    }
                }
                CacheLifePointers.Clear();
                CacheMetaDatas.Clear();
            }
        }
    }
}
