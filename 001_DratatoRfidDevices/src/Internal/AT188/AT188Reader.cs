/*
 * Talks to an AT188 reader over a serial port. ConnectAsync opens the port and starts a background
 * pump. The Get, Set, Start and Stop methods each frame one request with RequestPacket and write
 * it to the port. Incoming bytes build up in a shared stream under a lock until a read ends on CR
 * LF; they are then split into packets and added to one shared queue. Methods that expect a reply
 * wait on that queue for their response command until Timeout. The pump takes only event commands
 * and raises the matching .NET events; Dispose cancels it and releases the port, queue and stream.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dratato.Rfid.Devices.Internal.AT188
{
    internal sealed class AT188Reader : IReader
    {
        #region Default interface implementation

        /// <summary>
        /// Limits how long SendRequestPacketAsync waits on the queue for a reply before throwing
        /// TimeoutException; it is checked separately for each request.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(3);

        #endregion

        /// <summary>
        /// These events are raised from the pump's pool thread, one after another, so handlers run
        /// away from the caller's context and a slow handler holds back every event behind it.
        /// </summary>
        public event EventHandler StartedInventory;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        protected void OnStartedInventory(EventArgs args)
        {
            StartedInventory?.Invoke(this, args);
        }

        public event EventHandler StartedReadMemory;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        protected void OnStartedReadMemory(EventArgs args)
        {
            StartedReadMemory?.Invoke(this, args);
        }

        public event EventHandler StartedWriteMemory;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        protected void OnStartedWriteMemory(EventArgs args)
        {
            StartedWriteMemory?.Invoke(this, args);
        }

        public event EventHandler<TagReadEventArgs> TagRead;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        protected void OnTagRead(TagReadEventArgs args)
        {
            TagRead?.Invoke(this, args);
        }

        public event EventHandler<MemoryReadEventArgs> MemoryRead;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        protected void OnMemoryRead(MemoryReadEventArgs args)
        {
            MemoryRead?.Invoke(this, args);
        }

        public event EventHandler Stopped;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        protected void OnStoppedScan(EventArgs args)
        {
            Stopped?.Invoke(this, args);
        }

        public AT188Reader()
        {
            KeepAliveInterval = Constants.KeepAliveInterval;
        }

        public TimeSpan KeepAliveInterval { get; }

        /// <summary>
        /// EventsPump removes only these commands from the queue; any other command, such as a
        /// reply to a request, stays there for SendRequestPacketAsync to take.
        /// </summary>
        static readonly Command[] _supportedEventCommands = new[] {
            Commands.StartedInventoryEvent,
            Commands.StartedReadMemoryEvent,
            Commands.StartedWriteMemoryEvent,
            Commands.TagReadEvent,
            Commands.MemoryReadEvent,
            Commands.StoppedEvent
        };

        /// <summary>
        /// Null until ConnectAsync and again after Dispose; most request methods test it to decide
        /// whether the reader is connected.
        /// </summary>
        SerialPort _serialPort;
        /// <summary>
        /// Created per connection; its token is passed both to the pump's TakeFromAny and to every
        /// reply wait, so cancelling it in Dispose reaches both.
        /// </summary>
        CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Shared inbox: the receive handler adds every parsed packet, request callers take their
        /// expected reply and the pump takes events; it is built with
        /// Constants.MaxResponsePacketAge (30 s).
        /// </summary>
        readonly ResponsePacketQueue _responsePackets = new ResponsePacketQueue(Constants.MaxResponsePacketAge);
        /// <summary>
        /// The queue field is readonly and cannot be nulled like the other fields, so this flag
        /// stops a second Dispose from disposing it again.
        /// </summary>
        bool _responsePacketsDisposed;

        /// <summary>
        /// Holds the bytes of a reply still missing its closing CR LF across DataReceived calls;
        /// ConnectAsync creates it before the port opens because the handler writes to it as soon
        /// as data arrives.
        /// </summary>
        MemoryStream _receiveStream;
        /// <summary>
        /// DataReceived handlers can overlap, so this lock makes them read and append to
        /// _receiveStream one at a time instead of interleaving.
        /// </summary>
        readonly object _receiveStreamLock = new object();

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly")]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly")]
        protected void Dispose(bool disposing)
        {
            // Doit avoir lieu à la fois pour Dispose et pour les finalizer.
            if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
                _cancellationTokenSource.Cancel();

            // Managed objects are released only on an explicit Dispose; the finalizer path stops
            // after cancelling the token.
            if (disposing)
            {
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }

                if (_serialPort != null)
                {
                    _serialPort.Dispose();
                    // Nulling the port makes later request calls report the reader as not
                    // connected.
                    _serialPort = null;
                }

                if (!_responsePacketsDisposed)
                {
                    _responsePackets.Dispose();
                    _responsePacketsDisposed = true;
                }

                if (_receiveStream != null)
                {
                    _receiveStream.Dispose();
                    _receiveStream = null;
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2216:DisposableTypesShouldDeclareFinalizer")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly")]
        ~AT188Reader()
        {
            Dispose(false);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings")]
        public async Task ConnectAsync(string portName)
        {
            // An empty name is rejected as well, though still with ArgumentNullException.
            if (string.IsNullOrEmpty(portName))
                throw new ArgumentNullException(nameof(portName));

            // Calling ConnectAsync again on a connected reader fails here instead of opening a
            // second port.
            if (_serialPort != null)
                throw new InvalidOperationException("Le lecteur AT188 est déjà connecté.");

            _cancellationTokenSource = new CancellationTokenSource();
            _receiveStream = new MemoryStream();

            // Opening runs on a pool thread, so a slow open does not hold the caller's thread.
            await Task.Run(() =>
            {
                _serialPort = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
                // The handlers are attached before Open, so data that arrives right after opening
                // still reaches them.
                _serialPort.DataReceived += SerialPort_DataReceived;
                _serialPort.PinChanged += SerialPort_PinChanged;
                _serialPort.ErrorReceived += SerialPort_ErrorReceived;
                _serialPort.DtrEnable = true;
                _serialPort.RtsEnable = true;
                _serialPort.Open();
            });

            // Not awaited: the pump is async void and keeps running in the background until
            // Dispose cancels the token, so ConnectAsync returns as soon as the port is open.
            EventsPump(_cancellationTokenSource.Token);
        }

        async Task<ResponsePacket> SendRequestPacketAsync(RequestPacket requestPacket)
        {
            if (requestPacket == null)
                throw new ArgumentNullException(nameof(requestPacket));

            string data = requestPacket.Data != null
                ? Encoding.ASCII.GetString(requestPacket.Data)
                : string.Empty;

            TraceSources.Default.TraceEvent(TraceEventType.Verbose, 0, "REQUEST  ==> [" + requestPacket.Command + "] (Data=" + data + ")");

            var bytes = requestPacket.ToBytes();
            await _serialPort.BaseStream.WriteAsync(bytes, 0, bytes.Length);

            // Start and stop requests return null as soon as the bytes are written; their outcome
            // comes back later through the pump's events.
            if (requestPacket.ExpectedResponseCommand == null)
                return null; // Pas besoin de la réponse.

            ResponsePacket responsePacket = null;
            // TryTake blocks, so it runs on a pool thread; it asks only for the expected response
            // command and leaves other packets for other waiters and for the pump.
            var gotResponsePacket = await Task.Run(() =>
            {
                return _responsePackets.TryTake(out responsePacket, requestPacket.ExpectedResponseCommand.Value, Timeout, _cancellationTokenSource.Token);
            });

            // False means no matching packet arrived within Timeout.
            if (!gotResponsePacket)
                throw new TimeoutException();

            return responsePacket;
        }

        async void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // A read cut short by Dispose closing the port is dropped quietly, and a buffer that
            // fails to parse is traced: an exception leaving this async void handler would end the
            // process.
            try
            {
                var completeBytes = await Task.Run<byte[]>(() =>
                {
                    lock (_receiveStreamLock)
                    {
                        // A fresh buffer of the port's full read-buffer size is used for each
                        // call; Read returns how many bytes actually arrived, and only that many
                        // are appended.
                        var bytes = new byte[_serialPort.ReadBufferSize];

                        var read = _serialPort.BaseStream.Read(bytes, 0, bytes.Length);

                        // The CR LF check below can leave the position one byte short of the end
                        // when the second-to-last byte is not '\r'; without this seek, the append
                        // would overwrite the last byte.
                        _receiveStream.Seek(0, SeekOrigin.End);
                        _receiveStream.Write(bytes, 0, read);

                        // A frame is handed on only when everything accumulated ends exactly in CR
                        // LF. A 4-byte read that ends mid-packet returns null; a following 3-byte
                        // read ending in CR LF returns all 7 bytes. Packets that arrive together
                        // reach FromBytes as one buffer.
                        if (_receiveStream.Length >= 2)
                        {
                            // Check if the last 2 bytes are the delimeter '\r\n'
                            _receiveStream.Seek(-2, SeekOrigin.End);
                            if (_receiveStream.ReadByte() == '\r' && _receiveStream.ReadByte() == '\n')
                            {
                                var allBytes = _receiveStream.ToArray();
                                // The stream is cleared only after copying, and only when it ended
                                // on CR LF, so no bytes of a later packet are discarded.
                                _receiveStream.SetLength(0);
                                return allBytes;
                            }
                        }

                        return null;
                    }
                });

                if (completeBytes != null)
                {
                    // Parsing runs outside the lock, so the next read can go ahead in the
                    // meantime.
                    await Task.Run(() =>
                    {
                        var packets = ResponsePacket.FromBytes(completeBytes);
                        foreach (var packet in packets)
                        {
                            string data = packet.Data != null
                                ? Encoding.ASCII.GetString(packet.Data)
                                : string.Empty;
                            TraceSources.Default.TraceEvent(TraceEventType.Verbose, 0,
                                string.Format("RESPONSE <== [{0}] (Error={1:X4}, Data={2})", packet.Command, packet.ErrorCode, data));
                            // Adding to the queue is what releases a request waiting in
                            // SendRequestPacketAsync, or the pump waiting in TakeFromAny.
                            _responsePackets.Add(packet);
                        }
                    });
                }
            }
            catch (Exception exception)
            {
                if (_serialPort != null)
                    TraceSources.Default.TraceEvent(TraceEventType.Error, 0, "Données reçues ignorées : " + exception.Message);
            }
        }

        /// <summary>
        /// Pin and error signals are only traced; they change no reader state.
        /// </summary>
        void SerialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            TraceSources.Default.TraceEvent(TraceEventType.Verbose, 0, "SerialPort_PinChanged " + e.EventType);
        }

        void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            TraceSources.Default.TraceEvent(TraceEventType.Verbose, 0, "SerialPort_ErrorReceived " + e.EventType);
        }

        /// <summary>
        /// Takes only event commands from the queue, so request replies stay for
        /// SendRequestPacketAsync. Cancellation ends the loop quietly; an event that cannot be parsed
        /// or handled is traced and skipped.
        /// </summary>
        async void EventsPump(CancellationToken cancellationToken)
        {
            await Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        // Blocks this pool thread until one of the six event commands is queued;
                        // events are handled one at a time, so a handler that blocks delays all
                        // later events.
                        var response = _responsePackets.TakeFromAny(_supportedEventCommands, cancellationToken);

                        // A packet that fails to parse, or a handler that throws, is traced and
                        // skipped, so the events that follow still arrive.
                        try
                        {
                            // A listed event command without a branch in this chain falls to the
                            // final else; its NotSupportedException is traced like any other
                            // failure.
                            if (response.Command == Commands.StartedInventoryEvent)
                                OnStartedInventory(EventArgs.Empty);
                            else if (response.Command == Commands.StartedReadMemoryEvent)
                                OnStartedReadMemory(EventArgs.Empty);
                            else if (response.Command == Commands.StartedWriteMemoryEvent)
                                OnStartedWriteMemory(EventArgs.Empty);
                            else if (response.Command == Commands.TagReadEvent)
                            {
                                var tag = TagData.FromResponsePacket(response);
                                OnTagRead(new TagReadEventArgs(tag));
                            }
                            else if (response.Command == Commands.MemoryReadEvent)
                            {
                                var memoryData = MemoryData.FromResponsePacket(response);
                                OnMemoryRead(new MemoryReadEventArgs(memoryData));
                            }
                            else if (response.Command == Commands.StoppedEvent)
                                OnStoppedScan(EventArgs.Empty);
                            else
                                throw new NotSupportedException();
                        }
                        catch (Exception exception)
                        {
                            TraceSources.Default.TraceEvent(TraceEventType.Error, 0,
                                "Événement [" + response.Command + "] ignoré : " + exception.Message);
                        }
                    }
                }
                catch (OperationCanceledException) { }
            });
        }

        public async Task<int> GetRemainingBatteryAsync()
        {
            if (_serialPort == null)
                throw new InvalidOperationException("Le lecteur AT188 n'est pas connecté.");

            var requestPacket = new RequestPacket(
                Commands.RemainingBatteryRequest,
                Commands.RemainingBatteryResponse,
                null);
            var responsePacket = await SendRequestPacketAsync(requestPacket);

            // The reply is an ASCII integer scaled by 25, so a reply of "3" gives 75; text that is
            // not a number makes int.Parse throw FormatException.
            return int.Parse(Encoding.ASCII.GetString(responsePacket.Data), CultureInfo.InvariantCulture) * 25;
        }

        public async Task<string> GetFirmwareVersionAsync()
        {
            if (_serialPort == null)
                throw new InvalidOperationException("Le lecteur AT188 n'est pas connecté.");

            var requestPacket = new RequestPacket(
                Commands.FirmwareVersionRequest,
                Commands.FirmwareVersionResponse,
                null);
            var responsePacket = await SendRequestPacketAsync(requestPacket);

            return Encoding.ASCII.GetString(responsePacket.Data);
        }

        public async Task<string> GetSerialNumberAsync()
        {
            if (_serialPort == null)
                throw new InvalidOperationException("Le lecteur AT188 n'est pas connecté.");

            var requestPacket = new RequestPacket(
                Commands.SerialNumberRequest,
                Commands.SerialNumberResponse,
                null);
            var responsePacket = await SendRequestPacketAsync(requestPacket);

            return Encoding.ASCII.GetString(responsePacket.Data);
        }

        public async Task<bool> GetIsScanButtonEnabledAsync()
        {
            if (_serialPort == null)
                throw new InvalidOperationException("Le lecteur AT188 n'est pas connecté.");

            var requestPacket = new RequestPacket(
                Commands.GetIsScanButtonEnabledRequest,
                Commands.GetIsScanButtonEnabledResponse,
                null);
            var responsePacket = await SendRequestPacketAsync(requestPacket);

            // Any positive integer reads as true, so "1" and "2" both give true and "0" gives
            // false.
            return int.Parse(Encoding.ASCII.GetString(responsePacket.Data), CultureInfo.InvariantCulture) > 0;
        }

        public async Task SetIsScanButtonEnabledAsync(bool value)
        {
            if (_serialPort == null)
                throw new InvalidOperationException("Le lecteur AT188 n'est pas connecté.");

            // The flag is sent as the single ASCII digit "1" or "0".
            var valueString = value ? "1" : "0";

            var data = Encoding.ASCII.GetBytes(valueString);

            var requestPacket = new RequestPacket(
                Commands.SetIsScanButtonEnabledRequest,
                Commands.SetIsScanButtonEnabledResponse,
                data);
            var responsePacket = await SendRequestPacketAsync(requestPacket);

            // The reply is awaited only for its error code; any nonzero code becomes an
            // InvalidOperationException, with the code shown as four hex digits.
            if (responsePacket.ErrorCode != 0)
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "La commande de définition du bouton de scan activé a échoué avec le code {0:X4}.", responsePacket.ErrorCode));
        }

        public async Task<bool> GetIsContinuousModeAsync()
        {
            if (_serialPort == null)
                throw new InvalidOperationException("Le lecteur AT188 n'est pas connecté.");

            var requestPacket = new RequestPacket(
                Commands.GetIsContinuousModeRequest,
                Commands.GetIsContinuousModeResponse,
                null);
            var responsePacket = await SendRequestPacketAsync(requestPacket);

            return int.Parse(Encoding.ASCII.GetString(responsePacket.Data), CultureInfo.InvariantCulture) > 0;
        }

        public async Task SetIsContinuousModeAsync(bool value)
        {
            if (_serialPort == null)
                throw new InvalidOperationException("Le lecteur AT188 n'est pas connecté.");

            var valueString = value ? "1" : "0";

            var data = Encoding.ASCII.GetBytes(valueString);

            var requestPacket = new RequestPacket(
                Commands.SetIsContinuousModeRequest,
                Commands.SetIsContinuousModeResponse,
                data);
            var responsePacket = await SendRequestPacketAsync(requestPacket);

            if (responsePacket.ErrorCode != 0)
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "La commande de définition du mode continu a échoué avec le code {0:X4}.", responsePacket.ErrorCode));
        }

        public async Task StartInventoryAsync()
        {
            if (_serialPort == null)
                throw new InvalidOperationException("Le lecteur AT188 n'est pas connecté.");

            var requestPacket = new RequestPacket(
                Commands.StartInventoryRequest,
                null,
                null);

            // No response command is expected, so this completes once the request is written;
            // results arrive through the pump's events.
            await SendRequestPacketAsync(requestPacket);
        }

        public async Task StartReadMemoryAsync(BankType bankType, int offset, int length)
        {
            if (_serialPort == null)
                throw new InvalidOperationException("Le lecteur AT188 n'est pas connecté.");

            // Offsets and lengths are given in bytes but sent as counts of two-byte words, which
            // is why both must be even.
            if (offset % 2 != 0)
                throw new ArgumentOutOfRangeException(nameof(offset), "Offset doit être un nombre pair.");

            if (length % 2 != 0)
                throw new ArgumentOutOfRangeException(nameof(length), "Length doit être un nombre pair.");

            // The payload is the bank, the word offset and the word count, the last two in
            // lowercase hex; bank value 1, offset 32 and length 40 give "1,10,14".
            var valueString = string.Format(
                CultureInfo.InvariantCulture,
                "{0},{1:x},{2:x}",
                (int)bankType,
                offset / 2,
                length / 2);

            var data = Encoding.ASCII.GetBytes(valueString);

            var requestPacket = new RequestPacket(
                Commands.StartReadMemoryRequest,
                null,
                data);

            // The data read comes back later through MemoryRead events, not from this call.
            await SendRequestPacketAsync(requestPacket);
        }

        public async Task StartWriteMemoryAsync(BankType bankType, int offset, byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            if (offset % 2 != 0)
                throw new ArgumentOutOfRangeException(nameof(offset), "Offset doit être un nombre pair.");

            string valueStr = HexConverter.BytesToHex(data);
            // The word count is the number of hex digits divided by four, rounded up; 3 bytes give
            // 6 digits and therefore 2 words.
            int length = (int)Math.Ceiling(valueStr.Length / (double)4);
            // The header holds the bank, the word offset and the word count in hex, in the same
            // layout as the read request's payload.
            String paramStr = String.Format("{0},{1:x},{2:x}", (int)bankType, offset / 2, length);
            valueStr = String.Format("{0:d"
                                     + string.Format("{0}", (length * 4))
                                     + "}", valueStr).Replace(" ", "");

            // An odd number of bytes is padded with trailing zeros to whole words, so "AABBCC"
            // becomes "AABBCC00" and each byte keeps its offset; each 4-digit group is then sent
            // as one comma-separated word.
            int remainder = valueStr.Length % 4;
            if (remainder != 0)
            {
                valueStr = valueStr.PadRight(valueStr.Length + (4 - remainder), '0');
            }
            // Each word is appended as ",XXXX"; with bank value 1, offset 2 and hex text AABBCC
            // the payload becomes "1,1,2,AABB,CC00". Empty data gives a word count of 0 and sends
            // only the header.
            for (int i = 0; i < length; i++)
            {
                paramStr = paramStr + "," + valueStr.Substring(i * 4, 4);
            }
            data = Encoding.ASCII.GetBytes(paramStr);
            var requestPacket = new RequestPacket(
               Commands.StartWriteMemoryRequest,
               null,
               data);

            // As with the other Start calls, nothing is awaited beyond the write.
            await SendRequestPacketAsync(requestPacket);
        }

        public async Task StopAsync()
        {
            if (_serialPort == null)
                throw new InvalidOperationException("Le lecteur AT188 n'est pas connecté.");

            // Completes once the request is written; any stop notice arrives through the Stopped
            // event.
            var requestPacket = new RequestPacket(
                Commands.StopRequest,
                null,
                null);

            await SendRequestPacketAsync(requestPacket);
        }
    }
}
