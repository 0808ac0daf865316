using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Dratato.Rfid.Devices
{
    /// <summary>
    /// Cette classe convertit des données binaires en chaines hexa et inversement.
    /// </summary>
    public static class HexConverter
    {
        #region Methods

        /// <summary>
        /// Interprète un tableau d'octets en une chaine hexadécimale de caractères ASCII.
        /// </summary>
        /// <param name="bytes">Tableau d'octets à convertir.</param>
        /// <returns>Chaine hexadécimale.</returns>
        public static string BytesToHex(byte[] bytes)
        {
            // A null array gives null rather than an exception, so callers can pass possibly
            // missing data straight through.
            if (bytes == null)
                return null;

            // An empty array gives an empty string, which is never null.
            if (bytes.Length == 0)
                return string.Empty;

            var builder = new StringBuilder();
            for (var index = 0; index < bytes.Length; index++)
            {
                // "X2" always gives two uppercase digits per byte, so the output is exactly twice
                // the array length. For example, { 0x0A, 0xFF } becomes "0AFF".
                builder.Append(bytes[index].ToString("X2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Interprète une chaines de caractères hexa ASCII en un tableau d'octets équivalents.
        /// </summary>
        /// <param name="hex">Chaine hexadécimale à convertir.</param>
        /// <returns>Tableau d'octets.</returns>
        public static byte[] HexToBytes(string hex)
        {
            // A null string gives a null array, matching BytesToHex, which maps null to null.
            if (hex == null)
                return null;

            if (hex.Length == 0)
                return new byte[0];

            // Each byte needs exactly two characters, so an odd length cannot be split into pairs
            // and is rejected before any parsing starts.
            if (hex.Length % 2 != 0)
                throw new InvalidOperationException("La longueur de la chaine hexa doit être paire.");

            using (var stream = new MemoryStream())
            {
                for (var index = 0; index < hex.Length; index += 2)
                {
                    // Takes the pair at the current index. For example, "0AFF" yields "0A" and
                    // then "FF".
                    var charValue = hex.Substring(index, 2);
                    // The invariant culture keeps parsing independent of the thread culture. Both
                    // upper and lower case digits are accepted, and a non-hex pair throws
                    // FormatException.
                    var value = byte.Parse(charValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    stream.WriteByte(value);
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Convertit une chaine de caractère en une chaine hexadécimale.
        /// </summary>
        /// <param name="value">Chaine de caractères.</param>
        /// <returns>Chaine hexadécimale.</returns>
        public static string StringToHex(string value)
        {
            // ASCII encoding maps each character outside 0-127 to '?', so this round-trips only
            // for plain ASCII text. For example, "AB" becomes "4142".
            var bytes = Encoding.ASCII.GetBytes(value);
            var hex = BytesToHex(bytes);
            return hex;
        }

        /// <summary>
        /// Convertit une chaine hexadécimale en une chaine de caractère.
        /// </summary>
        /// <param name="hex">Chaine hexadécimale.</param>
        /// <returns>Chaine de caractères.</returns>
        public static string HexToString(string hex)
        {
            // An odd length or a non-hex pair throws here before any decoding is done.
            var bytes = HexToBytes(hex);
            // Bytes above 0x7F decode to '?' under ASCII.
            var value = Encoding.ASCII.GetString(bytes);
            return value;
        }

        #endregion
    }
}
