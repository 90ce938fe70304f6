using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;

namespace Cyrivel.Core.V2.Logics.Common
{
    /// <summary>
    /// Look-ups and checks shared by the V2 logics.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// The active adjustment type with the given code (for example "SA" for a stock
        /// adjustment), or null when there is none.
        /// </summary>
        public static async Task<a_adjustment_type> GetAdjustmentType(DbConnection connection, string code)
        {
            const string query = "SELECT * FROM a_adjustment_type WHERE Code = @Code AND IsActive LIMIT 1";
            return await connection.QueryFirstOrDefaultAsync<a_adjustment_type>(query, new { Code = code }).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks that the posted serial is a registered item serial; throws when it is not, so
        /// the caller's whole batch stops before anything is written.
        /// </summary>
        public static void ValidateItemSerial(IEnumerable<jsonItemSerial> itemSerials, JsonItemSerial serial)
        {
            if (!itemSerials.Any(x => x.ItemSerialId == serial.ItemSerialId))
            {
                throw new InvalidOperationException($"Serial {serial.Serial} (id {serial.ItemSerialId}) does not exist");
            }
        }
    }
}
