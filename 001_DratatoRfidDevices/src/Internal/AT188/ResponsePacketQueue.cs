/*
 * Routes response packets to waiters by command. Add files each packet in a blocking collection
 * keyed by its Command. TryTake and TakeFromAny block until a packet for the wanted command
 * arrives. A timer calls Cleanup every MaxResponsePacketAge; Cleanup drains each collection, puts
 * back the packets younger than that age and traces a warning naming the dropped ones. Dispose
 * first stops the timer and waits for any running cleanup, then disposes the collections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dratato.Rfid.Devices.Internal.AT188
{
    internal sealed class ResponsePacketQueue : IDisposable
    {
        /// <summary>
        /// One collection per command, made by whichever side asks first, so an early taker and a
        /// later Add meet in the same collection.
        /// </summary>
        private readonly ConcurrentDictionary<Command,
            ResponsePacketBlockingCollection> _blockingCollections
                = new ConcurrentDictionary<Command, ResponsePacketBlockingCollection>();

        private bool _blockingCollectionsDisposed;
        private Timer _cleanupTimer;

        public ResponsePacketQueue(TimeSpan maxResponsePacketAge)
        {
            MaxResponsePacketAge = maxResponsePacketAge;
            // The first cleanup runs one age period after construction, then once per period. A
            // packet added just after a pass is still younger than the age at the next pass, so it
            // may wait nearly twice the age before it is dropped.
            _cleanupTimer = new Timer(_ => Cleanup(), null, maxResponsePacketAge, maxResponsePacketAge);
        }

        public TimeSpan MaxResponsePacketAge { get; }

        #region Dispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Called with false from the finalizer it releases nothing; only an explicit Dispose stops
        /// the timer and disposes the collections.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_cleanupTimer != null)
                {
                    // Waits for a running or queued cleanup to end, so none reaches the collections
                    // disposed below.
                    using (var cleanupEnded = new ManualResetEvent(false))
                    {
                        // Dispose returns false if the timer was already disposed; the handle is
                        // then never signaled, and waiting on it would hang.
                        if (_cleanupTimer.Dispose(cleanupEnded))
                            cleanupEnded.WaitOne();
                    }
                    _cleanupTimer = null;
                }
                if (!_blockingCollectionsDisposed)
                {
                    foreach (var blockingCollection in _blockingCollections.Values)
                        blockingCollection.Dispose();
                    _blockingCollectionsDisposed = true;
                }
            }
        }

        ~ResponsePacketQueue()
        {
            Dispose(false);
        }

        #endregion

        private ResponsePacketBlockingCollection GetBlockingCollection(Command command)
            => _blockingCollections.GetOrAdd(command, _ => new ResponsePacketBlockingCollection());

        public void Add(ResponsePacket responsePacket)
        {
            if (responsePacket is null)
                throw new ArgumentNullException(nameof(responsePacket));
            // The time is set before the packet is visible, so a concurrent Cleanup never sees the
            // default time and takes the packet for a stale one.
            responsePacket.EnqueueTime = DateTime.Now;
            GetBlockingCollection(responsePacket.Command).Add(responsePacket);
        }

        /// <summary>
        /// The timeout is rounded to whole milliseconds with banker's rounding, so 1.5 ms becomes 2
        /// and 2.5 ms also becomes 2. Timeout.InfiniteTimeSpan becomes -1, which waits without
        /// limit. The call returns false on timeout and throws OperationCanceledException on
        /// cancellation.
        /// </summary>
        public bool TryTake(out ResponsePacket responsePacket, Command command,
            TimeSpan timeout, CancellationToken cancellationToken)
            => GetBlockingCollection(command).TryTake(out responsePacket, (int)Math.Round(timeout.TotalMilliseconds),
                cancellationToken);

        public ResponsePacket TakeFromAny(IEnumerable<Command> commands, CancellationToken cancellationToken)
        {
            if (commands is null)
                throw new ArgumentNullException(nameof(commands));
            // The collections are listed before blocking. An empty command list makes
            // BlockingCollection.TakeFromAny throw ArgumentException.
            var blockingCollections = commands.Select(c => GetBlockingCollection(c)).ToArray();
            ResponsePacket responsePacket;
            BlockingCollection<ResponsePacket>.TakeFromAny(blockingCollections, out responsePacket,
                cancellationToken);
            return responsePacket;
        }

        private void Cleanup()
        {
            var buffers = new List<ResponsePacket>();
            // A single instant is used for the whole pass, so every packet is judged against the
            // same time.
            var referenceTime = DateTime.Now;
            // The pass walks a snapshot of the collections, so one created during the pass is left
            // for the next pass.
            foreach (var blockingCollection in _blockingCollections.Values.ToArray())
            {
                var toRequeue = new List<ResponsePacket>();
                while (true)
                {
                    ResponsePacket responsePacket;
                    // A zero timeout ends the drain as soon as the collection is empty instead of
                    // waiting. While a collection is drained a taker may find it empty, and
                    // packets added meanwhile land ahead of the requeued ones.
                    if (!blockingCollection.TryTake(out responsePacket, TimeSpan.Zero))
                        break;
                    // With a 5 s age, a packet enqueued 4.9 s before the reference time is kept,
                    // and one enqueued 5 s before is dropped.
                    if (referenceTime.Subtract(responsePacket.EnqueueTime) < MaxResponsePacketAge)
                        toRequeue.Add(responsePacket);
                    else
                        buffers.Add(responsePacket);
                }
                foreach (var buffer in toRequeue)
                    blockingCollection.Add(buffer);
            }
            if (buffers.Count > 0)
            {
                var message = new System.Text.StringBuilder();
                message.Append($"{buffers.Count} paquet(s) de réponse nettoyé(s) :");
                foreach (var buffer in buffers)
                {
                    message.AppendLine();
                    message.Append(String.Format("[{0}]", buffer.Command));
                }
                // The warning goes through TraceSources.Default, which stays silent unless the
                // environment switch enables tracing.
                TraceSources.Default.TraceEvent(System.Diagnostics.TraceEventType.Warning,
                    0, message.ToString());
            }
        }
    }
}
