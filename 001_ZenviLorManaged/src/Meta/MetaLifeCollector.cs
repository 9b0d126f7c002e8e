/*
 * Groups the parsed meta elements of one camera into per-object lives keyed by MetaID, writes
 * those lives to storage, and feeds live detectors. AddTargets is the entry point. It extends or
 * creates lives, attaches or merges incoming descriptors, and then hands lives missing from the
 * batch to StorageOldTargets. That method stores and drops expired lives, and replaces
 * long-running stretches of a life with their normalized form.
 * PrepareMetalifesAndProcessLiveDetectors is throttled and runs only after new data. It normalizes
 * the active lives into m_MetaCache and then runs every registered LiveMetaProcessor. The camera
 * descriptor list is loaded lazily from Descriptors.rcs, its detection counts grow as lives are
 * stored, and it is saved at most once a minute.
 */
using DaltaDor.LogWriter;
using DaltaDor.Meta.Descriptor;
using DaltaDor.Meta.Descriptor.ObjectProperty;
using DaltaDor.RCData;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using ZenviLorManaged.Calculator;
using ZenviLorManaged.Parser;
using System.Linq;
using DaltaDor.Extensions;

namespace ZenviLorManaged.Meta
{

    /// <summary>
    /// Holds per-camera state shared by AddTargets, the flush methods and the live run: active
    /// lives, the cache of life pointers, the detector registry and the descriptor list.
    /// </summary>
    public class MetaLifeCollector
    {
        /// <summary>
        /// Egy objektumot ennyi idő elteltével tekintjük eltűntnek. A visszatérő objektum új azonosítót fog kapni
        /// </summary>
        private ulong m_LifeFinishedIntervalSec;
        /// <summary>
        /// Az adatokból történhő DPR számításnál ezzel a tolerenciával küszöböljük ki az ingadozásból származó sűrűség miatt keletkező csomópontokat. Ezt követően vizsgáljuk csak meg, hogy módosítva van-e az objektum. (Pl.: 15%)
        /// </summary>
        private double m_DPRTolerance;
        /// <summary>
        /// The camera's own folder, made by joining the base folder with the camera GUID. It holds
        /// Descriptors.rcs and is given to the storage handler.
        /// </summary>
        private string m_CollectorPath;
        /// <summary>
        /// Receives normalized lives through CacheMetaLifeToStorageMemory, and writes its memory
        /// cache only when SaveMetaLife is called from StorageOldTargets on a periodic or instant
        /// flush.
        /// </summary>
        private MetaLifeStorageHandler m_StorageHandler;
        /// <summary>
        /// CheckMovelessTime walks back through a life only until it reaches an element at least
        /// this many seconds older than the new one.
        /// </summary>
        private double m_AverageWindowSec = 3.0; // Meta element-ek átlagolására készített ablak hossza (3 mperc)
        /// <summary>
        /// Compared separately with the trimmed average x and y step, each expressed as a percent
        /// of the element's width or height; both must be below it.
        /// </summary>
        private double m_MovelessObjectDistancePercent = 1.5; // Ennyi százalék alatti átlagos elmozdulás esetén tekintjük az objektumot mozdulatlannak
        /// <summary>
        /// Compared with the span from a life's LongStorageTime to its newest element's timestamp;
        /// once reached, that stretch is stored and normalized in place.
        /// </summary>
        private double m_LongLifeInterval = 60.0; // Meta element-ek hatékony tárolását ezzel az idő intervallummal végezzük  (60 mp)
        /// <summary>
        /// Start of the throttle period for the live run. It is reset at each live run and again by
        /// the first non-empty-result batch that arrives after one.
        /// </summary>
        private DateTime m_LastLiveEventCheck;
        /// <summary>
        /// Also passed to each detector's RunLiveDetector as the period length.
        /// </summary>
        private double m_LiveProcessRunningIntervalMsec = 500; // A metalife-ek normalizálása és az élő detektálás eseményének generálásának periódusa
        /// <summary>
        /// Set by AddTargets when a batch carries parser results and cleared when a live run
        /// starts, so detectors run only after new samples.
        /// </summary>
        private bool m_TargetsAdd;

        /// <summary>
        /// Two-level cache: birth date, then TargetID, then MetaLifePointer. UpdateCaches fills it,
        /// RemoveOldCaches prunes it, and every live detector reads it.
        /// </summary>
        private MetaCache m_MetaCache;

        public Guid CameraID { get; private set; }
        /// <summary>
        /// Element-ek metalife-ba történő csoportosítására szolgáló gyűjtő
        /// </summary>
        private ConcurrentDictionary<string, MetaLife> m_ActiveTargets;
        /// <summary>
        /// Az élő detektálást végző feldolgozók, detektor azonosító szerint
        /// </summary>
        public ConcurrentDictionary<Guid, LiveMetaProcessor> LiveProcessors { get; private set; }

        /// <summary>
        /// Serialized snapshot of all detectors, rebuilt by SetDetectorsData on each add or remove;
        /// GetDetectorsData hands out copies of it.
        /// </summary>
        private byte[] m_DetectorsData;
        /// <summary>
        /// Stays null while Descriptors.rcs does not exist, so every read of DescriptorBases tries
        /// the load again.
        /// </summary>
        private List<DescriptorBase> m_DescriptorBases;
        public List<DescriptorBase> DescriptorBases
        {
            // The lazy load happens under m_LockDescriptorBases; the field is read for the return
            // after the lock is left.
            get
            {
                lock (m_LockDescriptorBases)
                {
                    if (m_DescriptorBases == null)
                    {
                        LoadCameraDescriptor();
                    }
                }
                return m_DescriptorBases;
            }
            // Replaces the list reference only; nothing is written to disk until
            // SaveCameraDescriptor runs.
            set
            {
                lock (m_LockDescriptorBases)
                {
                    try
                    {
                        m_DescriptorBases = value;
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLog(ex, "DescriptorBases cannot be saved - ");
                    }
                }
            }
        }
        /// <summary>
        /// Starts at MinValue, so the first qualifying descriptor update on an instant flush is
        /// saved at once.
        /// </summary>
        private DateTime m_LastSavedDescriptor;
        /// <summary>
        /// Guards the descriptor list reference, its file save and the detection counters updated
        /// in UpdateDetectionCount.
        /// </summary>
        private object m_LockDescriptorBases = new object();

        /// <summary>
        /// Sets up state only. The descriptor list is not read here; the first access of
        /// DescriptorBases loads it. The defaults are 10 seconds for life expiry and 15 for DPR
        /// tolerance.
        /// </summary>
        public MetaLifeCollector(string p_BaseFolder, Guid p_CameraID, int p_StorageFlusherIntervalSec, int p_LifeFinishedIntervalSec = 10, double p_DPRTolerance = 15)
        {
            m_LifeFinishedIntervalSec = (ulong)p_LifeFinishedIntervalSec;
            m_DPRTolerance = p_DPRTolerance;

            m_CollectorPath = Path.Combine(p_BaseFolder, p_CameraID.ToString());
            m_StorageHandler = new MetaLifeStorageHandler(m_CollectorPath, (ulong)p_StorageFlusherIntervalSec);
            m_LastLiveEventCheck = DateTime.Now;

            CameraID = p_CameraID;

            m_ActiveTargets = new ConcurrentDictionary<string, MetaLife>();
            LiveProcessors = new ConcurrentDictionary<Guid, LiveMetaProcessor>();
            m_TargetsAdd = false;
            m_MetaCache = new MetaCache("", p_CameraID);
            m_LastSavedDescriptor = DateTime.MinValue;
        }

        /// <summary>
        /// If the file is missing the field keeps its previous value. This method takes no lock
        /// itself; the DescriptorBases getter calls it while holding m_LockDescriptorBases.
        /// </summary>
        public void LoadCameraDescriptor()
        {
            string descriptorPath = Path.Combine(m_CollectorPath, "Descriptors.rcs");
            if (File.Exists(descriptorPath))
            {
                byte[] rcsBytes = File.ReadAllBytes(descriptorPath);
                RCData rcData = new RCData();
                rcData.LoadFromBytes(rcsBytes);

                m_DescriptorBases =
                    RCDataSerializer.DeSerializeRCData<List<DescriptorBase>>(rcData);
            }
        }

        /// <summary>
        /// Creates the camera folder if needed and overwrites Descriptors.rcs with the whole
        /// current list, including the accumulated detection counts.
        /// </summary>
        public void SaveCameraDescriptor()
        {
            lock (m_LockDescriptorBases)
            {
                if (!Directory.Exists(m_CollectorPath))
                    Directory.CreateDirectory(m_CollectorPath);

                string descriptorPath = Path.Combine(m_CollectorPath, "Descriptors.rcs");

                byte[] rcsByte = RCDataSerializer.SerializeDataList(m_DescriptorBases).SaveToBytes();

                File.WriteAllBytes(descriptorPath, rcsByte);

            }
        }

        /// <summary>
        /// For each listed key still active, one of two things can happen. If the life has been
        /// idle for at least m_LifeFinishedIntervalSec, or this is an instant flush, its unsaved
        /// tail is stored and the life is removed. Otherwise, if the long-storage interval has
        /// passed, the tail is stored and spliced back normalized. Keys already gone are skipped.
        /// With the 10 s default, a life last updated 12 s ago is finished even on a non-flush call
        /// from AddTargets.
        /// </summary>
        private void StorageOldTargets(List<string> p_OldTargets, bool p_IsPeriodicFlush, bool p_IsInstantFlush)
        {
            foreach (string iTargetID in p_OldTargets)
            {
                if (m_ActiveTargets.ContainsKey(iTargetID))
                {
                    MetaLife actualMeta = m_ActiveTargets[iTargetID];
                    if ((MetaGeometry.CalculateAbsTimeSec(DateTime.Now, actualMeta.LastUpdateTime) >= m_LifeFinishedIntervalSec) || p_IsInstantFlush) //Ha az élet lejárt
                    {
                        // A life with a single element is removed without being stored.
                        if (actualMeta.LifeCycle.Count > 1)
                        {
                            int indx;
                            StorageActualLife(actualMeta, p_IsInstantFlush, out indx);
                        }
                        MetaLife tmpMeta;
                        // A failed removal is only logged; the life stays active and is checked
                        // again on the next call.
                        if (!m_ActiveTargets.TryRemove(iTargetID, out tmpMeta))
                        {
                            Logger.WriteLog(LogLevel.ERROR, $"Old metalife ({actualMeta.TargetID}) has not been removed from active targets");
                        }
                    }
                    else if (MetaGeometry.CalculateAbsTimeSec(actualMeta.LifeCycle[actualMeta.LifeCycle.Count - 1].CenterTimeStamp, actualMeta.LongStorageTime) >= m_LongLifeInterval) // Ha a hosszú storage tárolási intervallum eltelt
                    {
                        // Same lock that AddTargets holds while appending, so the splice below
                        // cannot interleave with AddLifeStep or CheckMovelessTime.
                        lock (actualMeta)
                        {
                            // Splice: indx is the first element at or after the previous
                            // LongStorageTime. After the increment, that boundary element stays in
                            // place. Everything after it is removed, and the normalized elements
                            // are inserted in its place without their first one. Example: 10
                            // elements with the boundary at 4 keep indices 0 to 4, and the
                            // normalized elements except the first follow from index 5.
                            MetaLife normalizedMeta = StorageActualLife(actualMeta, p_IsInstantFlush, out int indx); // Mentésre kerül a LongLifeStorage-tól
                            indx++;

                            actualMeta.LifeCycle.RemoveRange(indx, actualMeta.LifeCycle.Count - indx);
                            normalizedMeta.LifeCycle.RemoveAt(0);
                            actualMeta.LifeCycle.InsertRange(indx, normalizedMeta.LifeCycle);

                            actualMeta.SetLongLifeIndex(); //Az utolsó elem után a tárolt indexet állítja fel
                        }
                    }
                }
            }

            // Calls from AddTargets pass neither flag, so there the stored lives only go to the
            // handler's memory cache.
            if (p_IsPeriodicFlush || p_IsInstantFlush)
            {
                m_StorageHandler.SaveMetaLife(p_IsInstantFlush); // On flush metalife cache
            }
        }

        /// <summary>
        /// Finds the first element whose CenterTimeStamp is at or after LongStorageTime, normalizes
        /// from there to the end, and caches the result for storage. Example: six elements t0..t5
        /// with LongStorageTime at t3 give p_StartIndx 3 and a count of 3. The index is returned so
        /// StorageOldTargets can splice at the same place.
        /// </summary>
        private MetaLife StorageActualLife(MetaLife p_ActualLife, bool p_InstantFlush, out int p_StartIndx)
        {
            p_StartIndx = 0;

            for (; p_StartIndx < p_ActualLife.LifeCycle.Count; p_StartIndx++)
            {
                if (p_ActualLife.LifeCycle[p_StartIndx].CenterTimeStamp >= p_ActualLife.LongStorageTime)
                {
                    break;
                }
            }

            // LongStorageTime is moved to the newest element before normalizing, so the next
            // long-storage span is measured from the last stored point.
            p_ActualLife.LongStorageTime = p_ActualLife.LifeCycle[p_ActualLife.LifeCycle.Count - 1].CenterTimeStamp;
            MetaLife normalizedMeta = p_ActualLife.CreateNormalizedMetalife(m_DPRTolerance, p_StartIndx, p_ActualLife.LifeCycle.Count - p_StartIndx, true);
            m_StorageHandler.CacheMetaLifeToStorageMemory(normalizedMeta); // Save metalife to cached memory of storage

            UpdateDescriptorPropertyDetection(p_ActualLife, p_InstantFlush);
            return normalizedMeta;
        }

        /// <summary>
        /// Reading DescriptorBases may trigger the lazy load. Counts are always updated in memory,
        /// but the file is saved only on an instant flush more than 60 seconds after the last save.
        /// Increments from other calls wait in memory until such a flush.
        /// </summary>
        private void UpdateDescriptorPropertyDetection(MetaLife p_ActualLife, bool p_InstantFlush)
        {
            if (p_ActualLife.Descriptor != null && p_ActualLife.Descriptor.Properties.HasElement() && DescriptorBases != null)
            {
                // Exact runtime type match, so a derived descriptor type does not match its base
                // type.
                DescriptorBase cameraDescriptor = DescriptorBases.Where(d => d.GetType() == p_ActualLife.Descriptor.GetType()).FirstOrDefault();
                if (cameraDescriptor != null)
                {
                    bool descriptorUpdated = false;
                    lock (m_LockDescriptorBases)
                    {
                        descriptorUpdated = UpdateDetectionCount(p_ActualLife.Descriptor.Properties, cameraDescriptor.Properties);
                    }

                    if (descriptorUpdated)
                    {
                        if ((DateTime.Now - m_LastSavedDescriptor).TotalSeconds > 60 && p_InstantFlush)
                        {
                            SaveCameraDescriptor();
                            m_LastSavedDescriptor = DateTime.Now;
                        }
                    }
                }
                else
                {
                    Logger.WriteLog(LogLevel.ERROR, $"Unknown descriptor incoming - {p_ActualLife.Descriptor.GetType()}");
                }
            }
        }

        /// <summary>
        /// Recursive: a property with allowed values counts hits in its LANBENEXValues, otherwise its
        /// child properties are matched by name against the camera's children. Properties absent on
        /// the camera side are skipped.
        /// </summary>
        private static bool UpdateDetectionCount(List<BaseProperty> p_ActualLifeProperties, List<BaseProperty> p_CameraProperties )
        {
            bool descriptorUpdated = false;
            if (p_ActualLifeProperties.HasElement() && p_CameraProperties.HasElement())
            {
                foreach (BaseProperty iActualLifeProp in p_ActualLifeProperties)
                {
                    // The first camera property with the same name is used. If there is none,
                    // cameraProperty is null and the recursion below gets a null camera list,
                    // which returns false.
                    BaseProperty cameraProperty = p_CameraProperties.Find(p => p.Name == iActualLifeProp.Name);
                    var allowedProperties = cameraProperty?.AllowedProperties;
                    if (allowedProperties.HasElement())
                    {
                        foreach (PropertyDetection iPropDetection in allowedProperties)
                        {
                            // Contains is a yes/no test, so each allowed value is counted at most
                            // once per life, however often it appears in LANBENEXValues.
                            if (iActualLifeProp.LANBENEXValues.Contains(iPropDetection.PropertyEnum))
                            {
                                iPropDetection.DetectionCount++;
                                descriptorUpdated = true;
                            }
                        }
                    }
                    else
                    {
                        if (iActualLifeProp.Properties.HasElement())
                        {
                            if (UpdateDetectionCount(iActualLifeProp.Properties, cameraProperty?.Properties))
                            {
                                descriptorUpdated = true;
                            }
                        }
                    }
                }
            }
            return descriptorUpdated;
        }

        /// <summary>
        /// The keys are snapshotted first, and every key matched by an incoming element is struck
        /// from that list. What remains are the lives that got no element in this batch; only those
        /// are checked for expiry at the end. Descriptors are attached after the elements, so a
        /// descriptor can refer to a life created in the same batch.
        /// </summary>
        public void AddTargets(MetaParserResult p_Targets)
        {
            // Taken before any additions, so lives created by this batch are never expiry
            // candidates in the same call.
            List<string> tobeDeleteTargets = new List<string>(m_ActiveTargets.Keys);

            if (p_Targets.ParserResult != null)
            {
                foreach (MetaElement iElement in p_Targets.ParserResult)
                {
                    MetaLife actualLife;
                    if (m_ActiveTargets.TryGetValue(iElement.MetaID, out actualLife) && actualLife != null)
                    {
                        lock (actualLife)
                        {
                            // Moveless time is measured against the life before the new element
                            // joins it.
                            CheckMovelessTime(iElement);
                            actualLife.AddLifeStep(iElement);
                        }
                        // If two elements of a new MetaID come in one batch, the first creates the
                        // life and the second extends it. The key is not in the snapshot, so this
                        // Remove does nothing.
                        tobeDeleteTargets.Remove(iElement.MetaID);
                    }
                    else
                    {
                        MetaLife meta = new MetaLife(iElement, this.CameraID);
                        // The first long-storage span is measured from the birth element.
                        meta.LongStorageTime = iElement.CenterTimeStamp;
                        m_ActiveTargets.TryAdd(iElement.MetaID, meta);
                    }
                }
                // Only the first batch after a live run restarts the throttle clock, so the next
                // run waits 500 ms from when new data first arrived. A non-null but empty result
                // also counts.
                if (!m_TargetsAdd)
                {
                    m_LastLiveEventCheck = DateTime.Now;
                    m_TargetsAdd = true;
                }
            }

            if (p_Targets.Descriptors != null)
            {
                foreach (var iDescriptor in p_Targets.Descriptors)
                {
                    // ParentID must equal an active life's MetaID key; descriptors of unknown
                    // parents are logged and dropped.
                    if (!string.IsNullOrEmpty(iDescriptor.ParentID) && m_ActiveTargets.ContainsKey(iDescriptor.ParentID))
                    {
                        var localDesc = m_ActiveTargets[iDescriptor.ParentID].Descriptor;
                        if (localDesc == null)
                        {
                            localDesc = iDescriptor;
                        }
                        else
                        {
                            localDesc = MergeDescriptor(localDesc, iDescriptor);
                        }
                        m_ActiveTargets[iDescriptor.ParentID].Descriptor = localDesc;
                    }
                    else
                    {
                        Logger.WriteLog(LogLevel.ERROR, $"Descriptor " + iDescriptor.Tag + " does not have object - " + iDescriptor.ParentID);
                    }
                }
            }

            StorageOldTargets(tobeDeleteTargets, false, false); // Store old targets to diskl
        }

        /// <summary>
        /// A new date or a new target stores the given pointer object itself. An existing entry
        /// gets the new MetaPointers appended, after clearing its old ones when p_ChangePointer is
        /// set. Entries are grouped by the calendar date of the life's birth, not by the current
        /// date.
        /// </summary>
        private void UpdateCaches(MetaLifePointer p_Mlp, bool p_ChangePointer = false)
        {
            if (!m_MetaCache.CacheLifePointers.ContainsKey(p_Mlp.DateOfBirthOfLifeCycle.Date))
            {
                m_MetaCache.CacheLifePointers.Add(p_Mlp.DateOfBirthOfLifeCycle.Date, new Dictionary<ulong, MetaLifePointer>());
                m_MetaCache.CacheLifePointers[p_Mlp.DateOfBirthOfLifeCycle.Date].Add(p_Mlp.TargetID, p_Mlp);
            }
            else
            {
                if (m_MetaCache.CacheLifePointers[p_Mlp.DateOfBirthOfLifeCycle.Date].ContainsKey(p_Mlp.TargetID))
                {
                    if (p_ChangePointer)
                    {
                        m_MetaCache.CacheLifePointers[p_Mlp.DateOfBirthOfLifeCycle.Date][p_Mlp.TargetID].MetaPointers.Clear();
                    }
                    m_MetaCache.CacheLifePointers[p_Mlp.DateOfBirthOfLifeCycle.Date][p_Mlp.TargetID].MetaPointers.AddRange(p_Mlp.MetaPointers);
                }
                else
                {
                    m_MetaCache.CacheLifePointers[p_Mlp.DateOfBirthOfLifeCycle.Date].Add(p_Mlp.TargetID, p_Mlp);
                }
            }
        }


        /// <summary>
        /// Disposes and removes every cached pointer whose TargetID is not in the list, then drops
        /// dates left empty. It works in two passes because the dictionaries cannot change while
        /// they are being enumerated.
        /// </summary>
        private void RemoveOldCaches(List<ulong> p_ActiveTargets)
        {
            Dictionary<DateTime, List<ulong>> removingList = new Dictionary<DateTime, List<ulong>>();
            foreach (DateTime date in m_MetaCache.CacheLifePointers.Keys)
            {
                removingList.Add(date, new List<ulong>(from u in m_MetaCache.CacheLifePointers[date].Keys where !p_ActiveTargets.Contains(u) select u));
            }

            List<DateTime> removeEmptyKeys = new List<DateTime>();
            foreach (DateTime date in removingList.Keys)
            {
                foreach (ulong targetID in removingList[date])
                {
                    m_MetaCache.CacheLifePointers[date][targetID].Dispose(); // Release cached container
                    m_MetaCache.CacheLifePointers[date].Remove(targetID);
                }

                if (m_MetaCache.CacheLifePointers[date].Values.Count == 0)
                {
                    removeEmptyKeys.Add(date);
                }
            }

            foreach (var date in removeEmptyKeys)
            {
                m_MetaCache.CacheLifePointers.Remove(date);
            }
        }


        /// <summary>
        /// Runs at most once per m_LiveProcessRunningIntervalMsec (500 ms), and only if new samples
        /// arrived since the last run, there are active targets and at least one detector exists.
        /// </summary>
        public void PrepareMetalifesAndProcessLiveDetectors()
        {
            if (m_TargetsAdd && m_ActiveTargets.Count > 0 && LiveProcessors.Count > 0)
            {
                if ((DateTime.Now - m_LastLiveEventCheck).TotalMilliseconds > m_LiveProcessRunningIntervalMsec)
                {
                    // The flag and clock are reset before processing, so a batch arriving during
                    // this run arms the next run.
                    m_TargetsAdd = false;
                    m_LastLiveEventCheck = DateTime.Now;

                    // A fixed copy of the lives: lives added meanwhile wait for the next run, and
                    // every detector sees the same set.
                    List<MetaLife> actualTargets = new List<MetaLife>(m_ActiveTargets.Values.ToList());

                    RemoveOldCaches(actualTargets.Select(m => m.TargetID).ToList());

                    Stopwatch metalifeSW = new Stopwatch();
                    metalifeSW.Start(); // Start measuring metalife normalizing time
                    int normalizedMetalifeCounter = 0;
                    foreach (MetaLife iTarget in actualTargets)
                    {
                        // This runs when the live list exists, some elements have been
                        // long-stored, and its newest element is not newer than LongStorageTime.
                        // The list is then rebuilt from the first LongLifeStoragedElementCount
                        // elements of LifeCycle, the part already replaced by the splice in
                        // StorageOldTargets. The cached pointers are replaced rather than
                        // appended.
                        if (iTarget.NormalizedLifeCycleForLiveEvent.Count > 0 && (iTarget.LongLifeStoragedElementCount > 0)
                            && (iTarget.NormalizedLifeCycleForLiveEvent[iTarget.NormalizedLifeCycleForLiveEvent.Count - 1].CenterTimeStamp <= iTarget.LongStorageTime)) // Ha változik visszatesszük 
                        {
                            iTarget.NormalizedLifeCycleForLiveEvent.Clear();
                            iTarget.NormalizedLifeCycleForLiveEvent.AddRange(iTarget.LifeCycle.GetRange(0, iTarget.LongLifeStoragedElementCount));

                            MetaLifePointer normalizedLifePointerBase = MetaLifePointer.CreateFromLifeCycle(CameraID, iTarget.NormalizedLifeCycleForLiveEvent);
                            if (normalizedLifePointerBase != null)
                            {
                                UpdateCaches(normalizedLifePointerBase, true);
                            }
                        }

                        // Incremental normalization; a non-null pointer is appended to the cache
                        // and counted.
                        MetaLifePointer normalizedLifePointer = iTarget.UpdateNormalizedProcessLife(m_DPRTolerance);

                        if (normalizedLifePointer != null)
                        {
                            UpdateCaches(normalizedLifePointer);
                            normalizedMetalifeCounter++;
                        }
                    }

                    metalifeSW.Stop();
                    metalifeSW.CalculateMSec(); // Calculate metalife normalizing time

                    metalifeSW.Restart();
                    // Iterates a copy of the keys so detectors added or removed meanwhile do not
                    // break the loop; TryGetValue skips any removed since.
                    foreach (Guid iDetectorID in LiveProcessors.Keys.ToList())
                    {
                        if (LiveProcessors.TryGetValue(iDetectorID, out LiveMetaProcessor liveDetector))
                        {
                            liveDetector.RunLiveDetector(actualTargets, m_MetaCache, m_LiveProcessRunningIntervalMsec);
                        }
                    }
                    metalifeSW.Stop();
                    metalifeSW.CalculateMSec(); // Calculate live process time
                }
            }
        }

        /// <summary>
        /// Merges in place. An unknown source is replaced by the incoming descriptor. An unknown or
        /// property-less incoming descriptor is ignored. So is one of a different runtime type; the
        /// source is kept in that case. For the same type, each mergeable source property is merged
        /// with its same-named incoming one; that argument is null when none matches or it is not
        /// mergeable. Incoming properties with new names are appended.
        /// </summary>
        DescriptorBase MergeDescriptor(DescriptorBase p_SourceDescriptor, DescriptorBase p_MergeDescriptor)
        {
            if (p_SourceDescriptor is DescriptorUnknown)
            {
                p_SourceDescriptor = p_MergeDescriptor;
            }
            else if (!(p_MergeDescriptor is DescriptorUnknown) && p_MergeDescriptor.Properties != null && p_MergeDescriptor.Properties.Count > 0)
            {
                Type sourceType = p_SourceDescriptor.GetType();
                Type mergeType = p_MergeDescriptor.GetType();
                if (sourceType == mergeType)
                {
                    var sourceProps = p_SourceDescriptor.Properties;
                    var mergeProps = p_MergeDescriptor.Properties;
                    if (sourceProps == null)
                    {
                        p_SourceDescriptor.Properties = sourceProps = new List<BaseProperty>();
                    }

                    foreach (var iProp in sourceProps)
                    {
                        if (iProp is IMergeableProperty)
                        {
                            (iProp as IMergeableProperty).Merge(mergeProps.Find(p => p.Name == iProp.Name) as IMergeableProperty);
                        }
                    }

                    foreach (var iProp in mergeProps)
                    {
                        if (!sourceProps.Exists(p => p.Name == iProp.Name))
                        {
                            sourceProps.Add(iProp);
                        }
                    }
                }
            }


            return p_SourceDescriptor;
        }

        /// <summary>
        /// Checks every active life for expiry and then has the storage handler write its cache,
        /// with the instant flag off.
        /// </summary>
        public void PeriodicFlushOldTargets()
        {
            StorageOldTargets(m_ActiveTargets.Keys.ToList(), true, false);
        }

        /// <summary>
        /// The instant flag stores every active life with more than one element and removes all of
        /// them, whatever their idle time, then writes the storage cache.
        /// </summary>
        public void InstantFlushOldTargets()
        {
            StorageOldTargets(m_ActiveTargets.Keys.ToList(), false, true);
            Logger.WriteLog(LogLevel.ERROR, $"Storages have been flushed. - {CameraID}");
        }

        /// <summary>
        /// Visszaadja a target azonosítóját a MetaID alapján
        /// </summary>
        public ulong GetTargetIDByMetaID(string p_MetaID)
        {
            ulong targetID = 0;
            MetaLife meta;
            m_ActiveTargets.TryGetValue(p_MetaID, out meta);
            if (meta != null)
            {
                targetID = meta.TargetID;
            }
            else //Ha nincs a gyűjtőben, akkor generálunk neki egy ID-t
            {
                // The generated ID is not recorded in m_ActiveTargets, so it is not tied to this
                // MetaID afterwards.
                targetID = MetaLife.GetNewTargetID();
            }
            return targetID;
        }

        /// <summary>
        /// Lives are keyed by MetaID, so a TargetID is found by a linear scan. The element list is
        /// copied under the life's lock, so later appends do not reach the caller; the elements
        /// themselves are shared. Both outputs stay null when no life matches.
        /// </summary>
        public void GetMetalifeFromActiveTargets(ulong p_TargetID, out List<MetaElement> p_MetaLife, out DescriptorBase p_Descriptor)
        {
            p_MetaLife = null;
            p_Descriptor = null;

            foreach (string iTargetID in m_ActiveTargets.Keys)
            {
                MetaLife meta;
                if (m_ActiveTargets.TryGetValue(iTargetID, out meta))
                {
                    if (meta != null && meta.TargetID == p_TargetID)
                    {
                        lock (meta)
                        {
                            p_Descriptor = meta.Descriptor;
                            p_MetaLife = new List<MetaElement>(meta.LifeCycle);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks back from the newest stored element. For each consecutive pair it records the
        /// absolute x and y step as a percent of the later element's width and height. It stops
        /// once an element is at least m_AverageWindowSec older than the new one. A life shorter
        /// than the window leaves MovelessTime at 0.
        /// </summary>
        public void CheckMovelessTime(MetaElement p_Meta)
        {
            MetaLife actualLife;
            m_ActiveTargets.TryGetValue(p_Meta.MetaID, out actualLife);
            p_Meta.MovelessTime = 0;
            if (actualLife != null)
            {
                List<double> xDists = new List<double>();
                List<double> yDists = new List<double>();
                MetaElement now = p_Meta;
                MetaElement before = actualLife.LifeCycle[actualLife.LifeCycle.Count - 1];
                bool windowEnded = false;
                for (int i = actualLife.LifeCycle.Count - 1; i >= 0; i--)
                {
                    before = actualLife.LifeCycle[i];
                    SPoint dist = before.Center - now.Center;
                    // Example: a 3 px x step with a width of 200 gives 1.5 percent.
                    xDists.Add(Math.Abs(dist.X / (double)now.Width) * 100.0);
                    yDists.Add(Math.Abs(dist.Y / (double)now.Height) * 100.0);
                    now = before;

                    if (MetaGeometry.CalculateAbsTimeSec(before.CenterTimeStamp, p_Meta.CenterTimeStamp) >= m_AverageWindowSec)
                    {
                        windowEnded = true;
                        break;
                    }
                }

                if (windowEnded)
                {
                    // Trims 15 percent from each end, rounded: 10 steps give (int)(1.5+0.5) = 2,
                    // so the 2 lowest and 2 highest go and 6 are averaged. A single step gives 0,
                    // so nothing is trimmed.
                    int reduceLimit = (int)(xDists.Count * 0.15 + 0.5);
                    xDists.Sort();
                    xDists.RemoveRange(0, reduceLimit);
                    xDists.RemoveRange(xDists.Count - reduceLimit, reduceLimit);
                    yDists.Sort();
                    yDists.RemoveRange(0, reduceLimit);
                    yDists.RemoveRange(yDists.Count - reduceLimit, reduceLimit);

                    double xAvg = xDists.Average();
                    double yAvg = yDists.Average();
                    if (xAvg < m_MovelessObjectDistancePercent && yAvg < m_MovelessObjectDistancePercent)
                    {
                        before = actualLife.LifeCycle[actualLife.LifeCycle.Count - 1];
                        int msec = (int)(MetaGeometry.CalculateAbsTimeSec(before.CenterTimeStamp, p_Meta.CenterTimeStamp) * 1000);
                        // Moveless time accumulates from the previous element. Example: 4000 ms
                        // before and a gap of 0.2 s give 4200 ms.
                        p_Meta.MovelessTime = before.MovelessTime + msec;
                    }
                }
            }
        }

        /// <summary>
        /// Runs under the lock on LiveProcessors. A detector ID already present counts as success
        /// and keeps the existing processor unchanged. The snapshot is rebuilt on every call.
        /// </summary>
        public bool AddDetector(BaseDetector p_Detector)
        {
            bool returnValue = false;
            lock (LiveProcessors)
            {
                var newCalculator = p_Detector.GetCalculator();
                if (!LiveProcessors.ContainsKey(p_Detector.DetectorID))
                {
                    if (LiveProcessors.TryAdd(p_Detector.DetectorID, new LiveMetaProcessor(p_Detector, newCalculator)))
                    {
                        returnValue = true;
                    }
                    else
                    {
                        Logger.WriteLog(LogLevel.ERROR, $"Detector cannot be added to live process - Cam : {p_Detector.CameraID} Detector : {p_Detector.DetectorID}");
                    }
                }
                else
                {
                    Logger.WriteLog(LogLevel.ERROR, $"This detector is already added - Cam : {p_Detector.CameraID} Detector : {p_Detector.DetectorID}");
                    returnValue = true;
                }

                SetDetectorsData();
            }

            return returnValue;
        }

        /// <summary>
        /// An ID that is not registered also returns true; the snapshot is rebuilt either way.
        /// </summary>
        public bool RemoveDetector(Guid p_DetectorID)
        {
            bool returnValue = false;
            lock (LiveProcessors)
            {
                if (LiveProcessors.ContainsKey(p_DetectorID))
                {
                    LiveMetaProcessor liveProcessor;
                    if (LiveProcessors.TryRemove(p_DetectorID, out liveProcessor))
                    {
                        returnValue = true;
                    }
                    else
                    {
                        Logger.WriteLog(LogLevel.ERROR, $"Detector cannot be removed from live process - Detector : {p_DetectorID}");
                    }
                }
                else
                {
                    Logger.WriteLog(LogLevel.ERROR, $"This detector is already removed -  DetectorID : {p_DetectorID}");
                    returnValue = true;
                }

                SetDetectorsData();
            }

            return returnValue;
        }

        /// <summary>
        /// Add runs only if remove succeeded. Remove returns true for an unknown ID, so modifying
        /// an unregistered detector simply adds it.
        /// </summary>
        public bool ModifyDetector(BaseDetector p_ModifiedDetector)
        {
            bool returnValue = false;
            if (this.RemoveDetector(p_ModifiedDetector.DetectorID) && this.AddDetector(p_ModifiedDetector))
            {
                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// Each detector's data is written under its upper-case GUID wrapped in braces. The callers
        /// hold the lock on LiveProcessors, so the snapshot matches the registry.
        /// </summary>
        private void SetDetectorsData()
        {
            RCData retData = new RCData();
            foreach (var detectorInfo in LiveProcessors)
            {
                retData.WriteRCData("{" + detectorInfo.Key.ToString().ToUpper() + "}", detectorInfo.Value.GetDetectorData());
            }
            m_DetectorsData = retData.SaveToBytes();
        }

        /// <summary>
        /// Returns a copy taken under the same lock the writers use, or null when no snapshot
        /// exists or it is empty.
        /// </summary>
        public byte[] GetDetectorsData()
        {
            byte[] retData = null;
            lock (LiveProcessors)
            {
                if (m_DetectorsData != null && m_DetectorsData.Length > 0)
                {
                    retData = new byte[m_DetectorsData.Length];
                    Array.Copy(m_DetectorsData, retData, m_DetectorsData.Length);
                }
            }
            return retData;
        }
    }
}
