/*
 * Frames one outgoing request as '~', the code byte, the sub-code byte, any data bytes and a
 * closing CR LF. ExpectedResponseCommand tells the sender which reply to wait for; when it is
 * null, the sender returns right after writing.
 */
using System.IO;
using System.Diagnostics.CodeAnalysis;

namespace Dratato.Rfid.Devices.Internal.AT188
{
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Falsely reported by VS 2012")]
    internal sealed class RequestPacket
    {
        public RequestPacket(Command command, Command? expectedResponseCommand, byte[] data)
        {
            Command = command;
            ExpectedResponseCommand = expectedResponseCommand;
            Data = data;
        }

        public Command Command { get; }
        public Command? ExpectedResponseCommand { get; }
        public byte[] Data { get; }

        public byte[] ToBytes()
        {
            using (var stream = new MemoryStream())
            {
                stream.WriteByte((byte)'~');
                stream.WriteByte(Command.Code);
                stream.WriteByte(Command.SubCode);
                // Null and empty data both give a bare 5-byte frame; the data "1" makes it 6
                // bytes.
                if (Data != null && Data.Length > 0)
                    stream.Write(Data, 0, Data.Length);
                stream.WriteByte((byte)'\r');
                stream.WriteByte((byte)'\n');

                return stream.ToArray();
            }
        }
    }
}
