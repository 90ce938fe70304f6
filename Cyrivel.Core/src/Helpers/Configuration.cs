/*
 * Holds two shared, writable static defaults: a flag set to true and a count of 20.
 */
using System.Web;

using System.Text.Json;
using System.Configuration;

namespace Cyrivel.Core.Helpers;
public class Configuration
{
    public Configuration()
    {
    }
    /// <summary>
    /// Not readonly, so any assignment changes it for every later reader.
    /// </summary>
    public static bool outputErrorStack = true;

    public static int RowPerPage = 20;
}
