/*
 * Routes parsed meta results to one MetaLifeCollector per camera ID through a bounded queue
 * drained by a single worker thread. AddTargets only queues results for cameras already added, and
 * it needs StartMetaStorage to have created the queue first. The worker hands each result to its
 * collector and asks collectors to flush old targets when idle. Every pass after more than 20 ms,
 * it runs PrepareMetalifesAndProcessLiveDetectors for all collectors in parallel. On a new day it
 * deletes stored meta data older than the storage limit through DllWrapper. StopMetaStorage closes
 * the queue, waits for the worker, then flushes every collector at once.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

using DaltaDor.LogWriter;
using DaltaDor.Proto;
using DaltaDor.Utils;
using ZenviLorManaged.Calculator;
using ZenviLorManaged.Parser;
using ZenviLorManaged.Wrapper;

namespace ZenviLorManaged.Meta
{
    public class MetaLifeManager
    {
        /// <summary>
        /// Keyed by camera ID; the worker thread and its parallel pass read it while AddCollector
        /// and RemoveCollector may change it.
        /// </summary>
        public ConcurrentDictionary<Guid, MetaLifeCollector> Collectors { get; private set; }

        private string m_BasePath;

        private int m_StorageFlushIntervalSec;
        /// <summary>
        /// Age limit in days for stored meta data; the worker deletes anything older at start and
        /// whenever the day changes.
        /// </summary>
        private int m_MaxStorageDays;

        private MutableBlockingCollection<MetaParserResult> m_DeviceTargets;

        private bool m_DoRun = false;
        private Thread m_CollectorWorkerThread;

        private DateTime m_DeletedTime;

        public MetaLifeManager(string p_BasePath, int p_StorageFlushIntervalSec = 60, int p_MaxStorageDays = 45)
        {
            m_BasePath = p_BasePath;

            m_StorageFlushIntervalSec = p_StorageFlushIntervalSec;
            m_MaxStorageDays = p_MaxStorageDays;

            Collectors = new ConcurrentDictionary<Guid, MetaLifeCollector>();

            //Check Library is working
            ProtoBufSerializer.SerializeProtoBuf(new byte[5]);
        }
        public void StartMetaStorage()
        {
            // The queue is created here and not in the constructor, so AddTargets before this call
            // finds no queue.
            m_DeviceTargets = new MutableBlockingCollection<MetaParserResult>(10000);

            m_DoRun = true;

            m_CollectorWorkerThread = new Thread(delegate () { RunCollectors(); });
            m_CollectorWorkerThread.Name = "CollectorThread";
            m_CollectorWorkerThread.Priority = ThreadPriority.Highest;
            m_CollectorWorkerThread.Start();
        }


        public void StopMetaStorage()
        {
            m_DoRun = false;

            // m_DoRun is cleared before closing, so the worker stops at its next check even when
            // Take returns normally.
            m_DeviceTargets?.Close();

            if (m_CollectorWorkerThread != null)
            {
                // Waits at most 1500 ms; the collectors are flushed below whether or not the
                // worker stopped in time.
                if (m_CollectorWorkerThread.Join(1500))
                    Logger.WriteLog(LogLevel.DEBUG, $"Meta collectors are stopped in time !");
                else
                    Logger.WriteLog(LogLevel.WARN, $"Meta collectors did not stopped in time !");

                m_CollectorWorkerThread = null;
            }

            foreach (var key in Collectors.Keys)
            {
                if (Collectors.TryGetValue(key, out var collector))
                {
                    collector?.InstantFlushOldTargets();
                }
            }
        }

        private void RunCollectors()
        {
            Logger.WriteLog(LogLevel.DEBUG, $"START MetalifeManager - Collect and Storage");

            MetaParserResult metaParserResult = null;

            // Runs the retention delete once at start with a cutoff of now minus m_MaxStorageDays
            // and records the time, so the loop repeats it only on a new day.
            DllWrapper.DeleteStoredMetaData(Guid.Empty, DateTime.MinValue, DateTime.Now.AddDays(-m_MaxStorageDays));
            m_DeletedTime = DateTime.Now;


            var deleteStoredMetaSW = Stopwatch.StartNew();
            var updateWatch = Stopwatch.StartNew();
            var afterCollectorTimeoutWatch = Stopwatch.StartNew();

            while (m_DoRun)
            {
                try
                {
                    metaParserResult = m_DeviceTargets.Take(10); 
                }
                catch (Exception ex)
                {
                    // A failing Take on a closing queue ends the loop; other failures are logged
                    // and the pass goes on with no result.
                    if (m_DeviceTargets.IsClosing)
                        break;

                    Logger.WriteLog(ex, $"MetalifeManager : CollectorRun Take - ERROR");
                }

                try
                {
                    // Rechecked after Take so nothing is handed to a collector once
                    // StopMetaStorage has cleared the flag.
                    if (!m_DoRun)
                        break;

                    if (metaParserResult != null)
                    {
                        if (Collectors.TryGetValue(metaParserResult.CameraID, out var collector))
                            collector?.AddTargets(metaParserResult);

                        metaParserResult = null;
                    }
                    else if (afterCollectorTimeoutWatch.ElapsedMilliseconds > 1000)
                    {
                        foreach (var key in Collectors.Keys)
                        {
                            if (Collectors.TryGetValue(key, out var collector))
                            {
                                collector?.PeriodicFlushOldTargets();
                            }
                        }
                        afterCollectorTimeoutWatch.Restart();
                    }

                    if (updateWatch.ElapsedMilliseconds > 20)
                    {
                        updateWatch.Restart();

                        var keys = Collectors.Keys;

                        ParallelOptions options = new ParallelOptions();
                        // At least one, also on a single-core machine.
                        options.MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount/2);

                        Parallel.ForEach(keys, options, iGuid =>
                        {
                            if (Collectors.TryGetValue(iGuid, out var collector))
                            {
                                collector?.PrepareMetalifesAndProcessLiveDetectors();
                            }
                        });
                    }

                    if (deleteStoredMetaSW.ElapsedMilliseconds > 1000)
                    {
                        // Compares day of year only, checking each second whether the date has
                        // moved on since the last delete.
                        if (DateTime.Now.DayOfYear != m_DeletedTime.DayOfYear)
                        {
                            DllWrapper.DeleteStoredMetaData(Guid.Empty, DateTime.MinValue, DateTime.Now.AddDays(-m_MaxStorageDays));
                            m_DeletedTime = DateTime.Now;
                        }
                        deleteStoredMetaSW.Restart();
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLog(ex, $"MetalifeManager : CollectorRun - ERROR");
                }
            }

            Logger.WriteLog(LogLevel.DEBUG, $"STOP MetalifeManager - Collect and Storage");
        }

        public void AddCollector(Guid p_CameraID, int p_LifeFinishedIntervalSec, double p_Tolerance = 15)
        {
            // The collector is built before the duplicate check; for an ID already present it is
            // dropped and an error is logged.
            MetaLifeCollector collector = new MetaLifeCollector(m_BasePath, p_CameraID, m_StorageFlushIntervalSec, p_LifeFinishedIntervalSec, p_Tolerance);

            if (!ContainsCollector(p_CameraID))
            {
                Collectors.TryAdd(p_CameraID, collector);
                Logger.WriteLog(LogLevel.INFO, $"This CameraID added to MetaLifeManager: {p_CameraID}");
            }
            else
                Logger.WriteLog(LogLevel.ERROR, $"This CameraID is already added to MetaLifeManager: {p_CameraID}");
        }

        public bool RemoveCollector(Guid p_CameraID)
        {
            var removeResult = true;

           // Fails when the ID is absent or TryRemove fails; either way the call logs a warning
           // and returns false.
           if (ContainsCollector(p_CameraID) == false || Collectors.TryRemove(p_CameraID, out var _) == false)
               {
                   Logger.WriteLog(LogLevel.WARN, $"Can not remove this CameraID from MetaLifeManager collectors: {p_CameraID}");
                   removeResult = false;
               }
               else
               {
                   Logger.WriteLog(LogLevel.INFO, $"This CameraID removed from MetaLifeManager collectors: {p_CameraID}");
               }

               // Once no collectors remain, even after a failed removal, live AI analytics are
               // stopped.
               if (Collectors.Count == 0)
                   LiveMetaProcessor.StopAIAnalytics();

            return removeResult;
        }

        public bool RemoveAllCollector()
        {
            var removeResult = true;
            
            if (Collectors != null)
            {
                // Keys of a ConcurrentDictionary is a snapshot, so removing inside the loop is
                // allowed; the result is true only if each removal succeeded, and also true when
                // there are no collectors.
                foreach (var cameraID in Collectors.Keys)
                {
                    var result = RemoveCollector(cameraID);

                    if (removeResult && !result)
                        removeResult = false;
                }
            }

            return removeResult;
        }

        public bool ContainsCollector(Guid p_CameraID)
        {
            // Guid.Empty always counts as absent.
            if (p_CameraID == Guid.Empty)
                return false;

            MetaLifeCollector collector = null;

            Collectors.TryGetValue(p_CameraID, out collector);

            return collector != null;
        }

        public void CheckMovelessTime(Guid p_CameraID, MetaElement p_Meta)
        {
            if (Collectors.TryGetValue(p_CameraID, out var collector))
            {
                collector?.CheckMovelessTime(p_Meta);
            }
        }

        public ulong GetTargetID(Guid p_CameraID, string p_MetaID)
        {
            ulong result = 0;

            if (Collectors.TryGetValue(p_CameraID, out var collector))
            {
                result = collector.GetTargetIDByMetaID(p_MetaID);
            }

            // Zero means the camera is unknown or its collector gave 0; it is logged as an error
            // and still returned.
            if (result == 0)
                Logger.WriteLog(LogLevel.ERROR, $"Target ID can not be 0 value !!!");

            return result;
        }

        public void AddTargets(MetaParserResult p_Targets)
        {
            if (Collectors.ContainsKey(p_Targets.CameraID))
            {
                m_DeviceTargets.Add(p_Targets);
            }
            else
                Logger.WriteLog(LogLevel.ERROR, $"This CameraID is not exist in MetaLifeManager : {p_Targets.CameraID}");
        }
    }
}
