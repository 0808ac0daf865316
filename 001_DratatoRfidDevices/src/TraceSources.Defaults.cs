/*
 * Holds the shared trace source, whose levels always include activity tracing, even when the
 * default is Off.
 */
using System.Diagnostics;

namespace Dratato.Rfid.Devices
{
    partial class TraceSources
    {
        public static TraceSource Default { get; }
            = new TraceSource("Dratato.Rfid.Devices", DefaultSourceLevels | SourceLevels.ActivityTracing);
    }
}
