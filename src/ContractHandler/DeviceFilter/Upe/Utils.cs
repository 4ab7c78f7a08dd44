/*
 * Byte and string helpers. Concat joins two arrays into a new one, BytesToHex writes two lowercase
 * hex digits per byte, and DecodeBase64 turns Base64 text into a string in the named encoding.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe
{
    class Utils
    {
        public static byte[] Concat([ReadOnlyArray] byte[] first, [ReadOnlyArray] byte[] second)
        {
            // Holds first's bytes followed by second's; null arguments throw.
            var retBytes = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, retBytes, 0, first.Length);
            Buffer.BlockCopy(second, 0, retBytes, first.Length, second.Length);
            return retBytes;
        }

        public static string BytesToHex(byte[] hash)
        {
            var sb = new StringBuilder();
            foreach (var b in hash)
            {
                // Example: bytes 0x0A and 0xFF give "0aff"; an empty array gives "".
                sb.Append($"{b:x2}");
            }

            return sb.ToString();
        }

        public static string DecodeBase64(string encodingName, string code)

        {
            string decodedString = "";
            // Only the encoding step is inside the try, so malformed Base64 throws FormatException
            // to the caller.
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(code);
            try
            {
                decodedString = System.Text.Encoding.GetEncoding(encodingName).GetString(encodedDataAsBytes);
            }
            catch
            {
                // If the encoding name is unknown or decoding fails, the Base64 input itself is
                // returned.
                decodedString = code;
            }

            return decodedString;
        }

    }
}
