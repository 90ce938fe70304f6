/*
 * Reads and updates receiving orders whose detail rows carry a JSON list of product records,
 * stored in a custom-field extension row. GetRecords returns the product records of one receiving
 * detail that are not yet fully received. UpdateValritoReceiving books one received serial against
 * a detail, raises the received quantities in both the JSON and the detail row, and marks the
 * order received once every detail is complete. It then writes inventory transactions and stock
 * summaries. The two Dorvanix queries list receiving orders for a handheld. Each method opens its
 * own connection and shares no state with the others.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.HHT;
using JsonDataClass.Valrito;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns the product records of one receiving detail that still have quantity left to
        /// receive, or null when the detail has no extension row for the pairing field.
        /// </summary>
        public static List<JsonRecord> GetRecords(int detailId)
        {
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                // Looks up the custom-field detail ids named "ValritoPairingData" for the given
                // table. Only an extension row with one of these ids holds the product-record
                // JSON.
                var pairingFieldIds = conn.Query<int>("select d.CustomFieldDetailId from a_custom_field_detail d inner join a_custom_field f on f.CustomFieldId = d.CustomFieldId where d.FieldName = @FieldName and f.`Database` = @Table", new { FieldName = "ValritoPairingData", Table = "a_recceiving_detail" }).ToList();
                // Takes the first extension row of the detail whose field id is in that list. Rows
                // for other custom fields of the same detail are skipped.
                var record = conn.Query<a_receiving_detail_ext>("select * from a_receiving_detail_ext where receivingdetailid = @Detail", new { Detail = detailId })
                    .FirstOrDefault(x => pairingFieldIds.Contains(x.CustomFieldDetailId));
                if (record != null)
                {
                    var json = JsonConvert.DeserializeObject<JsonProductRecords>(record.StringValue);

                    // Keeps only records with a positive remainder. For example, Quantity 10 with
                    // ReceivedQty 10 gives 0 and is dropped, while Quantity 10 with ReceivedQty 4
                    // gives 6 and is kept.
                    var list = json.ProductRecords
                    .Where(x => x.Quantity - x.ReceivedQty > 0).ToList();

                    foreach (var item in list)
                    {
                        // A missing or empty charge number becomes the literal "No Charge", so
                        // callers get a non-empty value for every record.
                        if (string.IsNullOrEmpty(item.ChargeNumber)) item.ChargeNumber = "No Charge";
                    }

                    return list;
                }
                else return null;
            }
        }

        /// <summary>
        /// Receives one serial (receivingList.ItemSerial) against the receiving detail
        /// receivingList.ReceivingDetail.DetailId, placing it in the warehouse staging bin. The
        /// detail, the record in its JSON and the charge number are picked with the predicates
        /// carried on receivingList.
        /// </summary>
        public static async Task UpdateValritoReceiving(int compId, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            // Log context for this call. It is written once, with every collected description,
            // after all database work has finished.
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateValritoReceiving",
                CompId = compId
            };

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                //*** Declare variables
                string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                List<string> logDescription = new List<string>();

                a_receiving order = null;
                List<a_item_serial> dapper_item_serial = new List<a_item_serial>();
                a_bin receivingBin = null;
                List<TransactionModel> transactions = new List<TransactionModel>();

                // Bulk operations run on the caller's connection. The mappings that follow tell
                // Dapper Plus which key is database-generated.
                var context = new DapperPlusContext(connection);

                context.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId);

                // The a_receiving_serial navigation is ignored when item serials are written.
                // After an insert, the generated ItemSerialId is copied into each linked receiving
                // serial, so the later ThenBulkInsert stores the right foreign key. The item
                // serials must therefore be inserted before the receiving serials.
                context.Entity<a_item_serial>().Identity(x => x.ItemSerialId)
               .Ignore(x => x.a_receiving_serial)
               .AfterAction((ActionType, x) =>
               {
                   if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.BulkInsert)
                       x.a_receiving_serial.ToList().ForEach(s => s.ItemSerialId = x.ItemSerialId);
               });

                //*** Receivings Staging location
                receivingBin = StandardHelper.GetStagingBinLocation(receivingList.Warehouse.WarehouseId);

                // Loads the whole order that owns the given detail, joined with all its details,
                // their extension rows and their serials. Dapper splits each row at the listed key
                // columns and produces one header per row. Each header holds one detail, and that
                // detail holds one extension row and at most one serial.
                var record = await connection.QueryAsync<a_receiving, a_receiving_detail, a_receiving_detail_ext, a_receiving_serial, a_receiving>(
                    "select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_detail_ext c on c.receivingdetailid = b.receivingdetailid " +
                    "left join a_receiving_serial d on d.receivingdetailid = b.receivingdetailid where a.ReceivingId in (select ReceivingId from a_receiving_detail where ReceivingDetailId = @Detail)",
                    (header, detail, ext, serial) =>
                    {
                        // The lists are created here because each row's objects arrive new. On a
                        // row, every list receives exactly one element, which the Single calls
                        // below depend on.
                        header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                        header.a_receiving_detail.Add(detail);

                        detail.a_receiving_detail_ext = detail.a_receiving_detail_ext ?? new List<a_receiving_detail_ext>();
                        detail.a_receiving_detail_ext.Add(ext);

                        // A detail with no serials comes through the left join as a null serial,
                        // and nothing is added for it.
                        if (serial != null)
                        {
                            detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();
                            detail.a_receiving_serial.Add(serial);
                        }

                        return header;
                    },
                    new { Detail = receivingList.ReceivingDetail.DetailId },
                    splitOn: "ReceivingDetailId, ReceivingDetailExtId, ReceivingSerialId"
                    ).ConfigureAwait(false);

                // Merges the per-row objects back into one graph. Rows are grouped by order, then
                // by detail, and the first detail object of each group receives the extension rows
                // and serials collected from all of its rows.
                var summary = record.ToList()
                .GroupBy(x => x.ReceivingId)
                .Select(g =>
                {
                    var header = g.First();

                    header.a_receiving_detail = g.ToList()
                    .Select(p => p.a_receiving_detail.Single())
                    .GroupBy(x => x.ReceivingDetailId)
                    .Select(v =>
                    {
                        var detail = v.First();

                        detail.a_receiving_detail_ext = v.Select(a => a.a_receiving_detail_ext.Single())
                        .ToList();

                        if (detail.a_receiving_serial.Count != 0)
                        {
                            detail.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single())
                            .ToList();
                        }

                        return detail;
                    })
                    .ToList();

                    return header;
                }).ToList();

                // Only the first order is used. The query is limited to the single order that owns
                // the detail.
                order = summary.FirstOrDefault();

                // Parses the product-record JSON from the first extension row of the chosen
                // detail. The same object is changed below and serialized back into that row.
                var valritoRecord = JsonConvert.DeserializeObject<JsonProductRecords>(order.a_receiving_detail
                    .FirstOrDefault(receivingList.isOrderDetail).a_receiving_detail_ext.FirstOrDefault().StringValue);
                var itemSerial = receivingList.ItemSerial;
                var orderDetail = order.a_receiving_detail.FirstOrDefault(receivingList.isOrderDetail);

                // The new inventory item. Serial and EncodedEPC both take the scanned serial
                // number, and it starts in the staging bin. IntegrationKey links it back to the
                // product record. Batch and ReservedString are copied from the matching record in
                // the JSON.
                a_item_serial item = new a_item_serial
                {
                    Serial = itemSerial.SerialNo,
                    EncodedEPC = itemSerial.SerialNo,
                    Qty = itemSerial.Qty,
                    IsReceived = true,
                    IsPicked = true,
                    ReceivedBy = userId,
                    ReceivedDate = DateTime.Now,
                    BinId = receivingBin.BinId,
                    ItemMasterId = orderDetail.ItemMasterId,
                    ItemUomId = orderDetail.ItemUomId,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now,
                    PrintedCount = 0,
                    IntegrationKey = receivingList.ReceivingDetail.ProductRecordId,
                    Batch = valritoRecord.ProductRecords.FirstOrDefault(receivingList.isValritoRecord).BatchNumber,
                    ReservedString = valritoRecord.ProductRecords.FirstOrDefault(receivingList.isValritoChargeNumber).ChargeNumber,
                    IsActive = true
                };
                // The receiving-side row that links the detail to the new item serial. Its
                // ItemSerialId is filled by the AfterAction hook once the item is inserted.
                a_receiving_serial receivedSerial = new a_receiving_serial
                {
                    ReceivingDetailId = receivingList.ReceivingDetail.DetailId,
                    a_item_serial = item,
                    Qty = itemSerial.Qty,
                    IsActive = true,
                    IsPrinted = true,
                    IsReceived = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now,
                    ReceivedDate = item.ReceivedDate,
                    ReceivedBy = userId
                };

                // Linking the serial from both sides serves two purposes. The detail's received
                // quantity below then includes it, and ThenBulkInsert finds it through the item.
                orderDetail.a_receiving_serial.Add(receivedSerial);
                item.a_receiving_serial.Add(receivedSerial);

                logDescription.Add("Serial [" + item.Serial + "] received by " + userName + "!");

                dapper_item_serial.Add(item);

                // Adds the quantity received in this call to the matching JSON record. With one
                // item of Qty 5 and a record already at ReceivedQty 2, the record becomes 7.
                valritoRecord.ProductRecords.FirstOrDefault(receivingList.isValritoProduct).ReceivedQty +=
                    dapper_item_serial.Sum(x => x.Qty);

                orderDetail.a_receiving_detail_ext.FirstOrDefault().StringValue =
                    JsonConvert.SerializeObject(valritoRecord);

                // Recomputes the detail total from all of its active serials, not by adding to the
                // old value. Existing active serials of 4 and 6 plus the new 5 give 15.
                orderDetail.ReceivedQty = orderDetail.a_receiving_serial.Where(i => i.IsActive).Sum(x => x.Qty);

                // The order counts as received only when no detail has quantity outstanding.
                // Over-receipt also counts, so Qty 10 with ReceivedQty 12 passes.
                if (order.a_receiving_detail.All(x => x.Qty - x.ReceivedQty <= 0))
                {
                    order.IsReceived = true;
                    order.ReceivedBy = userId;
                    order.ReceivedDate = DateTime.Now;

                    logDescription.Add("Receiving order [" + order.ReceivingRefNo + "] received by " + userName + "!");
                }

                // Execute Batch Update / Insert Dapper Records
                context.BulkInsert(dapper_item_serial).ThenBulkInsert(x => x.SelectMany(a => a.a_receiving_serial).ToList());
                // Updates the order header, all of its details and all of their extension rows,
                // which writes back the new JSON, received quantities and received flags.
                context.BulkUpdate(order).AlsoBulkUpdate(x => x.a_receiving_detail, x => x.a_receiving_detail.SelectMany(s => s.a_receiving_detail_ext));

                // One stock summary per item master and bin, summing the quantity received in this
                // call.
                var transactionSummaries = dapper_item_serial.GroupBy(x => new { x.ItemMasterId, x.BinId }).Select(x => new SummaryModel
                {
                    Bin = receivingBin,
                    ItemMasterId = x.Key.ItemMasterId,
                    TotalQty = x.Sum(s => s.Qty)
                }).ToList();
                // One goods-received transaction per new item serial. ItemSerialId is read after
                // the bulk insert, so it holds the generated key.
                var transactionRecords = dapper_item_serial.Select(x => x.a_receiving_serial.FirstOrDefault()).ToList().Select(x => new TransactionModel
                {
                    ItemSerialId = x.a_item_serial.ItemSerialId,
                    DestinationBin = x.a_item_serial.BinId,
                    WarehouseId = receivingList.Warehouse.WarehouseId,
                    ItemMasterId = x.a_item_serial.ItemMasterId,
                    ReceivingDetailId = x.ReceivingDetailId,
                    Serial = x.a_item_serial.Serial,
                    Qty = x.Qty,
                    TransactionType = TransactionType.GoodsReceived
                }).ToList();

                transactions.AddRange(transactionRecords);
                // Every transaction is written under the shared TransactionId, and the stock
                // summaries follow.
                InventoryHelper.UpdateSerialTransaction(TransactionId, transactions, userId);
                InventoryHelper.UpdateSummary2(transactionSummaries, compId);

                Logger.Log(TransactionType.GoodsReceived.ToString(), logDescription);
            }
        }

        /// <summary>
        /// Lists orders in a warehouse as id and display number, one row per order thanks to GROUP
        /// BY. type is split on commas and matched against DocType. Only the exact single value
        /// "Pairing" selects one of the two pairing queries.
        /// </summary>
        public static async Task<List<JsonOrder>> GetDorvanixReceivingOrdersHHT(int warehouseId, string type, bool IsUnpair = false)
        {
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                string sql = null;

                // Pairing: active orders that are open and not yet generated, with at least one
                // active detail of positive quantity. The display number appends the supplier
                // reference when there is one.
                if (type.Equals("Pairing") && IsUnpair == false)
                {
                    sql = @"
                                SELECT 
                                    rorder.ReceivingId AS OrderId, 
                                    CONCAT(rorder.ReceivingRefNo, IFNULL(CONCAT(' – ', rorder.SupplierRefNo), '')) AS OrderNo
                                FROM a_receiving rorder
                                INNER JOIN a_receiving_detail rdtl 
                                    ON rorder.ReceivingId = rdtl.ReceivingId
                                WHERE rorder.WarehouseId = @WarehouseId 
                                    AND rorder.DocType IN @Type
                                    AND rorder.IsActive AND NOT rorder.IsPutaway AND NOT rorder.IsClosed AND NOT rorder.IsCancelled 
                                    AND rdtl.IsActive AND rdtl.Qty > 0 AND NOT rorder.IsGenerated 
                                GROUP BY rorder.ReceivingId 
                    ";
                }
                else if (type.Equals("Pairing") & IsUnpair == true)
                {
                    // Unpairing: like pairing, but it needs a detail with a positive generated
                    // quantity instead of an ungenerated order.
                    sql = @"
                                SELECT 
                                    rorder.ReceivingId AS OrderId, 
                                    CONCAT(rorder.ReceivingRefNo, IFNULL(CONCAT(' – ', rorder.SupplierRefNo), '')) AS OrderNo
                                FROM a_receiving rorder
                                INNER JOIN a_receiving_detail rdtl 
                                    ON rorder.ReceivingId = rdtl.ReceivingId
                                WHERE rorder.WarehouseId = @WarehouseId 
                                    AND rorder.DocType IN @Type
                                    AND rorder.IsActive AND NOT rorder.IsPutaway AND NOT rorder.IsClosed AND NOT rorder.IsCancelled 
                                    AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.GeneratedQty > 0 
                                GROUP BY rorder.ReceivingId
                    ";
                }
                else
                {
                    // Any other type: orders not yet marked received that have a detail whose
                    // generated quantity exceeds its received quantity. Generated 10 with received
                    // 6 is listed, while generated 10 with received 10 is not.
                    sql = @"
                                SELECT 
                                    rorder.ReceivingId AS OrderId, 
                                    rorder.ReceivingRefNo AS OrderNo
                                FROM a_receiving rorder
                                INNER JOIN a_receiving_detail rdtl 
                                    ON rorder.ReceivingId = rdtl.ReceivingId
                                WHERE rorder.WarehouseId = @WarehouseId 
                                    AND rorder.DocType IN @Type
                                    AND rorder.IsActive AND NOT rorder.IsPutaway AND NOT rorder.IsClosed AND NOT rorder.IsCancelled 
                                    AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.GeneratedQty > rdtl.ReceivedQty AND NOT rorder.IsReceived 
                                GROUP BY rorder.ReceivingId 
                    ";
                }

                var dapper = new
                {
                    WarehouseId = warehouseId,
                    Type = type.Split(',').ToList()
                };
                return (await conn.QueryAsync<JsonOrder>(sql, dapper).ConfigureAwait(false)).ToList();
            }
        }

        /// <summary>
        /// Same three queries as GetDorvanixReceivingOrdersHHT. Every branch also requires the
        /// matching detail to be for the given item master.
        /// </summary>
        public static async Task<List<JsonOrder>> GetDorvanixReceivingOrdersBySkuHHT(int warehouseId, string type, int itemMasterId, bool IsUnpair = false)
        {
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                string sql = null;

                if (type.Equals("Pairing") && IsUnpair == false)
                {
                    sql = @"
                                SELECT 
                                    rorder.ReceivingId AS OrderId, 
                                    CONCAT(rorder.ReceivingRefNo, IFNULL(CONCAT(' – ', rorder.SupplierRefNo), '')) AS OrderNo
                                FROM a_receiving rorder
                                INNER JOIN a_receiving_detail rdtl 
                                    ON rorder.ReceivingId = rdtl.ReceivingId
                                WHERE rorder.WarehouseId = @WarehouseId 
                                    AND rorder.DocType IN @Type
                                    AND rorder.IsActive AND NOT rorder.IsPutaway AND NOT rorder.IsClosed AND NOT rorder.IsCancelled 
                                    AND rdtl.ItemMasterId = @ItemMasterId AND rdtl.IsActive AND rdtl.Qty > 0 AND NOT rorder.IsGenerated 
                                GROUP BY rorder.ReceivingId 
                    ";
                }
                else if (type.Equals("Pairing") & IsUnpair == true)
                {
                    sql = @"
                                SELECT 
                                    rorder.ReceivingId AS OrderId, 
                                    CONCAT(rorder.ReceivingRefNo, IFNULL(CONCAT(' – ', rorder.SupplierRefNo), '')) AS OrderNo
                                FROM a_receiving rorder
                                INNER JOIN a_receiving_detail rdtl 
                                    ON rorder.ReceivingId = rdtl.ReceivingId
                                WHERE rorder.WarehouseId = @WarehouseId 
                                    AND rorder.DocType IN @Type
                                    AND rorder.IsActive AND NOT rorder.IsPutaway AND NOT rorder.IsClosed AND NOT rorder.IsCancelled 
                                    AND rdtl.ItemMasterId = @ItemMasterId AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.GeneratedQty > 0 
                                GROUP BY rorder.ReceivingId
                    ";
                }
                else
                {
                    sql = @"
                                SELECT 
                                    rorder.ReceivingId AS OrderId, 
                                    rorder.ReceivingRefNo AS OrderNo
                                FROM a_receiving rorder
                                INNER JOIN a_receiving_detail rdtl 
                                    ON rorder.ReceivingId = rdtl.ReceivingId
                                WHERE rorder.WarehouseId = @WarehouseId 
                                    AND rorder.DocType IN @Type
                                    AND rorder.IsActive AND NOT rorder.IsPutaway AND NOT rorder.IsClosed AND NOT rorder.IsCancelled 
                                    AND rdtl.ItemMasterId = @ItemMasterId AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.GeneratedQty > rdtl.ReceivedQty AND NOT rorder.IsReceived 
                                GROUP BY rorder.ReceivingId 
                    ";
                }

                // ItemMasterId is added to the parameters, which all three query variants use.
                var dapper = new
                {
                    WarehouseId = warehouseId,
                    Type = type.Split(',').ToList(),
                    ItemMasterId = itemMasterId
                };
                return (await conn.QueryAsync<JsonOrder>(sql, dapper).ConfigureAwait(false)).ToList();
            }
        }

    }
}
