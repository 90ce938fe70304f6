// Stand-in for the Z.Dapper.Plus package, written for this project: only what the project's code calls.
using System;
using System.Collections.Concurrent;

namespace Z.Dapper.Plus
{
    /// <summary>The process-wide mappings, and the licence values the program gives.</summary>
    public static class DapperPlusManager
    {
        internal static readonly ConcurrentDictionary<string, EntityMap> Mappings = new ConcurrentDictionary<string, EntityMap>();

        /// <summary>The licence name last given; kept only, nothing is checked or unlocked by it.</summary>
        public static string LicenseName { get; private set; }

        /// <summary>The licence key last given; kept only, nothing is checked or unlocked by it.</summary>
        public static string LicenseKey { get; private set; }

        public static void AddLicense(string licenseName, string licenseKey)
        {
            LicenseName = licenseName;
            LicenseKey = licenseKey;
        }

        /// <summary>The mapping of T; every call for the same T returns the same mapping.</summary>
        public static DapperPlusEntityMapper<T> Entity<T>()
        {
            return Entity<T>(null);
        }

        /// <summary>The mapping of T under a mapping name (null is the default mapping).</summary>
        public static DapperPlusEntityMapper<T> Entity<T>(string mapperKey)
        {
            return new DapperPlusEntityMapper<T>(Mappings.GetOrAdd(MapKey(typeof(T), mapperKey), _ => new EntityMap(typeof(T))));
        }

        internal static string MapKey(Type type, string mapperKey)
        {
            return type.FullName + "|" + (mapperKey ?? "");
        }
    }
}
