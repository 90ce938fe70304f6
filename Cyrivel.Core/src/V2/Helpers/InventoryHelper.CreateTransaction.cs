/*
 * Turns one synced batch of inventory transactions into posted stock transaction headers with
 * per-item detail lines, written to the database through Dapper Plus. Incoming lines are split
 * into serial and non-serial lines, and each split is grouped by folder, created date and remark.
 * Each group is checked against item master and serial rows for the warehouse's entity, and the
 * lines that match become flat TransactionModel entries. Those entries are then regrouped by type,
 * remark and timestamp. Each regrouped set becomes one a_item_tran with one detail per item
 * master, and its generated key is copied onto the details by the mapping hook.
 */
using Z.Dapper.Plus;
using Cyrivel.Core;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Sync;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {

        /// <summary>
        /// Builds and inserts all transactions for one payload. When isNormal is true, locations
        /// come from StandardHelper.GetStagingLocationByBrand for the item's brand. When it is
        /// false, they come from the warehouse's two barcoded bins. The method returns true
        /// whenever it finishes; exceptions from queries or inserts pass to the caller.
        /// </summary>
        async static Task<bool> CreateTransaction(DbConnection connection, a_warehouse warehouse, JsonSyncTransaction transaction, bool isNormal)
        {
            // The Dapper Plus context runs on the caller's connection, and the entity mappings
            // below are registered on this context alone, so they must be set before the insert at
            // the end.
            using (var context = new DapperPlusContext(connection))
            {
                // Maps a_item_tran with ItemTranId as its identity. After an insert or merge the
                // hook copies the new key onto every child detail, so each detail points at its
                // parent header.
                context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).AfterAction((ActionType, x) =>
                {
                    // Other action kinds, such as update or delete, leave the detail keys
                    // unchanged.
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        // ToList takes a snapshot to iterate, but the details are objects, so
                        // setting ItemTranId changes the instances held in
                        // mTran.a_item_tran_detail.
                        x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                    }
                });

                // Details get their own identity column; their ItemTranId comes from the parent
                // hook above.
                context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);

                // Searches the bins of every zone of the warehouse for the first barcode match.
                // The result is used as the receiving location when isNormal is false. If no bin
                // matches this is null, and the first BinId or ZoneId read on that path throws
                // NullReferenceException.
                var locationReceivingBin = warehouse.a_zone.SelectMany(x => x.a_bin).FirstOrDefault(x => x.BarcodeNumber == "NM-0000");
                // Issuance bin, used only by non-normal STOCK_OUT entries; the same null rule
                // applies.
                var locationIssuanceBin = warehouse.a_zone.SelectMany(x => x.a_bin).FirstOrDefault(x => x.BarcodeNumber == "NM-0001");

                // Flat list of every movement the two regions produce. It is grouped only after
                // both regions have filled it.
                var transactionModels = new List<TransactionModel>();

                #region Serial items
                // A line counts as serial when its SerialNumber is non-empty. FolderId is part of
                // this key but not of the later header key, so two folders with the same date and
                // remark end up in one header.
                var serialTransactions = transaction.Transactions.Where(x => !string.IsNullOrEmpty(x.SerialNumber)).GroupBy(x => new { x.FolderId, x.CreatedDate, x.Remark });
                foreach (var groupedTransaction in serialTransactions)
                {
                    // The group's type comes from its first line. Lines in the same group with
                    // another TransactionType are handled as this type.
                    var transactionType = groupedTransaction.First().TransactionType;

                    // Resolves the group's item codes to item master rows of the warehouse's
                    // entity. Codes with no match in that entity drop out here.
                    var validItemMaster = await connection.GetListAsync<a_item_master>("SELECT * FROM a_item_master WHERE `Code` IN @Codes AND EntityId = @EntityId", new { Codes = groupedTransaction.Select(y => y.ItemMasterCode), EntityId = warehouse.EntityId });
                    // Keeps only serials whose number is in the group and whose item master
                    // resolved above, so a serial number under an unknown code produces no entry.
                    var validItemSerial = await connection.GetListAsync<a_item_serial>("SELECT * FROM a_item_serial WHERE `ItemMasterId` IN @ItemMasterIds AND `SerialNumber1` IN @Codes AND EntityId = @EntityId", new { Codes = groupedTransaction.Select(y => y.SerialNumber), EntityId = warehouse.EntityId, ItemMasterIds = validItemMaster.Select(z => z.ItemMasterId) });

                    // Transfer entries are added before the type-specific ones and for every
                    // transaction type. A serial can therefore get both a transfer and, for
                    // example, a stock-out entry.
                    if (isNormal)
                    {
                        // Serials whose current bin is in a warehouse of another entity get a
                        // SERIAL_TRANSFER_OUT of -1 from that bin. Inside this branch isNormal is
                        // true, so each destination field takes the brand staging location with
                        // flags true, false, false.
                        transactionModels.AddRange(validItemSerial.Where(x => x.a_bin.a_zone.a_warehouse.EntityId != warehouse.EntityId).Select(y => new TransactionModel
                        {
                            ItemSerialId = y.ItemSerialId,
                            ItemMasterId = y.ItemMasterId.Value,
                            TransactionId = null,
                            Qty = -1,
                            TransactionType = TransactionType.SERIAL_TRANSFER_OUT,
                            WarehouseId = y.a_bin.a_zone.WarehouseId,
                            OriginBin = y.BinId,
                            DestinationBin = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, y.a_item_master.ItemBrandId, true, false, false).BinId : locationReceivingBin.BinId,
                            OriginZone = y.a_bin.ZoneId,
                            DestinationZone = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, y.a_item_master.ItemBrandId, true, false, false).ZoneId : locationReceivingBin.ZoneId,
                            OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                            DestinationWarehouse = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, y.a_item_master.ItemBrandId, true, false, false).a_zone.WarehouseId : locationReceivingBin.a_zone.WarehouseId,
                            Remark = groupedTransaction.Key.Remark,
                            Timestamp = groupedTransaction.Key.CreatedDate
                        }));

                        // Serials already within the entity get a SERIAL_TRANSFER_IN of +1 into
                        // staging when they are in transfer transit, issued, not yet received or
                        // sold. The other clauses of the condition add no case beyond these four.
                        transactionModels.AddRange(validItemSerial.Where(x => x.a_bin.a_zone.a_warehouse.EntityId == warehouse.EntityId && ((x.IsMissing && x.IsTransferTransit) || x.IsTransferTransit || x.IsIssued || !x.IsReceived || x.IsSold || (x.IsActive && !x.IsReceived && !x.IsTransferTransit))).Select(y => new TransactionModel
                        {
                            ItemSerialId = y.ItemSerialId,
                            ItemMasterId = y.ItemMasterId.Value,
                            TransactionId = null,
                            Qty = 1,
                            TransactionType = TransactionType.SERIAL_TRANSFER_IN,
                            WarehouseId = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, y.a_item_master.ItemBrandId, true, false, false).a_zone.WarehouseId : warehouse.WarehouseId,
                            OriginBin = y.BinId,
                            DestinationBin = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, y.a_item_master.ItemBrandId, true, false, false).BinId : locationReceivingBin.BinId,
                            OriginZone = y.a_bin.ZoneId,
                            DestinationZone = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, y.a_item_master.ItemBrandId, true, false, false).ZoneId : locationReceivingBin.ZoneId,
                            OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                            DestinationWarehouse = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, y.a_item_master.ItemBrandId, true, false, false).a_zone.WarehouseId : locationReceivingBin.a_zone.WarehouseId,
                            Remark = groupedTransaction.Key.Remark,
                            Timestamp = groupedTransaction.Key.CreatedDate
                        }));
                    }
                    else
                    {
                        // Non-normal mode compares warehouses instead of entities. Serials sitting
                        // in any other warehouse get a transfer-in of +1. Here isNormal is false,
                        // so WarehouseId is this warehouse and the destination fields take the
                        // receiving bin.
                        transactionModels.AddRange(validItemSerial.Where(x => x.a_bin.a_zone.WarehouseId != warehouse.WarehouseId).Select(y => new TransactionModel
                        {
                            ItemSerialId = y.ItemSerialId,
                            ItemMasterId = y.ItemMasterId.Value,
                            TransactionId = null,
                            Qty = 1,
                            TransactionType = TransactionType.SERIAL_TRANSFER_IN,
                            WarehouseId = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, y.a_item_master.ItemBrandId, true, false, false).a_zone.WarehouseId : warehouse.WarehouseId,
                            OriginBin = y.BinId,
                            DestinationBin = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, y.a_item_master.ItemBrandId, true, false, false).BinId : locationReceivingBin.BinId,
                            OriginZone = y.a_bin.ZoneId,
                            DestinationZone = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, y.a_item_master.ItemBrandId, true, false, false).ZoneId : locationReceivingBin.ZoneId,
                            OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                            DestinationWarehouse = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, y.a_item_master.ItemBrandId, true, false, false).a_zone.WarehouseId : locationReceivingBin.a_zone.WarehouseId,
                            Remark = groupedTransaction.Key.Remark,
                            Timestamp = groupedTransaction.Key.CreatedDate
                        }));

                        // Serials already in this warehouse in one of the four states get a
                        // transfer-in into the receiving bin. This is the only transfer entry that
                        // uses the serial's stored Qty rather than a fixed 1.
                        transactionModels.AddRange(validItemSerial.Where(x => x.a_bin.a_zone.WarehouseId == warehouse.WarehouseId && ((x.IsMissing && x.IsTransferTransit) || x.IsTransferTransit || x.IsIssued || !x.IsReceived || x.IsSold || (x.IsActive && !x.IsReceived && !x.IsTransferTransit))).Select(y => new TransactionModel
                        {
                            ItemSerialId = y.ItemSerialId,
                            ItemMasterId = y.ItemMasterId.Value,
                            TransactionId = null,
                            Qty = y.Qty,
                            TransactionType = TransactionType.SERIAL_TRANSFER_IN,
                            WarehouseId = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, y.a_item_master.ItemBrandId, true, false, false).a_zone.WarehouseId : warehouse.WarehouseId,
                            OriginBin = y.BinId,
                            DestinationBin = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, y.a_item_master.ItemBrandId, true, false, false).BinId : locationReceivingBin.BinId,
                            OriginZone = y.a_bin.ZoneId,
                            DestinationZone = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, y.a_item_master.ItemBrandId, true, false, false).ZoneId : locationReceivingBin.ZoneId,
                            OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                            DestinationWarehouse = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, y.a_item_master.ItemBrandId, true, false, false).a_zone.WarehouseId : locationReceivingBin.a_zone.WarehouseId,
                            Remark = groupedTransaction.Key.Remark,
                            Timestamp = groupedTransaction.Key.CreatedDate
                        }));
                    }

                    // Only STOCK_OUT, SERIAL_WRITE_OFF and STOCK_IN add a type-specific entry; any
                    // other type leaves only the transfer entries above.
                    if (transactionType == TransactionType.STOCK_OUT)
                    {
                        // Stock-out subtracts each serial's Qty. Origin and destination are the
                        // same location: the brand location with flags false, false, true when
                        // isNormal is true, and the issuance bin otherwise. For example, three
                        // serials of item 7 with Qty 1 give three entries of -1.
                        transactionModels.AddRange(validItemSerial.Select(x => new TransactionModel
                        {
                            ItemSerialId = x.ItemSerialId,
                            ItemMasterId = x.ItemMasterId.Value,
                            TransactionId = null,
                            Qty = -x.Qty,
                            TransactionType = TransactionType.STOCK_OUT,
                            WarehouseId = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.a_item_master.ItemBrandId, false, false, true).a_zone.WarehouseId : warehouse.WarehouseId,
                            OriginBin = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.a_item_master.ItemBrandId, false, false, true).BinId : locationIssuanceBin.BinId,
                            DestinationBin = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.a_item_master.ItemBrandId, false, false, true).BinId : locationIssuanceBin.BinId,
                            OriginZone = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.a_item_master.ItemBrandId, false, false, true).ZoneId : locationIssuanceBin.ZoneId,
                            DestinationZone = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.a_item_master.ItemBrandId, false, false, true).ZoneId : locationIssuanceBin.ZoneId,
                            OriginWarehouse = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.a_item_master.ItemBrandId, false, false, true).a_zone.WarehouseId : locationIssuanceBin.a_zone.WarehouseId,
                            DestinationWarehouse = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.a_item_master.ItemBrandId, false, false, true).a_zone.WarehouseId : locationIssuanceBin.a_zone.WarehouseId,
                            Remark = groupedTransaction.Key.Remark,
                            Timestamp = groupedTransaction.Key.CreatedDate
                        }));
                    }
                    else if (transactionType == TransactionType.SERIAL_WRITE_OFF)
                    {
                        // Write-off takes each serial out with -1 at the bin it is in now, so this
                        // entry never uses staging or the barcoded bins.
                        transactionModels.AddRange(validItemSerial.Select(y => new TransactionModel
                        {
                            ItemSerialId = y.ItemSerialId,
                            ItemMasterId = y.ItemMasterId.Value,
                            TransactionId = null,
                            Qty = -1,
                            TransactionType = TransactionType.SERIAL_WRITE_OFF,
                            WarehouseId = y.a_bin.a_zone.WarehouseId,
                            OriginBin = y.BinId,
                            DestinationBin = y.BinId,
                            OriginZone = y.a_bin.ZoneId,
                            DestinationZone = y.a_bin.ZoneId,
                            OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                            DestinationWarehouse = y.a_bin.a_zone.WarehouseId,
                            Remark = groupedTransaction.Key.Remark,
                            Timestamp = groupedTransaction.Key.CreatedDate
                        }));
                    }
                    else if (transactionType == TransactionType.STOCK_IN)
                    {
                        // Stock-in adds each serial's Qty, moving it from its current bin to
                        // staging (isNormal true) or to the receiving bin (isNormal false).
                        transactionModels.AddRange(validItemSerial.Select(x => new TransactionModel
                        {
                            ItemSerialId = x.ItemSerialId,
                            ItemMasterId = x.ItemMasterId.Value,
                            TransactionId = null,
                            Qty = x.Qty,
                            TransactionType = TransactionType.STOCK_IN,
                            WarehouseId = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.a_item_master.ItemBrandId, true, false, false).a_zone.WarehouseId : warehouse.WarehouseId,
                            OriginBin = x.BinId,
                            DestinationBin = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.a_item_master.ItemBrandId, true, false, false).BinId : locationReceivingBin.BinId,
                            OriginZone = x.a_bin.ZoneId,
                            DestinationZone = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.a_item_master.ItemBrandId, true, false, false).ZoneId : locationReceivingBin.ZoneId,
                            OriginWarehouse = x.a_bin.a_zone.WarehouseId,
                            DestinationWarehouse = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.a_item_master.ItemBrandId, true, false, false).a_zone.WarehouseId : locationReceivingBin.a_zone.WarehouseId,
                            Remark = groupedTransaction.Key.Remark,
                            Timestamp = groupedTransaction.Key.CreatedDate
                        }));
                    }
                }
                #endregion

                #region Non-serial items
                // Non-serial lines use the same grouping. Each line stands for one unit, so
                // quantities below are line counts.
                var itemTransactions = transaction.Transactions.Where(x => string.IsNullOrEmpty(x.SerialNumber)).GroupBy(x => new { x.FolderId, x.CreatedDate, x.Remark });
                foreach (var groupedTransaction in itemTransactions)
                {
                    // As with serial groups, the first line sets the type for the whole group.
                    var transactionType = groupedTransaction.First().TransactionType;

                    // Codes with no item master in the entity produce no entry; duplicate codes
                    // still resolve to one row each, so counting happens per master.
                    var validItemMaster = await connection.GetListAsync<a_item_master>("SELECT * FROM a_item_master WHERE `Code` IN @Codes AND EntityId = @EntityId", new { Codes = groupedTransaction.Select(y => y.ItemMasterCode), EntityId = warehouse.EntityId });

                    // Non-serial groups only produce STOCK_OUT and STOCK_IN entries; other types
                    // add nothing here.
                    if (transactionType == TransactionType.STOCK_OUT)
                    {
                        // Qty is minus the number of lines carrying this master's code. Lines with
                        // codes A, A and B give -2 for A and -1 for B. ItemSerialId 0 marks the
                        // entry as not tied to a serial.
                        transactionModels.AddRange(validItemMaster.Select(x => new TransactionModel
                        {
                            ItemSerialId = 0,
                            ItemMasterId = x.ItemMasterId,
                            TransactionId = null,
                            Qty = -groupedTransaction.Count(i => i.ItemMasterCode == x.Code),
                            TransactionType = TransactionType.STOCK_OUT,
                            WarehouseId = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.ItemBrandId, false, false, true).a_zone.WarehouseId : warehouse.WarehouseId,
                            OriginBin = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.ItemBrandId, false, false, true).BinId : locationIssuanceBin.BinId,
                            DestinationBin = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.ItemBrandId, false, false, true).BinId : locationIssuanceBin.BinId,
                            OriginZone = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.ItemBrandId, false, false, true).ZoneId : locationIssuanceBin.ZoneId,
                            DestinationZone = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.ItemBrandId, false, false, true).ZoneId : locationIssuanceBin.ZoneId,
                            OriginWarehouse = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.ItemBrandId, false, false, true).a_zone.WarehouseId : locationIssuanceBin.a_zone.WarehouseId,
                            DestinationWarehouse = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.ItemBrandId, false, false, true).a_zone.WarehouseId : locationIssuanceBin.a_zone.WarehouseId,
                            Remark = groupedTransaction.Key.Remark,
                            Timestamp = groupedTransaction.Key.CreatedDate
                        }));
                    }
                    else if (transactionType == TransactionType.STOCK_IN)
                    {
                        // Same count rule with a positive sign: codes A, A and B give +2 for A and
                        // +1 for B. Origin and destination are both the inbound location, either
                        // brand staging with flags true, false, false or the receiving bin.
                        transactionModels.AddRange(validItemMaster.Select(x => new TransactionModel
                        {
                            ItemSerialId = 0,
                            ItemMasterId = x.ItemMasterId,
                            TransactionId = null,
                            Qty = groupedTransaction.Count(i => i.ItemMasterCode == x.Code),
                            TransactionType = TransactionType.STOCK_IN,
                            WarehouseId = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.ItemBrandId, true, false, false).a_zone.WarehouseId : warehouse.WarehouseId,
                            OriginBin = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.ItemBrandId, true, false, false).BinId : locationReceivingBin.BinId,
                            DestinationBin = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.ItemBrandId, true, false, false).BinId : locationReceivingBin.BinId,
                            OriginZone = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.ItemBrandId, true, false, false).ZoneId : locationReceivingBin.ZoneId,
                            DestinationZone = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.ItemBrandId, true, false, false).ZoneId : locationReceivingBin.ZoneId,
                            OriginWarehouse = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.ItemBrandId, true, false, false).a_zone.WarehouseId : locationReceivingBin.a_zone.WarehouseId,
                            DestinationWarehouse = isNormal ? StandardHelper.GetStagingLocationByBrand(connection, warehouse.WarehouseId, warehouse.EntityId, x.ItemBrandId, true, false, false).a_zone.WarehouseId : locationReceivingBin.a_zone.WarehouseId,
                            Remark = groupedTransaction.Key.Remark,
                            Timestamp = groupedTransaction.Key.CreatedDate
                        }));
                    }
                }
                #endregion

                #region Create a_item_tran
                // Entries are regrouped across both regions, so serial and non-serial entries that
                // share type, remark and timestamp land in one header.
                foreach (var tranGroup in transactionModels.GroupBy(x => new { x.TransactionType, x.Remark, x.Timestamp }))
                {
                    // One header per group. TranNo comes from the warehouse for the group's type;
                    // PostingDate is the group timestamp; CreatedDate and LastUpdated both take
                    // the payload's Created value.
                    a_item_tran mTran = new a_item_tran
                    {
                        TranNo = warehouse.getTransactionNumberV4(tranGroup.Key.TransactionType),
                        RefNum = tranGroup.Key.Remark,
                        PostingDate = tranGroup.Key.Timestamp,
                        CreatedDate = transaction.Created,
                        LastUpdated = transaction.Created,
                        WarehouseId = warehouse.WarehouseId,
                        EntityId = warehouse.EntityId,
                        TranType = tranGroup.Key.TransactionType,
                        Remark = tranGroup.Key.Remark,
                        Status = "Posted"
                    };

                    #region a_item_tran_detail
                    // ItemMasterId is set on every entry built above, so .Value holds here;
                    // entries for the same master merge into one detail.
                    var itemDetails = tranGroup.GroupBy(x => x.ItemMasterId.Value);
                    // Each detail's Qty is the sum of its master's entries. Entries of -1, -1 and
                    // -1 for item 7 give one detail of -3. Transfer entries carry their own types,
                    // so they fall into separate headers from stock-out and stock-in.
                    mTran.a_item_tran_detail = itemDetails.Select(grouped =>
                        new a_item_tran_detail
                        {
                            ItemMasterId = grouped.Key,
                            Qty = grouped.Sum(f => f.Qty)
                        }).ToList();
                    #endregion

                    // Inserts each header as its group is built. The AfterAction hook then stamps
                    // the new ItemTranId on its details, so a header that fails leaves earlier
                    // headers already written.
                    var itemTran = context.InsertGetIdentity(mTran);
                }
                #endregion
            }

            // Reached only after every group is inserted; a group with no resolved items simply
            // creates no header.
            return true;
        }
    }
}
