using System;
using System.Security.Cryptography;
using System.Text;

namespace DalmeRex.Services
{
    /// <summary>
    /// Checks the PIN and the security answer against the SHA-256 hashes kept in the settings.
    /// </summary>
    public class SecurityService
    {
        /// <summary>
        /// Lower-case hex SHA-256 of the UTF-8 text; HashedPinCode and HashedSecurityAnswer hold
        /// this form.
        /// </summary>
        public string HashString(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        /// <summary>
        /// An empty stored hash never matches.
        /// </summary>
        public bool VerifyPin(string pin, string storedHash)
        {
            return !string.IsNullOrEmpty(storedHash) && HashString(pin) == storedHash;
        }

        /// <summary>
        /// The answer is trimmed and lower-cased before hashing.
        /// </summary>
        public bool VerifyAnswer(string answer, string storedHash)
        {
            return VerifyPin(answer.Trim().ToLowerInvariant(), storedHash);
        }
    }
}
