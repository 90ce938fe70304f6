using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;

namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// Gives a fingerprint of an object's values, so two snapshots of the same record can be
    /// compared for changes: equal values give equal hashes.
    /// </summary>
    public static class HashFactory
    {
        /// <summary>
        /// SHA-256 of the object's JSON form, as lower-case hex.
        /// </summary>
        public static string GetHash(object value)
        {
            var json = JsonConvert.SerializeObject(value);
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(json));
                var sb = new StringBuilder(bytes.Length * 2);
                foreach (var b in bytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
