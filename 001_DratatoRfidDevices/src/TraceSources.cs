using System.Diagnostics;

namespace Dratato.Rfid.Devices
{
    /// <summary>
    /// Cette classe publie les différentes instances de traceur.
    /// </summary>
    public static class TraceSources
    {
        #region Properties

        /// <summary>
        /// Shared trace source created once for the process. Listeners and levels for it come from
        /// configuration under this name.
        /// </summary>
        public static TraceSource Default { get; } = new TraceSource("TestRfid.Devices");

        #endregion
    }
}
