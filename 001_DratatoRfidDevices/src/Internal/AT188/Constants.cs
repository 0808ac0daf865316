/*
 * Sets the reader's response-queue age limit (30 s) and keep-alive interval (10 s).
 */
using System;

namespace Dratato.Rfid.Devices.Internal.AT188
{
    internal static class Constants
    {
        public static TimeSpan MaxResponsePacketAge { get; } = TimeSpan.FromSeconds(30);
        public static TimeSpan KeepAliveInterval { get; } = TimeSpan.FromSeconds(10);
    }
}
