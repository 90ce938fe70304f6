using Newtonsoft.Json;

namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// Gives a fingerprint of an object's values, so two snapshots of the same record can be
    /// compared for changes: equal values give equal hashes.
    /// </summary>
    public static class HashFactory
    {
        /// <summary>
        /// SHA-256 of the object's JSON form (UtilitiesHelper.Encrypt).
        /// </summary>
        public static string GetHash(object value)
        {
            return UtilitiesHelper.Encrypt(JsonConvert.SerializeObject(value));
        }
    }
}
