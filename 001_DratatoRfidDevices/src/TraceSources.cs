using System.Diagnostics;

namespace Dratato.Rfid.Devices
{
    /// <summary>
    /// Cette classe publie les différentes instances de traceur.
    /// </summary>
    public static partial class TraceSources
    {
        #region Properties

        #endregion
    }
}
