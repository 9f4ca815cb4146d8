/*
 * Tests a generic ConcurrentQueue: first-in-first-out order with matching Count and IsEmpty, a
 * default result from Dequeue on an empty queue, and DequeueOrBlock, which waits on an empty
 * queue. Each blocking call goes through RunWithin, which caps it with a timeout. WatchEvents
 * supplies the item a waiting consumer needs: its Blocking handler starts a producer thread. The
 * event tests expect Blocking then Blocked when the consumer has to wait, and no event when an
 * item is already there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace almedor.Sync.Tests {

    /// <summary>
    /// Tests of ConcurrentQueue, compiled once against each part: 001_Sync.Tests and 002_Sync.Tests.
    /// </summary>
    public class ConcurrentQueueTests {
        /// <summary>
        /// This is a cap on each blocking call, not an expected duration; a working queue returns
        /// far sooner.
        /// </summary>
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Runs the action on a background thread and fails if it has not ended in time, so a broken queue cannot hang the run.
        /// </summary>
        static void RunWithin(ThreadStart action) {
            var thread = new Thread(action) { IsBackground = true };
            thread.Start();
            // Join returns false if the thread still runs after Timeout; as a background thread, a
            // stuck consumer cannot keep the test process alive.
            Assert.True(thread.Join(Timeout), "DequeueOrBlock did not return in time");
        }

        /// <summary>
        /// Records the queue's events in order. Each Blocking starts a producer that enqueues "job".
        /// </summary>
        static List<string> WatchEvents(ConcurrentQueue<string> queue) {
            // Handlers fill this list; the tests read it only after RunWithin has joined the
            // consumer thread.
            var events = new List<string>();
            queue.Blocking += (sender, e) => {
                events.Add("Blocking");
                // The enqueue runs on its own thread, so the handler returns at once and does not
                // hand over the item itself.
                new Thread(() => queue.Enqueue("job")).Start();
            };
            queue.Blocked += (sender, e) => events.Add("Blocked");
            return events;
        }

        [Fact]
        public void Dequeue_HandsItemsOverInOrder_AndCountFollows() {
            var queue = new ConcurrentQueue<string>();
            Assert.True(queue.IsEmpty);
            queue.Enqueue("first");
            queue.Enqueue("second");
            Assert.Equal(2, queue.Count);
            Assert.False(queue.IsEmpty);

            Assert.Equal("first", queue.Dequeue());
            Assert.Equal(1, queue.Count);
            Assert.Equal("second", queue.Dequeue());
            Assert.True(queue.IsEmpty);
        }

        [Fact]
        public void Dequeue_OnEmptyQueue_ReturnsDefault() {
            var queue = new ConcurrentQueue<string>();
            // With string as the item type the default is null, so an empty Dequeue returns null
            // instead of throwing.
            Assert.Null(queue.Dequeue());
            Assert.True(queue.IsEmpty);
        }

        [Fact]
        public void DequeueOrBlock_WithItemWaiting_ReturnsAtOnceWithoutEvents() {
            var queue = new ConcurrentQueue<string>();
            var events = WatchEvents(queue);
            queue.Enqueue("waiting");
            string taken = null;
            RunWithin(() => taken = queue.DequeueOrBlock());
            Assert.Equal("waiting", taken);
            Assert.Empty(events);
        }

        [Fact]
        public void DequeueOrBlock_OnEmptyQueue_BlocksUntilEnqueue() {
            var queue = new ConcurrentQueue<string>();
            var events = WatchEvents(queue);
            string taken = null;
            RunWithin(() => taken = queue.DequeueOrBlock());
            Assert.Equal("job", taken);
            Assert.Equal(new[] { "Blocking", "Blocked" }, events);
            Assert.True(queue.IsEmpty);
        }

        [Fact]
        public void RemovedHandlers_NoLongerFire() {
            var queue = new ConcurrentQueue<string>();
            int removedCalls = 0;
            EventHandler removed = (sender, e) => removedCalls++;
            queue.Blocking += removed;
            queue.Blocked += removed;
            // The watching handlers are added after the ones removed below, so removing those must
            // leave these in place; their producer is what lets DequeueOrBlock return.
            var events = WatchEvents(queue);
            queue.Blocking -= removed;
            queue.Blocked -= removed;
            RunWithin(() => queue.DequeueOrBlock());
            Assert.Equal(0, removedCalls);
            Assert.Equal(new[] { "Blocking", "Blocked" }, events);
        }

        [Fact]
        public void ConcurrentProducers_LoseNoItem() {
            const int producers = 4, perProducer = 10000;
            var queue = new ConcurrentQueue<int>();
            for (int p = 0; p < producers; p++) {
                // Producer p enqueues first to first+9999; for p = 2 that is 20000 to 29999, so
                // the four ranges cover 0 to 39999 without overlap.
                int first = p * perProducer;
                new Thread(() => { for (int i = 0; i < perProducer; i++) queue.Enqueue(first + i); }).Start();
            }
            var taken = new List<int>();
            // Exactly 40000 items are taken; if one is lost, the last call waits and the timeout
            // fails the test.
            RunWithin(() => { for (int i = 0; i < producers * perProducer; i++) taken.Add(queue.DequeueOrBlock()); });
            // Sorting removes the interleaving of producers, so this checks only that no item is
            // lost or duplicated.
            Assert.Equal(Enumerable.Range(0, producers * perProducer), taken.OrderBy(item => item));
            Assert.True(queue.IsEmpty);
        }
    }
}
