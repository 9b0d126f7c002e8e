/*
 * Tests of the DaltaDor.Utils helpers. MovingAverage is checked for its sample window and limits,
 * MutableBlockingCollection for ordering, timeouts and waking of blocked threads, and
 * LongTimeTaskScheduler for choosing between a task and its timeout by age. DebugFunctions is
 * checked for saving to and loading from a settings folder. A file round trip of an RCData record
 * with a raw item between ordinary items is checked as well.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DaltaDor.LogWriter;
using DaltaDor.RCData;
using DaltaDor.Utils;
using Xunit;

namespace Program.Tests.DaltaDor
{
    public class UtilsTests
    {
        public UtilsTests()
        {
            Logger.StartLogger(true);
        }

        [Fact]
        public void MovingAverageKeepsItsWindowAndThresholds()
        {
            // Traced: after 1, 2, 3, 4 the window of 3 holds 2, 3, 4 with average 3. The test
            // expects 0.5 to leave the window unchanged, so the average stays 3, Last is the
            // oldest sample 2 and First the newest 4.
            var average = new MovingAverage(3, 0, 1);
            average.AddSample(1);
            average.AddSample(2);
            average.AddSample(3);
            Assert.Equal(3, average.AddSample(4));
            Assert.Equal(3, average.AddSample(0.5));
            Assert.Equal(2, average.Last);
            Assert.Equal(4, average.First);

            // With 2 as second argument, the test expects Average to stay 0 after two samples of 5
            // and to become 5 only at the third.
            var counted = new MovingAverage(10, 2);
            counted.AddSample(5);
            counted.AddSample(5);
            Assert.Equal(0, counted.Average);
            counted.AddSample(5);
            Assert.Equal(5, counted.Average);
        }

        [Fact]
        public void MutableBlockingCollectionTakesInOrderAndCloses()
        {
            // Capacity is 2, which the later test relies on to block a third Add.
            var queue = new MutableBlockingCollection<string>(2);
            queue.Add("b");
            // AddFirst puts "a" ahead of the earlier "b", so Take returns "a" first.
            queue.AddFirst("a");
            Assert.Equal("a", queue.Take(10));
            Assert.Equal("b", queue.Take(10));
            // A Take on an empty queue returns null once its 10 ms timeout passes.
            Assert.Null(queue.Take(10));

            Exception thrown = null;
            var waiter = new Thread(() => { try { queue.Take(5000); } catch (Exception e) { thrown = e; } });
            waiter.Start();
            Thread.Sleep(300);
            // Close must wake a Take that is still waiting and make it throw
            // OperationCanceledException instead of returning.
            queue.Close();
            waiter.Join();
            Assert.IsType<OperationCanceledException>(thrown);
        }

        [Fact]
        public void MutableBlockingCollectionWakesABlockedAdderWhenItemsAreRemoved()
        {
            var queue = new MutableBlockingCollection<string>(2);
            queue.Add("a");
            queue.Add("b");
            // A background thread cannot keep the test process alive if the Add never returns.
            var adder = new Thread(() => queue.Add("c")) { IsBackground = true };
            adder.Start();
            Thread.Sleep(300);
            // Removing "a" frees one of the two slots, so the blocked Add of "c" must complete.
            queue.Remove("a");
            Assert.Equal("b", queue.Take(10));
            Assert.True(adder.Join(2000));

            queue.Add("d");
            adder = new Thread(() => queue.Add("e")) { IsBackground = true };
            adder.Start();
            Thread.Sleep(300);
            // RemoveAll must also wake a blocked adder. Afterwards only "e" is left, so Count is
            // 1.
            queue.RemoveAll();
            Assert.True(adder.Join(2000));
            Assert.Equal(1, queue.Count());
        }

        [Fact]
        public void LongTimeTaskSchedulerRunsATaskOrItsTimeout()
        {
            var scheduler = new LongTimeTaskScheduler("test");
            scheduler.Start();
            var ran = new ManualResetEventSlim();
            var timedOut = new ManualResetEventSlim();
            // Created just now, so the scheduler runs the long process and leaves the timeout task
            // alone.
            scheduler.AddTask(new TaskDescriptor { LongTimeProcess = new Task(ran.Set), TimeoutProcess = new Task(timedOut.Set), TaskCreatedTime = DateTime.Now });
            Assert.True(ran.Wait(5000));
            Assert.False(timedOut.IsSet);

            var late = new ManualResetEventSlim();
            var lateRan = new ManualResetEventSlim();
            // Created 20 seconds ago, so the test expects only the timeout task to run.
            scheduler.AddTask(new TaskDescriptor { LongTimeProcess = new Task(lateRan.Set), TimeoutProcess = new Task(late.Set), TaskCreatedTime = DateTime.Now.AddSeconds(-20) });
            Assert.True(late.Wait(5000));
            Assert.False(lateRan.IsSet);
            scheduler.Stop();
            Assert.False(scheduler.IsRunning());
        }

        [Fact]
        public void DebugFunctionsSavesAndLoadsItsSettingsFile()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // A path with no saved settings loads as null rather than as defaults.
            Assert.Null(DebugFunctions.Load(path));
            new DebugFunctions { EnableDebugLog = true, SaveMetaLiveAIImages = true, AIBenchamarkMilliSec = 40 }.Save(path);

            var loaded = DebugFunctions.Load(path);

            Assert.True(loaded.SaveMetaLiveAIImages);
            Assert.Equal(40, loaded.AIBenchamarkMilliSec);
            // Save writes MetaDebug.json inside the path as a folder, and malformed JSON there
            // must make Load return null.
            File.WriteAllText(Path.Combine(path, "MetaDebug.json"), "{ broken");
            Assert.Null(DebugFunctions.Load(path));
        }

        [Fact]
        public void RCDataWithARawItemSavedToAFileLoadsBackWithEveryItem()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var record = new RCData();
            record.WriteString("Name", "cam");
            record.WriteRawData("Raw", new byte[] { 1, 2, 3 });
            record.WriteInteger("Count", 7);
            // The two byte writers must agree, even with a raw item between ordinary items.
            Assert.Equal(record.SaveToBytes(), record.WriteToBytes());
            record.SaveToFile(path);

            var loaded = new RCData(path);
            File.Delete(path);

            Assert.Equal(3, loaded.GetCount());
            Assert.Equal("cam", loaded.ReadString("Name", null));
            Assert.Equal(new byte[] { 1, 2, 3 }, loaded.ReadRawData("Raw"));
            Assert.Equal(7, loaded.ReadInteger("Count", 0));
            // Reloading must reproduce the exact bytes, so item order and the raw item's layout
            // survive the file trip.
            Assert.Equal(record.SaveToBytes(), loaded.WriteToBytes());
        }
    }
}
