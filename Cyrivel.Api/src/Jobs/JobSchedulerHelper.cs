using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using System.Collections.Generic;
using System.Linq;

namespace Cyrivel.Api.Jobs
{
    /// <summary>
    /// Background jobs that the controllers start after a transaction is saved.
    /// </summary>
    public static class JobSchedulerHelper
    {
        /// <summary>
        /// Stock card (inventory summary) work.
        /// </summary>
        public static class StockCardJob
        {
            /// <summary>
            /// Refreshes the stock summaries that one batch of serial movements touched: the
            /// inventory transactions written under the batch code in that warehouse give each item
            /// with the bins it left and the bins it went to, and each such item and bin pair is
            /// summed again.
            /// </summary>
            public static void InitSummary(int warehouseId, string batchNo)
            {
                var logger = new LogHelper { Controller = "StockCardJob", Action = "InitSummary" };
                try
                {
                    var warehouse = StandardHelper.GetWarehouse(warehouseId);
                    if (warehouse == null || warehouse.a_entity == null || warehouse.a_entity.a_entity_group == null)
                        return;
                    int compId = warehouse.a_entity.a_entity_group.CompanyId;

                    using (var connection = new CyrivelDataEntities().Database.Connection)
                    {
                        var trans = connection.Query<a_item_tran>(
                            "select * from a_item_tran where TransactionId = @BatchNo and TransactionWarehouseId = @WarehouseId",
                            new { BatchNo = batchNo, WarehouseId = warehouseId }).ToList();
                        if (trans.Count == 0)
                            return;

                        var moves = trans.Where(x => x.OriginBinId.HasValue).Select(x => new { x.ItemMasterId, BinId = x.OriginBinId.Value })
                            .Concat(trans.Where(x => x.DestinationBinId.HasValue).Select(x => new { x.ItemMasterId, BinId = x.DestinationBinId.Value }))
                            .Distinct()
                            .ToList();
                        if (moves.Count == 0)
                            return;

                        var bins = connection.Query<a_bin, a_zone, a_bin>(
                            "select * from a_bin a inner join a_zone b on a.zoneid = b.zoneid where a.BinId in @BinIds",
                            (bin, zone) =>
                            {
                                bin.a_zone = zone;
                                return bin;
                            },
                            new { BinIds = moves.Select(x => x.BinId).Distinct() },
                            splitOn: "ZoneId").ToList();

                        var summaries = moves.Select(x => new SummaryModel
                        {
                            Bin = bins.FirstOrDefault(b => b.BinId == x.BinId),
                            ItemMasterId = x.ItemMasterId,
                        }).Where(x => x.Bin != null).ToList();

                        if (summaries.Count > 0)
                        {
                            Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSummary2(summaries, compId);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    logger.Log(0, "StockCardJob", LogHelper.GetExceptionMessage(ex));
                }
            }
        }
    }
}
