/*
 * Loads child rows for already-loaded item masters and attaches them to their collections. Each
 * method runs one query, groups the rows by ItemMasterId in memory, and assigns each group to the
 * matching item. The methods touch different properties and share no state, so their order does
 * not matter.
 */
using Cyrivel.Data.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Services
{
    public partial class AnalyticService
    {

        #region GlobalSync


        private static async Task PopulateItemUom(System.Data.Common.DbConnection connection, List<a_item_master> itemMasters)
        {
            // Fetches only active UOM rows for every item in one query, rather than one query per
            // item.
            var itemUomDict = (await connection.QueryAsync<a_item_uom>("SELECT * FROM a_item_uom WHERE IsActive"))
                .GroupBy(s => s.ItemMasterId)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var itemMaster in itemMasters)
            {
                // Items with no matching rows keep their existing collection; it is not cleared.
                if (itemUomDict.TryGetValue(itemMaster.ItemMasterId, out var value))
                {
                    itemMaster.a_item_uom = value;
                }
            }
        }

        private static async Task PopulateWarehouseSummary(System.Data.Common.DbConnection connection, List<a_item_master> itemMasters)
        {
            // The filter checks the parent item's IsActive, so summaries for all active items
            // load, even those outside itemMasters.
            var warehouseSummaryDict = (await connection.QueryAsync<a_warehouse_summary>("SELECT * FROM a_warehouse_summary WHERE ItemMasterId IN (SELECT ItemMasterId FROM a_item_master WHERE IsActive)"))
                .GroupBy(s => s.ItemMasterId)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var itemMaster in itemMasters)
            {
                if (warehouseSummaryDict.TryGetValue(itemMaster.ItemMasterId, out var value))
                {
                    itemMaster.a_warehouse_summary = value;
                }
            }
        }



        #endregion





    }
}
