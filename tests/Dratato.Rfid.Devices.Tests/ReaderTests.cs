/*
 * Drives RfidReader end to end against AT188Simulator over a pseudo-terminal, with a fresh
 * simulator and reader in each test. The helpers subscribe to Stopped before starting an
 * operation, because the simulator sends Stopped right after its reply and a later subscription
 * could miss it. Every wait is bounded by Patience, so a missing event fails the test with a
 * timeout instead of hanging the run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dratato.Rfid.Stubs;
using Xunit;

namespace Dratato.Rfid.Devices.Tests
{
    /// <summary>
    /// Chaque travail de RfidReader, à travers AT188Reader et SerialPort, contre le lecteur simulé.
    /// </summary>
    public class ReaderTests
    {
        /// <summary>
        /// Each code is 24 hex digits, or 12 bytes, which fits the 16-byte EPC bank. The two codes
        /// differ only in their last two bytes.
        /// </summary>
        const string Tag1 = "E2003412AABBCCDD00112233";
        const string Tag2 = "E2003412AABBCCDD00114455";
        static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Events run one at a time and in order, as on the UI thread.
        /// </summary>
        static RfidReader NewReader() => new RfidReader(new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler);

        internal static async Task<RfidReader> ConnectAsync(AT188Simulator simulator)
        {
            var reader = NewReader();
            await reader.ConnectAsync(RfidReaderType.AT188, simulator.PortName);
            return reader;
        }

        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        /// the event handler on the exclusive scheduler. WaitAsync throws TimeoutException after
        /// Patience.
        /// </summary>
        static Task WhenStopped(RfidReader reader)
        {
            var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            reader.Stopped += (sender, e) => stopped.TrySetResult();
            return stopped.Task.WaitAsync(Patience);
        }

        /// <summary>
        /// Awaiting Stopped after the data arrives means each read ends with the reader back to
        /// idle before the test goes on.
        /// </summary>
        static async Task<MemoryData> ReadAsync(RfidReader reader, BankType bankType, int offset, int length)
        {
            var stopped = WhenStopped(reader);
            var memoryData = await reader.ReadMemoryAsync(bankType, offset, length, CancellationToken.None);
            await stopped;
            return memoryData;
        }

        [Fact]
        public async Task Connect_ReadsTheReaderIdentity()
        {
            // The simulator reports battery as a level from 0 to 4, and the reader turns it into a
            // percentage: level 3 reads as 75.
            using var simulator = new AT188Simulator(Tag1) { FirmwareVersion = "V2.5", SerialNumber = "SN42", BatteryLevel = 3 };
            using var reader = NewReader();
            var changed = new List<string>();
            reader.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            await reader.ConnectAsync(RfidReaderType.AT188, simulator.PortName);

            Assert.True(reader.IsConnected);
            Assert.Contains(nameof(RfidReader.IsConnected), changed);
            Assert.Equal(RfidReaderType.AT188, reader.ReaderType);
            Assert.Equal("SN42", reader.SerialNumber);
            Assert.Equal("V2.5", reader.FirmwareVersion);
            Assert.Equal(75, reader.RemainingBattery);
        }

        [Fact]
        public async Task Connect_RefusesAnEmptyPortAndASecondConnection_AndRollsBackAFailedAttempt()
        {
            using var simulator = new AT188Simulator(Tag1);
            using var reader = NewReader();

            // An empty port name counts as missing and gives ArgumentNullException.
            await Assert.ThrowsAsync<ArgumentNullException>(() => reader.ConnectAsync(RfidReaderType.AT188, string.Empty));
            // A path with no device fails. Afterwards the reader is still disconnected and can
            // connect below, so the failed attempt left nothing open.
            await Assert.ThrowsAnyAsync<Exception>(() => reader.ConnectAsync(RfidReaderType.AT188, "/dev/ttyDratatoAbsent"));
            Assert.False(reader.IsConnected);

            await reader.ConnectAsync(RfidReaderType.AT188, simulator.PortName);
            // A second connection is refused and leaves the first one in place.
            await Assert.ThrowsAsync<InvalidOperationException>(() => reader.ConnectAsync(RfidReaderType.AT188, simulator.PortName));
            Assert.True(reader.IsConnected);
        }

        [Fact]
        public async Task Disconnect_ClearsTheState_RefusesCallsWhileDisconnected_AndFreesThePort()
        {
            using var simulator = new AT188Simulator(Tag1);
            using var reader = await ConnectAsync(simulator);

            reader.Disconnect();

            Assert.False(reader.IsConnected);
            Assert.Equal(string.Empty, reader.SerialNumber);
            Assert.Equal(string.Empty, reader.FirmwareVersion);
            Assert.Equal(0, reader.RemainingBattery);
            Assert.Throws<InvalidOperationException>(() => reader.Disconnect());
            await Assert.ThrowsAsync<InvalidOperationException>(() => reader.StartInventoryAsync());
            await Assert.ThrowsAsync<InvalidOperationException>(() => reader.ReadMemoryAsync(BankType.User, 0, 2, CancellationToken.None));

            // Reconnecting to the same path works only if Disconnect released the port. The
            // simulator keeps serving through the close.
            await reader.ConnectAsync(RfidReaderType.AT188, simulator.PortName);
            Assert.Equal(simulator.SerialNumber, reader.SerialNumber);
        }

        [Fact]
        public async Task ScanButtonAndContinuousMode_ReadBackWhatWasSet()
        {
            using var simulator = new AT188Simulator(Tag1);
            using var reader = await ConnectAsync(simulator);

            // Setting the two flags to opposite values and then flipping them shows that each flag
            // is stored on its own and really written. The first pass matches the simulator's
            // defaults (scan button on, continuous off), and the second changes both.
            foreach (var value in new[] { true, false, true })
            {
                await reader.SetIsScanButtonEnabledAsync(value);
                await reader.SetIsContinuousModeAsync(!value);

                Assert.Equal(value, await reader.GetIsScanButtonEnabledAsync());
                Assert.Equal(!value, await reader.GetIsContinuousModeAsync());
            }
        }

        [Fact]
        public async Task Inventory_ReportsEachTagOnceAmongRepeatedReads_UntilStopped()
        {
            using var simulator = new AT188Simulator(Tag1, Tag2);
            using var reader = await ConnectAsync(simulator);
            // In continuous mode the simulator repeats a round every 300 ms until Stop.
            await reader.SetIsContinuousModeAsync(true);
            var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var threeRounds = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var distinctTags = new List<string>();
            var reads = 0;
            reader.StartedInventory += (sender, e) => started.TrySetResult();
            reader.DistinctTagRead += (sender, e) => distinctTags.Add(e.TagData.TagCode);
            // Each round reads two tags, so six TagRead events mean three full rounds. Handlers
            // run one at a time on the exclusive scheduler, so the plain counter and list need no
            // locking.
            reader.TagRead += (sender, e) => { if (++reads == 6) threeRounds.TrySetResult(); };

            await reader.StartInventoryAsync();
            await started.Task.WaitAsync(Patience);
            Assert.Equal(ReaderAction.Inventory, reader.CurrentAction);
            await Assert.ThrowsAsync<InvalidOperationException>(() => reader.StartInventoryAsync());
            await threeRounds.Task.WaitAsync(Patience);

            var stopped = WhenStopped(reader);
            await reader.StopAsync();
            await stopped;

            Assert.Equal(ReaderAction.None, reader.CurrentAction);
            // Across three rounds of Tag1 and Tag2, DistinctTagRead fired once per code, in the
            // order the codes were first read.
            Assert.Equal(new[] { Tag1, Tag2 }, distinctTags);
        }

        [Fact]
        public async Task ReadMemory_GivesTheEpc_RefusesBadRanges_AndRestoresContinuousMode()
        {
            using var simulator = new AT188Simulator(Tag1);
            using var reader = await ConnectAsync(simulator);
            await reader.SetIsContinuousModeAsync(true);

            // Length is in bytes: 12 bytes from offset 0 is the whole 24-digit code.
            var memoryData = await ReadAsync(reader, BankType.EPC, 0, 12);

            Assert.Equal(Tag1, memoryData.TagCode);
            Assert.Equal(Convert.FromHexString(Tag1), memoryData.MemoryBytes);
            Assert.True(await reader.GetIsContinuousModeAsync());

            var stopped = WhenStopped(reader);
            // Offset 8 plus 16 bytes ends at byte 24, past the 16-byte EPC bank. The simulator
            // therefore answers error 0003, which the message quotes, and the Stopped that follows
            // still arrives.
            var overrun = await Assert.ThrowsAsync<InvalidOperationException>(() => reader.ReadMemoryAsync(BankType.EPC, 8, 16, CancellationToken.None));
            Assert.Contains("\"0003\"", overrun.Message);
            await stopped;

            // Offset 1 falls inside a 16-bit word and is refused as out of range. No Stopped is
            // awaited for this call.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => reader.ReadMemoryAsync(BankType.EPC, 1, 2, CancellationToken.None));
            Assert.True(await reader.GetIsContinuousModeAsync());
        }

        [Fact]
        public async Task ReadMemory_WithNoTagInTheField_EndsWhenCancelled()
        {
            using var simulator = new AT188Simulator();
            using var reader = await ConnectAsync(simulator);
            var stopped = WhenStopped(reader);
            using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));

            // With no tag, the simulator announces the read and then stays silent, so only the
            // token ends the wait. Stopped comes only from the stop request that follows, and
            // afterwards CurrentAction is None.
            await Assert.ThrowsAsync<OperationCanceledException>(() => reader.ReadMemoryAsync(BankType.User, 0, 4, cancellation.Token));
            await stopped;

            Assert.Equal(ReaderAction.None, reader.CurrentAction);
        }

        [Fact]
        public async Task ReadMemory_WithAnUnreadableReply_EndsWhenCancelled_AndLaterEventsStillArrive()
        {
            // Un tag au code vide donne une réponse mémoire sans code de tag, que MemoryData refuse.
            using var simulator = new AT188Simulator(string.Empty);
            // The reply has an empty tag-code field, so the read never completes and only the
            // token ends it. The Stopped that the simulator sends right after that reply must
            // still reach the handler.
            using var reader = await ConnectAsync(simulator);
            var stopped = WhenStopped(reader);
            using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));

            await Assert.ThrowsAsync<OperationCanceledException>(() => reader.ReadMemoryAsync(BankType.User, 0, 4, cancellation.Token));
            await stopped;
        }

        [Fact]
        public async Task WriteMemory_TextReadsBack_TidIsLocked_AndNullIsRefused()
        {
            using var simulator = new AT188Simulator(Tag1);
            using var reader = await ConnectAsync(simulator);

            var stopped = WhenStopped(reader);
            // Four bytes at byte offset 4 cover two whole words of the User bank. The write
            // returns the code of the tag it reached.
            var written = await reader.WriteMemoryAsync(BankType.User, 4, Encoding.ASCII.GetBytes("RFID"), CancellationToken.None);
            await stopped;

            Assert.Equal(Tag1, written.TagCode);
            Assert.Equal("RFID", (await ReadAsync(reader, BankType.User, 4, 4)).MemoryString);

            stopped = WhenStopped(reader);
            // Three bytes at offset 8 end in the middle of a word. Reading the whole word back
            // gives T, A, G and a zero byte.
            await reader.WriteMemoryAsync(BankType.User, 8, Encoding.ASCII.GetBytes("TAG"), CancellationToken.None);
            await stopped;
            Assert.Equal(new byte[] { (byte)'T', (byte)'A', (byte)'G', 0 }, (await ReadAsync(reader, BankType.User, 8, 4)).MemoryBytes);

            stopped = WhenStopped(reader);
            // The simulator locks the TID bank and answers error 0004, which the message quotes.
            // Stopped still follows.
            var locked = await Assert.ThrowsAsync<InvalidOperationException>(() => reader.WriteMemoryAsync(BankType.TID, 0, new byte[2], CancellationToken.None));
            Assert.Contains("\"0004\"", locked.Message);
            await stopped;

            await Assert.ThrowsAsync<ArgumentNullException>(() => reader.WriteMemoryAsync(BankType.User, 0, null, CancellationToken.None));
        }

        [Fact]
        public async Task Tracing_ShowsTheTrafficOnlyWhenVerbose()
        {
            using var simulator = new AT188Simulator(Tag1);
            using var reader = await ConnectAsync(simulator);
            var listener = new LinesListener();
            // TraceSources.Default is shared by every test, so its level and listeners are
            // restored in finally.
            var level = TraceSources.Default.Switch.Level;
            TraceSources.Default.Listeners.Add(listener);
            try
            {
                // At All, each request and response is traced with its command name, error code
                // and data. At Information the same exchange leaves no line naming the command.
                TraceSources.Default.Switch.Level = SourceLevels.All;
                await reader.GetIsScanButtonEnabledAsync();
                Assert.Contains(listener.Lines, line => line.Contains("REQUEST  ==> [GetIsScanButtonEnabledRequest]"));
                Assert.Contains(listener.Lines, line => line.Contains("RESPONSE <== [GetIsScanButtonEnabledResponse] (Error=0000, Data=1)"));

                TraceSources.Default.Switch.Level = SourceLevels.Information;
                listener.Lines.Clear();
                await reader.GetIsScanButtonEnabledAsync();
                Assert.DoesNotContain(listener.Lines, line => line.Contains("GetIsScanButtonEnabled"));
            }
            finally
            {
                TraceSources.Default.Listeners.Remove(listener);
                TraceSources.Default.Switch.Level = level;
            }
        }

        /// <summary>
        /// The queue is concurrent because traces may be written from threads other than the
        /// test's. Write and WriteLine each add an entry, which is why the checks look for
        /// substrings.
        /// </summary>
        sealed class LinesListener : TraceListener
        {
            public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();
            public override void Write(string message) => Lines.Enqueue(message);
            public override void WriteLine(string message) => Lines.Enqueue(message);
        }
    }

    /// <summary>
    /// A part, pour courir en parallèle des autres : le maintien attend un intervalle de 10 s.
    /// </summary>
    public class KeepAliveTests
    {
        [Fact]
        public async Task KeepAlive_BringsTheNewBatteryLevel()
        {
            // Not under using, because the test disposes it midway so the reader gets no more
            // answers.
            var simulator = new AT188Simulator();
            using var reader = await ReaderTests.ConnectAsync(simulator);
            var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            reader.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(RfidReader.RemainingBattery))
                    changed.TrySetResult();
            };

            // The next keep-alive reads the new level, and the RemainingBattery change releases
            // the wait. Level 1 gives 25.
            simulator.BatteryLevel = 1;
            await changed.Task.WaitAsync(TimeSpan.FromSeconds(15));

            Assert.Equal(25, reader.RemainingBattery);

            // Le lecteur ne répond plus : le maintien suivant échoue sans faire tomber le processus.
            simulator.Dispose();
            // Twelve seconds outlasts the keep-alive interval, so at least one keep-alive has gone
            // unanswered, yet the reader still reports itself connected.
            await Task.Delay(TimeSpan.FromSeconds(12));
            Assert.True(reader.IsConnected);
        }
    }
}
