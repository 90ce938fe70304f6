/*
 * Declares the state objects that the receiving steps share, along with several of those steps.
 * ReceivingRequestContext holds the caller's input and the connection. ReceivingCacheContext
 * carries that request plus the data loaded and built along the way, and the helpers read and fill
 * its fields. LoadActiveReceivedSerials fills result, and UpdateReceivingSummaryAsync turns
 * dapper_item_serial into transactions, bin summaries and log lines and writes them in that order.
 * TrackMergedReceivingSerial is the merge callback that collects receiving serial ids, and
 * MarkItemMastersTrackByRfidAsync flags item masters.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using Cyrivel.Sync;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Input of one receiving request; every query the steps run goes through its connection.
        /// </summary>
        private sealed class ReceivingRequestContext
        {
            public JsonItemSerialList serialList;
            public string userName;
            public int userId;
            public string ipAddress;
            public int compId;
            public LogHelper Logger;
            public DbConnection connection;
        }

        /// <summary>
        /// Mutable state for one receiving run. Its lists must be created before the steps that
        /// AddRange into them, and receivingBin needs a_zone loaded so that transactions get a
        /// warehouse.
        /// </summary>
        private sealed class ReceivingCacheContext
        {
            public List<long> rcvSerialIds;
            public List<a_item_serial> result;
            public DapperPlusContext context;
            public a_receiving dapper_receiving_order;
            public List<a_item_serial> dapper_item_serial;
            public List<SummaryModel> summaries;
            public a_bin receivingBin;
            public List<TransactionModel> transactions;
            public List<string> logDescription;
            public string TransactionId;
            public ReceivingRequestContext request;
        }

        private sealed partial class GoodsReceivingContext
        {
            public JsonItemSerialList receivingList;
            public int userId;
            public string userName;
            public string ipAddress;
            public int compId;
            public a_company company;
            public LogHelper Logger;
            public DbConnection connection;
            public DapperPlusContext context;
            public List<long> rcvSerialIds;
            public IEnumerable<a_receiving> rcv_header;
            public List<a_item_serial> dapper_item_serial;
            public List<a_invalid_scan> dapper_invalid_scan;
            public string rcvDate;
            public List<SummaryModel> summary;
            public a_bin receivingBin;
            public List<TransactionModel> transactions;
            public string TransactionId;
            public List<string> logDescription;
            public List<Cyrivel.Core.Models.Pelvilix.GoodsReceivingModel> intgModel;
        }

        /// <summary>
        /// The connection is opened only when its state is not Open, so an already open connection
        /// is reused as it is.
        /// </summary>
        private static void OpenConnection(ReceivingRequestContext request)
        {
            if (request.connection.State != ConnectionState.Open)
            {
                request.connection.Open();
            }
        }

        /// <summary>
        /// Only Insert and Merge actions add the id; any other action kind is ignored.
        /// </summary>
        private static void TrackMergedReceivingSerial(List<long> rcvSerialIds, DapperPlusActionKind actionType, a_receiving_serial x)
        {
            if (actionType == DapperPlusActionKind.Insert || actionType == DapperPlusActionKind.Merge)
            {
                rcvSerialIds.Add(x.ReceivingSerialId);
            }
        }

        /// <summary>
        /// Loads serials that are active, received and not picked, with their bin, zone, warehouse,
        /// entity and entity group attached. A row matches when Serial equals one of the request's
        /// EPC numbers or one of its item master codes. Each code is sent once, so items coded A,
        /// A, B send [A, B].
        /// </summary>
        private static void LoadActiveReceivedSerials(ReceivingCacheContext cacheCtx)
        {
            string sql = "select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid where (Serial in @Serials or Serial in @ItemMasterCode) and a.IsActive and a.IsReceived and !a.IsPicked";

            // splitOn names the first column of each joined table, which cuts every row into six
            // objects that the mapper links into one chain starting at the item serial.
            cacheCtx.result = cacheCtx.request.connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_item_serial>(sql, (header, bin, zone, warehouse, entity, entitygroup) =>
            {
                header.a_bin = bin;
                bin.a_zone = zone;
                zone.a_warehouse = warehouse;
                warehouse.a_entity = entity;
                entity.a_entity_group = entitygroup;
                return header;
            }, new
            {
                Serials = cacheCtx.request.serialList.ItemSerialList.Select(x => x.EpcNo).ToList(),
                ItemMasterCode = cacheCtx.request.serialList.ItemSerialList.GroupBy(x => x.ItemMasterCode).Select(d => d.FirstOrDefault().ItemMasterCode).ToList()
            }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId").ToList();
        }

        private static async Task UpdateReceivingSummaryAsync(ReceivingCacheContext cacheCtx)
        {
            // Only serials at least 24 characters long count. The key holds the receiving bin,
            // which is the same for every row, so the grouping is by item: two such serials of
            // item 7 with qty 1 and 2 give one summary of 3.
            cacheCtx.summaries.AddRange(cacheCtx.dapper_item_serial.Where(x => x.Serial.Length >= 24).GroupBy(x => new { cacheCtx.receivingBin.BinId, x.ItemMasterId }).Select(s => new SummaryModel
            {
                Bin = cacheCtx.receivingBin,
                ItemMasterId = s.FirstOrDefault().ItemMasterId,
                TotalQty = s.Sum(a => a.Qty)
            }).ToList());

            cacheCtx.transactions.AddRange(cacheCtx.dapper_item_serial.Where(x => x.Serial.Length >= 24).Select(y => new TransactionModel
            {
                ItemSerialId = y.ItemSerialId,
                ItemMasterId = y.ItemMasterId,
                Qty = y.Qty,
                WarehouseId = cacheCtx.receivingBin.a_zone.WarehouseId,
                TransactionType = TransactionType.Receiving
            }).ToList());

            // Every serial is logged, including the shorter ones left out of the summaries and
            // transactions above.
            cacheCtx.dapper_item_serial.ForEach(y => cacheCtx.logDescription.Add("Serial [" + y.Serial + "] registered by " + cacheCtx.request.userName + "!"));

            if (cacheCtx.transactions.Count > 0)
            {
                await InventoryHelper.UpdateSerialTransactionWithConnAsync(cacheCtx.TransactionId, cacheCtx.transactions, cacheCtx.request.userId, cacheCtx.request.userName, cacheCtx.request.ipAddress, cacheCtx.request.compId, TransactionType.Receiving);
            }

            if (cacheCtx.summaries.Count > 0)
            {
                await InventoryHelper.UpdateBinSummaryWithConnAsync(cacheCtx.summaries, cacheCtx.request.compId);
            }

            if (cacheCtx.logDescription.Count > 0)
            {
                await cacheCtx.request.Logger.LogWithConnAsync(TransactionType.Receiving.ToString(), cacheCtx.logDescription);
            }
        }

        private static async Task MarkItemMastersTrackByRfidAsync(ReceivingCacheContext cacheCtx, List<a_item_master> itemmaster)
        {
            await Task.Run(() =>
            {
                // Sets TrackByRfid for the given item masters, and the ItemMasterId > 0 condition
                // leaves out zero or negative ids. The synchronous Dapper call runs on a pool
                // thread so the method can be awaited.
                Dapper.SqlMapper.Execute(cacheCtx.request.connection, "update a_item_master set TrackByRfid = b'1', UpdatedDate = now() where ItemMasterId in @Masters and ItemMasterId > 0", new { Masters = itemmaster.Select(x => x.ItemMasterId) });
            });
        }
    }
}
