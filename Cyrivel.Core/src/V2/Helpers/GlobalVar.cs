using System.Configuration;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>Values that the V2 logics read from the settings once, for every query.</summary>
    public static class GlobalVar
    {
        /// <summary>
        /// The command timeout (seconds) of the long receiving queries: the ConnectionTimeOut
        /// setting, or the provider's default when it is not set.
        /// </summary>
        public static int? connectionTimeOut = int.TryParse(ConfigurationManager.AppSettings["ConnectionTimeOut"], out int seconds) ? seconds : null;
    }
}
