// Files that import both Helpers namespaces mean the one implementation.
global using UtilitiesHelper = Cyrivel.Core.V2.Helpers.UtilitiesHelper;
using System;
using System.Collections.Generic;

namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// The utilities under their older namespace; each forwards to
    /// Cyrivel.Core.V2.Helpers.UtilitiesHelper.
    /// </summary>
    public static class UtilitiesHelper
    {
        public static string Encrypt(string plainText)
        {
            return V2.Helpers.UtilitiesHelper.Encrypt(plainText);
        }

        public static string ComputeMD5Hash(string input)
        {
            return V2.Helpers.UtilitiesHelper.ComputeMD5Hash(input);
        }

        public static int EncodeToIntegerDate(DateTime date)
        {
            return V2.Helpers.UtilitiesHelper.EncodeToIntegerDate(date);
        }

        public static List<string> SplitTheSentenceAtWord(string sentence, int maxLength)
        {
            return V2.Helpers.UtilitiesHelper.SplitTheSentenceAtWord(sentence, maxLength);
        }
    }
}
