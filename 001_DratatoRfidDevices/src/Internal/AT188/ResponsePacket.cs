/*
 * Splits a raw buffer from the reader into response packets, each framed as '~', a code byte, a
 * subcode byte, four ASCII bytes, then payload bytes up to a carriage return. Code and subcode
 * form the packet's Command. For tag-read events the four bytes are payload, so they open Data and
 * the error code is zero. For every other command they are parsed as a hexadecimal error code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using DllCommands = Dratato.Rfid.Devices.Internal.AT188.Commands;

namespace Dratato.Rfid.Devices.Internal.AT188
{
    internal sealed class ResponsePacket
    {
        private ResponsePacket(Command command, int errorCode, byte[] data)
        {
            Command = command;
            ErrorCode = errorCode;
            Data = data;
        }

        public Command Command { get; }
        public int ErrorCode { get; }
        public byte[] Data { get; }
        internal DateTime EnqueueTime { get; set; }

        /// <summary>
        /// Runs lazily: nothing is parsed and nothing is thrown until the result is enumerated.
        /// </summary>
        public static IEnumerable<ResponsePacket> FromBytes(byte[] bytes)
        {
            if (bytes is null)
                throw new ArgumentNullException(nameof(bytes));

            // A frame cut short makes bytes[++i] throw IndexOutOfRangeException. After each frame,
            // i moves past both the '\r' and the next byte, so frames must be one byte apart.
            for (var i = 0; i < bytes.Length; i++)
            {
                var packetStart = bytes[i];
                if (packetStart != (byte)'~')
                    throw new InvalidOperationException(
                        $"L'octet attendu à la position {i} était {(byte)'~'}. Trouvé : {packetStart}.");
                var code = bytes[++i];
                var subCode = bytes[++i];
                var errorCodeDataAsciiBytes = new byte[4];
                for (var j = 0; j < errorCodeDataAsciiBytes.Length; j++)
                    errorCodeDataAsciiBytes[j] = bytes[++i];
                // For example, ASCII "001A" gives error code 26. Non-hex text makes Int32.Parse
                // throw FormatException.
                var errorCode = (code == DllCommands.TagReadEvent.Code
                    && subCode == DllCommands.TagReadEvent.SubCode)
                        ? 0
                        : Int32.Parse(Encoding.ASCII.GetString(errorCodeDataAsciiBytes),
                            System.Globalization.NumberStyles.HexNumber,
                            System.Globalization.CultureInfo.InvariantCulture);
                using (var memory = new MemoryStream())
                {
                    if (code == DllCommands.TagReadEvent.Code && subCode == DllCommands.TagReadEvent.SubCode)
                    {
                        for (var j = 0; j < errorCodeDataAsciiBytes.Length; j++)
                            memory.WriteByte(errorCodeDataAsciiBytes[j]);
                    }
                    // The payload may be empty when '\r' follows the four bytes directly.
                    var nextByte = bytes[++i];
                    while (nextByte != (byte)'\r')
                    {
                        memory.WriteByte(nextByte);
                        nextByte = bytes[++i];
                    }
                    var data = memory.ToArray();
                    yield return new ResponsePacket(new Command(code, subCode), errorCode, data);
                }

                i++;
            }
        }
    }
}
