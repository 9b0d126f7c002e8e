using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using DaltaDor.LogWriter;
using DaltaDor.RCData;
using FFmpeg.AutoGen;
using Xunit;
using ZenviLorManaged.Calculator;
using ZenviLorManaged.Parser;
using ZenviLorManaged.Wrapper;

namespace Program.Tests.ZenviLorManaged
{
    [CollectionDefinition("SmartSearch", DisableParallelization = true)]
    public class SmartSearchCollection : ICollectionFixture<SmartSearchHost>
    {
    }

    /// <summary>
    /// Does the native host's part for DllWrapper, as the host does it: the four callbacks as
    /// function pointers, metadata frames and detectors handed over as bytes, results read back as
    /// RCData. Its frames are uniform pictures, red unless FrameColors gives the camera another
    /// colour (B, G, R).
    /// </summary>
    public unsafe class SmartSearchHost : IDisposable
    {
        public static readonly ConcurrentQueue<QueryResult> LiveEvents = new ConcurrentQueue<QueryResult>();
        public static readonly ConcurrentDictionary<Guid, List<DateTime>> FrameTimes = new ConcurrentDictionary<Guid, List<DateTime>>();
        public static readonly ConcurrentDictionary<Guid, byte[]> FrameColors = new ConcurrentDictionary<Guid, byte[]>();
        public static readonly ConcurrentDictionary<Guid, int> ImageRequests = new ConcurrentDictionary<Guid, int>();

        public string BasePath { get; } = Path.Combine(Path.GetTempPath(), "smartsearch-" + Guid.NewGuid());

        public SmartSearchHost()
        {
            Start();
        }

        public void Start()
        {
            Logger.StartLogger(true);
            fixed (char* path = BasePath)
            {
                Assert.True(DllWrapper.InitSmartSearch(path, 60, 1, 45, 30000, true));
            }
            var methods = new LANBENEXStructMethodes
            {
                LiveEvtCallback = (delegate* unmanaged[Cdecl]<byte*, int, void>)&OnLiveEvent,
                GetKeyImageTimestamp = (delegate* unmanaged[Cdecl]<byte*, long*, int>)&OnGetKeyImageTimestamp,
                GetImageByDate = (delegate* unmanaged[Cdecl]<byte*, long*, void*, void*>)&OnGetImageByDate,
                GetKeyImageTimestampRange = (delegate* unmanaged[Cdecl]<byte*, long, long, long*, int, int>)&OnGetKeyImageTimestampRange,
            };
            DllWrapper.SetLANBENEXPinvokeMethodes(&methods);
            Assert.True(DllWrapper.StartMetaStorage());
        }

        public void Dispose()
        {
            DllWrapper.StopMetaStorage();
            DllWrapper.ShutdownSmartSearch();
            if (Directory.Exists(BasePath))
                Directory.Delete(BasePath, true);
        }

        #region Callbacks
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnLiveEvent(byte* p_Data, int p_Length)
        {
            LiveEvents.Enqueue(RCDataSerializer.DeSerializeRCData<QueryResult>(new ReadOnlySpan<byte>(p_Data, p_Length).ToArray()));
        }

        private static List<DateTime> Times(byte* p_CameraID)
        {
            return FrameTimes.GetOrAdd(Camera(p_CameraID), _ => new List<DateTime>());
        }

        private static Guid Camera(byte* p_CameraID)
        {
            return new Guid(new ReadOnlySpan<byte>(p_CameraID, 16));
        }

        /// <summary>
        /// Answers with the fed frame time nearest to the asked one.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static int OnGetKeyImageTimestamp(byte* p_CameraID, long* p_Date)
        {
            var asked = RCUTCTime.dateFromUtc(*p_Date);
            var times = Times(p_CameraID);
            lock (times)
            {
                if (times.Count == 0)
                    return 0;
                *p_Date = RCUTCTime.utcFromDate(times.MinBy(t => Math.Abs((t - asked).Ticks)));
            }
            return 1;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static int OnGetKeyImageTimestampRange(byte* p_CameraID, long p_From, long p_To, long* p_Range, int p_Max)
        {
            var times = Times(p_CameraID);
            lock (times)
            {
                var found = times.Select(RCUTCTime.utcFromDate).Where(t => p_From <= t && t <= p_To).Take(p_Max).ToArray();
                found.CopyTo(new Span<long>(p_Range, p_Max));
                return found.Length;
            }
        }

        /// <summary>
        /// Makes a 640x480 BGR24 frame of that time and hands it to PreprocessImageByTime with the
        /// config it was given, as the host does with its decoded frame.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void* OnGetImageByDate(byte* p_CameraID, long* p_Date, void* p_Config)
        {
            const int width = 640, height = 480;
            var camera = Camera(p_CameraID);
            ImageRequests.AddOrUpdate(camera, 1, (_, n) => n + 1);
            var color = FrameColors.GetValueOrDefault(camera, new byte[] { 0, 0, 255 });
            var frame = new byte[width * height * 3];
            for (int i = 0; i < frame.Length; i++)
                frame[i] = color[i % 3];
            fixed (byte* pixels = frame)
            {
                var planes = stackalloc byte*[] { pixels };
                var strides = stackalloc int[] { width * 3 };
                return DllWrapper.PreprocessImageByTime(planes, strides, width, height, (int)AVPixelFormat.AV_PIX_FMT_BGR24, *p_Date, p_Config);
            }
        }
        #endregion

        #region Calls
        /// <summary>
        /// Hands one metadata frame to ProcessRealTimeMetaData and reads back its figures; null when
        /// the call gives false.
        /// </summary>
        public static MetaParserResult Feed(Guid p_CameraID, DateTime p_Time, ParserMetaType p_Type, string p_Xml)
        {
            var times = FrameTimes.GetOrAdd(p_CameraID, _ => new List<DateTime>());
            lock (times)
                times.Add(p_Time);
            var data = Encoding.ASCII.GetBytes(p_Xml);
            void* mem = null;
            byte* result = null;
            int length = 0;
            fixed (byte* camera = p_CameraID.ToByteArray(), xml = data)
            {
                if (!DllWrapper.ProcessRealTimeMetaData(camera, RCUTCTime.utcFromDate(p_Time), (int)p_Type, xml, data.Length, &mem, &result, &length))
                    return null;
            }
            var bytes = new ReadOnlySpan<byte>(result, length).ToArray();
            Assert.True(DllWrapper.FreeMemObject(mem));
            return RCDataSerializer.DeSerializeRCData<MetaParserResult>(bytes);
        }

        private static readonly Guid DrainCamera = Guid.NewGuid();
        private static int m_DrainID;

        /// <summary>
        /// Feeds one target frame by frame, 100 ms apart from p_Start, and returns when the
        /// collector thread has taken every frame. The first frame is handed over again until the
        /// collector holds the target, so every frame gets its TargetID.
        /// </summary>
        public static ulong FeedTrack(Guid p_CameraID, int p_MetaID, string p_Kind, DateTime p_Start, params (int X, int Y)[] p_Path)
        {
            Func<int, ulong> feed = i => Feed(p_CameraID, p_Start.AddMilliseconds(100 * i), ParserMetaType.HIK, Hik((p_MetaID, p_Kind, p_Path[i].X, p_Path[i].Y))).ParserResult.Single().TargetID;
            var targetID = feed(0);
            for (var until = DateTime.Now.AddSeconds(10); feed(0) != targetID && DateTime.Now < until;)
                System.Threading.Thread.Sleep(10);
            for (int i = 1; i < p_Path.Length; i++)
                feed(i);
            // The collector queue is one for all cameras: once a new target of another camera
            // has its TargetID, every frame before it has been taken.
            if (p_CameraID != DrainCamera)
                FeedTrack(DrainCamera, ++m_DrainID, "unknown", DateTime.Now, (500, 500));
            return targetID;
        }

        /// <summary>
        /// Steps from p_From to p_To: p_Count points on a straight line.
        /// </summary>
        public static (int X, int Y)[] Line((int X, int Y) p_From, (int X, int Y) p_To, int p_Count)
        {
            return Enumerable.Range(0, p_Count).Select(i => (p_From.X + (p_To.X - p_From.X) * i / (p_Count - 1), p_From.Y + (p_To.Y - p_From.Y) * i / (p_Count - 1))).ToArray();
        }

        /// <summary>
        /// One ISAPI behaviour-analysis frame; each target is a 40x80 box (0..1000 coordinates)
        /// centred on X, Y.
        /// </summary>
        public static string Hik(params (int ID, string Kind, int X, int Y)[] p_Targets)
        {
            var targets = string.Concat(p_Targets.Select(t => $"<Target><targetID>{t.ID}</targetID><recognition>{t.Kind}</recognition><RegionList>"
                + $"<Region><x>{t.X - 20}</x><y>{t.Y - 40}</y></Region><Region><x>{t.X + 20}</x><y>{t.Y - 40}</y></Region>"
                + $"<Region><x>{t.X + 20}</x><y>{t.Y + 40}</y></Region><Region><x>{t.X - 20}</x><y>{t.Y + 40}</y></Region></RegionList></Target>"));
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Metadata version=\"2.0\" xmlns=\"http://www.isapi.org/ver20/XMLSchema\">"
                + $"<type>activityTarget</type><subType>behaviorAnalysis</subType><TargetDetection><TargetList>{targets}</TargetList></TargetDetection></Metadata>";
        }

        public static bool AddLiveDetector(BaseDetector p_Detector) => DetectorCall(p_Detector, DllWrapper.AddLiveDetector);
        public static bool ModifyLiveDetector(BaseDetector p_Detector) => DetectorCall(p_Detector, DllWrapper.ModifyLiveDetector);
        public static bool RemoveLiveDetector(BaseDetector p_Detector) => DetectorCall(p_Detector, DllWrapper.RemoveLiveDetector);

        private delegate bool DetectorMethod(byte* p_Detector, int p_Length);

        private static bool DetectorCall(BaseDetector p_Detector, DetectorMethod p_Method)
        {
            var data = RCDataSerializer.SerializeRCData(p_Detector);
            fixed (byte* detector = data)
                return p_Method(detector, data.Length);
        }

        /// <summary>
        /// The live detectors of a camera as GetLiveDetectors gives them, or null.
        /// </summary>
        public static List<BaseDetector> GetLiveDetectors(Guid p_CameraID)
        {
            byte* data = null;
            int length = 0;
            void* mem;
            fixed (byte* camera = p_CameraID.ToByteArray())
                mem = DllWrapper.GetLiveDetectors(camera, &data, &length);
            if (mem == null)
                return null;
            var rcData = new RCData();
            rcData.LoadFromBytes(new ReadOnlySpan<byte>(data, length).ToArray());
            Assert.True(DllWrapper.FreeMemObject(mem));
            return rcData.Items.Select(i => RCDataSerializer.DeSerializeRCData<BaseDetector>(i.RcItem.asRCData.ReadRCData("Data"))).ToList();
        }

        public static QueryResult ExecuteQuery(BaseDetector p_Detector, DateTime p_From, DateTime p_To)
        {
            var data = RCDataSerializer.SerializeRCData(p_Detector);
            void* mem = null;
            byte* result = null;
            int length = 0;
            fixed (byte* detector = data)
                Assert.True(DllWrapper.ExecuteQuery(RCUTCTime.utcFromDate(p_From), RCUTCTime.utcFromDate(p_To), detector, data.Length, &mem, &result, &length));
            var bytes = new ReadOnlySpan<byte>(result, length).ToArray();
            Assert.True(DllWrapper.FreeMemObject(mem));
            return RCDataSerializer.DeSerializeRCData<QueryResult>(bytes);
        }

        /// <summary>
        /// Waits until p_Condition holds or p_Seconds pass; gives the condition's last value.
        /// </summary>
        public static bool WaitFor(Func<bool> p_Condition, double p_Seconds = 60)
        {
            for (var until = DateTime.Now.AddSeconds(p_Seconds); !p_Condition() && DateTime.Now < until;)
                System.Threading.Thread.Sleep(20);
            return p_Condition();
        }

        /// <summary>
        /// The first live event the detector sent to the host, waiting up to p_Seconds for it.
        /// </summary>
        public static QueryResult WaitLiveEvent(Guid p_DetectorID, double p_Seconds = 60)
        {
            WaitFor(() => LiveEvents.Any(e => e.DetectorID == p_DetectorID), p_Seconds);
            return LiveEvents.FirstOrDefault(e => e.DetectorID == p_DetectorID);
        }
        #endregion
    }
}
