/*
 * Gives response packets a named blocking collection type, with no added behavior.
 */
using System.Collections.Concurrent;

namespace Dratato.Rfid.Devices.Internal.AT188
{
    internal sealed class ResponsePacketBlockingCollection : BlockingCollection<ResponsePacket>
    { }
}
