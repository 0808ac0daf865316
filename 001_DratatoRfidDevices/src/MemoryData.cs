using Dratato.Rfid.Devices.Internal.AT188;
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Dratato.Rfid.Devices
{
    /// <summary>
    /// Cette classe décrit les données d'une banque mémoire du lecteur RFID.
    /// </summary>
    public sealed class MemoryData
    {
        #region Constructors

        /// <summary>
        /// Initialise une nouvelle instance de la classe à l'aide des arguments spécifiés.
        /// </summary>
        /// <param name="errorCode">Code d'erreur éventuel.</param>
        /// <param name="tagCode">Code du transpondeur.</param>
        /// <param name="memoryBytes">Données de la banque mémoire</param>
        private MemoryData(int errorCode, string tagCode, byte[] memoryBytes)
        {
            // A tag code is required, so every instance can be tied to a transponder.
            if (string.IsNullOrEmpty(tagCode))
                throw new ArgumentNullException(nameof(tagCode));

            // An empty array is allowed; only null is rejected, which keeps MemoryHex and
            // MemoryString from ever getting null input.
            if (memoryBytes == null)
                throw new ArgumentNullException(nameof(memoryBytes));

            this.ErrorCode = errorCode;
            this.TagCode = tagCode;
            this.MemoryBytes = memoryBytes;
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

        /// <summary>
        /// Obtient les données de la banque mémoire.
        /// </summary>
        public byte[] MemoryBytes { get; }

        /// <summary>
        /// Obtient les données de la banque mémoire sous forme de chaine hexadécimale.
        /// </summary>
        public string MemoryHex => HexConverter.BytesToHex(this.MemoryBytes);

        /// <summary>
        /// Obtient les données de la banque mémoire sous forme de chaine de caractères.
        /// </summary>
        public string MemoryString => Encoding.ASCII.GetString(this.MemoryBytes)?.Trim('\0');

        #endregion

        #region Methods

        /// <summary>
        /// Analyse les données d'une réponse du lecteur RFID pour en déduire les informations pertinentes.
        /// </summary>
        /// <param name="responsePacket">Réponse du lecteur RFID.</param>
        /// <returns>Données lues sur la banque mémoire du transpondeur</returns>
        internal static MemoryData FromResponsePacket(ResponsePacket responsePacket)
        {
            if (responsePacket == null)
                throw new ArgumentNullException(nameof(responsePacket));

            // The payload is read as comma-separated ASCII fields. Field 2 holds the tag code and
            // fields from 3 onward hold hex data.
            var data = Encoding.ASCII.GetString(responsePacket.Data);
            if (string.IsNullOrEmpty(data))
                throw new InvalidOperationException("Impossible de charger les données mémoire à partir d'une chaine vide.");

            // A payload with fewer than three fields makes the index below throw
            // IndexOutOfRangeException.
            var splittedData = data.Split(',');
            var tagCode = splittedData[2];

            byte[] memoryBytes;
            using (var stream = new MemoryStream())
            {
                // Hex fields are concatenated in order into a single byte array. For example,
                // fields "0A0B" and "FF" give { 0x0A, 0x0B, 0xFF }.
                for (var index = 3; index < splittedData.Length; index++)
                {
                    var hex = splittedData[index];
                    // Fields shorter than one byte, such as empty ones produced by a trailing
                    // comma, are skipped.
                    if (hex.Length < 2)
                        continue;

                    for (var j = 0; j < hex.Length; j += 2)
                    {
                        // An odd-length field makes Substring throw on its last character.
                        var charValue = hex.Substring(j, 2);
                        var value = byte.Parse(charValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                        stream.WriteByte(value);
                    }
                }

                memoryBytes = stream.ToArray();
            }

            // The packet's error code is kept as-is. The caller decides whether a nonzero code is
            // a failure.
            return new MemoryData(responsePacket.ErrorCode, tagCode, memoryBytes);
        }

        #endregion
    }
}
