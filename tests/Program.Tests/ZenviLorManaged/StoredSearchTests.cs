/*
 * Integration tests for stored smart search: the constructor feeds one camera's two tracks into
 * meta storage a single time and restarts the storage. The tests then run area, line, direction,
 * motion and moveless detectors over that camera's stored day through Targets and check which
 * target IDs come back. They also cover the storage files, the collector, cache reloading and the
 * whole-life case with no mask. Rules feeds DetectorRules with cases that each break one
 * direction, duration or descriptor condition of the walker's life.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DaltaDor.Meta.Descriptor;
using DaltaDor.Meta.Descriptor.HANWHA;
using DaltaDor.RCData;
using Xunit;
using ZenviLorManaged.Calculator;
using ZenviLorManaged.Meta;
using ZenviLorManaged.Parser;
using ZenviLorManaged.Wrapper;
using static Program.Tests.ZenviLorManaged.SmartSearchHost;

namespace Program.Tests.ZenviLorManaged
{
    /// <summary>
    /// One camera's stored lives, fed once: a person walking left to right along the middle of
    /// the picture (4 s) and a person standing still (6 s); meta coordinates are HIK's times 16.38.
    /// </summary>
    [Collection("SmartSearch")]
    public class StoredSearchTests
    {
        /// <summary>
        /// Static fields keep their values across the instances xUnit creates for each test, so all
        /// tests search the same fed camera, start time and target IDs.
        /// </summary>
        private static readonly Guid Camera = Guid.NewGuid();
        private static DateTime Start;
        private static ulong Walker, Still;
        private readonly SmartSearchHost m_Host;

        public StoredSearchTests(SmartSearchHost p_Host)
        {
            m_Host = p_Host;
            // A zero Walker means nothing has been fed yet, so feeding and the storage restart
            // happen once per test run rather than once per test.
            if (Walker == 0)
            {
                Start = DateTime.Now;
                // The 41 points move from x 100 to 900 in steps of 20, which gives the 4 s walk of
                // the class summary. Scaled by 16.38, x reaches the line at 8190 (x 500) after 2 s
                // and enters the area at 9828 (x 600) after 2.5 s.
                Walker = FeedTrack(Camera, 1, "human", Start, Line((100, 500), (900, 500), 41));
                // The 61 identical points give the 6 s still person at (300, 200), or about (4914,
                // 3276) in meta units. That lies above the wide box's 4000 top, so only the walker
                // can match wide-mask detectors.
                Still = FeedTrack(Camera, 2, "human", Start, Enumerable.Repeat((300, 200), 61).ToArray());
                // Both calls must succeed, so the fed lives go through a full stop and start of
                // meta storage before any test searches them.
                Assert.True(DllWrapper.StopMetaStorage());
                Assert.True(DllWrapper.StartMetaStorage());
            }
        }

        private static List<SPoint> Box(int p_Left, int p_Top, int p_Right, int p_Bottom)
        {
            // Lists the corners top-left, top-right, bottom-right, bottom-left, so the polygon
            // goes round the rectangle without crossing itself.
            return new List<SPoint> { new SPoint(p_Left, p_Top), new SPoint(p_Right, p_Top), new SPoint(p_Right, p_Bottom), new SPoint(p_Left, p_Bottom) };
        }

        /// <summary>
        /// Ties the detector to the fed camera and gives it a fresh DetectorID on every call, so
        /// each case can be matched to its own result. The detector is returned so it can be built
        /// inline.
        /// </summary>
        private static T Detector<T>(T p_Detector, double p_ViolationTimeSec) where T : BaseDetector
        {
            p_Detector.CameraID = Camera;
            p_Detector.DetectorID = Guid.NewGuid();
            p_Detector.ViolationTimeSec = p_ViolationTimeSec;
            return p_Detector;
        }

        private static List<ulong> Targets(BaseDetector p_Detector)
        {
            // The window from 1 s before Start to 8 s after it covers both the walker's 4 s life
            // and the still person's 6 s life.
            var result = ExecuteQuery(p_Detector, Start.AddSeconds(-1), Start.AddSeconds(8));
            Assert.Equal((Camera, p_Detector.DetectorID), (result.CameraID, result.DetectorID));
            // One target can appear in several result entries, so IDs are deduplicated in their
            // first-seen order.
            return result.ResultList.Select(r => r.TargetID).Distinct().ToList();
        }

        [Fact]
        public void StorageWritesTheCamerasLivesUnderTheBasePath()
        {
            // Storage files sit under BasePath, then the camera's GUID, then the feed day as
            // yyyy.MM.dd.
            var day = Path.Combine(m_Host.BasePath, Camera.ToString(), Start.ToString("yyyy.MM.dd"));

            var files = Directory.GetFiles(day).Select(Path.GetFileName).ToList();
            Assert.Contains("mlp.dat", files);
            // The file list is the failure message, so a missing file shows what was written
            // instead.
            Assert.True(files.Count > 3, string.Join(",", files));
        }

        [Fact]
        public void StoredSearchFindsEachDetectorsEvent()
        {
            // The area box spans x 600 to 1000 and y 300 to 700 in HIK units, so only the walker
            // at y 500 enters it. The still person at x 300 stays outside.
            Assert.Equal(new[] { Walker }, Targets(Detector(new AreaDetector { Mask = Box(9828, 4914, 16379, 11466), ForbiddenAreaDirection = AreaDirection.ToInside }, 0)));
            Assert.Equal(new[] { Walker }, Targets(Detector(new LineDetector { Lines = new List<SPoint> { new SPoint(8190, 3000), new SPoint(8190, 13000) } }, 0)));
            // A violation time of 1 s makes the walker's run through the wide box count only after
            // it has lasted a second.
            Assert.Equal(new[] { Walker }, Targets(Detector(new DirectionDetector { Mask = Box(0, 4000, 16379, 12000), ToleranceMinusAngle = 30, TolerancePlusAngle = 30 }, 1)));
            Assert.Equal(new[] { Walker }, Targets(Detector(new MotionDetector { Mask = Box(9828, 4914, 13104, 11466) }, 0)));
            Assert.Equal(new[] { Still }, Targets(Detector(new MovelessDetector { MovelessTime = 1 }, 0)));
        }

        /// <summary>
        /// A camera whose folder holds no Descriptors.rcs stores a person's life that carries
        /// descriptor properties.
        /// </summary>
        [Fact]
        public void CollectorWithoutDescriptorFileStoresALifeWithProperties()
        {
            var camera = Guid.NewGuid();
            var start = DateTime.Now;
            // The fresh camera GUID means its folder cannot already hold a Descriptors.rcs.
            var collector = new MetaLifeCollector(m_Host.BasePath, camera, 60);
            var person = HANWHADescriptorCommon.CreateHumanDescriptor(true);
            // ParentID is set to the same value as each element's MetaID.
            person.ParentID = "1";
            for (int i = 0; i < 3; i++)
            {
                var step = new MetaElement { MetaID = "1", TargetID = 9, Center = new SPoint(1000 + 500 * i, 8000), Width = 600, Height = 1300, CenterTimeStamp = start.AddMilliseconds(100 * i) };
                collector.AddTargets(new MetaParserResult { CameraID = camera, ParserResult = new List<MetaElement> { step }, Descriptors = new List<DescriptorBase> { person } });
            }

            // Forces the collected life to be written now, so mlp.dat can be checked straight
            // away.
            collector.InstantFlushOldTargets();

            Assert.True(File.Exists(Path.Combine(m_Host.BasePath, camera.ToString(), start.ToString("yyyy.MM.dd"), "mlp.dat")));
        }

        [Fact]
        public void ClearedCacheLoadsTheDayAgain()
        {
            var request = new Request(new Query { DateFrom = Start.AddSeconds(-1), DateTo = Start.AddSeconds(8) }, Detector(new MotionDetector(), 0));
            var cache = new MetaCache(m_Host.BasePath, Camera);
            // The first run has to read the stored day through this cache. ClearCache then empties
            // it, so the second run must load the day again.
            var first = request.Detector.GetCalculator().Run(request, cache).Select(r => r.TargetID).Distinct().ToList();
            cache.ClearCache();

            // A motion detector with no mask matches both people. The two lists are sorted because
            // only the set of targets is checked here.
            Assert.Equal(new[] { Walker, Still }.OrderBy(t => t), first.OrderBy(t => t));
            // The reloaded cache must give the same targets in the same order as the first run.
            Assert.Equal(first, request.Detector.GetCalculator().Run(request, cache).Select(r => r.TargetID).Distinct());
        }

        /// <summary>
        /// Without a mask the whole life is the checked section; the life keeps its steps.
        /// </summary>
        [Fact]
        public void DetectorsWithoutMaskLeaveTheLifeItsSteps()
        {
            var start = DateTime.Now;
            foreach (var detector in new BaseDetector[] { new MotionDetector(), new DirectionDetector { ToleranceMinusAngle = 30, TolerancePlusAngle = 30 } })
            {
                // The 11 points go from x 100 to 900 in steps of 80 and are scaled by 16, so they
                // lie 1280 meta units apart at 100 ms intervals.
                var life = new MetaLife(Line((100, 500), (900, 500), 11).Select((p, i) => new MetaElement { Center = new SPoint(p.X * 16, p.Y * 16), CenterTimeStamp = start.AddMilliseconds(100 * i), TargetID = 7 }).ToList(), Camera);
                // The life is ordered by timestamp before the calculator sees it.
                life.ReOrderByTimeStamp();

                Assert.NotEmpty(detector.GetCalculator().Calculate(detector, new List<MetaLife> { life }, new MetaCache("", Camera), false));
                // The life must still hold all 11 elements after calculation.
                Assert.Equal(11, life.LifeCycle.Count);
            }
        }

        /// <summary>
        /// Each detector's direction, time and descriptor branches on the stored walker (Area
        /// entered at 2.5 s, Line crossed at 2 s, inside the Motion box for 1 s, life ends at 4 s)
        /// and the still person (3.1 s without moving).
        /// </summary>
        public static TheoryData<string, BaseDetector, ulong> Rules()
        {
            var area = Box(9828, 4914, 16379, 11466);
            var line = new List<SPoint> { new SPoint(8190, 3000), new SPoint(8190, 13000) };
            var wide = Box(0, 4000, 16379, 12000);
            return new TheoryData<string, BaseDetector, ulong>
            {
                { "area, wrong side", Detector(new AreaDetector { Mask = area, ForbiddenAreaDirection = AreaDirection.ToOutside }, 0), 0 },
                { "area, short stay", Detector(new AreaDetector { Mask = area, ForbiddenAreaDirection = AreaDirection.ToInside }, 2), 0 },
                { "line, walker's side", Detector(new LineDetector { Lines = line, ForbiddenLineDirection = LineDirection.RightToLeft }, 1.5), 1 },
                { "line, other side", Detector(new LineDetector { Lines = line, ForbiddenLineDirection = LineDirection.LeftToRight }, 0), 0 },
                { "line, short stay", Detector(new LineDetector { Lines = line }, 2.5), 0 },
                { "direction, opposite", Detector(new DirectionDetector { Mask = wide, DirectionAngle = 180, ToleranceMinusAngle = 30, TolerancePlusAngle = 30 }, 1), 0 },
                { "direction, short", Detector(new DirectionDetector { Mask = wide, ToleranceMinusAngle = 30, TolerancePlusAngle = 30 }, 5), 0 },
                { "motion, short", Detector(new MotionDetector { Mask = Box(9828, 4914, 13104, 11466) }, 1.5), 0 },
                { "moveless, short", Detector(new MovelessDetector { MovelessTime = 3 }, 0.5), 0 },
                { "people only", Detector(new MotionDetector { ObjectDescriptors = new List<DescriptorBase> { new DescriptorHuman() } , Mask = wide }, 0), 1 },
                { "vehicles only", Detector(new MotionDetector { ObjectDescriptors = new List<DescriptorBase> { new DescriptorVehicle() }, Mask = wide }, 0), 0 },
                { "vehicles, AI decides", Detector(new MotionDetector { ObjectDescriptors = new List<DescriptorBase> { new DescriptorVehicle() }, Mask = wide, UseAI = AIMode.AIOVERRIDE }, 0), 1 },
            };
        }

        /// <summary>
        /// p_Expected: 1 for the walker, 0 for no event.
        /// </summary>
        [Theory]
        [MemberData(nameof(Rules))]
        public void DetectorRules(string p_Case, BaseDetector p_Detector, ulong p_Expected)
        {
            // A zero expectation requires an empty result, and otherwise the result must be
            // exactly the walker. The case name is the failure message.
            Assert.True(p_Expected == 0 ? Targets(p_Detector).Count == 0 : Targets(p_Detector).SequenceEqual(new[] { Walker }), p_Case);
        }
    }
}
