/*
 * Drives SmartSearch through its host fixture and DllWrapper. It parses metadata from HIK and
 * ONVIF cameras into figures and descriptors, adds, changes and removes live detectors, and checks
 * events, stored queries, deletion and key-image times against fed tracks. The helpers imported
 * from SmartSearchHost feed frames and gather what the host reports, such as LiveEvents,
 * ImageRequests and FrameColors. Tests see results only through that shared state. Because one
 * running host serves every test, each uses fresh camera and detector IDs, and a test that shuts
 * the host down starts it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DaltaDor.Meta.Descriptor;
using DaltaDor.Meta.Descriptor.ObjectProperty;
using DaltaDor.RCData;
using Program.Tests.ZenviLorAIAnalytics;
using Xunit;
using ZenviLorManaged.Calculator;
using ZenviLorManaged.Meta;
using ZenviLorManaged.Parser;
using ZenviLorManaged.Parser.Hanwha;
using ZenviLorManaged.Parser.HIK;
using ZenviLorManaged.Wrapper;
using static Program.Tests.ZenviLorManaged.SmartSearchHost;

namespace Program.Tests.ZenviLorManaged
{
    /// <summary>
    /// Tests in the SmartSearch collection run one after another and receive the same
    /// SmartSearchHost instance from xUnit.
    /// </summary>
    [Collection("SmartSearch")]
    public class SmartSearchTests
    {
        private readonly SmartSearchHost m_Host;

        public SmartSearchTests(SmartSearchHost p_Host)
        {
            m_Host = p_Host;
        }

        /// <summary>
        /// A 640x480 ONVIF frame: a person with body attributes and a bicycle.
        /// </summary>
        private const string Onvif = "<?xml version=\"1.0\"?><tt:MetadataStream xmlns:tt=\"http://www.onvif.org/ver10/schema\"><tt:VideoAnalytics>"
            + "<tt:Frame UtcTime=\"2024-05-01T10:00:00.000Z\"><tt:Transformation><tt:Translate x=\"-1\" y=\"-1\"/><tt:Scale x=\"0.003125\" y=\"-0.00416667\"/></tt:Transformation>"
            + "<tt:Object ObjectId=\"7\"><tt:Appearance><tt:Shape><tt:BoundingBox left=\"100\" top=\"120\" right=\"140\" bottom=\"240\"/><tt:CenterOfGravity x=\"120\" y=\"180\"/></tt:Shape>"
            + "<tt:Class><tt:Type Likelihood=\"0.87\">Human</tt:Type></tt:Class><tt:HumanBody><tt:Gender>Female</tt:Gender><tt:Clothing><tt:Hat><tt:Wear>true</tt:Wear></tt:Hat>"
            + "<tt:Tops><tt:Length>Long</tt:Length><tt:Color><tt:ColorCluster><tt:ColorString>Red</tt:ColorString></tt:ColorCluster></tt:Color></tt:Tops>"
            + "<tt:Bottoms><tt:Length>Short</tt:Length></tt:Bottoms></tt:Clothing><tt:Belonging><tt:Bag><tt:Category>Backpack</tt:Category></tt:Bag></tt:Belonging></tt:HumanBody></tt:Appearance></tt:Object>"
            + "<tt:Object ObjectId=\"8\"><tt:Appearance><tt:Shape><tt:BoundingBox left=\"320\" top=\"240\" right=\"480\" bottom=\"320\"/><tt:CenterOfGravity x=\"400\" y=\"280\"/></tt:Shape>"
            + "<tt:Class><tt:Type Likelihood=\"0.6\">Vehicle</tt:Type></tt:Class><tt:VehicleInfo><tt:Type Likelihood=\"0.5\">Bicycle</tt:Type>"
            + "<tt:Color><tt:ColorCluster><tt:ColorString>Blue</tt:ColorString></tt:ColorCluster></tt:Color></tt:VehicleInfo></tt:Appearance></tt:Object>"
            + "</tt:Frame></tt:VideoAnalytics></tt:MetadataStream>";

        [Fact]
        public void HikFrameParsesToFigures()
        {
            // HIK types map in the given order: human to HUMAN, nonMotor to VEHICLE, tree to
            // UNKNOWN.
            var result = Feed(Guid.NewGuid(), DateTime.Now, ParserMetaType.HIK, Hik((3, "human", 500, 250), (4, "nonMotor", 100, 900), (5, "tree", 900, 100)));

            Assert.Equal(new[] { ObjectType.HUMAN, ObjectType.VEHICLE, ObjectType.UNKNOWN }, result.ParserResult.Select(f => f.MetaType));
            var human = result.ParserResult[0];
            Assert.Equal((8189, 4094, 655, 1310), (human.Center.X, human.Center.Y, human.Width, human.Height));
            // The parser gives each figure a nonzero TargetID.
            Assert.NotEqual(0ul, human.TargetID);

            // A region of five points gives the box around all of them.
            var pentagon = HIKMetaParser.ParseXML(Hik((6, "human", 500, 250)).Replace("</RegionList>", "<Region><x>500</x><y>300</y></Region></RegionList>")).ParserResult.Single();
            // The fifth point raises the height from 1310 to 1474 and leaves the width at 655, so
            // it extends the box only vertically.
            Assert.Equal((655, 1474), (pentagon.Width, pentagon.Height));
        }

        [Fact]
        public void OnvifFrameParsesToFigures()
        {
            var result = Feed(Guid.NewGuid(), DateTime.Now, ParserMetaType.HANWHA, Onvif);

            Assert.Equal(new[] { ObjectType.HUMAN, ObjectType.VEHICLE }, result.ParserResult.Select(f => f.MetaType));
            var human = result.ParserResult[0];
            // Figures use a frame about 16384 units across. The person's box, 100..140 by 120..240
            // of 640x480, gives width 40 / 640 · 16384 = 1024, height 120 / 480 · 16384 = 4096,
            // and centre 3072, 6144. The asserted values sit up to two units below these.
            Assert.Equal((3071, 6142, 1024, 4095), (human.Center.X, human.Center.Y, human.Width, human.Height));
        }

        [Fact]
        public void OnvifAttributesBecomeDescriptorProperties()
        {
            var descriptors = HANWHAMetaParser.ParseXML(Onvif).Descriptors;

            // Body attributes come back as one descriptor tagged BODY, whose ParentID is the ONVIF
            // ObjectId it came from.
            var body = descriptors.Single(d => d.Tag == "BODY");
            // Several descriptors may carry the VEHICLE tag; the one with properties holds the
            // vehicle attributes.
            var vehicle = descriptors.First(d => d.Tag == "VEHICLE" && d.Properties.Count > 0);
            Assert.Equal(("7", "8"), (body.ParentID, vehicle.ParentID));
            var info = body.GetInfo() + vehicle.GetInfo();
            // Likelihoods become percentages (0.87 gives 87%, 0.6 gives 60%) and Bicycle becomes
            // TWOWHEELED. The hat and backpack become HAT and BAG accessories, shown at 0%.
            Assert.All(new[] { "HUMAN(87%)", "Gender - FEMALE", "RED colors , (Length - LONG", "HAT(0%),BAG(0%)", "VEHICLE(60%)", "BLUE", "VehicleCategory - TWOWHEELED" }, t => Assert.Contains(t, info));
        }

        /// <summary>
        /// Gives each detector the test's camera and a fresh ID, so detectors from different tests
        /// never collide in the shared host.
        /// </summary>
        private static T Detector<T>(Guid p_CameraID, T p_Detector) where T : BaseDetector
        {
            p_Detector.CameraID = p_CameraID;
            p_Detector.DetectorID = Guid.NewGuid();
            return p_Detector;
        }

        [Fact]
        public void LiveDetectorRaisesItsEventAtTheHost()
        {
            var camera = Guid.NewGuid();
            var motion = Detector(camera, new MotionLiveDetector());
            Assert.True(AddLiveDetector(motion));

            // FeedTrack returns the target ID of the fed track, which the event must name.
            var walker = FeedTrack(camera, 1, "human", DateTime.Now, Line((100, 500), (900, 500), 21));

            var evt = WaitLiveEvent(motion.DetectorID);
            Assert.Equal(camera, evt.CameraID);
            // Motion events arrive as EventType.Signal.
            Assert.Equal((walker, EventType.Signal), (evt.ResultList[0].TargetID, evt.ResultList[0].EventType));
        }

        /// <summary>
        /// A person stands still for 9 s under a live Moveless detector: the stored search with the
        /// same detector finds the event at the time the live one gave.
        /// </summary>
        [Fact]
        public void LiveMovelessEventLeavesTheStoredLifeItsTimes()
        {
            var camera = Guid.NewGuid();
            var start = DateTime.Now;
            var mask = new List<SPoint> { new SPoint(3000, 1500), new SPoint(6800, 1500), new SPoint(6800, 5000), new SPoint(3000, 5000) };
            var moveless = Detector(camera, new MovelessLiveDetector { Mask = mask, MovelessTime = 2 });
            Assert.True(AddLiveDetector(moveless));

            // The track stays at one point for all 91 frames.
            var still = FeedTrack(camera, 1, "human", start, Enumerable.Repeat((300, 200), 91).ToArray());
            var live = WaitLiveEvent(moveless.DetectorID).ResultList[0];
            // Stops and restarts meta storage before running the stored query.
            Assert.True(DllWrapper.StopMetaStorage() && DllWrapper.StartMetaStorage());
            var stored = ExecuteQuery(Detector(camera, new MovelessDetector { Mask = mask, MovelessTime = 2 }), start.AddSeconds(-1), start.AddSeconds(10)).ResultList;

            Assert.Equal(still, live.TargetID);
            Assert.Equal(still, Assert.Single(stored).TargetID);
            // The stored search places the event within 100 ms of the live one.
            Assert.InRange((stored[0].Timestamp - live.Timestamp).TotalMilliseconds, -100, 100);
        }

        [Fact]
        public void GetLiveDetectorsListsWhatWasAddedModifiedAndRemoved()
        {
            var camera = Guid.NewGuid();
            var line = Detector(camera, new LineLiveDetector { Lines = new List<SPoint> { new SPoint(0, 0), new SPoint(100, 100) } });
            var area = Detector(camera, new AreaLiveDetector { Mask = new List<SPoint> { new SPoint(0, 0), new SPoint(100, 0), new SPoint(0, 100) } });
            // A camera with no live detectors gives null, not an empty list.
            Assert.Null(GetLiveDetectors(camera));

            Assert.True(AddLiveDetector(line) && AddLiveDetector(area));
            area.ForbiddenAreaDirection = AreaDirection.ToOutside;
            // The new ForbiddenAreaDirection must reach the host through ModifyLiveDetector; the
            // listing below checks it did.
            Assert.True(ModifyLiveDetector(area));
            var listed = GetLiveDetectors(camera);
            // Compares both sides after ordering, since the listing order is not asserted.
            Assert.Equal(new[] { line.DetectorID, area.DetectorID }.OrderBy(d => d), listed.Select(d => d.DetectorID).OrderBy(d => d));
            Assert.Equal(AreaDirection.ToOutside, listed.OfType<AreaLiveDetector>().Single().ForbiddenAreaDirection);
            Assert.Equal(100, listed.OfType<LineLiveDetector>().Single().Lines[1].Y);

            Assert.True(RemoveLiveDetector(line));
            // After the removal, only the area detector is listed.
            Assert.Equal(new[] { area.DetectorID }, GetLiveDetectors(camera).Select(d => d.DetectorID));
        }

        /// <summary>
        /// The metadata of both cameras calls the walker a person. The tiny model sees a person in
        /// the red pictures and a car in the green ones, so only the detector that wants vehicles
        /// on the green camera gets its event.
        /// </summary>
        [Fact]
        public void AICheckedLiveEventsAreFilteredByTheDetectorsDescriptors()
        {
            TinyYoloModel.EnsureInAIModels();
            Guid red = Guid.NewGuid(), green = Guid.NewGuid();
            // Only the green camera is put in FrameColors, with pure green pixels; the red camera
            // keeps the red pictures.
            FrameColors[green] = new byte[] { 0, 255, 0 };
            // Both detectors use AIOVERRIDE and accept only vehicles; they differ only in camera.
            var onRed = Detector(red, new MotionLiveDetector { UseAI = AIMode.AIOVERRIDE, ObjectDescriptors = new List<DescriptorBase> { new DescriptorVehicle() } });
            var onGreen = Detector(green, new MotionLiveDetector { UseAI = AIMode.AIOVERRIDE, ObjectDescriptors = new List<DescriptorBase> { new DescriptorVehicle() } });
            Assert.True(AddLiveDetector(onRed) && AddLiveDetector(onGreen));

            FeedTrack(red, 1, "human", DateTime.Now, Line((100, 500), (900, 500), 21));
            // The AI tasks run one at a time in order, so the red one ends before the green one.
            Assert.True(WaitFor(() => ImageRequests.ContainsKey(red)));
            var walker = FeedTrack(green, 1, "human", DateTime.Now, Line((100, 500), (900, 500), 21));

            var evt = WaitLiveEvent(onGreen.DetectorID).ResultList.Single();
            // The event is marked AIValidated and carries the model's VEHICLE descriptor, not the
            // metadata's human.
            Assert.Equal((walker, true), (evt.TargetID, evt.AIValidated));
            Assert.Equal(ObjectType.VEHICLE, evt.Descriptors.Single().ObjectType);
            // Checked after the green event arrived, by which time the red task had ended.
            Assert.DoesNotContain(LiveEvents, e => e.DetectorID == onRed.DetectorID);
        }

        [Fact]
        public void ShutdownRemovesEveryCollector()
        {
            var camera = Guid.NewGuid();
            Assert.True(AddLiveDetector(Detector(camera, new MotionLiveDetector())));

            // Storage is stopped before ShutdownSmartSearch is called.
            Assert.True(DllWrapper.StopMetaStorage());
            Assert.True(DllWrapper.ShutdownSmartSearch());
            // Read before Start, which brings the host back for the other tests in the collection.
            var afterShutdown = GetLiveDetectors(camera);
            m_Host.Start();

            // The assertion comes after Start, so a failure still leaves the host running.
            Assert.Null(afterShutdown);
        }

        [Fact]
        public unsafe void GetDetectorDescriptorGivesTheCameraTypesDescriptors()
        {
            // Calls the native export with out pointers for a memory handle, the data and its
            // length. It copies the bytes into a managed RCData before freeing the handle, then
            // reads one DescriptorBase from each item.
            Func<ParserMetaType, List<DescriptorBase>> get = type =>
            {
                void* mem = null;
                byte* data = null;
                int length = 0;
                // The camera ID goes as the 16 bytes of Guid.ToByteArray, pinned for the call.
                fixed (byte* camera = Guid.NewGuid().ToByteArray())
                    Assert.True(DllWrapper.GetDetectorDescriptor(camera, (int)type, &mem, &data, &length));
                var rcData = new RCData();
                rcData.LoadFromBytes(new ReadOnlySpan<byte>(data, length).ToArray());
                Assert.True(DllWrapper.FreeMemObject(mem));
                return rcData.Items.Select(i => RCDataSerializer.DeSerializeRCData<DescriptorBase>(i.RcItem.asRCData)).ToList();
            };
            // Lists a descriptor's allowed vehicle-category values as integers.
            Func<DescriptorBase, List<int>> categories = d => BaseProperty.GetProperty<BaseProperty>(PropertyNames.VehicleCategory, d.Properties).AllowedProperties.Select(a => a.PropertyEnum).ToList();

            var hanwha = get(ParserMetaType.HANWHA);
            var ai = get(ParserMetaType.AI);

            Assert.Equal(new[] { ObjectType.HUMAN, ObjectType.VEHICLE, ObjectType.UNKNOWN }, hanwha.Select(d => d.ObjectType));
            // HANWHA offers five vehicle categories; the AI list starts with the same five and
            // adds three more.
            Assert.Equal(new[] { 0, 9, 5, 3, 4 }, categories(hanwha[1]));
            Assert.Equal(new[] { 0, 9, 5, 3, 4, 6, 7, 8 }, categories(ai[1]));
        }

        [Fact]
        public unsafe void DeleteStoredMetaDataRemovesTheDay()
        {
            var camera = Guid.NewGuid();
            var start = DateTime.Now;
            FeedTrack(camera, 1, "human", start, Line((100, 500), (900, 500), 11));
            Assert.True(DllWrapper.StopMetaStorage() && DllWrapper.StartMetaStorage());
            // Stored data lie under BasePath, then the camera ID, then the day as yyyy.MM.dd.
            var day = Path.Combine(m_Host.BasePath, camera.ToString(), start.ToString("yyyy.MM.dd"));
            Assert.True(Directory.Exists(day));

            fixed (byte* id = camera.ToByteArray())
                Assert.True(DllWrapper.DeleteStoredMetaData(id, 0, RCUTCTime.utcFromDate(start.AddDays(1))));

            Assert.False(Directory.Exists(day));
            // A query over the fed track's time then finds nothing.
            Assert.Empty(ExecuteQuery(Detector(camera, new MotionDetector()), start.AddSeconds(-1), start.AddSeconds(2)).ResultList);
        }

        [Fact]
        public void GetKeyImageTimeStampAsksTheHost()
        {
            var camera = Guid.NewGuid();
            // Truncates Now to whole milliseconds, so the expected key time compares exactly.
            var start = new DateTime(DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond);
            FeedTrack(camera, 1, "human", start, Line((100, 500), (900, 500), 3));

            Assert.True(DllWrapper.GetKeyImageTimeStamp(camera, start.AddMilliseconds(130), out var keyTime));
            // Asking at 130 ms returns 100 ms, not the requested time.
            Assert.Equal(start.AddMilliseconds(100), keyTime);
        }
    }
}
