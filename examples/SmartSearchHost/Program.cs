/*
 * Runs a native SmartSearch session from managed code. Main builds a live detector from the
 * arguments and serializes it. It starts the library, registers four unmanaged callbacks and adds
 * the detector. It then feeds the metadata files at 100 ms intervals, recording each frame time in
 * m_FrameTimes, which the callbacks read to answer key-frame and image requests. After storage
 * stops, the same serialized detector searches the stored metadata around the fed times, and the
 * library shuts down.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using DaltaDor.RCData;
using FFmpeg.AutoGen;
using ZenviLorManaged.Calculator;
using ZenviLorManaged.Meta;
using ZenviLorManaged.Parser;
using ZenviLorManaged.Wrapper;

namespace Examples.SmartSearchHost
{
    /// <summary>
    /// Does the native host's part for DllWrapper, no more: starts SmartSearch, hands over its
    /// callbacks as function pointers, adds one live detector, feeds a folder of metadata frames
    /// 100 ms apart, searches the stored metadata with the same detector and shuts down.
    /// Usage: SmartSearchHost area|line|direction|motion|moveless x,y,x,y,... framesFolder [AIOFF|AIOVERRIDE|BOTHANALYTICS]
    /// (meta coordinates 0..16380; one HIK or ONVIF XML document per file, fed in name order).
    /// </summary>
    public static unsafe class Program
    {
        /// <summary>
        /// Frame times in feed order. The callbacks read them, so they take the same lock as the
        /// writer.
        /// </summary>
        private static readonly List<long> m_FrameTimes = new List<long>();

        public static int Main(string[] p_Args)
        {
            if (p_Args.Length < 3)
            {
                Console.WriteLine("Usage: SmartSearchHost area|line|direction|motion|moveless x,y,x,y,... framesFolder [AIOFF|AIOVERRIDE|BOTHANALYTICS]");
                return 1;
            }

            // "10,20,30,40" gives the points (10,20) and (30,40); a trailing lone number makes
            // p[1] throw.
            var points = p_Args[1].Split(',').Select(int.Parse).Chunk(2).Select(p => new SPoint(p[0], p[1])).ToList();
            // An unknown kind throws before the library is started.
            BaseDetector detector = p_Args[0] switch
            {
                "area" => new AreaLiveDetector { Mask = points, ForbiddenAreaDirection = AreaDirection.ToInside },
                "line" => new LineLiveDetector { Lines = points },
                "direction" => new DirectionLiveDetector { Mask = points, ToleranceMinusAngle = 45, TolerancePlusAngle = 45 },
                "motion" => new MotionLiveDetector { Mask = points },
                "moveless" => new MovelessLiveDetector { Mask = points, MovelessTime = 2 },
                _ => throw new ArgumentException("Unknown detector kind : " + p_Args[0]),
            };
            // Fresh identifiers each run; the camera ID is also the key every fed frame is sent
            // under.
            detector.CameraID = Guid.NewGuid();
            detector.DetectorID = Guid.NewGuid();
            // Enum.Parse<AIMode>(string) is case-sensitive, so "aioff" throws.
            detector.UseAI = p_Args.Length > 3 ? Enum.Parse<AIMode>(p_Args[3]) : AIMode.AIOFF;
            // These bytes are used both for the live detector and for the stored search, so both
            // run with identical settings.
            var detectorData = RCDataSerializer.SerializeRCData(detector);

            var basePath = Path.Combine(Path.GetTempPath(), "SmartSearchHost");
            // A fixed string gives a pointer to its null-terminated characters, pinned for the
            // call.
            fixed (char* path = basePath)
            {
                DllWrapper.InitSmartSearch(path, 0, 0, 0, 0, false);
            }
            // Each entry is the address of an UnmanagedCallersOnly method whose Cdecl signature
            // must match the pointer type.
            var methods = new LANBENEXStructMethodes
            {
                LiveEvtCallback = (delegate* unmanaged[Cdecl]<byte*, int, void>)&LiveEvtCallback,
                GetKeyImageTimestamp = (delegate* unmanaged[Cdecl]<byte*, long*, int>)&GetKeyImageTimestamp,
                GetImageByDate = (delegate* unmanaged[Cdecl]<byte*, long*, void*, void*>)&GetImageByDate,
                GetKeyImageTimestampRange = (delegate* unmanaged[Cdecl]<byte*, long, long, long*, int, int>)&GetKeyImageTimestampRange,
            };
            DllWrapper.SetLANBENEXPinvokeMethodes(&methods);
            DllWrapper.StartMetaStorage();
            fixed (byte* data = detectorData)
            {
                // Prints the value that AddLiveDetector returns.
                Console.WriteLine($">> AddLiveDetector {p_Args[0]} : {DllWrapper.AddLiveDetector(data, detectorData.Length)}");
            }

            // The frames are fed as a camera sends them: one each 100 ms, stamped with that time.
            var start = DateTime.Now;
            var camera = detector.CameraID.ToByteArray();
            foreach (var file in Directory.GetFiles(p_Args[2]).OrderBy(f => f, StringComparer.Ordinal))
            {
                // Count is read before this frame is added, so frame n is stamped start plus 100·n
                // ms: the first at start, the third at start plus 200 ms.
                var time = RCUTCTime.utcFromDate(start.AddMilliseconds(100 * m_FrameTimes.Count));
                lock (m_FrameTimes)
                {
                    m_FrameTimes.Add(time);
                }
                var xml = File.ReadAllBytes(file);
                // The parser type depends on whether the document's text contains
                // "MetadataStream".
                var type = Encoding.ASCII.GetString(xml).Contains("MetadataStream") ? ParserMetaType.HANWHA : ParserMetaType.HIK;
                void* mem = null;
                byte* result = null;
                int length = 0;
                fixed (byte* cameraID = camera, metaData = xml)
                {
                    // On success, result points into mem, which is freed here without being read.
                    if (DllWrapper.ProcessRealTimeMetaData(cameraID, time, (int)type, metaData, xml.Length, &mem, &result, &length))
                    {
                        DllWrapper.FreeMemObject(mem);
                    }
                }
                Thread.Sleep(100);
            }
            // The live detectors run every 500 ms; the last run gets its time before storage stops.
            Thread.Sleep(1000);
            DllWrapper.StopMetaStorage();

            void* queryMem = null;
            byte* queryResult = null;
            int queryLength = 0;
            fixed (byte* data = detectorData)
            {
                // The window reaches 1000 units, in the stamps' own units, past the first and last
                // frame. An empty folder makes First() throw.
                if (DllWrapper.ExecuteQuery(m_FrameTimes.First() - 1000, m_FrameTimes.Last() + 1000, data, detectorData.Length, &queryMem, &queryResult, &queryLength))
                {
                    Print("Stored search", queryResult, queryLength);
                    DllWrapper.FreeMemObject(queryMem);
                }
            }

            DllWrapper.ShutdownSmartSearch();
            return 0;
        }

        private static void Print(string p_What, byte* p_Data, int p_Length)
        {
            // The native bytes are copied into a managed array before they are deserialized.
            var result = RCDataSerializer.DeSerializeRCData<QueryResult>(new ReadOnlySpan<byte>(p_Data, p_Length).ToArray());
            Console.WriteLine($">> {p_What} : {result.ResultList.Count} event(s) of detector {result.DetectorID}");
            foreach (var evt in result.ResultList)
            {
                Console.WriteLine($">>   {evt.EventType} target {evt.TargetIDString} at {evt.Description} {(evt.AIValidated ? "(AI checked)" : "")}");
            }
        }

        #region Callbacks
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void LiveEvtCallback(byte* p_QueryResultData, int p_QueryResultDataLength)
        {
            // Each live event arrives as a serialized query result and is printed like the stored
            // search.
            Print("Live event", p_QueryResultData, p_QueryResultDataLength);
        }

        /// <summary>
        /// Every fed frame counts as a key frame; the nearest one to the asked time is given.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static int GetKeyImageTimestamp(byte* p_CameraID, long* p_Date)
        {
            var asked = *p_Date;
            lock (m_FrameTimes)
            {
                // Returns 0 before any frame is fed, leaving *p_Date unchanged.
                if (m_FrameTimes.Count == 0)
                    return 0;
                *p_Date = m_FrameTimes.MinBy(t => Math.Abs(t - asked));
            }
            // With frames at 0, 100 and 200 and an asked time of 140, *p_Date becomes 100; on a
            // tie MinBy keeps the earlier frame.
            return 1;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static int GetKeyImageTimestampRange(byte* p_CameraID, long p_DateFrom, long p_DateTo, long* p_DateRange, int p_MaximumNrOfElement)
        {
            lock (m_FrameTimes)
            {
                // Returns at most p_MaximumNrOfElement times, in feed order, so the copy below
                // always fits the caller's buffer.
                var found = m_FrameTimes.Where(t => p_DateFrom <= t && t <= p_DateTo).Take(p_MaximumNrOfElement).ToArray();
                found.CopyTo(new Span<long>(p_DateRange, p_MaximumNrOfElement));
                return found.Length;
            }
        }

        /// <summary>
        /// Makes the 640x480 BGR24 frame of that time (grey, this host has no video) and hands it
        /// to PreprocessImageByTime, which gives the part the analyzer looks at.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void* GetImageByDate(byte* p_CameraID, long* p_Date, void* p_ConverterConfig)
        {
            const int width = 640, height = 480;
            var frame = new byte[width * height * 3];
            // 640·480·3 = 921,600 bytes, every one set to 128.
            Array.Fill(frame, (byte)128);
            fixed (byte* pixels = frame)
            {
                var planes = stackalloc byte*[] { pixels };
                // Each row is 1,920 bytes: three bytes per BGR24 pixel.
                var strides = stackalloc int[] { width * 3 };
                // The frame is pinned only for this call; the library's returned pointer is handed
                // straight back to the caller.
                return DllWrapper.PreprocessImageByTime(planes, strides, width, height, (int)AVPixelFormat.AV_PIX_FMT_BGR24, *p_Date, p_ConverterConfig);
            }
        }
        #endregion
    }
}
