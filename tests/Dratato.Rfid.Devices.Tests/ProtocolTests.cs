/*
 * Checks the AT188 protocol rules that need no port: hex conversions, splitting a received buffer
 * into response packets, parsing memory-read payloads and printing commands. Frames are built by
 * hand in the wire shape '~', code, sub-code, ASCII rest, CR LF, and go straight to the parsers.
 */
using System;
using System.Linq;
using System.Text;
using Dratato.Rfid.Devices.Internal.AT188;
using Xunit;

namespace Dratato.Rfid.Devices.Tests
{
    /// <summary>
    /// Règles du protocole qui ne demandent pas de lecteur : conversions hexa et analyse des paquets.
    /// </summary>
    public class ProtocolTests
    {
        /// <summary>
        /// CR LF ends each frame, so several frames can be concatenated into one buffer.
        /// </summary>
        static byte[] Frame(Command command, string rest)
            => new byte[] { (byte)'~', command.Code, command.SubCode }.Concat(Encoding.ASCII.GetBytes(rest + "\r\n")).ToArray();

        /// <summary>
        /// Single() also asserts that the frame yields exactly one packet.
        /// </summary>
        static ResponsePacket Packet(Command command, string rest)
            => ResponsePacket.FromBytes(Frame(command, rest)).Single();

        [Fact]
        public void HexConverter_RoundTrips_BytesAndStrings()
        {
            Assert.Equal("0AFF", HexConverter.BytesToHex(new byte[] { 0x0A, 0xFF }));
            Assert.Equal(new byte[] { 0x0A, 0xFF }, HexConverter.HexToBytes("0aFF"));
            // Each character becomes its ASCII code: 'A' is 0x41 and 'B' is 0x42.
            Assert.Equal("4142", HexConverter.StringToHex("AB"));
            Assert.Equal("AB", HexConverter.HexToString("4142"));
        }

        [Fact]
        public void HexConverter_NullAndEmpty_GiveNullAndEmpty()
        {
            Assert.Null(HexConverter.BytesToHex(null));
            Assert.Null(HexConverter.HexToBytes(null));
            Assert.Equal(string.Empty, HexConverter.BytesToHex(new byte[0]));
            Assert.Empty(HexConverter.HexToBytes(string.Empty));
        }

        [Fact]
        public void HexConverter_RefusesOddLengthAndNonHexPairs()
        {
            // Three digits cannot form whole bytes. A non-hex pair fails in a different way, with
            // FormatException.
            Assert.Throws<InvalidOperationException>(() => HexConverter.HexToBytes("ABC"));
            Assert.Throws<FormatException>(() => HexConverter.HexToString("4G"));
        }

        [Fact]
        public void FromBytes_SplitsPacketsAndParsesTheErrorCode()
        {
            // After the sub-code, four hex characters are the error code. "0000V1.2" gives error 0
            // and data "V1.2", while "FFFB" alone gives an error with empty data.
            var bytes = Frame(Commands.FirmwareVersionResponse, "0000V1.2")
                .Concat(Frame(Commands.SetIsContinuousModeResponse, "FFFB")).ToArray();

            var packets = ResponsePacket.FromBytes(bytes).ToList();

            Assert.Equal(2, packets.Count);
            Assert.Equal(Commands.FirmwareVersionResponse, packets[0].Command);
            Assert.Equal(0, packets[0].ErrorCode);
            Assert.Equal("V1.2", Encoding.ASCII.GetString(packets[0].Data));
            Assert.Equal(Commands.SetIsContinuousModeResponse, packets[1].Command);
            Assert.Equal((int)AT188Error.ParameterError, packets[1].ErrorCode);
            Assert.Empty(packets[1].Data);
        }

        [Fact]
        public void FromBytes_TagReadEventKeepsItsFirstFourBytesAsData()
        {
            // A tag read event has no error field: "FFFB" stays in the data and ErrorCode is 0.
            var packet = Packet(Commands.TagReadEvent, "FFFB0102");

            Assert.Equal(0, packet.ErrorCode);
            Assert.Equal("FFFB0102", Encoding.ASCII.GetString(packet.Data));
        }

        [Fact]
        public void FromBytes_RefusesABufferNotStartingWithTilde()
        {
            // ToList enumerates every packet, so the throw happens inside the assertion even if
            // parsing is lazy.
            var bytes = Encoding.ASCII.GetBytes("#U\x80" + "0000\r\n");

            Assert.Throws<InvalidOperationException>(() => ResponsePacket.FromBytes(bytes).ToList());
        }

        [Fact]
        public void MemoryData_ReadsTagCodeAndConcatenatesHexFields()
        {
            // After error "0003", the fields are bank 3, offset 0, tag code E2001234, then data.
            // "4142" and "4300" give 41 42 43 00, while the one-digit "4" and the empty last field
            // add no bytes.
            var memoryData = MemoryData.FromResponsePacket(Packet(Commands.MemoryReadEvent, "00033,0,E2001234,4142,4,4300,"));

            Assert.Equal(3, memoryData.ErrorCode);
            Assert.Equal("E2001234", memoryData.TagCode);
            Assert.Equal(new byte[] { 0x41, 0x42, 0x43, 0x00 }, memoryData.MemoryBytes);
            Assert.Equal("41424300", memoryData.MemoryHex);
            Assert.Equal("ABC", memoryData.MemoryString);
        }

        [Fact]
        public void MemoryData_RefusesAnEmptyPayload()
        {
            Assert.Throws<InvalidOperationException>(() => MemoryData.FromResponsePacket(Packet(Commands.MemoryReadEvent, "0000")));
        }

        [Fact]
        public void Command_PrintsItsNameOrItsCodes()
        {
            // A named command prints its field name. Any other prints both codes in decimal, so
            // 0x12 and 0x34 give "18, 52".
            Assert.Equal(nameof(Commands.StopRequest), Commands.StopRequest.ToString());
            Assert.Equal("18, 52", new Command(0x12, 0x34).ToString());
        }
    }
}
