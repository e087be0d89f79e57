/*
 * Checks that StringCipher returns the original text only for the matching passphrase, and that
 * input which is not base64 raises FormatException.
 */
using System;
using System.Security.Cryptography;
using Pelvetro.WebConnector.Infrastructure;
using Xunit;

namespace Pelvetro.WebConnector.Tests
{
    public class StringCipherTests
    {
        [Fact]
        public void TextComesBackOnlyWithTheSamePassphrase()
        {
            string cipher = StringCipher.Encrypt("company secret", "first phrase");

            Assert.Equal("company secret", StringCipher.Decrypt(cipher, "first phrase"));
            // Stays null if Decrypt throws CryptographicException, so the NotEqual check passes
            // whether a wrong passphrase throws or returns other text.
            string other = null;
            try
            {
                other = StringCipher.Decrypt(cipher, "second phrase");
            }
            catch (CryptographicException)
            {
            }
            Assert.NotEqual("company secret", other);
            Assert.Throws<FormatException>(() => StringCipher.Decrypt("not base64!", "first phrase"));
        }
    }
}
