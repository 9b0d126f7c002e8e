/*
 * Bridges a native host and the managed meta-data engine: the host passes camera IDs, UTC times
 * and serialized detectors as raw pointers, and gets results back as pinned byte buffers.
 * InitSmartSearch must run first, because it builds the shared MetaLifeManager that almost every
 * other entry point dereferences. Real-time XML meta is parsed per camera type and stored through
 * per-camera collectors. Stored meta is searched by ExecuteQuery, and live detectors are managed
 * per collector, with matches sent back through the host callback. Every buffer returned through
 * AllocObject stays pinned until the host passes its handle pointer to FreeMemObject. Image
 * requests go to the host, which calls back into PreprocessImageByTime to cut out the object
 * region.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

using DaltaDor.LogWriter;
using DaltaDor.Meta.Descriptor;
using DaltaDor.Meta.Descriptor.AI;
using DaltaDor.Meta.Descriptor.HANWHA;
using DaltaDor.Meta.Descriptor.HIK;
using DaltaDor.RCData;
using DaltaDor.Utils;

using FFmpeg.AutoGen;

using ZenviLorManaged.Calculator;
using ZenviLorManaged.Meta;
using ZenviLorManaged.Parser;
using ZenviLorManaged.Parser.Hanwha;
using ZenviLorManaged.Parser.HIK;

namespace ZenviLorManaged.Wrapper
{

    /// <summary>
    /// Holds all state in static fields, so every entry point shares one life manager, one set of
    /// settings and one AI scheduler.
    /// </summary>
    public unsafe static class DllWrapper
    {
        /// <summary>
        /// Stays null until InitSmartSearch runs; methods that dereference it with ! throw before
        /// then, and most of them catch that and report failure.
        /// </summary>
        static MetaLifeManager? m_LifeManager;
        /// <summary>
        /// Created lazily by StartAiTaskSceduler or ModifyLiveDetector, and stopped only in
        /// ShutdownSmartSearch.
        /// </summary>
        public static LongTimeTaskScheduler? AITaskScheduler { get; private set; }

        /// <summary>
        /// Master coordinate system is NTSC 720*480 
        /// Meta parser must cover to this coordinate
        /// </summary>
        public static double ReduceWayTolerance = 320;

        /// <summary>
        /// Meta life in seconds, handed to every collector created by AddCollector; InitSmartSearch
        /// replaces it only with a positive value.
        /// </summary>
        static int m_LifeFinishInterval = 10;
        /// <summary>
        /// Seconds between periodic storage flushes; passed once to the MetaLifeManager
        /// constructor.
        /// </summary>
        static int m_StorageFlushIntervalSec = 20;
        /// <summary>
        /// Number of days of storage, passed to the MetaLifeManager constructor.
        /// </summary>
        static int m_MaxStorageDays = 45;
        /// <summary>
        /// Fixes the size of the buffer GetKeyImageTimeStampRange hands to the host, and so caps
        /// how many key image times one call can return.
        /// </summary>
        static int m_MaxKeyImageCount = 1000;

        /// <summary>
        /// Root folder of the per-camera storage, read by DeleteStoredMetaData and by the MetaCache
        /// built in ExecuteQuery; it is overwritten only by a non-empty path in InitSmartSearch.
        /// </summary>
        static string m_BaseMetaPath = "c:\\META\\";
        /// <summary>
        /// Read from the file version of the executing assembly, then logged and decoded into a
        /// build time during InitSmartSearch.
        /// </summary>
        static string VER_PRODUCTVERSION_STR = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;

        public static DebugFunctions DebugFunctions { get; private set; }

        /// <summary>
        /// Runs before any member is used, so DebugFunctions is loaded from the log folder before
        /// InitSmartSearch looks at it.
        /// </summary>
        static DllWrapper()
        {
            DebugFunctions = DebugFunctions.Load(Logger.LogPath);
        }

        /// <summary>
        /// Decodes the third and fourth dot-separated parts of a version string as days and
        /// two-second units counted from the base date below.
        /// </summary>
        public static DateTime GetBuildDateOFVersionString(string p_versionStr)
        {
            var buildDate = new DateTime();

            try
            {
                // Empty parts are dropped before indexing, so a string with fewer than four
                // non-empty parts throws on the index and ends in the catch.
                var splitInFo = p_versionStr.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                var numOfDays = Convert.ToInt32(splitInFo[2]);
                var numOfSecondes = Convert.ToInt32(splitInFo[3]);
                var baseDate = new DateTime(2000, 1, 1);
                baseDate = baseDate.AddDays(numOfDays);
                // The fourth part counts two-second steps, so a value of 21600 adds 43200 seconds,
                // which is 12 hours after midnight of that day.
                buildDate = baseDate.AddSeconds(numOfSecondes * 2);
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, $"GetBuildDateOFVersionString - {p_versionStr}");
            }

            // On any failure this is still the default DateTime, which is what gets logged as the
            // build date.
            return buildDate;
        }

        /// <summary>
        /// Initialize SmartSearch
        /// - if p_MetaBasePath is null or empty then default path will be C:/META 
        /// - if p_MetaLifeFinishIntervalSec is not positive the default value 10 sec is used as meta life 
        /// </summary>
        /// <param name="p_MetaBasePath"></param>
        /// <param name="p_MetaLifeFinishIntervalSec"></param>
        /// <returns></returns>
        public static bool InitSmartSearch(char* p_MetaBasePath, int p_MetaLifeFinishIntervalSec, int p_StorageFlushIntervalSec, int p_MaxStorageDays, int p_LiveEventAIProcessTimeoutMsec, bool p_EnableDebugFunction)
        {
            var isSuccess = true;

            try
            {
                // A new instance is created only when loading at type initialization gave none; a
                // loaded instance keeps its own EnableDebugLog, and the parameter is then only
                // ORed in for the logger below.
                if (DebugFunctions is null)
                {
                    DebugFunctions = new DebugFunctions();
                    DebugFunctions.EnableDebugLog = p_EnableDebugFunction;
                }

                Logger.StartLogger(DebugFunctions.EnableDebugLog || p_EnableDebugFunction);
                // The serializer is set up here, before the first AllocObject, which serializes
                // results through it.
                RCDataSerializer.Init();

                // A null pointer gives an empty string here, which keeps the current base path.
                var tmpStr = new string(p_MetaBasePath);

                if (!string.IsNullOrEmpty(tmpStr))
                {
                    m_BaseMetaPath = tmpStr;
                }

                // Each setting accepts only positive values; zero or negative leaves the previous
                // value, which is the field default on the first call.
                if (p_MetaLifeFinishIntervalSec > 0)
                {
                    m_LifeFinishInterval = p_MetaLifeFinishIntervalSec;
                }

                if (p_StorageFlushIntervalSec > 0)
                {
                    m_StorageFlushIntervalSec = p_StorageFlushIntervalSec;
                }

                if (p_MaxStorageDays > 0)
                {
                    m_MaxStorageDays = p_MaxStorageDays;
                }

                if (p_LiveEventAIProcessTimeoutMsec > 0)
                {
                    LiveMetaProcessor.LiveEventAIProcessTimeoutMsec = p_LiveEventAIProcessTimeoutMsec;
                }

                // Built from the effective field values, so a repeated call replaces the manager
                // with a fresh one using the current settings.
                m_LifeManager = new MetaLifeManager(m_BaseMetaPath, m_StorageFlushIntervalSec, m_MaxStorageDays);

                // These lines log the raw arguments, so a 0 passed in shows as 0 even though the
                // stored default is the value in use.
                Logger.WriteLog(LogLevel.INFO, "INIT SmartSearch function" + Environment.NewLine + $" - Meta EOL : {p_MetaLifeFinishIntervalSec} sec" + Environment.NewLine
                    + $" - Periodic storage flush : {p_StorageFlushIntervalSec} sec" + Environment.NewLine + $" - Storage range : {p_MaxStorageDays} days" + Environment.NewLine
                    + $" - Live Event AI timeout : {p_LiveEventAIProcessTimeoutMsec} mSec" + Environment.NewLine
                    + $" - Enable debug functions : {p_EnableDebugFunction}");
                Logger.WriteLog(LogLevel.INFO, $"Version : {VER_PRODUCTVERSION_STR}");

                Logger.WriteLog(LogLevel.INFO, $"Build date : {GetBuildDateOFVersionString(VER_PRODUCTVERSION_STR).ToString("yyyy.MM.dd HH:mm:ss")}");
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "InitSmartSearch");
                isSuccess = false;
            }

            return isSuccess;
        }

        /// <summary>
        /// Reads the host's table of entry points from unmanaged memory and hands it to
        /// LANBENEXPinvokeMethodes; the live event callback and the key image and image calls below
        /// all go through that table, so this must run before them.
        /// </summary>
        public static void SetLANBENEXPinvokeMethodes(void* p_LANBENEXMethodesPtr)
        {
            try
            {
                LANBENEXPinvokeMethodes.SetLANBENEXPinvokeMethodes(Marshal.PtrToStructure<LANBENEXStructMethodes>((nint)p_LANBENEXMethodesPtr));
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "SetLANBENEXPinvokeMethodes");
            }
        }

        /// <summary>
        /// Returns the result of RemoveAllCollector; with no manager the result stays true, and the
        /// logger is stopped either way.
        /// </summary>
        public static bool ShutdownSmartSearch()
        {
            var isSuccess = true;

            try
            {
                if (m_LifeManager != null)
                {
                    isSuccess = m_LifeManager.RemoveAllCollector();
                    Logger.WriteLog(LogLevel.INFO, "SHUTDOWN SmartSearch function");

                    // The AI scheduler is stopped only when a manager exists, because this check
                    // sits inside the manager branch.
                    if (AITaskScheduler != null && AITaskScheduler.IsRunning())
                    {
                        AITaskScheduler.Stop();
                       
                    }
                }
                // The logger stops last, so the shutdown message above is still written.
                Logger.StopLogger();
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "ShutdownSmartSearch");
                isSuccess = false;
            }

            return isSuccess;
        }

        /// <summary>
        /// Serializes any object with RCDataSerializer and hands the bytes to the byte overload, so
        /// callers get the same pinned-buffer contract.
        /// </summary>
        public static void AllocObject(object p_Objects, void** p_PointerToFree, byte** p_ObjectPointer, int* p_ObjectLength)
        {
            AllocObject(RCDataSerializer.SerializeRCData(p_Objects), p_PointerToFree, p_ObjectPointer, p_ObjectLength);
        }

        /// <summary>
        /// Writes three outputs for the host: the handle to free later, the address of the first
        /// byte and the byte count. The array stays pinned until FreeMemObject gets that handle
        /// pointer back.
        /// </summary>
        public static void AllocObject(byte[] p_Objects, void** p_PointerToFree, byte** p_ObjectPointer, int* p_ObjectLength)
        {

            // A pinned handle stops the garbage collector from moving or collecting the array, so
            // the raw address stays valid for the host; without a later FreeMemObject the array is
            // never released.
            var objHandle = GCHandle.Alloc(p_Objects, GCHandleType.Pinned);

            try
            {
                *p_PointerToFree = GCHandle.ToIntPtr(objHandle).ToPointer();
                *p_ObjectPointer = (byte*)(objHandle.AddrOfPinnedObject()).ToPointer();
                *p_ObjectLength = p_Objects.Length;
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "AllocObject");
                // If writing the outputs fails, the handle is freed here so the array is not left
                // pinned; outputs already written then refer to released memory.
                objHandle.Free();
            }
        }

        public static bool FreeMemObject(void* p_MemObject)
        {
            return FreeMemObject(new nint(p_MemObject));
        }

        /// <summary>
        /// A zero pointer is treated as nothing to free and returns true.
        /// </summary>
        public static bool FreeMemObject(nint p_MemObject)
        {
            var isSuccess = true;

            if (p_MemObject != IntPtr.Zero)
            {
                try
                {
                    var gcHandle = GCHandle.FromIntPtr(p_MemObject);
                    // A handle that is no longer allocated only logs a warning, and the method
                    // still returns true.
                    if (gcHandle.IsAllocated)
                    {
                        gcHandle.Free();
                    }
                    else
                    {
                        Logger.WriteLog(LogLevel.WARN, "No memory object found : " + p_MemObject.ToString());
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLog(ex, "FreeMemObject");
                    isSuccess = false;
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// Without a prior InitSmartSearch the ! dereference throws, which is caught and reported
        /// as false.
        /// </summary>
        public static bool StartMetaStorage()
        {
            var isSuccess = true;

            try
            {
                m_LifeManager!.StartMetaStorage();
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "StartMetaStorage");
                isSuccess = false;
            }

            return isSuccess;
        }

        /// <summary>
        /// Unlike StartMetaStorage, a missing manager is checked first and gives a warning plus
        /// false.
        /// </summary>
        public static bool StopMetaStorage()
        {
            var isSuccess = true;

            try
            {
                if (m_LifeManager != null)
                {
                    m_LifeManager.StopMetaStorage();
                }
                else
                {
                    isSuccess = false;
                    Logger.WriteLog(LogLevel.WARN, "MetaStorage can not be stopped - LifeManager is null !");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "StopMetaStorage");
                isSuccess = false;
            }

            return isSuccess;
        }

        /// <summary>
        /// Parses one XML meta packet for a camera and stores its targets. The parsed result is
        /// returned as a pinned buffer only when the method returns true with at least one target,
        /// so the host should free the handle only in that case.
        /// </summary>
        public static bool ProcessRealTimeMetaData(byte* p_CameraID, long p_Datetime, int p_MetaType, byte* p_MetaData, int p_MetaDataLength, void** p_ResultMemObject, byte** p_ProcessRealTimeMetaDataResult, int* p_ProcessRealTimeMetaDataResultLength)
        {
            var isSuccess = true;

            try
            {
                // An empty packet returns false without parsing, and the output pointers are left
                // untouched.
                if (p_MetaDataLength != 0)
                {
                    // The camera ID is exactly 16 raw bytes in Guid byte order, the same layout
                    // that Guid.ToByteArray produces in the key image calls.
                    var camIDArray = new byte[16];
                    Marshal.Copy((nint)p_CameraID, camIDArray, 0, camIDArray.Length);
                    var camID = new Guid(camIDArray);

                    MetaParserResult? currentMeta = null;

                    switch ((ParserMetaType)p_MetaType)
                    {
                        case ParserMetaType.HIK:
                            // ParserMetaType.HIK is handled by HIKMetaParser. DAHUA falls
                            // through to the Hanwha parser below.
                            currentMeta = HIKMetaParser.ParseXML(Encoding.ASCII.GetString(p_MetaData, p_MetaDataLength));
                            break;
                        case ParserMetaType.HANWHA:
                        case ParserMetaType.DAHUA:
                            currentMeta = HANWHAMetaParser.ParseXML(Encoding.ASCII.GetString(p_MetaData, p_MetaDataLength));
                            break;
                        default:
                            break;
                    }
                    currentMeta!.CameraID = camID;
                    if (currentMeta.ParserResult != null)
                    {
                        // A collector is created for a camera only once a parse has produced a
                        // target list; the lookup below then finds it.
                        if (!m_LifeManager!.ContainsCollector(camID))
                        {
                            m_LifeManager.AddCollector(camID, m_LifeFinishInterval, ReduceWayTolerance);
                        }
                    }

                    m_LifeManager!.Collectors.TryGetValue(camID, out var actCollector);

                    if (actCollector is not null)
                    {
                        // Descriptors are set only the first time a collector receives meta,
                        // chosen by this packet's camera type, and saved at once, so later packets
                        // of another type do not change them.
                        if (actCollector.DescriptorBases is null)
                        {
                            actCollector.DescriptorBases = GetDescriptorsOfCameraType(((ParserMetaType)p_MetaType));
                            actCollector.SaveCameraDescriptor();
                        }
                    }

                    foreach (var item in currentMeta?.ParserResult!)
                    {
                        // Target IDs come from the life manager by camera and MetaID, so the same
                        // MetaID seen again maps to its existing target. Every item gets the
                        // packet's single timestamp.
                        item.TargetID = m_LifeManager.GetTargetID(camID, item.MetaID);
                        item.CenterTimeStamp = RCUTCTime.dateFromUtc(p_Datetime);
                    }

                    // Targets are added before serialization, so they are stored even when the
                    // allocation fails afterwards.
                    m_LifeManager.AddTargets(currentMeta);

                    // A parse that yields no targets is reported as false, and no buffer is
                    // allocated.
                    if (currentMeta.ParserResult.Count > 0)
                    {
                        AllocObject(currentMeta, p_ResultMemObject, p_ProcessRealTimeMetaDataResult, p_ProcessRealTimeMetaDataResultLength);
                    }
                    else
                    {
                        isSuccess = false;
                    }
                }
                else
                {
                    isSuccess = false;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "ProcessRealTimeMetaData");
                isSuccess = false;
            }

            return isSuccess;
        }

        /// <summary>
        /// Builds a fresh human, vehicle and unknown descriptor set for the camera family; DAHUA
        /// shares the Hanwha set, and any type not listed returns an empty list.
        /// </summary>
        static List<DescriptorBase> GetDescriptorsOfCameraType(ParserMetaType p_Type)
        {
            var result = new List<DescriptorBase>();

            switch (p_Type)
            {
                case ParserMetaType.HIK:
                    result = new List<DescriptorBase>()
                    {
                        HIKDescriptorCommon.CreateHumanDescriptor(),
                        HIKDescriptorCommon.CreateVehicleDescriptor(),
                        HIKDescriptorCommon.CreateUnknownDescriptor()
                    };
                    break;
                case ParserMetaType.HANWHA:
                case ParserMetaType.DAHUA:
                    result = new List<DescriptorBase>()
                    {
                        HANWHADescriptorCommon.CreateHumanDescriptor(),
                        HANWHADescriptorCommon.CreateVehicleDescriptor(),
                        HANWHADescriptorCommon.CreateUnknownDescriptor()
                    };
                    break;
                case ParserMetaType.AI:
                    result = new List<DescriptorBase>()
                    {
                        AIDescriptorCommon.CreateHumanDescriptor(),
                        AIDescriptorCommon.CreateVehicleDescriptor(),
                        AIDescriptorCommon.CreateUnknownDescriptor()
                    };
                    break;
            }

            return result;
        }

        /// <summary>
        /// Delete all meta data of a camera from a date range
        /// 
        /// </summary>
        /// <param name="p_CameraID">If uid is 0 all camera storage will be removed</param>
        /// <param name="p_DateFrom"></param>
        /// <param name="p_DateTo"></param>
        /// <returns></returns>
        public static bool DeleteStoredMetaData(byte* p_CameraID, long p_DateFrom, long p_DateTo)
        {
            var isSuccess = true;

            try
            {
                // A non-positive start means no lower bound, so every dated folder before the end
                // day qualifies.
                DateTime dFrom = DateTime.MinValue;

                if (p_DateFrom > 0)
                {
                    dFrom = RCUTCTime.dateFromUtc(p_DateFrom);
                }

                var dTo = RCUTCTime.dateFromUtc(p_DateTo);

                var camIDArray = new byte[16];

                // Reads 16 bytes as the camera Guid, as in ProcessRealTimeMetaData; errors from
                // the overload below, such as a missing camera folder, land in this catch and
                // return false.
                Marshal.Copy((nint)p_CameraID, camIDArray, 0, camIDArray.Length);

                DeleteStoredMetaData(new Guid(camIDArray), dFrom, dTo);
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "DeleteStoredMetaData");
                isSuccess = false;
            }

            return isSuccess;
        }

        /// <summary>
        /// Delete all meta data of a camera from a date range
        /// </summary>
        /// <param name="p_CameraID">If uid is Guid.Empty all camera storage will be removed</param>
        /// <param name="from"></param>
        /// <param name="to"></param>
        public static void DeleteStoredMetaData(Guid p_CameraID, DateTime from, DateTime to)
        {

            // Collects the camera folders to scan: every subfolder of the base path for the
            // all-cameras case, otherwise just the one named after the Guid.
            List<string> collectorDirs = new List<string>();

            if (p_CameraID == Guid.Empty)
            {
                if (Directory.Exists(m_BaseMetaPath))
                {
                    collectorDirs.AddRange(Directory.GetDirectories(m_BaseMetaPath));
                }
            }
            else
            {
                collectorDirs.Add(Path.Combine(m_BaseMetaPath, p_CameraID.ToString()));
            }

            Logger.WriteLog(LogLevel.INFO, "Start : Old MetaStorage delete !");

            foreach (var collectorItem in collectorDirs)
            {
                // Directory.GetDirectories throws when a camera folder is missing; the exception
                // leaves this overload and is caught only by the pointer overload.
                foreach (var item in Directory.GetDirectories(collectorItem))
                {
                    // Only folders named in the yyyy.MM.dd format count, compared by date alone,
                    // with the start day included and the end day excluded. From day 10 to day 12
                    // deletes days 10 and 11 and keeps day 12; names that do not parse are
                    // skipped.
                    if (DateTime.TryParseExact(Path.GetFileName(item), "yyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dirDate)
                        && from.Date <= dirDate.Date && dirDate.Date < to.Date)
                    {
                        if (Directory.Exists(item))
                        {
                            Logger.WriteLog(LogLevel.INFO, "Progress : MetaStorage Delete - " + item);
                            try
                            {
                                // Deletes recursively; a failure is logged and the loop moves on
                                // to the next folder, so one locked folder does not stop the rest.
                                Directory.Delete(item, true);
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteLog(ex, "DeleteStoredMetaData");
                            }
                        }
                    }
                }
            }

            Logger.WriteLog(LogLevel.INFO, "End : Old MetaStorage Delete !");
        }

        /// <summary>
        /// Runs a stored-data search: the serialized detector supplies both the calculator and the
        /// camera, and the sorted matches are returned as a pinned QueryResult buffer that the host
        /// must free.
        /// </summary>
        public static bool ExecuteQuery(long p_DateFrom, long p_DateTo, byte* p_DetectorConfigData, int p_DetectorConfigDataLength, void** p_ResultMemObject, byte** p_QueryResultData, int* p_QueryResultDataLength)
        {
            Stopwatch totalELT = new Stopwatch();
            totalELT.Start();

            var isSuccess = true;

            try
            {
                var detectorConfig = new byte[p_DetectorConfigDataLength];

                Marshal.Copy((nint)p_DetectorConfigData, detectorConfig, 0, p_DetectorConfigDataLength);

                // The detector arrives in RCData form; its own GetCalculator picks the search
                // logic, so the calculation depends on which detector subtype was serialized.
                var myDetector = RCDataSerializer.DeSerializeRCData<BaseDetector>(detectorConfig);

                var detCalculator = myDetector.GetCalculator();

                var calcReq = new Request();

                calcReq.Query = new Query()
                {
                    DateFrom = RCUTCTime.dateFromUtc(p_DateFrom),
                    DateTo = RCUTCTime.dateFromUtc(p_DateTo)
                };
                calcReq.Detector = myDetector;

                Stopwatch swCalc = new Stopwatch();
                swCalc.Restart();

                Logger.WriteLog(LogLevel.DEBUG, " ===> ExecuteQuery call  <===" + Environment.NewLine);

                // The cache is scoped to the base path and the detector's camera, and lives only
                // for this query.
                var mCache = new MetaCache(m_BaseMetaPath, myDetector.CameraID);
                var detResult = detCalculator.Run(calcReq, mCache);

                swCalc.Stop();

                // Matches are sorted by Timestamp in ascending order; OrderBy keeps the
                // calculator's order for equal timestamps.
                detResult = detResult.OrderBy(r => r.Timestamp).ToList();

                Logger.WriteLog(LogLevel.DEBUG, $" <=== ExecuteQuery RESULT : {detResult.Count} pcs. - {swCalc.ElapsedMilliseconds} ms ===>");
                swCalc.Restart();

                // The detector's camera and detector IDs go with the list, so the host can tell
                // which detector produced it.
                AllocObject(new QueryResult() { ResultList = detResult, CameraID = myDetector.CameraID, DetectorID = myDetector.DetectorID }, p_ResultMemObject, p_QueryResultData, p_QueryResultDataLength);

                // The cache is cleared only on success; if anything above throws, this line is
                // skipped.
                mCache.ClearCache();
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "ExecuteQuery");
                isSuccess = false;
            }

            return isSuccess;
        }

        /// <summary>
        /// Replaces the scheduler only when there is none or it is not running, so repeated calls
        /// never start a second running instance.
        /// </summary>
        public static void StartAiTaskSceduler()
        {
            if (AITaskScheduler == null || !AITaskScheduler.IsRunning())
            {
                AITaskScheduler = new LongTimeTaskScheduler("AITasks");
                AITaskScheduler.Start();
            }
        }

        /// <summary>
        /// Registers a detector sent by the host with its camera's collector, creating the
        /// collector first if needed, and returns the collector's AddDetector result.
        /// </summary>
        public static bool AddLiveDetector(byte* p_Detector, int p_DetectorArrayLength)
        {
            try
            {
                var myDetector = ParseRcDataToDetector(p_Detector, p_DetectorArrayLength);
                if (myDetector is not null)
                {

                    // Unlike RemoveLiveDetector and ModifyLiveDetector, adding creates the
                    // collector, so a detector can be added before any meta has arrived for that
                    // camera.
                    if (!m_LifeManager!.ContainsCollector(myDetector.CameraID))
                    {
                        m_LifeManager.AddCollector(myDetector.CameraID, m_LifeFinishInterval, ReduceWayTolerance);
                    }

                    if (m_LifeManager.Collectors.TryGetValue(myDetector.CameraID, out var actCollector))
                    {
                        Logger.WriteLog(LogLevel.DEBUG, $"---=== Add detector ===--- ({myDetector.DetectorID}) {Environment.NewLine}{GetPropertiesAndValues(myDetector)}");

                        // The collector decides success, for example on a duplicate detector, and
                        // its result goes straight back to the host.
                        return actCollector.AddDetector(myDetector);
                    }
                }
                else
                {
                    Logger.WriteLog(LogLevel.WARN, "Add detector : Error , detector is null !!! ");
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "AddLiveDetector");

                return false;
            }
        }

        /// <summary>
        /// Returns false when the detector cannot be read or its camera has no collector; no
        /// collector is created here.
        /// </summary>
        public static bool RemoveLiveDetector(byte* p_Detector, int p_DetectorArrayLength)
        {
            try
            {
                var myDetector = ParseRcDataToDetector(p_Detector, p_DetectorArrayLength);
                if (myDetector is not null)
                {
                    if (m_LifeManager!.Collectors.TryGetValue(myDetector.CameraID, out var actCollector))
                    {
                        Logger.WriteLog(LogLevel.DEBUG, $"---=== Remove detector ===--- ({myDetector.DetectorID}){Environment.NewLine}{GetPropertiesAndValues(myDetector)}");
                        return actCollector.RemoveDetector(myDetector.DetectorID);
                    }
                }
                else
                {
                    Logger.WriteLog(LogLevel.WARN, "Remove detector : Error , detector is null !!! ");
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "RemoveLiveDetector");

                return false;
            }
        }

        /// <summary>
        /// Passes an updated detector to its camera's collector; false when the detector cannot be
        /// read or the camera has no collector.
        /// </summary>
        public static bool ModifyLiveDetector(byte* p_Detector, int p_DetectorArrayLength)
        {
            try
            {
                var myDetector = ParseRcDataToDetector(p_Detector, p_DetectorArrayLength);
                if (myDetector is not null)
                {
                    // Any AI mode other than AIOFF makes sure the AI scheduler runs before the
                    // modified detector is applied, even when the camera turns out to have no
                    // collector.
                    if (myDetector.UseAI != AIMode.AIOFF)
                    {
                        if (AITaskScheduler == null || !AITaskScheduler.IsRunning())
                        {
                            AITaskScheduler = new LongTimeTaskScheduler("AITasks");
                            AITaskScheduler.Start();
                        }
                    }

                    if (m_LifeManager!.Collectors.TryGetValue(myDetector.CameraID, out var actCollector))
                    {
                        Logger.WriteLog(LogLevel.DEBUG, $"---=== Modify detector ===--- ({myDetector.DetectorID}){Environment.NewLine}{GetPropertiesAndValues(myDetector)}");
                        return actCollector.ModifyDetector(myDetector);
                    }
                }
                else
                {
                    Logger.WriteLog(LogLevel.WARN, "Modify detector : Error , detector is null !!! ");
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "ModifyLiveDetector");

                return false;
            }
        }
        /// <summary>
        /// Returns serialized rc data of detectors
        /// If no Detector was added yet null will be returned
        /// /!\ Check for null!!! 
        /// </summary>
        /// <param name="p_CameraID"></param>
        /// <param name="p_Detectors"></param>
        /// <param name="p_DetectorArrayLength"></param>
        /// <returns></returns>
        public static void* GetLiveDetectors(byte* p_CameraID, byte** p_Detectors, int* p_DetectorArrayLength)
        {
            // Doubles as the return value: it stays null on every path that does not allocate,
            // which is how the host tells whether p_Detectors and its length were written.
            void* mem2Free = null;
            var camID = Guid.Empty;

            try
            {
                var camIDArray = new byte[16];
                Marshal.Copy((nint)p_CameraID, camIDArray, 0, camIDArray.Length);

                camID = new Guid(camIDArray);

                if (m_LifeManager!.Collectors.TryGetValue(camID, out var actCollector))
                {
                    if (actCollector is not null)
                    {
                        // A collector without live processors returns null without logging.
                        if (actCollector.LiveProcessors.Count() > 0)
                        {
                            var detectorsData = actCollector.GetDetectorsData();

                            if (detectorsData != null && detectorsData.Length > 0)
                            {
                                // The handle pointer is written into the local, so the host
                                // receives it as the return value and must pass it to
                                // FreeMemObject.
                                AllocObject(detectorsData, &mem2Free, p_Detectors, p_DetectorArrayLength);
                            }
                            else
                            {
                                Logger.WriteLog(LogLevel.INFO, $"GetLiveDetectors : Error , detectorsData is null - {camID} {Environment.NewLine} {actCollector.CameraID} - Collectors count : {actCollector.LiveProcessors.Count()}!!! ");
                            }
                        }
                    }
                    else
                    {
                        Logger.WriteLog(LogLevel.WARN, $"GetLiveDetectors : Error , collector is null !!! - {camID} ");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, $"GetLiveDetectors error - {camID}!");
            }

            return mem2Free;
        }

        /// <summary>
        /// Copies the given number of bytes from host memory and deserializes them as a
        /// BaseDetector; a null result is handled by each caller.
        /// </summary>
        static BaseDetector? ParseRcDataToDetector(byte* p_Detector, int p_DetectorArrayLength)
        {
            var detector = new byte[p_DetectorArrayLength];

            Marshal.Copy((nint)p_Detector, detector, 0, p_DetectorArrayLength);

            return RCDataSerializer.DeSerializeRCData<BaseDetector>(detector);
        }

        /// <summary>
        /// Both outputs stay null when the camera has no collector; otherwise the collector fills
        /// them from its active targets. There is no catch here, so errors reach the caller.
        /// </summary>
        internal static void GetMetalifeCycle(Guid cameraID, ulong targetID, out List<MetaElement>? p_MetaLife, out DescriptorBase? p_Descriptor)
        {
            p_MetaLife = null;
            p_Descriptor = null;

            m_LifeManager!.Collectors.TryGetValue(cameraID, out var collector);

            if (collector is not null)
            {
                collector.GetMetalifeFromActiveTargets(targetID, out p_MetaLife, out p_Descriptor);
            }
        }

        /// <summary>
        /// Sends one query result to the host callback, but only while the result's detector is
        /// still registered with its camera's collector.
        /// </summary>
        public static void RiseLiveEventCallback(QueryResult p_CalculatorResultList)
        {
            try
            {
                var isProcessed = m_LifeManager!.Collectors.TryGetValue(p_CalculatorResultList.CameraID, out var collector);
                if (isProcessed && collector is not null)
                {
                    // The lock on LiveProcessors is held through the check and the callback, so
                    // other code locking the same dictionary waits until the host returns.
                    lock (collector.LiveProcessors)
                    {
                        if (collector.LiveProcessors.ContainsKey(p_CalculatorResultList.DetectorID))
                        {
                            if (LANBENEXPinvokeMethodes.LiveEvtCallback is not null)
                            {
                                void* mem2Free = null;
                                byte* ptrBytes = null;
                                var dataLength = 0;
                                // The result is serialized and pinned only for the length of the
                                // call.
                                DllWrapper.AllocObject(p_CalculatorResultList, &mem2Free, &ptrBytes, &dataLength);
                                try
                                {
                                    LANBENEXPinvokeMethodes.LiveEvtCallback!(ptrBytes, dataLength);
                                }
                                finally
                                {
                                    // The buffer is unpinned as soon as the callback returns, even
                                    // if it throws, so the host must copy the data during the call
                                    // and not keep the pointer.
                                    DllWrapper.FreeMemObject(mem2Free);
                                }

                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "RiseLiveEventCallback");
            }
        }
        /// <summary>
        /// returns DetectorDescriptorList serialized as RCData
        /// </summary>
        /// <param name="p_CameraID"></param>
        /// <param name="p_CameraType"></param>
        /// <param name="p_ResultMemObject"></param>
        /// <param name="p_DetectorDescriptorData"></param>
        /// <param name="p_DetectorDescriptorDataLength"></param>
        /// <returns></returns>
        public static bool GetDetectorDescriptor(byte* p_CameraID, int p_CameraType, void** p_ResultMemObject, byte** p_DetectorDescriptorData, int* p_DetectorDescriptorDataLength)
        {

            var isSuccess = true;
            var camID = Guid.Empty;

            try
            {
                var camIDArray = new byte[16];
                Marshal.Copy((nint)p_CameraID, camIDArray, 0, camIDArray.Length);
                camID = new Guid(camIDArray);
                ParserMetaType camType = ((ParserMetaType)p_CameraType);
                List<DescriptorBase> dataToProcess = new List<DescriptorBase>();

                // AI cameras always get a freshly built descriptor set; no collector is looked up
                // or created for them.
                switch (camType)
                {
                   
                    case ParserMetaType.AI:
                        dataToProcess = GetDescriptorsOfCameraType(camType);
                        break;
                    default:
                        // Every other type creates the collector when missing, so asking for
                        // descriptors also registers the camera.
                        if (!m_LifeManager!.ContainsCollector(camID))
                        {
                            m_LifeManager.AddCollector(camID, m_LifeFinishInterval, ReduceWayTolerance);
                        }

                        if(camType == ParserMetaType.AI)
                        {
                            dataToProcess = GetDescriptorsOfCameraType(camType);
                        }
                        else
                        {
                            if (m_LifeManager.Collectors.TryGetValue(camID, out var actCollector) && actCollector != null)
                            {
                                // Descriptors stored on the collector win; when it has none, or an
                                // empty list, defaults for the requested type are built, and
                                // nothing is written back to the collector.
                                if (actCollector.DescriptorBases is null || actCollector.DescriptorBases.Count == 0)
                                {
                                    dataToProcess = GetDescriptorsOfCameraType(camType);
                                }
                                else
                                {
                                    dataToProcess = actCollector.DescriptorBases;
                                }
                            }
                            else
                            {
                                dataToProcess = GetDescriptorsOfCameraType(camType);
                            }
                        }
                        
                        break;
                }

                // The list is serialized as one RCData list; if the bytes come back empty, false
                // is returned and no buffer is allocated.
                var descriptorsData = RCDataSerializer.SerializeDataList(dataToProcess).SaveToBytes();

                if (descriptorsData is not null && descriptorsData.Length > 0)
                {
                    AllocObject(descriptorsData, p_ResultMemObject, p_DetectorDescriptorData, p_DetectorDescriptorDataLength);
                }

                else
                {
                    Logger.WriteLog(LogLevel.INFO, $"GetDetectorDescriptor : Error , descriptorsData is null - {camID} {Environment.NewLine}");
                    isSuccess = false;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, $"GetLiveDetectors error - {camID}!");
                isSuccess = false;
            }

            return isSuccess;
        }

        /// <summary>
        /// The host rewrites the timestamp in place, so the same variable carries the request time
        /// in and the key image time out; the returned flag comes straight from the host.
        /// </summary>
        public static bool GetKeyImageTimeStamp(Guid p_CamID, DateTime p_Timestamp, out DateTime p_KeyTimeStamp)
        {
            fixed (byte* rcCamId = p_CamID.ToByteArray())
            {
                // The fixed block pins the Guid bytes only for this call, so the host must not
                // keep the pointer.
                var kstmp = RCUTCTime.utcFromDate(p_Timestamp);
                var ret = LANBENEXPinvokeMethodes.GetKeyImageTimestamp(rcCamId, &kstmp);
                p_KeyTimeStamp = RCUTCTime.dateFromUtc(kstmp);
                return ret;
            }
        }

        /// <summary>
        /// Asks the host for the key image times of a camera between two times, into a buffer of
        /// m_MaxKeyImageCount values; the host returns how many it wrote.
        /// </summary>
        public static List<DateTime> GetKeyImageTimeStampRange(Guid p_CamID, DateTime p_From, DateTime p_To)
        {
            var dateRange = new long[m_MaxKeyImageCount];

            fixed (byte* rcCamId = p_CamID.ToByteArray())
            fixed (long* rcDateRange = dateRange)
            {
                // The host returns how many entries it wrote, out of at most the buffer length
                // passed here.
                var count = LANBENEXPinvokeMethodes.GetKeyImageTimestampRange(rcCamId, RCUTCTime.utcFromDate(p_From), RCUTCTime.utcFromDate(p_To), rcDateRange, dateRange.Length);
                // Take returns nothing for a count of zero or less and stops at the buffer length
                // when the count is larger.
                return dateRange.Take(count).Select(d => RCUTCTime.dateFromUtc(d)).ToList();
            }
        }

        /// <summary>
        /// Asks the host for the image of a camera at a time. The config goes to the host as a
        /// GCHandle, which the host hands back to PreprocessImageByTime as p_PreprocessParams; the
        /// returned pointer is the buffer PreprocessImageByTime gave the host.
        /// </summary>
        public static IntPtr GetImagByDate(Guid p_CamID, DateTime p_Timestamp, PixelFormatCoverterConfig p_Config)
        {
            // This handle is not pinned; the host only carries the handle value, and
            // PreprocessImageByTime turns it back into the config object.
            var configHandle = GCHandle.Alloc(p_Config);

            try
            {
                fixed (byte* rcCamId = p_CamID.ToByteArray())
                {
                    var date = RCUTCTime.utcFromDate(p_Timestamp);
                    return (IntPtr)LANBENEXPinvokeMethodes.GetImageByDate(rcCamId, &date, GCHandle.ToIntPtr(configHandle).ToPointer());
                }
            }
            finally
            {
                // The handle is freed as soon as the host call returns, so the host can resolve it
                // only in PreprocessImageByTime calls made while GetImageByDate is still running.
                configHandle.Free();
            }
        }

        /// <summary>
        /// Called by the host for each decoded frame. It crops the tracked object out of the frame
        /// when the frame time falls within the object's life path, and returns the converted
        /// buffer, or null.
        /// </summary>
        public static void* PreprocessImageByTime(void* p_InputImage, void* p_InputStride, int p_InputWidth, int p_InputHeight, int p_InputFormat, long p_FrameTimeStamp, void* p_PreprocessParams)
        {
            void* outputBuffer = ((IntPtr)0).ToPointer();

            try
            {
                // The handle comes from GetImagByDate, so this works only during that call, while
                // the handle is still allocated.
                var prepParam = GCHandle.FromIntPtr((IntPtr)p_PreprocessParams).Target as PixelFormatCoverterConfig;

                var frameTimeStamp = RCUTCTime.dateFromUtc(p_FrameTimeStamp);

                // The life span runs from the earliest to the latest entry of LifePath; an empty
                // path makes MinBy return null, which throws here and ends with a null buffer.
                var boundingBoxStart = prepParam!.LifePath.MinBy(m => m.TimeStamp)!.TimeStamp;
                var boundingBoxEnd = prepParam!.LifePath.MaxBy(m => m.TimeStamp)!.TimeStamp;

                // The window is widened by 200 ms on each side. With a path from 500 ms to 2000
                // ms, frames from 300 ms to 2200 ms are accepted.
                if (boundingBoxStart.AddMilliseconds(-200) <= frameTimeStamp && frameTimeStamp <= boundingBoxEnd.AddMilliseconds(200))
                {
                    if (prepParam is not null)
                    {
                        // Uses the region of the path entry nearest in time to the frame, in
                        // either direction; for equal distances MinBy keeps the first one.
                        var boundBox = prepParam.LifePath.MinBy(m => Math.Abs((m.TimeStamp - frameTimeStamp).TotalMilliseconds))!.ObjectRegion;
                        prepParam.ImageCoordinatesROI = TransformBoundingBox(boundBox, p_InputWidth, p_InputHeight);

                        Logger.WriteLog(LogLevel.DEBUG, $"Copy image  at {frameTimeStamp.ToString("yyyy.MM.dd HH:mm:ss.fff")} from {prepParam.ImageCoordinatesROI}");
                        // The crop rectangle is also stored on the config, so the caller can read
                        // which region was copied after the host returns.
                        outputBuffer = prepParam.Converter.ConvertPixelformat(p_InputImage, p_InputStride, (AVPixelFormat)p_InputFormat, prepParam.ImageCoordinatesROI);
                    }
                    else
                    {
                        Logger.WriteLog(LogLevel.WARN, "Preprocsessor parameter can not be null !");
                    }
                }
                else
                {
                    Logger.WriteLog(LogLevel.DEBUG, $"LANBENEX frame timestamp {frameTimeStamp.ToString("yyyy.MM.dd HH:mm:ss.fff")} is out of life cycle... {Environment.NewLine} " +
                        $"Lifecycle : {boundingBoxStart.ToString("yyyy.MM.dd HH:mm:ss.fff")} -> {boundingBoxEnd.ToString("yyyy.MM.dd HH:mm:ss.fff")}");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "error in PreprocessImageByTime!");
            }

            return outputBuffer;
        }

        /// <summary>
        /// Transforms bounding coordinates to correct image coordinates
        /// 
        /// </summary>
        /// <param name="boundBox"></param>
        /// <returns></returns>
        static Rectangle TransformBoundingBox(Rectangle boundBox, int p_Width, int p_Height)
        {
            // Ten percent of the width and height, truncated to whole units. Inflate adds this on
            // every side, so a 50 by 30 box grows by 5 and 3 on each side to 60 by 36.
            var boundaryExtension = new Size((int)(boundBox.Width * 0.1), (int)(boundBox.Height * 0.1));

            boundBox.Inflate(boundaryExtension);

            // Clips to the meta frame; a box entirely outside comes back as an empty rectangle.
            boundBox = Rectangle.Intersect(new Rectangle(0, 0, (int)MetaGeometry.MetaSizeX, (int)MetaGeometry.MetaSizeY), boundBox);

            // Scales meta coordinates to pixels by the ratio of image size to meta size, and each
            // part is truncated toward zero by the int casts.
            boundBox = new Rectangle((int) (boundBox.Left / MetaGeometry.MetaSizeX * p_Width),
                (int)(boundBox.Top / MetaGeometry.MetaSizeY * p_Height),
                (int)(boundBox.Width / MetaGeometry.MetaSizeX * p_Width),
                (int)(boundBox.Height / MetaGeometry.MetaSizeY * p_Height));

            // Moves the box up and left by at most one pixel so X and Y are even; the width and
            // height do not change.
            boundBox.Offset(new Point(-boundBox.X % 2, -boundBox.Y % 2));


            // Makes the width a multiple of 4 while the height is left alone. For example, 61
            // becomes 60, 62 becomes 64 or 60, and 63 becomes 64 or 60, depending on whether the
            // right edge has room in the image.
            switch (boundBox.Width % 4)
            {
                case 1:
                    if (boundBox.Width > 0)
                    {
                        boundBox.Width -= 1;
                    }
                    break;
                case 2:
                    // Widening by 2 happens only if the right edge stays more than 2 pixels inside
                    // the image; otherwise the box shrinks to the lower multiple of 4.
                    if (boundBox.Width + boundBox.X < p_Width - 2)
                    {
                        boundBox.Width += 2;
                    }
                    else
                    {
                        boundBox.Width -= 2;
                    }
                    break;
                case 3:
                    // Widening by 1 needs the right edge to be strictly inside the image width;
                    // otherwise 3 is taken off instead.
                    if (boundBox.Width + boundBox.X < p_Width)
                    {
                        boundBox.Width += 1;
                    }
                    else
                    {
                        boundBox.Width -= 3;
                    }
                    break;
                default:
                    break;
            }

            return boundBox;
        }

        /// <summary>
        /// Call only for debugging!!!
        /// </summary>
        /// <param name="p_object"></param>
        /// <returns></returns>
        public static string GetPropertiesAndValues(object p_object, bool p_First = true)
        {
            // Builds the dump as a growing string; if a property getter throws, the error is
            // logged and the text gathered so far is returned.
            string debugResult = "";
            try
            {
                if (p_object is not null)
                {

                    var type = p_object.GetType();

                    var props = type.GetProperties();

                    if (props.Length > 0)
                    {
                        // Only the outermost call prints the type banner and the closing rule;
                        // nested calls pass false so the nested parts read as one block.
                        if (p_First)
                        {
                            debugResult += $"============================================" + Environment.NewLine + $"TYPE : " + type.FullName + Environment.NewLine + Environment.NewLine;
                        }

                        foreach (var item in props)
                        {

                            if (item.CanRead)
                            {
                                var oValue = item.GetValue(p_object);
                                // Class-typed properties other than string, arrays and generic
                                // types are dumped recursively under a CLASS header.
                                if (item.PropertyType.IsClass && item.PropertyType != typeof(string) && !item.PropertyType.IsGenericType && !item.PropertyType.IsArray)
                                {
                                    debugResult += $"--- CLASS ----" + Environment.NewLine + "NAME: " + item.Name + "  ---  TYPE :" + (oValue is not null ? oValue.GetType().FullName : "null") + Environment.NewLine + GetPropertiesAndValues(oValue, false);
                                }
                                else if (item.PropertyType.IsGenericType && item.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
                                {
                                    // Only List<T> properties are enumerated, one recursive dump
                                    // per item numbered from 0; other generic types and arrays
                                    // fall to the ToString branch.
                                    debugResult += $"................." + item.Name + " LIST<> .................." + Environment.NewLine;
                                    var cnt = 0;
                                    if (oValue is not null)
                                    {

                                        foreach (var oVal in (oValue as System.Collections.ICollection)!)
                                        {
                                            if (oVal is not null)
                                            {
                                                debugResult += oVal.GetType().FullName + $" ITEM {cnt++} ..........." + Environment.NewLine + GetPropertiesAndValues(oVal, false) + Environment.NewLine;
                                            }
                                            else
                                            {
                                                debugResult += $"ITEM {cnt++} is null" + Environment.NewLine;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        debugResult += "LIST<" + item.Name + "> is null";
                                    }
                                    debugResult += "..........................................." + Environment.NewLine;
                                }
                                else
                                {
                                    // Value types, strings, arrays and non-list generics are
                                    // printed as name and ToString value, or null.
                                    debugResult += $"{item.Name} : {(oValue is not null ? oValue.ToString() : "null")}" + Environment.NewLine;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A type with no public properties, such as an int inside a list, prints
                        // its type name and ToString value instead.
                        debugResult += type.ToString() + " : " + p_object.ToString() + Environment.NewLine;
                    }

                    if (p_First)
                    {
                        debugResult += Environment.NewLine + $"============================================";
                    }
                }
                else
                {
                    debugResult = "Object reference is null ;";
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "GetPropertiesAndValues", true);
            }

            return debugResult;
        }
    }
}
