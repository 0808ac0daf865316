// Stand-in for the AT188 UHF RFID reader, a device these machines lack. It serves the reader's
// framed ASCII protocol on the master side of a pseudo-terminal; the slave's path (PortName) is
// the port name that RfidReader.ConnectAsync receives. A SerialPort opens that path only with
// the modem lines' stand-in preloaded (stubs/with-serial-lines).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dratato.Rfid.Stubs
{
    /// <summary>
    /// Lecteur AT188 simulé : version, numéro de série, batterie, bouton de scan, mode continu,
    /// inventaire et banques mémoire des tags de son champ.
    /// </summary>
    public sealed class AT188Simulator : IDisposable
    {
        #region Protocol

        const byte Code = 0x55;
        const byte TagReadEvent = 0x01, MemoryReadEvent = 0x02;
        const byte StartInventoryRequest = 0xC0, StartWriteMemoryRequest = 0xC1, StartReadMemoryRequest = 0xC2, StopRequest = 0xF0;
        const byte StartedInventoryEvent = 0xE0, StartedWriteMemoryEvent = 0xE1, StartedReadMemoryEvent = 0xE2, StoppedEvent = 0xEF;
        const int MemoryOverrun = 3, MemoryLocked = 4;

        /// <summary>
        /// Sizes in bytes of the banks Reserved, EPC, TID and User, in the order of BankType.
        /// </summary>
        static readonly int[] _bankSizes = { 8, 16, 12, 64 };
        const int EpcBank = 1, TidBank = 2;

        #endregion

        #region Native

        const int O_RDWR = 0x2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc")] static extern int close(int fd);

        #endregion

        readonly int _master;
        readonly List<(string Code, byte[][] Banks)> _tags;
        readonly object _lock = new object();
        readonly Thread _thread;
        CancellationTokenSource _rounds;
        bool _isScanButtonEnabled = true;
        bool _isContinuousMode;
        volatile bool _disposed;

        /// <summary>
        /// Ouvre le pseudo-terminal et sert le protocole, avec les tags donnés (codes hexa) dans le champ.
        /// </summary>
        public AT188Simulator(params string[] tagCodes)
        {
            if (tagCodes == null)
                throw new ArgumentNullException(nameof(tagCodes));

            _tags = tagCodes.Select(code => (code, _bankSizes.Select(size => new byte[size]).ToArray())).ToList();
            foreach (var tag in _tags)
                Convert.FromHexString(tag.Code).CopyTo(tag.Banks[EpcBank], 0);

            _master = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new InvalidOperationException("Impossible d'ouvrir un pseudo-terminal (errno " + Marshal.GetLastPInvokeError() + ").");
            PortName = Marshal.PtrToStringAnsi(ptsname(_master));

            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        #region Properties

        public string PortName { get; }
        public string FirmwareVersion { get; set; } = "V1.0";
        public string SerialNumber { get; set; } = "188000001";
        /// <summary>
        /// Niveau de batterie de 0 à 4.
        /// </summary>
        public int BatteryLevel { get; set; } = 4;

        #endregion

        public void Dispose()
        {
            _disposed = true;
            _thread.Join();
            lock (_lock)
                _rounds?.Cancel();
            close(_master);
        }

        /// <summary>
        /// Reads requests until disposed. With nothing to read, or while the port is closed (an
        /// I/O error on the master side), it waits and reads again, so the port can be reopened.
        /// </summary>
        void Serve()
        {
            var buffer = new byte[256];
            var frame = new List<byte>();
            while (!_disposed)
            {
                var count = (int)read(_master, buffer, buffer.Length);
                if (count <= 0)
                {
                    Thread.Sleep(20);
                    continue;
                }
                for (var i = 0; i < count; i++)
                {
                    frame.Add(buffer[i]);
                    if (frame.Count >= 2 && frame[^2] == '\r' && frame[^1] == '\n')
                    {
                        Handle(frame.Take(frame.Count - 2).ToArray());
                        frame.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// A request is '~', code, sub-code and optional ASCII data; a reply uses the sub-code with
        /// its high bit set.
        /// </summary>
        void Handle(byte[] request)
        {
            if (request.Length < 3 || request[0] != '~' || request[1] != Code)
                return;

            var subCode = request[2];
            var data = Encoding.ASCII.GetString(request, 3, request.Length - 3);
            var reply = (byte)(subCode | 0x80);
            lock (_lock)
            {
                switch (subCode)
                {
                    case 0x00: Reply(reply, 0, FirmwareVersion); break;
                    case 0x20: Reply(reply, 0, SerialNumber); break;
                    case 0x26: Reply(reply, 0, BatteryLevel.ToString(CultureInfo.InvariantCulture)); break;
                    case 0x51: Reply(reply, 0, _isScanButtonEnabled ? "1" : "0"); break;
                    case 0x52: _isScanButtonEnabled = data == "1"; Reply(reply, 0, string.Empty); break;
                    case 0x53: Reply(reply, 0, _isContinuousMode ? "1" : "0"); break;
                    case 0x54: _isContinuousMode = data == "1"; Reply(reply, 0, string.Empty); break;
                    case StartInventoryRequest: StartInventory(); break;
                    case StartReadMemoryRequest: AccessMemory(StartedReadMemoryEvent, data.Split(',')); break;
                    case StartWriteMemoryRequest: AccessMemory(StartedWriteMemoryEvent, data.Split(',')); break;
                    case StopRequest: Stop(); break;
                }
            }
        }

        /// <summary>
        /// One round reads every tag of the field; in continuous mode rounds repeat until Stop.
        /// </summary>
        void StartInventory()
        {
            Reply(StartedInventoryEvent, 0, string.Empty);
            if (!_isContinuousMode)
            {
                ReadTags();
                Reply(StoppedEvent, 0, string.Empty);
                return;
            }

            _rounds?.Cancel();
            var rounds = _rounds = new CancellationTokenSource();
            Task.Run(async () =>
            {
                while (true)
                {
                    lock (_lock)
                    {
                        if (rounds.IsCancellationRequested)
                            return;
                        ReadTags();
                    }
                    await Task.Delay(300);
                }
            });
        }

        void ReadTags()
        {
            foreach (var tag in _tags)
                Send(TagReadEvent, tag.Code);
        }

        /// <summary>
        /// Reads or writes the first tag of the field: "bank,offset,count[,WORD...]", offset and
        /// count in 16-bit words (hex). With no tag in the field the reader keeps searching until
        /// a Stop request.
        /// </summary>
        void AccessMemory(byte startedEvent, string[] fields)
        {
            Reply(startedEvent, 0, string.Empty);
            if (_tags.Count == 0)
                return;

            var (code, banks) = _tags[0];
            var bank = int.Parse(fields[0], CultureInfo.InvariantCulture);
            var memory = banks[bank];
            var offset = Convert.ToInt32(fields[1], 16) * 2;
            var words = string.Empty;
            int error;
            if (startedEvent == StartedWriteMemoryEvent)
            {
                var bytes = Convert.FromHexString(string.Concat(fields.Skip(3)));
                error = bank == TidBank ? MemoryLocked : offset + bytes.Length > memory.Length ? MemoryOverrun : 0;
                if (error == 0)
                    bytes.CopyTo(memory, offset);
            }
            else
            {
                var length = Convert.ToInt32(fields[2], 16) * 2;
                error = offset + length > memory.Length ? MemoryOverrun : 0;
                if (error == 0)
                    words = string.Concat(Enumerable.Range(0, length / 2).Select(i => "," + Convert.ToHexString(memory, offset + i * 2, 2)));
            }
            Reply(MemoryReadEvent, error, fields[0] + "," + fields[1] + "," + code + words);
            Reply(StoppedEvent, 0, string.Empty);
        }

        void Stop()
        {
            _rounds?.Cancel();
            _rounds = null;
            Reply(StoppedEvent, 0, string.Empty);
        }

        void Reply(byte subCode, int errorCode, string data)
            => Send(subCode, errorCode.ToString("X4", CultureInfo.InvariantCulture) + data);

        /// <summary>
        /// '~', code, sub-code, payload, CR LF. The master side does not block: bytes the terminal
        /// cannot take are dropped.
        /// </summary>
        void Send(byte subCode, string payload)
        {
            var bytes = new byte[] { (byte)'~', Code, subCode }.Concat(Encoding.ASCII.GetBytes(payload + "\r\n")).ToArray();
            write(_master, bytes, bytes.Length);
        }
    }
}
