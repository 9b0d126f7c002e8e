/*
 * Turns the target lifecycles seen by one live detector into event results and delivers them
 * through the live event callback, optionally after an AI check of a camera image. RunLiveDetector
 * keeps only targets whose live lifecycle count changed and trims them to the detector's map
 * locations. The processor then computes events, already posted ones are dropped, and the rest are
 * either sent at once or queued as a scheduler task that runs AIAnalytics. The per-target posted
 * history in m_PostedTargetResults is shared by the calling thread and the AI tasks under
 * m_PostedTargetResultlock; it links a Restore back to its Signal and yields a synthetic Restore
 * when a target disappears. The AI analyzer and its lock are static and shared by every instance.
 */
using AIAnalytics;
using ZenviLorAIAnalytics.Yolo;
using DaltaDor;
using DaltaDor.Extensions;
using DaltaDor.LogWriter;
using DaltaDor.Meta.Descriptor;
using DaltaDor.RCData;
using DaltaDor.Utils;
using ZenviLorManaged.Wrapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DaltaDor.Meta.Descriptor.ObjectProperty;

namespace ZenviLorManaged.Calculator
{
    /// <summary>
    /// Each instance wraps one detector/processor pair and keeps its own per-target history, while
    /// AI state is static and shared.
    /// </summary>
    public class LiveMetaProcessor
    {
        BaseProcessor m_LiveProcessor = null;
        BaseDetector m_LiveDetector = null;

        /// <summary>
        /// Read once in the constructor, so later changes to the detector's locations are not seen
        /// by RunLiveDetector.
        /// </summary>
        List<Meta.SPoint> m_DetectorLocation = null;

        /// <summary>
        /// Used both as the scheduler timeout for each AI task and, minus 1500 ms, as the look-back
        /// window in GetBigMetaTimeStamp.
        /// </summary>
        public static int LiveEventAIProcessTimeoutMsec = 5000;
        /// <summary>
        /// Per target ID, the results already let through by RemovePostedResult, in posting order;
        /// AI tasks later write AINotPassed back into these entries by matching timestamps.
        /// </summary>
        private Dictionary<ulong, List<DetectorResultElement>> m_PostedTargetResults = null;
        /// <summary>
        /// Per target ID, the NormalizedLifeCycleForLiveEvent count seen on the last call, used to
        /// skip targets whose lifecycle has not changed.
        /// </summary>
        Dictionary<ulong,int> m_LastProcessIndexes = null;
        private object m_PostedTargetResultlock = null;
        /// <summary>
        /// Static and shared by all instances; created lazily by StartAIAnalytics and used directly
        /// by CalculateAIResults.
        /// </summary>
        static AIAnalytics.AIAnalyzer AIDetector = null;
        /// <summary>
        /// Guards the lazy creation of AIDetector and the scheduler start, across all instances.
        /// </summary>
        static object m_AIServiceLock = new object();
        static MovingAverage m_AverageAIProcessTime = new DaltaDor.Utils.MovingAverage(100, 25);
        /// <summary>
        /// Time of the last benchmark log; with AIBenchamarkMilliSec it limits those logs to one
        /// per interval.
        /// </summary>
        static DateTime m_LastAIBenchmarkTime = DateTime.Now;
        /// <summary>
        /// Creates the YOLO-based analyzer only if none exists; AIAnalytics calls it under
        /// m_AIServiceLock before each batch.
        /// </summary>
        public static void StartAIAnalytics()
        {
            if (AIDetector == null)
            {
                AIDetector = new DetectorYoloAI();
            }
        }
        /// <summary>
        /// Disposes the shared analyzer and clears it, so the next AIAnalytics call creates a new
        /// one.
        /// </summary>
        public static void StopAIAnalytics()
        {
            if (AIDetector != null)
            {
                AIDetector.Dispose();
                AIDetector = null;
            }
        }
        /// <summary>
        /// Wraps the results in a QueryResult and raises the live event callback; null or empty
        /// lists are ignored, so callers may pass whatever is left after filtering.
        /// </summary>
        public static void SendResultsToLANBENEX(Guid p_DetectorID, Guid p_CameraID, List<DetectorResultElement> p_LiveEventResults)
        {
            if (p_LiveEventResults != null && p_LiveEventResults.Count > 0)
            {
                Stopwatch sw = Stopwatch.StartNew();
                DllWrapper.RiseLiveEventCallback(new QueryResult()
                {
                    ResultList = p_LiveEventResults,
                    CameraID = p_CameraID,
                    DetectorID = p_DetectorID,
                });
                // The callback runs on the caller's thread, so any call taking longer than 5 ms is
                // logged as a warning with the batch size.
                if (sw.ElapsedMilliseconds > 5)
                {
                    Logger.WriteLog(LogLevel.WARN, $"LiveEventCallback is running to much time : Time - {sw.ElapsedMilliseconds} ms - {p_LiveEventResults.Count} pcs");
                }
            }

        }

        public LiveMetaProcessor(BaseDetector p_LiveDetector, BaseProcessor p_LiveProcessor)
        {
            m_LiveProcessor = p_LiveProcessor;
            m_LiveDetector = p_LiveDetector;

            // Fetched once here; the caller must pass a non-null detector, since it is used at
            // once.
            m_DetectorLocation = m_LiveDetector.GetDetectorLocations();

            m_PostedTargetResults = new Dictionary<ulong, List<DetectorResultElement>>();
            m_LastProcessIndexes = new Dictionary<ulong, int>();
            m_PostedTargetResultlock = new object();
        }

        /// <summary>
        /// Hands the results to the AI task scheduler and replaces the caller's variable with a new
        /// empty list, so the caller keeps nothing and the results are delivered only from the
        /// queued tasks.
        /// </summary>
        private void CreateAIAnalyticsTask(ref List<DetectorResultElement> p_Result, BaseDetector p_LiveDetector)
        {
            // Both lambdas capture this same list object, so removals made by AIAnalytics are
            // visible to the timeout task as well.
            var copiedResults = p_Result;
            var copiedLiveDetector = p_LiveDetector;
            p_Result = new List<DetectorResultElement>();

            Task Ai_Blocking_Task = new Task(()=> 
            {
                // The priority is lowered for the AI work and restored in finally, so the thread
                // goes back to the scheduler at its prior priority even if AIAnalytics throws.
                var pr = Thread.CurrentThread.Priority;
                try
                {
                    Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                    AIAnalytics(copiedResults, copiedLiveDetector);
                }
                catch (Exception ex)
                {
                    Logger.WriteLog(ex, $"AIAnalytics process task - Camera {m_LiveDetector.CameraID} {Environment.NewLine}Detector {m_LiveDetector.DetectorID} {Environment.NewLine}");
                }
                finally
                {
                    Thread.CurrentThread.Priority = pr;
                }
            });
            // Timeout path: sends the captured list without running the AI itself; when it runs is
            // decided by the scheduler through TimeoutMs.
            Task Ai_TimeOut_Task = new Task(()=> 
            {
                var pr = Thread.CurrentThread.Priority;
                try
                {
                    Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                    SendResultsToLANBENEX(p_LiveDetector.DetectorID, p_LiveDetector.CameraID, copiedResults);
                }
                catch (Exception ex)
                {
                    Logger.WriteLog(ex, $"AIAnalytics timout task");
                }
                finally
                {
                    Thread.CurrentThread.Priority = pr;
                }
            });
            TaskDescriptor newTask = new TaskDescriptor();
            newTask.TaskCreatedTime = DateTime.Now;
            newTask.TimeoutProcess = Ai_TimeOut_Task;
            newTask.LongTimeProcess = Ai_Blocking_Task;
            // The descriptor carries both tasks, its creation time and the timeout; how they are
            // raced is up to DllWrapper.AITaskScheduler.
            newTask.TimeoutMs = LiveEventAIProcessTimeoutMsec;
            // Starting the scheduler under the shared lock serialises the start call made by every
            // instance before it adds a task.
            lock (m_AIServiceLock)
            {
                DllWrapper.StartAiTaskSceduler();
            }
            DllWrapper.AITaskScheduler.AddTask(newTask);
            Logger.WriteLog(LogLevel.DEBUG, $"{string.Join(",", copiedResults.Select(r => r.TargetIDString))} - TARGET(S) - AITask created (DetectorID:{m_LiveDetector.DetectorID})");
        }
        /// <summary>
        /// Runs the AI check on each result, removes the ones that fail, marks the rest AIValidated
        /// and sends them; it returns only the descriptors of the last result that was analyzed.
        /// </summary>
        private List<DescriptorBase> AIAnalytics(List<DetectorResultElement> p_Results, BaseDetector p_Detector)
        {
            lock (m_AIServiceLock)
            {
                if (AIDetector == null) StartAIAnalytics();
            }

            List<DescriptorBase> descriptors = null;
            // The index is decremented after each removal below, so the loop does not skip the
            // element that slides into the freed slot.
            for(int i = 0;i<p_Results.Count;i++)
            {
                DetectorResultElement iRes = p_Results[i];
                Logger.WriteLog(LogLevel.DEBUG, "=========================== " + iRes.TargetIDString + " - TARGET AI CALCULATE STARTED  =========================== ");
                // A Restore is not analyzed; it inherits the AI verdict of the Signal posted right
                // before it in the target's history.
                if (iRes.EventType == EventType.Restore)
                {
                    lock (m_PostedTargetResultlock)
                    {
                        if (m_PostedTargetResults.ContainsKey(iRes.TargetID))
                        {
                            var postedResults = m_PostedTargetResults[iRes.TargetID];
                            // Matches the posted entry by timestamp; for a Restore at index 2
                            // whose index 1 is a Signal, the Signal's AINotPassed is copied to
                            // both the Restore and its posted entry.
                            var indx = postedResults.FindIndex(0, (p) => { return p.Timestamp == iRes.Timestamp; });
                            if (indx >= 0)
                            {
                                if (indx >= 1)
                                {
                                    if (postedResults[indx - 1].EventType == EventType.Signal)
                                    {
                                        iRes.AINotPassed = postedResults[indx].AINotPassed = postedResults[indx - 1].AINotPassed;
                                    }
                                    else
                                    {
                                        Logger.WriteLog(LogLevel.ERROR,"Restore does not have Signal!");
                                    }
                                }
                            }
                            else
                            {
                                Logger.WriteLog(LogLevel.DEBUG, "Posted results must be contains the actual Restore result!");
                            }
                        }
                        else
                        {
                            Logger.WriteLog(LogLevel.ERROR,"Targets does not have posted results");
                        }
                    }
                }
                else
                {
                    // Signal and other events get their own image analysis; the result counts as
                    // passed only if at least one descriptor matches the detector's object
                    // descriptors.
                    descriptors = CalculateAIResults(p_Detector, iRes);
                    if (descriptors != null)
                    {
                        // Starts as failed and is cleared by the first descriptor that
                        // DescriptorsMatching accepts; if the analyzer returns null, the flag is
                        // left as it was.
                        iRes.AINotPassed = true;
                        var validDDList = new List<DescriptorBase>();
                        foreach (var dl in descriptors)
                        {
                            if (dl.DescriptorsMatching(p_Detector.ObjectDescriptors, p_Detector.DetectorID))
                            {
                                if (iRes.Descriptors == null) iRes.Descriptors = new List<DescriptorBase>();
                                iRes.AINotPassed = false;
                                validDDList.Add(dl);
                            }
                        }
                        // All returned descriptors are stored on the result, not only the matching
                        // ones.
                        iRes.Descriptors = descriptors;
                    }
                    else
                    {
                        Logger.WriteLog(LogLevel.ERROR, iRes.TargetIDString+ " - Target - NO Object result by AI , but it not possible !");
                    }
                    // Writes the verdict back to the posted history, so a later Restore for this
                    // target, and the vanish check in RemoveOldCaches, see it.
                    lock (m_PostedTargetResultlock)
                    {
                        int indx = 0;
                        List<DetectorResultElement> postedTarget = null;
                        if (m_PostedTargetResults.ContainsKey(iRes.TargetID))
                        {
                            postedTarget = m_PostedTargetResults[iRes.TargetID];
                            indx = postedTarget.FindIndex(0, (p) => { return p.Timestamp == iRes.Timestamp; });
                        }
                        if (indx >= 0)
                        {
                            if(postedTarget != null)postedTarget[indx].AINotPassed = iRes.AINotPassed;
                        }
                        else
                        {
                            Logger.WriteLog(LogLevel.DEBUG, "PostedTargetResults must be contains the actual Signal result!");
                        }
                    }
                }

                // Failed results are removed from the same list the timeout task holds, so a
                // timeout send that happens later skips them too.
                if (iRes.AINotPassed)
                {
                    p_Results.Remove(iRes);
                    i--;
                    if (iRes.EventType != EventType.Restore)
                    {
                        Logger.WriteLog(LogLevel.DEBUG, $"{iRes.TargetIDString} - Target - There is no matching detector descriptor (ThreadID : {Task.CurrentId})");
                    }
                    else
                    {
                        Logger.WriteLog(LogLevel.DEBUG, $"{iRes.TargetIDString} - Target - Signal AI not passed , Restore will not created (ThreadID : {Task.CurrentId})");
                    }
                }
                else
                {
                    Logger.WriteLog(LogLevel.DEBUG, $"{iRes.TargetIDString} - Target - Create event {iRes.EventType} (ThreadID : {Task.CurrentId})");
                }
                Logger.WriteLog(LogLevel.DEBUG, $"--------------------------- {iRes.TargetIDString} - TARGET AI CALCULATE FINISHED --------------------------- {Environment.NewLine} ");
            }
            if (p_Results != null)
            {
                foreach (var r in p_Results)
                {
                    r.AIValidated = true;
                }
            }
            // This list is sent even when it is empty; SendResultsToLANBENEX ignores empty lists.
            SendResultsToLANBENEX(p_Detector.DetectorID, p_Detector.CameraID, p_Results);
            // Null when the list held only Restore events, because those never set descriptors.
            return descriptors;
        }

        /// <summary>
        /// Picks one lifecycle time, fetches the camera image nearest to it, runs the analyzer on
        /// it and reduces the output with FilterResult; it also feeds the optional timing
        /// benchmark.
        /// </summary>
        private List<DescriptorBase> CalculateAIResults(BaseDetector p_Detector, DetectorResultElement iRes)
        {
            Stopwatch sw = Stopwatch.StartNew();

            // The camera-side lifecycle is preferred; the result's own lifecycle is used only when
            // none is returned.
            DllWrapper.GetMetalifeCycle(m_LiveDetector.CameraID, iRes.TargetID, out var metaLifeCycle, out var camDes);

            if (metaLifeCycle == null)
            {
                metaLifeCycle = iRes.LifeCycle;
                Logger.WriteLog(LogLevel.DEBUG, "Calculate result form detector result lifecycle");
            }

            // Sorted by timestamp so First and Last below give the time span of the track;
            // GetBigMetaTimeStamp needs at least one element.
            metaLifeCycle = Meta.MetaLife.ReOrderByTimeStamp(metaLifeCycle);

            // Default choice of image time; it is replaced by the nearest key frame when any
            // exist.
            var BigMetaTime = GetBigMetaTimeStamp(metaLifeCycle);
            Logger.WriteLog(LogLevel.DEBUG, "Calculate time by size : " + BigMetaTime.ToString("yyyy.MM.dd HH:mm:ss.fff"));
            var timeToGetImage = BigMetaTime;
            DateTime firstTimestamp = metaLifeCycle.First().CenterTimeStamp;
            DateTime lastTimestamp = metaLifeCycle.Last().CenterTimeStamp;
            var keyFrames = DllWrapper.GetKeyImageTimeStampRange(p_Detector.CameraID, firstTimestamp, lastTimestamp);
            if (keyFrames == null || keyFrames.Count == 0 || !keyFrames.Exists(k => k >= firstTimestamp || k <= lastTimestamp))
            {
                var cnt = keyFrames == null ? 0 : keyFrames.Count;
                Logger.WriteLog(LogLevel.DEBUG, $"(Count : {cnt})GetKeyImageTimeStampRange({firstTimestamp.ToString("yyyy.MM.dd HH:mm:ss.fff")} <===> {lastTimestamp.ToString("yyyy.MM.dd HH:mm:ss.fff")}) => NO timestamp in the time range !!!");
            }
            else
            {
                // Chooses the key frame closest to the chosen time; with frames at 10.0 s and 10.4
                // s and a chosen time of 10.3 s, 10.4 s wins.
                timeToGetImage = keyFrames.Where(k => k >= firstTimestamp || k <= lastTimestamp).ToList().MinBy(m => Math.Abs((m - BigMetaTime).TotalMilliseconds));
                Logger.WriteLog(LogLevel.DEBUG, $"Get time by keyframerange(Count : {keyFrames.Count}) : "
                    + Environment.NewLine + "Best time Stamp : " + BigMetaTime.ToString("yyyy.MM.dd HH:mm:ss.fff") + " "
                    + Environment.NewLine + "Key time Stamp : " + timeToGetImage.ToString("yyyy.MM.dd HH:mm:ss.fff"));
            }

            // The converter comes from the shared analyzer, and the life path passes every
            // lifecycle region with its timestamp to the image call.
            var config = new PixelFormatCoverterConfig()
            {
                Converter = AIDetector.GetConverter(),
                LifePath = metaLifeCycle.Select(m => new MetaActualPosition() { ObjectRegion = m.Region, TimeStamp = m.CenterTimeStamp }).ToList()
            };

            // If GetImagByDate throws, the exception is only logged and the analyzer is still
            // called with a zero pointer.
            IntPtr imgPtr = IntPtr.Zero;
            try
            {
                imgPtr = DllWrapper.GetImagByDate(p_Detector.CameraID, timeToGetImage, config);
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, $"Error in GetImagByDate");
            }
            // Image fetch time and analysis time are measured separately; the stopwatch is
            // restarted after each.
            var getImgTime = sw.CalculateMSec();
            sw.Restart();

            // Width and height are read from config after GetImagByDate has received it, so the
            // ROI is whatever that call left there.
            var aiResults = AIDetector.RunAnalyzer(imgPtr, config.ImageCoordinatesROI.Width, config.ImageCoordinatesROI.Height, iRes.TargetID, DllWrapper.DebugFunctions);
            aiResults = FilterResult(iRes, aiResults, config);
            var processTime = sw.CalculateMSec();
            sw.Restart();

            Logger.WriteLog(LogLevel.DEBUG, $"{iRes.TargetIDString} - Target ||| " +
                    $"GetImg : {getImgTime.ToString("0.000")}ms ||| " +
                    $"Process : {processTime.ToString("0.000")}ms ||| " +
                    $"Total : {(getImgTime + processTime).ToString("0.000")}ms |||");

            // Benchmarking runs only when AIBenchamarkMilliSec is above 100; that value is also
            // the minimum gap between benchmark logs.
            if (DllWrapper.DebugFunctions.AIBenchamarkMilliSec > 100)
            {
                m_AverageAIProcessTime.AddSample(getImgTime + processTime);
                if (DateTime.Now.Subtract(m_LastAIBenchmarkTime).TotalMilliseconds > DllWrapper.DebugFunctions.AIBenchamarkMilliSec)
                {
                    m_LastAIBenchmarkTime = DateTime.Now;
                    if (m_AverageAIProcessTime.Average > 0)
                    {
                        Logger.WriteLog(LogLevel.INFO, "AI average process time : " + m_AverageAIProcessTime.Average.ToString("0.000") +"ms");
                        // Throughput is 1000 divided by the average milliseconds, so an average of
                        // 40 ms is logged as 25.00 object/Sec.
                        Logger.WriteLog(LogLevel.INFO, "AI process object count : " + (1000d / m_AverageAIProcessTime.Average).ToString("0.00")+ " object/Sec");
                        Logger.WriteLog(LogLevel.INFO, $"Count of pending AItasks : {DllWrapper.AITaskScheduler.GetTaskCount()}");
                    }
                }
            }
            
            if (aiResults != null)
            {
                Logger.WriteLog(LogLevel.DEBUG, "AI descriptor : " + (string.Join(",", (aiResults != null ? aiResults.Select(r => r.GetInfo()) : null))));
                Logger.WriteLog(LogLevel.DEBUG, "Cam descriptor : " + (camDes != null ? camDes.GetInfo() : null));
            }
            return aiResults;
        }

        /// <summary>
        /// Reduces several descriptors for one target to a single one; null lists and lists with at
        /// most one element are returned unchanged.
        /// </summary>
        private static List<DescriptorBase> FilterResult(DetectorResultElement iRes, List<DescriptorBase> AIDescResults, PixelFormatCoverterConfig config)
        {
            if (AIDescResults != null && AIDescResults.Count > 1)
            {
                var imgWidth = config.ImageCoordinatesROI.Width;
                var imgHeight = config.ImageCoordinatesROI.Height;
                Logger.WriteLog(LogLevel.DEBUG, "!!!!!!!!!!!!!!!!!!!!! TARGET (" + iRes.TargetIDString + ") HAS MORE THAN ONE DESCRIPTOR !!!!!!!!!!!!!!!!!!!!!");

                // Drops boxes that cover the whole ROI exactly, starting at 0,0 with the full
                // width and height.
                AIDescResults.RemoveAll(v => { return v.ObjectBound.X == 0 && v.ObjectBound.Y == 0 && v.ObjectBound.Width == imgWidth && v.ObjectBound.Height == imgHeight; });
                // The default pick is the box that DetectorYoloAI.DistanceCenter ranks lowest for
                // this image size, with each bound rebuilt as a Rectangle.
                var descriptor = AIDescResults.MinBy(v => { return DetectorYoloAI.DistanceCenter(Rectangle.FromLTRB(v.ObjectBound.Left, v.ObjectBound.Top, v.ObjectBound.Right, v.ObjectBound.Bottom), imgWidth, imgHeight); });
                // When both a human and a vehicle are found, a two-wheeled vehicle (a person riding)
                // replaces the centre pick.
                if (AIDescResults.Count >= 2)
                {
                    if (AIDescResults.Exists(d => d is DescriptorHuman))
                    {
                        if (AIDescResults.Exists(d => d is DescriptorVehicle))
                        {
                            var vdescriptor = AIDescResults.Find(d => d is DescriptorVehicle) as DescriptorVehicle;
                            var cat = BaseProperty.GetProperty<VehicleCategoryProperty>(PropertyNames.VehicleCategory, vdescriptor?.Properties);
                            if (cat != null && (VehicleCategory)cat.EnumValue == VehicleCategory.TWOWHEELED)
                                descriptor = vdescriptor;
                        }
                    }
                }
                // A new one-element list replaces the filtered one, so the caller receives exactly
                // the chosen descriptor.
                AIDescResults = new List<DescriptorBase> { descriptor };
            }
            return AIDescResults;
        }

        /// <summary>
        /// Chooses the timestamp of the largest recent detection, measured by the diagonal of its
        /// size, as the moment to take the AI image from.
        /// </summary>
        private DateTime GetBigMetaTimeStamp(List<Meta.MetaElement> p_LifeCycle)
        {
            // With the default 5000 ms timeout this is -3500, so only elements from the last 3.5
            // seconds are considered.
            var offsetMSec = -(LiveEventAIProcessTimeoutMsec - 1500);
            var fromTime = DateTime.Now.AddMilliseconds(offsetMSec);
            // Among recent elements lying strictly inside the meta frame, the largest diagonal
            // wins: 30x40 (diagonal 50) beats 45x20 (about 49.2).
            var metaElem = p_LifeCycle.Where(
                m => m.CenterTimeStamp > fromTime &&
                m.Region.Top > 0 && m.Region.Left > 0 &&
                m.Region.Bottom < Meta.MetaGeometry.MetaSizeY && m.Region.Right < Meta.MetaGeometry.MetaSizeY
                ).MaxBy(m => Math.Sqrt(m.Width * m.Width + m.Height * m.Height));
            if (metaElem == null)
            {
                Logger.WriteLog(LogLevel.DEBUG, "No matching metadata found ... ");
                // Second try without the frame-border condition, keeping only the time window.
                metaElem = p_LifeCycle.Where(m => m.CenterTimeStamp > DateTime.Now.AddMilliseconds(offsetMSec)).
                    MaxBy(m => Math.Sqrt(m.Width * m.Width + m.Height * m.Height));
            }
            if (metaElem != null)
            {
                return metaElem.CenterTimeStamp;
            }
            // Last resort is the middle element: for 7 elements, index 3; the list must not be
            // empty.
            return p_LifeCycle[p_LifeCycle.Count / 2].CenterTimeStamp;
        }

        /// <summary>
        /// Filters result in place against the posted history and records every result it keeps, so
        /// each event is posted once per target.
        /// </summary>
        private void RemovePostedResult(double p_EventTimeTolerance, ref List<DetectorResultElement> result)
        {
            //Remove already posted results
            for (int i = 0; i < result.Count; i++)
            {
                var rs = result[i];
                lock (m_PostedTargetResultlock)
                {
                    // A target with no history has its first result kept and starts a new history.
                    if (m_PostedTargetResults.ContainsKey(rs.TargetID))
                    {
                        //result will not validate because , the latest one is less or equal , then allready posted result, so need to remove!!!
                        var lastEventInPosted = m_PostedTargetResults[rs.TargetID];
                        var lastPostedResult = lastEventInPosted[lastEventInPosted.Count - 1];
                        // A result is dropped if it is not newer than the last posted one, if it
                        // repeats the last non-SimpleEvent type, such as Signal after Signal, or
                        // if it follows a SimpleEvent by less than the tolerance: 1.2 s after it
                        // with a 2000 ms tolerance gives 1200 < 2000, so it is dropped.
                        if (rs.Timestamp <= lastPostedResult.Timestamp || (lastPostedResult.EventType != EventType.SimpleEvent && lastPostedResult.EventType == rs.EventType) || (lastPostedResult.EventType == EventType.SimpleEvent && Meta.MetaGeometry.CalculateAbsTimeSec(lastPostedResult.Timestamp, rs.Timestamp) * 1000d < p_EventTimeTolerance))
                        {
                            result.RemoveAt(i);
                            i--;
                        }
                        else
                        {
                            // Kept results become the new last entry, which the next comparison
                            // for this target uses.
                            m_PostedTargetResults[rs.TargetID].Add(rs);
                        }
                    }
                    else
                    {
                        m_PostedTargetResults.Add(rs.TargetID, new List<DetectorResultElement> { rs });
                    }
                }
            }
        }

        //Remove oldchaced targets && sen restore event
        private List<DetectorResultElement> RemoveOldCaches(List<ulong> p_ActiveTargets)
        {
            // Builds a synthetic Restore for each vanished target whose last posted event is a
            // Signal that passed AI, and drops the state of all vanished targets.
            List<DetectorResultElement> restoredEvents = new List<DetectorResultElement>();
            lock (m_PostedTargetResultlock)
            {
                // The keys are copied with ToList so entries can be removed from the dictionary
                // inside the loop.
                foreach (var targetID in m_PostedTargetResults.Keys.Where(u => !p_ActiveTargets.Contains(u)).ToList())
                {
                    if (m_PostedTargetResults.ContainsKey(targetID) && m_PostedTargetResults[targetID] != null)
                    {
                        // Only an open Signal that passed AI is closed; failed Signals and targets
                        // that already ended get no Restore.
                        if(m_PostedTargetResults[targetID].Last().EventType == EventType.Signal && !m_PostedTargetResults[targetID].Last().AINotPassed)
                        {
                            DetectorResultElement fakeCloseEvent = new DetectorResultElement();
                            fakeCloseEvent.TargetID = targetID;
                            fakeCloseEvent.EventType = EventType.Restore;
                            fakeCloseEvent.Timestamp = DateTime.Now;
                            fakeCloseEvent.LifeCycle = new List<Meta.MetaElement>();
                            // The Restore carries the last posted lifecycle and points at its
                            // final element as the event meta, with the current time as timestamp.
                            fakeCloseEvent.LifeCycle.AddRange(m_PostedTargetResults[targetID][m_PostedTargetResults[targetID].Count - 1].LifeCycle);
                            fakeCloseEvent.EventLifeCycleIndx = new List<int> { fakeCloseEvent.LifeCycle.Count - 1 };
                            fakeCloseEvent.EventMeta = fakeCloseEvent.EventLifeCycle[0];
                            restoredEvents.Add(fakeCloseEvent);
                            Logger.WriteLog(LogLevel.DEBUG, $"{fakeCloseEvent.TargetIDString} - Target - RESTORE EVENT EOF created");
                        }
                    }

                    // The history is removed whether or not a Restore was made, so a returning
                    // target ID starts fresh.
                    m_PostedTargetResults.Remove(targetID);
                }
            }
            // The lifecycle counts of vanished targets are also dropped, so a returning target is
            // treated as changed.
            foreach (var targetID in m_LastProcessIndexes.Keys.Where(u => !p_ActiveTargets.Contains(u)).ToList())
            {
                m_LastProcessIndexes.Remove(targetID);
            }
            return restoredEvents;
        }

        /// <summary>
        /// One pass per meta update: synthetic Restores for vanished targets come first, then the
        /// processor's events, filtered against the posted history. In AI mode the returned list is
        /// empty, because results are sent later from the scheduler task; otherwise it holds the
        /// results just sent.
        /// </summary>
        public List<DetectorResultElement> RunLiveDetector(List<Meta.MetaLife> p_NormalizedMetaLifes, MetaCache p_MetaCache, double p_EventTimeTolerance)
        {
            List<Meta.MetaLife> filteredLife = new List<Meta.MetaLife>();

            // The active set is every target ID in this update, including those whose live
            // lifecycle is empty.
            List<DetectorResultElement> restoredEvents = RemoveOldCaches(p_NormalizedMetaLifes.Select(m => m.TargetID).ToList());

            foreach (Meta.MetaLife ml in p_NormalizedMetaLifes)
            {
                if (ml.NormalizedLifeCycleForLiveEvent.Count > 0)
                {
                    bool changed = false;
                    // Change is judged by element count only: a stored count of 12 and a new count
                    // of 12 skips the target, 13 processes it again.
                    if (m_LastProcessIndexes.ContainsKey(ml.TargetID))
                    {
                        if (m_LastProcessIndexes[ml.TargetID] != ml.NormalizedLifeCycleForLiveEvent.Count)
                        {
                            changed = true;
                        }
                    }
                    else
                    {
                        // A target seen for the first time is always processed.
                        m_LastProcessIndexes.Add(ml.TargetID, 0);
                        changed = true;
                    }
                    if (changed)
                    {
                        m_LastProcessIndexes[ml.TargetID] = ml.NormalizedLifeCycleForLiveEvent.Count;
                        // Only elements whose MapLocation is one of the detector's locations are
                        // passed on; a target with none is skipped, although its new count is
                        // already stored.
                        List<Meta.MetaElement> usableLife = ml.NormalizedLifeCycleForLiveEvent.Where(m => m_DetectorLocation.Contains(m.MapLocation)).ToList();

                        if (usableLife.Count > 0)
                        {
                            Meta.MetaLife newMeta = new Meta.MetaLife(m_LiveDetector.CameraID);
                            newMeta.LifeCycle.AddRange(usableLife);
                            newMeta.Descriptor = ml.Descriptor;
                            filteredLife.Add(newMeta);
                        }
                    }
                }
            }
            List<DetectorResultElement> detectionResults = new();
            detectionResults.AddRange(restoredEvents);
            // Processor results are sorted by timestamp so that RemovePostedResult compares them
            // against the history in time order.
            detectionResults.AddRange(m_LiveProcessor.Calculate(m_LiveDetector, filteredLife, p_MetaCache ,true).OrderBy(r=>r.Timestamp));
            // Synthetic Restores pass through here as well and start a new history, since
            // RemoveOldCaches removed the old one.
            RemovePostedResult(p_EventTimeTolerance, ref detectionResults);
            // With AI off or nothing to report, results go straight to the callback.
            if (m_LiveDetector.UseAI != AIMode.AIOFF && detectionResults != null && detectionResults.Count > 0)
            {
                foreach (var iRes in detectionResults)
                {
                    foreach (var iMeta in iRes.LifeCycle)
                    {
                        var mlife = p_NormalizedMetaLifes.Where(ml => ml.TargetID == iRes.TargetID).FirstOrDefault();
                        // Each lifecycle element takes the width and height of the nearest-centred
                        // element of the same target's incoming meta life; targets absent from
                        // this update keep their sizes.
                        var mMetaElem = mlife?.LifeCycle.MinBy(m => Meta.MetaGeometry.CalculateDistance(m.Center, iMeta.Center));
                        if (mMetaElem != null)
                        {
                            iMeta.Width = mMetaElem.Width;
                            iMeta.Height = mMetaElem.Height;
                        }
                    }
                }
                // After this call detectionResults is a new empty list, which is what gets
                // returned.
                CreateAIAnalyticsTask(ref detectionResults, m_LiveDetector);
            }
            else
            {
                SendResultsToLANBENEX(m_LiveDetector.DetectorID, m_LiveDetector.CameraID,detectionResults);
            }
            return detectionResults;
        }

        /// <summary>
        /// Forwards to the detector.
        /// </summary>
        public RCData GetDetectorData()
        {
            return m_LiveDetector.GetDetectorData();
        }
    }
}
