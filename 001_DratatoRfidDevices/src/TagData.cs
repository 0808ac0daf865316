using Dratato.Rfid.Devices.Internal.AT188;
using System;
using System.Text;

namespace Dratato.Rfid.Devices
{
    /// <summary>
    /// Cette classes décrit les données d'un transpondeur référencé par le lecteur RFID.
    /// </summary>
    public sealed class TagData
    {
        #region Constructors

        /// <summary>
        /// Initialise une nouvelle instance de la classe à l'aide des arguments spécifiés.
        /// </summary>
        /// <param name="errorCode">Code d'erreur éventuel.</param>
        /// <param name="tagCode">Code du transpondeur.</param>
        public TagData(int errorCode, string tagCode)
        {
            // A null or empty tag code is rejected, so TagCode is never empty.
            if (string.IsNullOrEmpty(tagCode))
                throw new ArgumentNullException(nameof(tagCode));

            this.ErrorCode = errorCode;
            this.TagCode = tagCode;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Obtient le code d'erreur éventuel.
        /// </summary>
        public int ErrorCode { get; }

        /// <summary>
        /// Obtient le code du transpondeur.
        /// </summary>
        public string TagCode { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Builds a TagData from a device response packet.
        /// </summary>
        internal static TagData FromResponsePacket(ResponsePacket responsePacket)
        {
            if (responsePacket == null)
                throw new ArgumentNullException(nameof(responsePacket));

            // The whole payload is taken as the tag code, with no splitting. An empty payload
            // makes the constructor throw ArgumentNullException.
            var data = Encoding.ASCII.GetString(responsePacket.Data);

            // The error code is kept as-is. RfidReader counts only zero-code reads as distinct
            // tags.
            return new TagData(responsePacket.ErrorCode, data);
        }

        #endregion
    }
}
