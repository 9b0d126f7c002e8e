/*
 * Round-trip tests for RCDataSerializer lists and for single RCData records, including a record
 * whose saved bytes are cut short before loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaltaDor.LogWriter;
using DaltaDor.RCData;
using Xunit;

namespace Program.Tests.DaltaDor
{
    public class RCDataTests
    {
        public RCDataTests()
        {
            Logger.StartLogger(true);
        }

        [Fact]
        public void ListsOfStringsAndNestedListsRoundTrip()
        {
            var names = new List<string> { "cam", "door" };
            var rows = new List<List<int>> { new List<int> { 1, 2 }, new List<int> { 3 } };

            Assert.Equal(names, RCDataSerializer.DeSerializeRCData<List<string>>(RCDataSerializer.SerializeDataList(names)));
            // Nested lists must come back with their inner grouping, not flattened.
            Assert.Equal(rows, RCDataSerializer.DeSerializeRCData<List<List<int>>>(RCDataSerializer.SerializeDataList(rows)));
        }

        [Fact]
        public void ItemsGiveBackWhatWasStored()
        {
            var id = Guid.NewGuid();
            var record = new RCData();
            record.WriteGUIDBytes("Id", id.ToByteArray());
            // A GUID stored as bytes must read back as a Guid both through the item's object and
            // through ReadGUID.
            Assert.Equal(id, record.ReadRCDataItem("Id").RcItem.asObject);
            Assert.Equal(id, record.ReadGUID("Id"));

            // A record cut short inside its raw data keeps the bytes that were there, and writes
            // them again as they are.
            record = new RCData();
            record.WriteRawData("Raw", new byte[] { 1, 2, 3, 4, 5 });
            var bytes = record.SaveToBytes();
            var cut = new RCData();
            // Dropping the last three bytes leaves only the first three of the five raw bytes, {1,
            // 2, 3}.
            cut.LoadFromBytes(bytes.Take(bytes.Length - 3).ToArray());
            Assert.Equal(new byte[] { 1, 2, 3 }, cut.ReadRawData("Raw"));
            // Both writers must keep the shortened payload rather than pad or drop it.
            foreach (var written in new[] { cut.WriteToBytes(), cut.SaveToBytes() })
            {
                var again = new RCData();
                again.LoadFromBytes(written);
                Assert.Equal(new byte[] { 1, 2, 3 }, again.ReadRawData("Raw"));
            }
        }
    }
}
