/*
 * Produces random decimal-digit strings for use as AES keys and IVs. It also offers two checks on
 * whether a string looks like AES.Encrypt output: a quick Base64 shape test, and a full trial
 * decryption.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DotNetAgent.Util
{
    public class CryptoUtility
    {
        public static string GenerateRandomString(int size)
        {
            StringBuilder builder = new StringBuilder(size);
            string chars = "0123456789";
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[1];
                for (int i = 0; i < size; i++)
                {
                    // Bytes 250–255 are drawn again so only 0–249 are kept, and each digit then
                    // comes from exactly 25 byte values. For example, byte 137 gives 137 % 10 = 7,
                    // so '7' is appended.
                    do
                    {
                        random.GetBytes(buffer);
                    }
                    while (buffer[0] >= 250);
                    builder.Append(chars[buffer[0] % chars.Length]);
                }
            }
            return builder.ToString();
        }
        /// <summary>
        /// 32 ASCII digits encode to 32 UTF-8 bytes, which is a 256-bit AES key. The 16 digits from
        /// GenerateRandomIV match the AES block size.
        /// </summary>
        public static string GenerateRandomSaltKey(int size = 32)
        {
            return GenerateRandomString(size);
        }

        public static string GenerateRandomIV(int size = 16)
        {
            return GenerateRandomString(size);
        }

        public static bool IsProbablyEncrypted(string input)
        {
            if (input.Length % 4 != 0)
            {
                return false;
            }
            else
            {
                // Empty input passes both tests and returns true. Null input throws.
                return input.All(c => char.IsLetterOrDigit(c) || c == '+' || c == '/' || c == '=');
            }
        }

        public static bool IsProbablyEncrypted(string input, string key, string iv, out string decryptedText)
        {
            decryptedText = string.Empty;
            try
            {
                decryptedText = AES.Decrypt(input, key, iv);
// Any exception from AES.Decrypt, already logged there, yields false and leaves decryptedText
// empty.
return !string.IsNullOrEmpty(decryptedText);
            }
            catch
            {
                return false;
            }
        }
    }
}
