// Stand-in for the LicenseManager licence library, written for this project: only what the project's code
// calls. It always refuses: it reads no licence key and makes none, so every licence check fails.
using System;

namespace LicenseManager
{
    public static class HelperLicensing
    {
        /// <summary>Reads no licence: returns null, which the licence checks treat as no valid licence.</summary>
        public static string Decrypt(string licenseKey)
        {
            return null;
        }

        /// <summary>Reads no licence: throws, which the callers report as a failed request.</summary>
        public static string DecryptTool(string licenseKey)
        {
            throw new InvalidOperationException("No licence can be read: licences are not supported in this build.");
        }

        /// <summary>Makes no licence key: returns an empty string, which the callers report as a failed encryption.</summary>
        public static string EncryptTool(string licenseText)
        {
            return string.Empty;
        }

        /// <summary>Gives no machine address to bind a licence to: returns an empty string.</summary>
        public static string GetMacAddress()
        {
            return string.Empty;
        }
    }
}
