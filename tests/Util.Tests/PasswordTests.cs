/*
 * Runs the PwdUtil program in the same process by loading its assembly and invoking its entry
 * point, capturing what it prints. Separately tests PasswordConverter's AES methods with a licence
 * key as the key and an empty IV.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using DotNetAgent.Util;
using Xunit;

namespace Util.Tests
{
    public class PasswordTests
    {
        private static string RunPwdUtil(params string[] args)
        {
            // Console.Out is put back in finally, so an exception from the program cannot leave
            // later output going to the StringWriter.
            TextWriter original = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assembly.Load("PwdUtil").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(original);
            }
            // Trim removes the trailing newline so that results compare with plain strings.
            return output.ToString().Trim();
        }

        [Fact]
        public void PwdUtilEncryptsDecryptsAppendsToFileAndReportsPlainText()
        {
            // With no switch the text is encrypted, the same as with /e. Both calls must give
            // equal output, so encryption is deterministic.
            string encrypted = RunPwdUtil("secret");
            Assert.NotEqual("secret", encrypted);
            Assert.Equal(encrypted, RunPwdUtil("/e", "secret"));
            Assert.Equal("secret", RunPwdUtil("/d", encrypted));

            string file = Path.GetTempFileName();
            // A third argument names a file, and the decrypted text is appended after a newline.
            // The temp file starts empty, so it ends up as a newline followed by secret.
            RunPwdUtil("-d", encrypted, file);
            Assert.Equal(Environment.NewLine + "secret", File.ReadAllText(file));
            File.Delete(file);

            // Decrypting text that is not Base64 prints the exception message instead of throwing
            // out of the entry point.
            Assert.StartsWith("The input is not a valid Base-64 string", RunPwdUtil("/d", "secret"));
            Assert.StartsWith("Usage: PwdUtil", RunPwdUtil("/?"));
        }

        [Fact]
        public void AesPasswordsUseAnyLengthKeyWithEmptyIVAndRejectPlainOrWrongKeyText()
        {
            string licenseKey = "a1b2c3-licence-key-of-odd-length";
            string encrypted = PasswordConverter.EncryptPasswordAES("proxy pässword", licenseKey, "");
            Assert.Equal("proxy pässword", PasswordConverter.DecryptPasswordAES(encrypted, licenseKey, ""));
            // A different key throws CryptographicException. Text that was never encrypted may
            // fail at another step, so any exception is accepted.
            Assert.Throws<CryptographicException>(() => PasswordConverter.DecryptPasswordAES(encrypted, "another key", ""));
            Assert.ThrowsAny<Exception>(() => PasswordConverter.DecryptPasswordAES("password", licenseKey, ""));
        }
    }
}
