/*
 * Receives part of a set of delivery orders into the request's warehouse. It passes the submitted
 * serials, the Receive status and the receiving user to ReceivingHelper, then uses the delivery
 * orders and serials it returns. It records one warehouse-transfer-receive movement per matching
 * picking serial into the receiving bin, and a receive summary for serials received into this
 * warehouse. Movements are written before summaries, and each is written only when its list is
 * non-empty. If the user's company has integration enabled, it then either posts one "received"
 * fulfilment per order, or creates stock transfer and RFID adjustment records per delivery order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Logics.Integration.OCEAN;
using Cyrivel.Core.V2;
using Cyrivel.Core.V2.Helpers;
using IntegrationHelper = Cyrivel.Core.Helpers.IntegrationHelper;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Models;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        [HttpPost]
        [Route("PartiallyPostDeliveryOrder")]
        public async Task PartiallyPostDeliveryOrder([FromBody] JsonItemSerialList receivingList)
        {
            var userId = _userService.GetUserId();
            var userName = _userService.GetUsername();
            var company = _userService.GetUserCompany();
            var warehouse = receivingList.Warehouse;
            var LoggerV1 = new Core.Helpers.LogHelper { Controller = "Receiving", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = userName, Action = "PartiallyPostDeliveryOrder" };

            // Looked up once, so every movement shares this bin's BinId, its zone and that zone's
            // warehouse as its destination.
            var receivingBin = StandardHelper.GetBinLocationById(receivingList.Receiving.ReceivingBinId);

            var transactions = new List<TransactionModel>();
            var summaries = new List<SummaryModel>();

            // The receiving number groups all serial movements in UpdateSerialTransaction and is
            // also stamped on each summary.
            var TransactionId = receivingList.Receiving.CyrivelReceivingNumber;

            var deliveryOrders = ReceivingHelper.UpdateDeliveryOrderStatusPartial(receivingList.ItemSerialList, Core.Models.DeliveryOrderStatusEnum.Receive, receivingList.Receiving.ReceivedBy);
            var serialsToUpdate = ReceivingHelper.GetDeliveryOrderSerialPartial(receivingList.ItemSerialList);

            foreach (var deliveryOrder in deliveryOrders)
            {
                foreach (var item in serialsToUpdate)
                {
                    // For each returned order and each returned serial, only that order's
                    // delivery-order serials whose picking serial matches are used. A serial found
                    // in two orders therefore yields two movements, one per order.
                    foreach (var serial in deliveryOrder.a_delivery_order_serial.Where(x=>x.a_picking_serial.ItemSerialId == item.ItemSerialId))
                    {
                        // Origin bin, zone and warehouse come from the item serial's current bin,
                        // and destination from the receiving bin. Unlike the summaries, each
                        // movement's TransactionId is its own DeliveryOrderSerialId rather than
                        // the receiving number.
                        var transaction = new TransactionModel()
                        {
                            ItemSerialId = serial.a_picking_serial.ItemSerialId,
                            ItemMasterId = serial.a_picking_serial.a_item_serial.ItemMasterId,
                            Qty = serial.a_picking_serial.Qty,
                            WarehouseId = receivingList.Warehouse.WarehouseId,
                            OriginBin = serial.a_picking_serial.a_item_serial.BinId,
                            DestinationBin = receivingBin.BinId,
                            OriginZone = serial.a_picking_serial.a_item_serial.a_bin.a_zone.ZoneId,
                            DestinationZone = receivingBin.a_zone.ZoneId,
                            OriginWarehouse = serial.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId,
                            DestinationWarehouse = receivingBin.a_zone.WarehouseId,
                            TransactionType = TransactionType.WAREHOUSE_TRANSFER_RECEIVE,
                            TransactionId = serial.DeliveryOrderSerialId
                        };

                        transactions.Add(transaction);
                    }
                }
            }

            foreach (var item in serialsToUpdate)
            {
                // Skips serials whose TransactionTypeId string equals DELIVERY's integer passed
                // through GetString. It also skips serials whose receiving warehouse is not the
                // request's warehouse, so those change only through the movements above.
                if (item.TransactionTypeId != ((int)TransactionType.DELIVERY).GetString() && receivingList.Warehouse.WarehouseId == item.a_receiving_serial.ReceivingWarehouseId)
                {
                    summaries.Add(new SummaryModel()
                    {
                        ItemMasterCode = item.a_receiving_serial.a_item.ItemMasterCode,
                        ItemMasterId = item.a_receiving_serial.ItemMasterId,
                        Qty = item.Qty,
                        WarehouseId = receivingList.Warehouse.WarehouseId,
                        Bin = item.a_receiving_serial.ReceivingBin,
                        Zone = item.a_receiving_serial.ReceivingZone,
                        TransactionType = TransactionType.RECEIVE,
                        ItemSerialId = item.a_receiving_serial.ItemSerialId,
                        UnitPrice = item.a_receiving_serial.UnitPrice,
                        BinId = item.a_receiving_serial.ReceivingBinId,
                        ZoneId = item.a_receiving_serial.ReceivingZoneId,
                        BatchNo = item.a_receiving_serial.BatchNo,
                        LotNo = item.a_receiving_serial.LotNo,
                        TransactionId = receivingList.Receiving.CyrivelReceivingNumber,
                        CompanyId = receivingList.Warehouse.CompanyId.Value,
                    });
                }
            }

            if (transactions.Count > 0)
            {
                InventoryHelper.UpdateSerialTransaction(TransactionId, transactions, userId);
            }

            if (summaries.Count > 0)
            {
                // Summaries are applied under the signed-in user's company, while each summary
                // carries the request warehouse's CompanyId.
                InventoryHelper.UpdateSummary2(summaries, company.CompanyId);
            }

            if (company.EnableIntegration)
            {
                // The integration options are exclusive: the stock-transfer branch runs only when
                // this parameter is false.
                if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.WHMS_SMARTAPI_INTEGRATION))
                {
                    // Items are grouped by OrderId, and each group becomes one fulfilment whose
                    // soid is the DeliveryRefNo of the returned order with that DeliveryOrderId.
                    // Within a group, lines with the same ItemMasterId merge and their Qty is
                    // summed, for example item A with 2 and with 3 gives one line of 5. The item
                    // code is taken from the first line, and the location is the request
                    // warehouse's code.
                    var itemSerialGroup = receivingList.ItemSerialList.GroupBy(x => x.OrderId).ToList();

                    var list2 = itemSerialGroup.Select(x => new ItemFullfillmentModel()
                    {
                        soid = deliveryOrders.FirstOrDefault(o => o.DeliveryOrderId == x.Key).DeliveryRefNo,
                        status = "received",
                        items = x.GroupBy(a => a.ItemMasterId).Select(e =>
                        {
                            return new ItemDetailsModel()
                            {
                                item_id = e.FirstOrDefault().ItemMasterCode,
                                location = warehouse.Code,
                                qty = e.Sum(s => s.Qty),
                            };
                        }).ToList(),
                    }).ToList();

                        if (list2.Count > 0)
                            foreach (var item in list2)
                            {
                                // The delivery order is found again by DeliveryRefNo. Orders whose
                                // order TransferType is "IsConverted" are not posted.
                                var transferType = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == item.soid).a_order.TransferType;

                                if (!transferType.Equals("IsConverted"))
                                {
                                    // IsTransfer on the matched delivery order decides whether the
                                    // post is a warehouse-transfer receive or a plain receiving.
                                    ResponseModel results = await IntegrationHelper.PostDataAsync(new IntegrationModel
                                    {
                                        CompId = company.CompanyId,
                                        UserId = userId,
                                        TransactionType = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == item.soid).IsTransfer ? TransactionType.WAREHOUSE_TRANSFER_RECEIVE : TransactionType.RECEIVING,
                                        ItemFullfillmentModel = item
                                    });

                                    // Either outcome is only logged with its message and receipt
                                    // id. A failed post does not stop later posts or undo the
                                    // inventory writes made above.
                                    if (results.Success)
                                    {
                                        LoggerV1.Log(_userService.GetUserCompanyId(), "API Integration", "Success: [" + results.Message + "], Receipt: [" + results.Receipt_Id + "]", null);
                                    }
                                    else
                                    {
                                        LoggerV1.Log( _userService.GetUserCompanyId(), "API Integration", "Error: [" + results.Message + "], Receipt: [" + results.Receipt_Id + "]", null);
                                    }
                                }
                            }
                  }
                  else if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.WHMS_CYDENIA_INTEGRATION))
                  {
                            foreach (var doc in deliveryOrders)
                            {
                                // Runs per returned delivery order, awaiting the stock transfer
                                // before the RFID adjustment, with the order id cast to int.
                                await SmartApi.CreateStockTransferSimple(userId, userName, company.CompanyId, true, (int)doc.DeliveryOrderId, LoggerV1);
                                await SmartApi.CreateStockAdjustmentRFIDSimple(userId, userName, company.CompanyId, true, (int)doc.DeliveryOrderId, LoggerV1, false, false, false, false, false, true, false, false);
                            }
                   }
            }
        }
    }
}
