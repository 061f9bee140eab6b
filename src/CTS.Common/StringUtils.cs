using System.Linq;

namespace CTS.Common
{
    public static class StringUtils
    {
        /// <summary>Length of the key form the database stores UPCs in: zero-padded digits.</summary>
        public const int UpcKeyLength = 13;

        /// <summary>
        /// A UPC for display, without its leading zeros; text that is not a UPC comes back unchanged.
        /// </summary>
        public static string FormatUpc(string upc)
        {
            if (string.IsNullOrEmpty(upc) || !upc.All(char.IsAsciiDigit)) return upc;
            var trimmed = upc.TrimStart('0');
            return trimmed.Length == 0 ? "0" : trimmed;
        }

        /// <summary>
        /// A UPC number without its leading zeros (a link code) back to the key form of the database.
        /// </summary>
        public static string ExpandUpc(string upc)
        {
            return upc.PadLeft(UpcKeyLength, '0');
        }
    }
}
