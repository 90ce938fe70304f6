/*
 * Looks up item units of measure by id; the single-id method rejects id 0 and delegates to the
 * batch query.
 */
using Cyrivel.Data.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Services
{
    public class ItemUomService
    {
        public async Task<a_item_uom> GetItemUomByIdAsync(int itemUomId)
        {
            // Id 0 is rejected here with ArgumentNullException rather than being queried.
            if (itemUomId == 0)
            {
                throw new ArgumentNullException(nameof(itemUomId), "Invalid item uom Id.");
            }

            var itemUomIds = new int[] { itemUomId };
            // Returns null when no row has the requested id.
            return (await GetItemUomListByIdsAsync(itemUomIds)).FirstOrDefault(s => s.ItemUomId == itemUomId);
        }

        public async Task<IList<a_item_uom>> GetItemUomListByIdsAsync(int[] itemUomIds)
        {
            if (itemUomIds.Length == 0)
            {
                throw new ArgumentException("Invalid item uom Ids", nameof(itemUomIds));
            }

            using var connection = new CyrivelDataEntities().Database.Connection;
            // An empty array is rejected above, so the IN list always has at least one id.
            return (await connection.QueryAsync<a_item_uom>("SELECT * FROM a_item_uom WHERE ItemUomId IN @Ids;", new { Ids = itemUomIds })).AsList();
        }
    }
}
