using System;

namespace Dratato.Rfid.Devices
{
    /// <summary>
    /// Informations d'événement lors de la lecture d'un transpondeur.
    /// </summary>
    public sealed class TagReadEventArgs : EventArgs
    {
        #region Constructors

        /// <summary>
        /// Initialise une nouvelle instance de la classe à l'aide des arguments spécifiés.
        /// </summary>
        /// <param name="tagData">Données projetées du transpondeur.</param>
        public TagReadEventArgs(TagData tagData)
        {
            // Handlers can use TagData without a null check, because null is rejected here.
            if (tagData == null)
                throw new ArgumentNullException(nameof(tagData));

            this.TagData = tagData;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Obtient les données projetées du transpondeur.
        /// </summary>
        public TagData TagData { get; }

        #endregion
    }
}
