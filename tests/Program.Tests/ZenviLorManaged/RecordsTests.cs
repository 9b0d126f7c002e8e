/*
 * Round-trips the RCData records for query results and detectors through RCDataSerializer. It
 * checks that the fields, the concrete types and the descriptor properties all survive. Further
 * tests pin how MetaElement behaves as a set key. They also show how descriptor filters, after
 * their own trip through bytes, match by object type and allowed property values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaltaDor.LogWriter;
using DaltaDor.Meta.Descriptor;
using DaltaDor.Meta.Descriptor.HANWHA;
using DaltaDor.Meta.Descriptor.ObjectProperty;
using DaltaDor.RCData;
using Xunit;
using ZenviLorManaged.Calculator;
using ZenviLorManaged.Meta;

namespace Program.Tests.ZenviLorManaged
{
    /// <summary>
    /// The RCData records the host and SmartSearch exchange, and the descriptor filters of
    /// detectors; RCDataSerializer finds these types in ZenviLorManaged.dll beside DaltaDor.dll.
    /// </summary>
    public class RecordsTests
    {
        public RecordsTests()
        {
            // Starts the logger in each test instance before any serializer or descriptor code
            // runs.
            Logger.StartLogger(true);
        }

        /// <summary>
        /// Builds a human descriptor with one gender and any number of accessories. The accessory
        /// property is set to one AccessoryProperty per value, so an empty p_Accessories gives an
        /// empty list.
        /// </summary>
        private static DescriptorBase Person(Gender p_Gender, params AccessoryType[] p_Accessories)
        {
            var person = HANWHADescriptorCommon.CreateHumanDescriptor(true);
            BaseProperty.SetPropertyValue(PropertyNames.Gender, new GenderProperty(null, p_Gender), person.Properties);
            BaseProperty.SetPropertyValue(PropertyNames.Accesories, p_Accessories.Select(a => (BaseProperty)new AccessoryProperty(null, a)).ToList(), person.Properties);
            return person;
        }

        private static T RoundTrip<T>(T p_Record)
        {
            return RCDataSerializer.DeSerializeRCData<T>(RCDataSerializer.SerializeRCData(p_Record));
        }

        [Fact]
        public void QueryResultRoundTripsWithItsEventsAndDescriptors()
        {
            var result = new QueryResult
            {
                CameraID = Guid.NewGuid(),
                DetectorID = Guid.NewGuid(),
                ResultList = new List<DetectorResultElement>
                {
                    new DetectorResultElement
                    {
                        // A value near ulong.MaxValue shows the target ID keeps all 64 unsigned
                        // bits. The 250 ms in the timestamp shows that milliseconds survive.
                        TargetID = ulong.MaxValue - 5,
                        Timestamp = new DateTime(2024, 5, 1, 10, 0, 0, 250),
                        EventType = EventType.Restore,
                        AIValidated = true,
                        EventMeta = new MetaElement { Center = new SPoint(100, 200), Width = 30, Height = 60, MetaType = ObjectType.HUMAN, MovelessTime = 1500 },
                        Descriptors = new List<DescriptorBase> { new DescriptorUnknown("dog") { Likehood = 80 }, Person(Gender.FEMALE, AccessoryType.BAG) }
                    }
                }
            };

            var copy = RoundTrip(result);

            Assert.Equal((result.CameraID, result.DetectorID), (copy.CameraID, copy.DetectorID));
            var evt = copy.ResultList.Single();
            Assert.Equal((ulong.MaxValue - 5, new DateTime(2024, 5, 1, 10, 0, 0, 250), EventType.Restore, true), (evt.TargetID, evt.Timestamp, evt.EventType, evt.AIValidated));
            Assert.Equal((100, 200, 30, 60, ObjectType.HUMAN, 1500), (evt.EventMeta.Center.X, evt.EventMeta.Center.Y, evt.EventMeta.Width, evt.EventMeta.Height, evt.EventMeta.MetaType, evt.EventMeta.MovelessTime));
            // The first descriptor must come back as DescriptorUnknown, so a mixed list keeps each
            // element's own type.
            var unknown = Assert.IsType<DescriptorUnknown>(evt.Descriptors[0]);
            Assert.Equal(("dog", 80), (unknown.UnknownType, unknown.Likehood));
            // Compares the human descriptor through its GetInfo text, so its gender and accessory
            // properties count too.
            Assert.Equal(result.ResultList[0].Descriptors[1].GetInfo(), evt.Descriptors[1].GetInfo());
        }

        [Fact]
        public void DetectorRoundTripsAsItsOwnType()
        {
            var detector = new DirectionLiveDetector
            {
                CameraID = Guid.NewGuid(),
                DetectorID = Guid.NewGuid(),
                ViolationTimeSec = 2.5,
                UseAI = AIMode.BOTHANALYTICS,
                ObjectDescriptors = new List<DescriptorBase> { HANWHADescriptorCommon.CreateVehicleDescriptor() },
                Mask = new List<SPoint> { new SPoint(1, 2), new SPoint(3, 4), new SPoint(5, 6) },
                DirectionAngle = 45,
            };

            // Reads back through the base type BaseDetector and still yields a
            // DirectionLiveDetector with fields such as DirectionAngle.
            var copy = Assert.IsType<DirectionLiveDetector>(RCDataSerializer.DeSerializeRCData<BaseDetector>(RCDataSerializer.SerializeRCData(detector)));

            Assert.Equal((detector.CameraID, detector.DetectorID, 2.5, AIMode.BOTHANALYTICS, 45.0), (copy.CameraID, copy.DetectorID, copy.ViolationTimeSec, copy.UseAI, copy.DirectionAngle));
            // Mask points keep their order: the flattened x, y pairs must read 1 to 6.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, copy.Mask.SelectMany(p => new[] { p.X, p.Y }));
            Assert.Equal(detector.ObjectDescriptors[0].GetInfo(), copy.ObjectDescriptors.Single().GetInfo());
        }

        [Fact]
        public void MetaElementsAtOneCentreAreOneKey()
        {
            var set = new HashSet<MetaElement> { new MetaElement { Center = new SPoint(100, 200), TargetID = 1 } };

            // Same centre with a different TargetID: Add returns false, so TargetID takes no part
            // in the key.
            Assert.False(set.Add(new MetaElement { Center = new SPoint(100, 200), TargetID = 2 }));
            // Moving Y by one unit makes a new key.
            Assert.True(set.Add(new MetaElement { Center = new SPoint(100, 201), TargetID = 1 }));
        }

        [Fact]
        public void DescriptorFiltersMatchByTypeAndAllowedValues()
        {
            var women = new DescriptorHuman { Properties = { new GenderProperty(new List<Gender> { Gender.FEMALE }) { Name = PropertyNames.Gender } } };
            var bags = new DescriptorHuman { Properties = { new AccessoryPropertyList(new List<AccessoryType> { AccessoryType.BAG }) { Name = PropertyNames.Accesories } } };
            // Sends a filter through bytes the way a detector's descriptor list travels:
            // SerializeDataList, SaveToBytes, a fresh RCData, then back to a list.
            Func<DescriptorBase, List<DescriptorBase>> filter = d =>
            {
                var data = new RCData();
                data.LoadFromBytes(RCDataSerializer.SerializeDataList(new List<DescriptorBase> { d }).SaveToBytes());
                return RCDataSerializer.DeSerializeRCData<List<DescriptorBase>>(data);
            };
            var id = Guid.NewGuid();

            // A FEMALE filter accepts the female person and rejects the male one.
            Assert.True(Person(Gender.FEMALE).DescriptorsMatching(filter(women), id));
            Assert.False(Person(Gender.MALE).DescriptorsMatching(filter(women), id));
            // The BAG filter accepts a person who has BAG among other accessories and rejects one
            // without it.
            Assert.True(Person(Gender.MALE, AccessoryType.HAT, AccessoryType.BAG).DescriptorsMatching(filter(bags), id));
            Assert.False(Person(Gender.MALE, AccessoryType.HAT).DescriptorsMatching(filter(bags), id));
            // A vehicle does not match a human filter.
            Assert.False(HANWHADescriptorCommon.CreateVehicleDescriptor(true).DescriptorsMatching(filter(women), id));
            // An empty filter list matches any descriptor.
            Assert.True(Person(Gender.MALE).DescriptorsMatching(new List<DescriptorBase>(), id));
        }
    }
}
