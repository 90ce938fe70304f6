using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Small text, date and hash utilities shared by the logics, the integrations and the login.
    /// </summary>
    public static class UtilitiesHelper
    {
        /// <summary>
        /// The one-way form in which a password is stored in a_user.Password and compared at login:
        /// the SHA-256 digest of its UTF-8 bytes as 64 upper-case hex characters.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(plainText ?? string.Empty));
                return Convert.ToHexString(digest);
            }
        }

        /// <summary>The MD5 digest of the UTF-8 text as 32 lower-case hex characters.</summary>
        public static string ComputeMD5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] digest = md5.ComputeHash(Encoding.UTF8.GetBytes(input ?? string.Empty));
                return Convert.ToHexString(digest).ToLowerInvariant();
            }
        }

        /// <summary>
        /// The date as the integer yyyyMMdd (14 Dec 2025 gives 20251214), the date form the ERP
        /// payloads carry.
        /// </summary>
        public static int EncodeToIntegerDate(this DateTime date)
        {
            return int.Parse(date.ToString("yyyyMMdd", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits a text into lines of at most maxLength characters, breaking between words; a
        /// single word longer than maxLength is cut. Null or empty text gives null.
        /// </summary>
        public static List<string> SplitTheSentenceAtWord(string sentence, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(sentence) || maxLength <= 0)
                return null;

            var lines = new List<string>();
            var current = new StringBuilder();
            foreach (string word in sentence.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string rest = word;
                while (rest.Length > maxLength)
                {
                    if (current.Length > 0)
                    {
                        lines.Add(current.ToString());
                        current.Clear();
                    }
                    lines.Add(rest.Substring(0, maxLength));
                    rest = rest.Substring(maxLength);
                }

                if (current.Length > 0 && current.Length + 1 + rest.Length > maxLength)
                {
                    lines.Add(current.ToString());
                    current.Clear();
                }
                if (current.Length > 0)
                    current.Append(' ');
                current.Append(rest);
            }
            if (current.Length > 0)
                lines.Add(current.ToString());
            return lines;
        }
    }
}
