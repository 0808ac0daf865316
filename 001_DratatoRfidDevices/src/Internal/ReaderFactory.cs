using Dratato.Rfid.Devices.Internal.AT188;
using System;

namespace Dratato.Rfid.Devices.Internal
{
    /// <summary>
    /// Cette classe crée des instances de lecteur RFID interne en fonction du type spécifié.
    /// </summary>
    internal static class ReaderFactory
    {
        #region Methods

        /// <summary>
        /// Crée une instance de lecteur RFID en fonction du type spécifié.
        /// </summary>
        /// <param name="type">Type de lecteur à créer.</param>
        /// <returns>Instance de lecteur RFID créée.</returns>
        public static IReader CreateReader(RfidReaderType type)
        {
            // Maps each public reader type to its internal implementation.
            switch (type)
            {
                case RfidReaderType.AT188:  return new AT188Reader();

                // Any type without a case, including undefined enum values, is rejected here.
                default:                    throw new NotSupportedException();
            }
        }

        #endregion
    }
}
