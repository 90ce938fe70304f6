/*
 * Reads a_item_master rows by id with Dapper, over the connection of a newly created
 * CyrivelDataEntities context. The single-id lookup goes through the list lookup.
 */
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.Standard;
using Polly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Transactions;

namespace Cyrivel.Core.Services
{
    public class ItemMasterService
    {
        public async Task<a_item_master> GetItemMasterByIdAsync(int itemMasterId)
        {
            // Only zero is rejected. Any other id is queried, and an id with no row returns null.
            if (itemMasterId == 0) throw new ArgumentNullException("itemMasterId", "Invalid item master Id.");

            return (await GetItemMasterListByIdsAsync(new int[] { itemMasterId })).FirstOrDefault(s => s.ItemMasterId == itemMasterId);
        }

        public async Task<IList<a_item_master>> GetItemMasterListByIdsAsync(int[] itemMasterIds)
        {
            // An empty array throws before any connection is opened.
            if (itemMasterIds.Length == 0) throw new ArgumentException("Invalid item master Ids", "itemMasterIds");

            // Only the context's connection is disposed; the CyrivelDataEntities instance itself
            // is never disposed.
            using (var conn = new Cyrivel.Data.Model.CyrivelDataEntities().Database.Connection)
            {
                // Dapper expands IN @Ids into one parameter per id. Duplicate ids still return
                // each matching row only once.
                var query = await conn.QueryAsync<a_item_master>(@"SELECT * FROM a_item_master WHERE ItemMasterId IN @Ids;", new { Ids = itemMasterIds });

                return query.AsList();
            }
        }

    }
}
