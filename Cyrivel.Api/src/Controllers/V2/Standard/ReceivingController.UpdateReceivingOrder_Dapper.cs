/*
 * Receives serials against standard receiving orders in the warehouse named by the request, after
 * an access check. One Dapper query loads that warehouse's item serials matching any requested
 * serial number or EPC, with their receiving serials, details, orders, bin, zone and item master,
 * merged into one object per item serial. Unless the request is a pairing, each requested serial
 * is matched, flagged received together with its first open receiving serial, and turned into a
 * transaction. A second query then reloads the receiving orders to recompute received quantities
 * and flags, all written with bulk updates. Transactions, summaries and integration go to
 * ProcessReceivingTransactionsAsync on an unawaited task.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Every requested serial must match, or the batch stops before any bulk write. The early
        /// returns for an unknown warehouse or an unmatched serial skip the final log write.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrder")]
        [HttpPut]
        public async Task<JsonResult> UpdateReceivingOrder_Dapper(JsonItemSerialList receivingList)
        {
            // LoggerV1 writes single entries and is handed to the background work. logger writes
            // the collected lines at the end.
            var LoggerV1 = new Core.Helpers.LogHelper(){
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "UpdateReceivingOrder"
            };
            var logger = new Core.V2.Helpers.LogHelper{
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "UpdateReceivingOrder",
                CompId = this._userService.GetUserCompanyId()
            };
            // Gets one line per received receiving serial and one per receiving order that becomes
            // fully received.
            List<string> logs = new List<string>();

            JsonBatchResponse json = new JsonBatchResponse();
            // Access is checked for the Update action on the Serial controller type, for this
            // user, company and client IP.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(),
                                            ControllerType.Serial.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities ctx = new CyrivelDataEntities())
                using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                {
                    if (this._userService.GetUserCompany().EnableDebugMode)
                        LoggerV1.Log(this._userService.GetUserCompanyId(), "Normal Receiving", "Incoming Receiving: " + JsonConvert.SerializeObject(receivingList));

                    // The warehouse is looked up from the request's warehouse object. Its company,
                    // reached through entity and entity group, decides the system parameters and
                    // integration below.
                    var wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
                    if(wareHouse == null)
                    {
                        json.Success = false;
                        json.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";

                        return new JsonResult(json);
                    }

                    var company = wareHouse.a_entity.a_entity_group.a_company;
                    var userId = this._userService.GetUserId();
                    var userName = this._userService.GetUsername();

                    // This list may be null. The query parameters substitute an empty list, and
                    // the null check comes afterwards.
                    var serials = receivingList.ItemSerialList;
                    var db = conn;
                    // Matches on Serial or EncodedEPC, but only within the warehouse's zones. An
                    // item serial with several receiving serials comes back as several rows.
                    var itemSerials = db.Query<a_item_serial, a_receiving_serial, a_receiving_detail, a_receiving, a_bin, a_zone, a_item_master, a_item_serial>(
                        @"select * from a_item_serial a inner join a_receiving_serial b on a.ItemSerialId = b.ItemSerialId
inner join a_receiving_detail c on c.ReceivingDetailId = b.ReceivingDetailId
inner join a_receiving d on d.ReceivingId = c.ReceivingId
inner join a_bin e on e.BinId = a.BinId
inner join a_zone f on f.ZoneId = e.ZoneId
inner join a_item_master g on g.ItemMasterId = a.ItemMasterId
where f.WarehouseId = @WarehouseId AND (Serial in @Serial OR EncodedEPC in @EPC)",
                    (serial, rcv_serial, rcv_detail, rcv, bin, zone, itemmaster) =>
                    {
                        // Each row carries one receiving serial. The list is merged per item
                        // serial below.
                        serial.a_receiving_serial = serial.a_receiving_serial ?? new List<a_receiving_serial>();
                        serial.a_receiving_serial.Add(rcv_serial);
                        rcv_serial.a_receiving_detail = rcv_detail;
                        rcv_detail.a_receiving = rcv;
                        serial.a_bin = bin;
                        bin.a_zone = zone;
                        serial.a_item_master = itemmaster;
                        return serial;
                    }
                    ,
                    new
                    {
                        WarehouseId = wareHouse.WarehouseId,
                        Serial = (serials ?? new List<JsonItemSerial>()).Select(s => s.SerialNo), 
                        EPC = (serials ?? new List<JsonItemSerial>()).Select(s => s.EpcNo)
                    }
                    , splitOn: @"ReceivingSerialId, ReceivingDetailId, ReceivingId, BinId, ZoneId, ItemMasterId")
                    .ToList().GroupBy(x => x.ItemSerialId).Select(g =>
                    {
                        // Merges rows per ItemSerialId. The first object is kept and its
                        // receiving-serial list is replaced by every row's single entry. E.g.
                        // serial X on two receiving lines arrives as two rows and leaves as one
                        // item serial with two receiving serials.
                        var groupedSerial = g.First();
                        groupedSerial.a_receiving_serial = g.Select(p => p.a_receiving_serial.Single()).ToList();
                        return groupedSerial;
                        }).ToList();

                    // A null list skips all work and answers No items found. An empty list goes
                    // through the whole path with no rows.
                    if (serials != null)
                    {   
                        // A pairing request skips every update and still answers success.
                        if (!receivingList.IsPairing)
                        {
                            // A yyyyMMddHHmmssfff timestamp, used as the batch id of every
                            // transaction of this request.
                            var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            var serialsForUpdate = new List<a_item_serial>();
                            var transactions = new List<TransactionModel>();
                            // Rebuilt after the loop from all matched item serials, grouped by
                            // BinId and ItemMasterId, with their summed Qty.
                            var summaries = new List<SummaryModel>();
                            // Gets the ReceivingId of each received line, through its detail, for
                            // the reload query.
                            var receivingDetailIds = new List<long>();

                            foreach (var serial in serials)
                            {
                                // Matches by serial number, or by EPC when the line has one, among
                                // unreceived active item serials. A serial flagged received below
                                // cannot match again, so a duplicate line in the request fails as
                                // not found.
                                var itemSerial = itemSerials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && !x.IsReceived && x.IsActive);
                                if (itemSerial != null)
                                {
                                    // Takes the first receiving serial that is still open: not
                                    // received, not a discrepancy, and active. With none, the item
                                    // serial is still marked received, but it gets no transaction
                                    // and changes no order.
                                    var receivingSerial = itemSerial.a_receiving_serial
                                                                    .FirstOrDefault(x => !x.IsReceived && !x.IsDiscrepancy && x.IsActive);
                                    
                                    if(receivingSerial != null)
                                    {
                                        receivingSerial.IsReceived = true;
                                        receivingSerial.ReceivedBy = userId;
                                        receivingSerial.ReceivedDate = DateTime.Now;
                                        receivingDetailIds.Add(receivingSerial.a_receiving_detail.ReceivingId);

                                        logs.Add("Serial Received [Serial: " + itemSerial.Serial 
                                                + "; Qty: " + itemSerial.Qty + "; SKU: " + itemSerial.a_item_master.Code 
                                                + "; Receiving Order: " + receivingSerial.a_receiving_detail.a_receiving.ReceivingRefNo + "]");

                                    }

                                    // The item serial is queued for the bulk update whether or not
                                    // an open receiving serial was found.
                                    serialsForUpdate.Add(itemSerial);
                                    itemSerial.IsReceived = true;
                                    itemSerial.ReceivedBy = userId;
                                    itemSerial.UpdatedDate = DateTime.Now;
                                    itemSerial.ReceivedDate = DateTime.Now;

                                    if (receivingSerial != null)
                                    {
                                        // The transaction is keyed by ReceivingSerialId and
                                        // carries that serial's Qty. The origin is the item
                                        // serial's bin, which this path does not change.
                                        var Transaction = new TransactionModel
                                        {
                                            ItemSerialId = itemSerial.ItemSerialId,
                                            TransactionId = receivingSerial.ReceivingSerialId,
                                            Qty = receivingSerial.Qty,
                                            ItemMasterId = itemSerial.ItemMasterId,
                                            WarehouseId = wareHouse.WarehouseId,
                                            OriginBin = itemSerial.a_bin.BinId,
                                            OriginZone = itemSerial.a_bin.a_zone.ZoneId,
                                            OriginWarehouse = itemSerial.a_bin.a_zone.WarehouseId,
                                            TransactionType = TransactionType.StandardReceiving
                                        };
                                        transactions.Add(Transaction);
                                    }
                                }
                                else
                                {
                                    // Returns before any bulk write, so the flags already set in
                                    // memory for earlier lines are discarded.
                                    json.Success = false;
                                    json.Message = "Serial: " + serial.SerialNo + " not found";
                                    return new JsonResult(json);
                                }
                            }
                            
                            // start - updating of item serial & summary

                            summaries = itemSerials.GroupBy(x => new { x.BinId, x.ItemMasterId })
                                .Select(s => new SummaryModel
                                {
                                    Bin = s.FirstOrDefault().a_bin,
                                    ItemMasterId = s.FirstOrDefault().ItemMasterId,
                                    TotalQty = s.Sum(a => a.Qty)
                                }).ToList();

                            // Bulk updates the item serials, then through their lists the
                            // receiving serials and their details. This must precede the reload,
                            // so the ReceivedQty sums read the new flags.
                            db.BulkUpdate(serialsForUpdate).ThenBulkUpdate(s => s.a_receiving_serial).ThenBulkUpdate(s => s.a_receiving_detail);

                            var groupedRcv = new List<a_receiving>();

                            // The left join keeps details with no receiving serial, for which the
                            // mapper gets a null serial.
                            groupedRcv = db.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(
                                    @"select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on b.receivingdetailid = c.receivingdetailid where a.ReceivingId in @ReceivingId",
                            (rcv_header, rcv_detail, rcv_serial) => {
                                // New objects come with every row, so each header holds one detail
                                // and each detail at most one serial until they are grouped.
                                rcv_header.a_receiving_detail = rcv_header.a_receiving_detail ?? new List<a_receiving_detail>();
                                rcv_header.a_receiving_detail.Add(rcv_detail);
                                rcv_detail.a_receiving_serial = rcv_detail.a_receiving_serial ?? new List<a_receiving_serial>();
                                if(rcv_serial != null) rcv_detail.a_receiving_serial.Add(rcv_serial);
                                return rcv_header;
                            },
                            new
                            {
                                ReceivingId = receivingDetailIds.Distinct().Select(s => s)
                            }
                            , splitOn: "ReceivingDetailId, ReceivingSerialId"
                            ).ToList().GroupBy(p => p.ReceivingId).Select(g => {
                                    // Merges per ReceivingId and then per ReceivingDetailId, the
                                    // same way as the item-serial grouping above. A detail with an
                                    // empty list keeps it.
                                    var receiving = g.First();
                                    receiving.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).ToList().GroupBy(a => a.ReceivingDetailId).Select(v => {
                                        var detail = v.First();
                                        if(detail.a_receiving_serial.Count > 0)
                                            detail.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                                        return detail;
                                    }).ToList();
                                return receiving;
                            }).ToList();

                            // With USE_SERIAL_LEVEL_RCV on, only the detail quantities are
                            // recomputed and the order's flag stays as read. Otherwise the order's
                            // received flag is recomputed as well.
                            if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.USE_SERIAL_LEVEL_RCV))
                            {
                                foreach (var receive in groupedRcv)
                                {
                                    foreach (var detail in receive.a_receiving_detail.ToList())
                                    {
                                        // Sums the Qty of active, received serials. E.g. three
                                        // active serials of Qty 1, two of them received, give 2.
                                        detail.ReceivedQty = detail.a_receiving_serial.Where(x => x.IsActive && x.IsReceived).Sum(s => s.Qty);
                                    }
                                }
                            }
                            else
                            {
                                foreach (var receive in groupedRcv)
                                {
                                    foreach (var detail in receive.a_receiving_detail.ToList())
                                    {
                                        detail.ReceivedQty = detail.a_receiving_serial.Where(x => x.IsActive && x.IsReceived).Sum(s => s.Qty);
                                    }

                                    // Assigned on every run, so an order is marked received when
                                    // every detail has Qty − ReceivedQty ≤ 0. E.g. details 10/10
                                    // and 2/2 close it, while 10/9 sets the flag back to false.
                                    receive.IsReceived = receive.a_receiving_detail.All(x => x.Qty - x.ReceivedQty <= 0);
                                    if (receive.IsReceived)
                                    {
                                        receive.ReceivedBy = userId;
                                        receive.ReceivedDate = DateTime.Now;
                                        logs.Add("Order Received [Order No: " + receive.ReceivingRefNo + "]");
                                    }
                                }
                            }

                            //end

                            db.BulkUpdate(groupedRcv).AlsoBulkUpdate(x => x.a_receiving_detail);
                            
                            // The task is not awaited, so the answer is sent without waiting and
                            // failures in it are not seen here. It gets every value through
                            // parameters.
                            _ = Task.Run(() => ProcessReceivingTransactionsAsync(receivingList, LoggerV1, wareHouse, company, userId, userName,
                                                                                 TransactionId, transactions, summaries, groupedRcv));
                        }

                        // Reached after the non-pairing writes, and also for pairing requests with
                        // no writes.
                        json.Success = true;
                        json.Message = "Serials have done receiving";
                    }
                    else
                    {
                        json.Success = false;
                        json.Message = "No items found";
                    }

                }
            }
            else
            {
                json.Success = false;
                json.Message = "Not authenticated!";
            }

            // Skipped by the two early returns above.
            logger.Log("Normal Receiving", logs);

            return new JsonResult(json);
        }

        /// <summary>
        /// The work of a receiving that runs after the answer: the serial transactions, the stock
        /// summaries of the bins received into, and the company's ERP integration, as the
        /// delivery-order receiving of this controller does.
        /// </summary>
        private async Task ProcessReceivingTransactionsAsync(JsonItemSerialList receivingList, Core.Helpers.LogHelper LoggerV1, a_warehouse wareHouse, a_company company, int userId, string userName,
                                                             string TransactionId, List<TransactionModel> transactions, List<SummaryModel> summaries, List<a_receiving> groupedRcv)
        {
            // Runs in the same order as the delivery-order path: transactions, then summaries,
            // then at most one integration, chosen by the first enabled parameter.
            if (transactions.Count > 0)
            {
                Core.V2.Helpers.InventoryHelper.UpdateSerialTransaction(TransactionId, transactions, userId);
            }

            if (summaries.Count > 0)
            {
                Core.V2.Helpers.InventoryHelper.UpdateSummary2(summaries, company.CompanyId);
            }

            if (company.EnableIntegration)
            {
                if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.Smart_B2B_Integration))
                {
                    // Makes one receipt per request OrderId. Its poid is the ReceivingRefNo of the
                    // reloaded receiving whose ReceivingId equals that OrderId. Its items list,
                    // per ItemMasterId, the code, the warehouse code and the summed Qty.
                    var result = receivingList.ItemSerialList.GroupBy(x => x.OrderId).Select(x => new Cyrivel.Data.Models.ItemReceiptModel()
                    {
                        poid = groupedRcv.FirstOrDefault(o => o.ReceivingId == x.Key).ReceivingRefNo,
                        items = x.GroupBy(e => e.ItemMasterId).Select(e => new Cyrivel.Data.Models.ItemDetailsModel()
                        {
                            item_id = e.FirstOrDefault().ItemMasterCode,
                            location = wareHouse.Code,
                            qty = e.Sum(s => s.Qty)
                        }).ToList()
                    }).ToList();

                    // Receipts are posted one at a time, and each response is logged before the
                    // next post.
                    foreach (var item in result)
                    {
                        var responseModel = await Core.Helpers.IntegrationHelper.PostDataAsync(new Cyrivel.Data.Models.IntegrationModel()
                        {
                            CompId = company.CompanyId,
                            UserId = userId,
                            ItemReceiptModel = item
                        });

                        // One entry per receipt, prefixed Success or Error from the response.
                        LoggerV1.Log(company.CompanyId, "API Integration", (responseModel.Success ? "Success" : "Error") + ": [" + responseModel.Message + "], Receipt: [" + responseModel.Receipt_Id + "]");
                    }
                }
                else if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.Smart_B2B_Integration_v2))
                {
                    // Makes one call per transaction, that is per item serial that had an open
                    // receiving serial, passing its ItemSerialId cast to int.
                    foreach (var item in transactions)
                    {
                        await Cyrivel.Core.V1.Logics.Integration.OCEAN.SmartApi.CreateStockAdjustmentRFIDSimple(userId, userName, company.CompanyId, true, (int)item.ItemSerialId, LoggerV1);
                    }
                }
                else if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.Smart_Ocean_Integration_v3))
                {
                    foreach (var item in groupedRcv)
                    {
                        // Makes one call per reloaded receiving order, passing ReceivingId with
                        // IsReceive set.
                        await Cyrivel.Core.V1.Logics.Integration.OCEAN.SmartApi.CreateStockAdjustmentRFIDSimple(userId, userName, company.CompanyId, true, (int)item.ReceivingId, LoggerV1, IsReceive: true);
                    }
                }
            }
        }
    }
}
