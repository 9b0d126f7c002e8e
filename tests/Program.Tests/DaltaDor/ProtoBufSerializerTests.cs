/*
 * Tests ProtoBufSerializer against files in the temp folder, using a two-field contract type. Save
 * and Load round-trip a whole object. Each Append returns where its object lies, which lets
 * DeSerializeProtoBuf read that one object out of the loaded stream. The corruption test appends
 * stray bytes and expects loading to cut the file back to its good length.
 */
using System.IO;
using DaltaDor.LogWriter;
using DaltaDor.Proto;
using ProtoBuf;
using Xunit;

namespace Program.Tests.DaltaDor
{
    public class ProtoBufSerializerTests
    {
        [ProtoContract]
        public class Sample
        {
            [ProtoMember(1)] public int Number { get; set; }
            [ProtoMember(2)] public string Text { get; set; }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so the logger is started before every test.
        /// </summary>
        public ProtoBufSerializerTests()
        {
            Logger.StartLogger(true);
        }

        [Fact]
        public void StoresAppendsAndReadsBack()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            ProtoBufSerializer.SaveProtoBuf(new Sample { Number = 7, Text = "seven" }, path);
            Assert.Equal("seven", ProtoBufSerializer.LoadProtoBuf<Sample>(path).Text);

            // Each result's first two entries are the offset and length of the appended object, as
            // passed to DeSerializeProtoBuf below.
            var first = ProtoBufSerializer.AppendProtoBuf(new Sample { Number = 8 }, path);
            var second = ProtoBufSerializer.AppendProtoBuf(new Sample { Number = 9 }, path);
            var stream = ProtoBufSerializer.LoadStream(path);
            Assert.Equal(8, ProtoBufSerializer.DeSerializeProtoBuf<Sample>(stream, (int)first[0], (int)first[1]).Number);
            Assert.Equal(9, ProtoBufSerializer.DeSerializeProtoBuf<Sample>(stream, (int)second[0], (int)second[1]).Number);
            // A range running past the end of the stream yields null instead of throwing.
            Assert.Null(ProtoBufSerializer.DeSerializeProtoBuf<Sample>(stream, 0, (int)stream.Length + 1));
            Assert.Null(ProtoBufSerializer.LoadProtoBuf<Sample>(path + ".missing"));
        }

        [Fact]
        public void SpotsAndRepairsACorruptedFile()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            ProtoBufSerializer.SaveProtoBuf(new Sample { Number = 7, Text = "seven" }, path);
            Assert.False(ProtoBufSerializer.CheckProtoBufCorrupted(path, false));
            var whole = new FileInfo(path).Length;
            // Three extra bytes after a valid object must make the corruption check report true.
            using (var f = new FileStream(path, FileMode.Append))
                f.Write(new byte[] { 0x12, 0x7f, 0x41 });

            Assert.True(ProtoBufSerializer.CheckProtoBufCorrupted(path, false));
            var loaded = ProtoBufSerializer.LoadProtoBuf<Sample>(path);

            Assert.Equal(7, loaded.Number);
            Assert.Equal(whole, new FileInfo(path).Length);
            // While another handle holds the file with FileShare.None, loading cannot open it and
            // returns null.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.Null(ProtoBufSerializer.LoadProtoBuf<Sample>(path));
        }
    }
}
