using System;

namespace Dratato.Rfid.Devices
{
    /// <summary>
    /// Informations d'événement lors de la lecture d'une banque mémoire.
    /// </summary>
    public sealed class MemoryReadEventArgs : EventArgs
    {
        #region Constructors

        /// <summary>
        /// Initialise une nouvelle instance de la classe à l'aide des arguments spécifiés.
        /// </summary>
        /// <param name="memoryData">Données projetées de la banque mémoire.</param>
        public MemoryReadEventArgs(MemoryData memoryData)
        {
            // Handlers can use MemoryData without a null check, because null is rejected here.
            if (memoryData == null)
                throw new ArgumentNullException(nameof(memoryData));

            this.MemoryData = memoryData;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Obtient les données projetées de la banque mémoire.
        /// </summary>
        public MemoryData MemoryData { get; }

        #endregion
    }
}
