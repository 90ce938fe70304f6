/*
 * Two HTTP endpoints that put serials into a warehouse's cleared staging bin. CreatePairingSerial
 * makes new serial records for one item and UOM, and UpdateDeliveryOrderReceiving receives
 * existing serials against transfer delivery orders. Each call checks API access, resolves the
 * warehouse and staging bin, saves each serial, then adds its quantity to the warehouse, bin, zone
 * and item master summaries and records a transaction under one timestamp id shared by the whole
 * batch. Failures come back as a JsonBatchResponse with Success false. Most logging runs only when
 * the user's company has EnableDebugMode set.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.GARVONIA
{
  public partial class ReceivingController : ControllerBase
  {
    /// <summary>
    /// Creates and receives a batch of new serials for the item master and UOM named in
    /// receivingList.Master. The checks run in this order: FullAccess on AdHoc, warehouse, non-null
    /// serial list, staging bin, active item master, active UOM of that item, then no clash with an
    /// existing active serial. Any failed check returns before anything is written. Inside the loop
    /// each serial is saved on its own, so an exception partway leaves the earlier serials
    /// committed.
    /// </summary>
    [Authorize]
    [SwaggerOperation(Summary = "API to login and retrieve token")]
    [Route("CreatePairingSerial")]
    [HttpPost]
    public async Task<JsonResult> CreatePairingSerial(JsonItemSerialList receivingList)
    {
      // Each branch fills resp. Branches that fail early return it at once; the others fall
      // through to the final return.
      JsonBatchResponse resp = new JsonBatchResponse();
      // Logger carries the request's controller, client IP, username and action, so each Log call
      // only supplies the company id, area and message.
      LogHelper Logger = new LogHelper
      {
        Controller = "Receiving",
        ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
        Username = _userService.GetUsername(),
        Action = "CreatePairingSerial"
      };

      try
      {
        // Access is checked for the current user, company and client IP against the FullAccess
        // action on the AdHoc controller type.
        if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.FullAccess.ToString(), ControllerType.AdHoc.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
        {
          using (CyrivelDataEntities db = new CyrivelDataEntities())
          {
            List<JsonItemSerial> serialList = receivingList.ItemSerialList;
            // The whole serial table is read once, before any insert in this request, and the
            // duplicate check below runs in memory against this list.
            List<a_item_serial> serials = await db.a_item_serial.ToListAsync();

            // A warehouse that cannot be resolved ends the request, and the message echoes the
            // requested code.
            a_warehouse wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
            if (wareHouse == null)
            {
              resp.Success = false;
              resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";

              if (_userService.GetUserCompany().EnableDebugMode)
              {
                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
              }

              return new JsonResult(resp);
            }

            // compId comes from the warehouse's entity group and tags the per-serial logs, while
            // error logs use the signed-in user's company id.
            int compId = wareHouse.a_entity.a_entity_group.CompanyId;

            // A null list gives "No items found" and falls through to the final return. An empty
            // but non-null list loops zero times and reports success.
            if (serialList != null)
            {
              // This lookup only guards that a cleared staging bin exists. The bin id stored on
              // each serial is looked up again inside the loop with .Value.
              int? receivingBin = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, cleared: true);
              if (receivingBin != null)
              {
                // The item master is matched by code among active rows, and FirstOrDefault takes
                // the first one if several share the code.
                a_item_master itemMaster = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == receivingList.Master.ItemMasterCode && x.IsActive);

                if (itemMaster != null)
                {
                  // The UOM must be active and belong to the matched item master, so a UOM code
                  // from another item is reported as not found.
                  a_item_uom uomMaster = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == receivingList.Master.ItemUomCode && x.IsActive && x.ItemMasterId == itemMaster.ItemMasterId);

                  if (uomMaster != null)
                  {
                    // The local time to the millisecond gives a 17-digit string, and every serial
                    // in this batch is recorded under it.
                    string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    // This finds the first submitted serial whose SerialNo equals any active
                    // stored serial. Inactive stored serials do not block reuse of a number.
                    JsonItemSerial existingSerial = serialList.FirstOrDefault(s => serials.Any(x => x.Serial == s.SerialNo && x.IsActive));
                    if (existingSerial != null)
                    {
                      resp.Success = false;
                      resp.Message = "Serial: " + existingSerial.SerialNo + " already exists";

                      return new JsonResult(resp);
                    }

                    foreach (JsonItemSerial serial in serialList)
                    {
                      if (_userService.GetUserCompany().EnableDebugMode)
                      {
                        Logger.Log(compId, "Pairing Receiving", "Serial Processing [Serial: " + serial.SerialNo + "]");
                      }

                      // The serial is created already received into the staging bin. EncodedEPC is
                      // set to the same value as the serial number, and the print count starts at
                      // zero.
                      a_item_serial newSerial = new a_item_serial
                      {
                        Serial = serial.SerialNo,
                        EncodedEPC = serial.SerialNo,
                        Qty = serial.Qty,
                        IsReceived = true,
                        ReceivedBy = _userService.GetUserId(),
                        ReceivedDate = DateTime.Now,
                        BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, cleared: true).Value,
                        ItemMasterId = itemMaster.ItemMasterId,
                        ItemUomId = uomMaster.ItemUomId,
                        CreatedBy = _userService.GetUserId(),
                        CreatedDate = DateTime.Now,
                        PrintedCount = 0,
                        IsActive = true
                      };
                      db.a_item_serial.Add(newSerial);
                      // Saving before the summary updates assigns ItemSerialId, which the
                      // transaction record below needs.
                      await db.SaveChangesAsync();

                      // Each of the four summaries adds the serial's Qty. The warehouse, zone and
                      // company ids are derived from the serial's bin.
                      InventoryHelper.UpdateWarehouseSummary(StandardHelper.GetWarehouseIdByBin(newSerial.BinId), newSerial.ItemMasterId.Value, newSerial.ItemUomId.Value, newSerial.Qty);
                      InventoryHelper.UpdateBinSummary(newSerial.BinId, newSerial.ItemMasterId.Value, newSerial.ItemUomId.Value, newSerial.Qty);
                      InventoryHelper.UpdateZoneSummary(StandardHelper.GetZoneIdByBin(newSerial.BinId), newSerial.ItemMasterId.Value, newSerial.ItemUomId.Value, newSerial.Qty);
                      InventoryHelper.UpdateItemMasterSummary(StandardHelper.GetCompanyIdByBin(newSerial.BinId), newSerial.ItemMasterId.Value, newSerial.ItemUomId.Value, newSerial.Qty);

                      // Packages is read only when IsPallet is true; otherwise 0 is passed.
                      // ItemSerialId is passed both as the serial and as the reference id.
                      InventoryHelper.UpdateSerialTransaction(transactionId, "Ad-Hoc Pairing", newSerial.ItemSerialId, newSerial.IsPallet ? newSerial.Packages.Value : 0, newSerial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "", TransactionType.PairingReceiving, newSerial.ItemSerialId);
                    }

                    resp.Success = true;
                    resp.Message = "Serials have done receiving";
                  }
                  else
                  {
                    resp.Success = false;
                    resp.Message = "Item UOM: " + receivingList.Master.ItemUomCode + " not found";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                      Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", "Error: [" + resp.Message + "]");
                    }

                    return new JsonResult(resp);
                  }
                }
                else
                {
                  resp.Success = false;
                  resp.Message = "Item code: " + receivingList.Master.ItemMasterCode + " not found";

                  if (_userService.GetUserCompany().EnableDebugMode)
                  {
                    Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", "Error: [" + resp.Message + "]");
                  }

                  return new JsonResult(resp);
                }
              }
              else
              {
                resp.Success = false;
                resp.Message = "Receiving bin not found";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                  Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", "Error: [" + resp.Message + "]");
                }

                return new JsonResult(resp);
              }
            }
            else
            {
              resp.Success = false;
              resp.Message = "No items found";

              if (_userService.GetUserCompany().EnableDebugMode)
              {
                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
              }
            }
          }
        }
        else
        {
          resp.Success = false;
          resp.Message = "Not authenticated!";

          if (_userService.GetUserCompany().EnableDebugMode)
          {
            Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
          }
        }
      }
      catch (Exception ex)
      {
        resp.Success = false;
        resp.Message = ex.Message;

        if (_userService.GetUserCompany().EnableDebugMode)
        {
          Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
        }
      }

      return new JsonResult(resp);
    }

    /// <summary>
    /// Receives existing serials against active, non-cancelled transfer delivery orders and needs
    /// Commit access on DeliveryReceiving. A first pass checks every line's order and serial before
    /// any write. A second pass applies the updates and collects integration payloads, which are
    /// posted in the background after the loop.
    /// </summary>
    [Authorize]
    [SwaggerOperation(Summary = "API to login and retrieve token")]
    [Route("UpdateDeliveryOrderReceiving")]
    [HttpPut]
    public async Task<JsonResult> UpdateDeliveryOrderReceiving(JsonItemSerialList receivingList)
    {
      JsonBatchResponse resp = new JsonBatchResponse();
      LogHelper Logger = new LogHelper
      {
        Controller = "Receiving",
        ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
        Username = _userService.GetUsername(),
        Action = "UpdateDeliveryOrderReceiving"
      };

      try
      {
        if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Commit.ToString(), ControllerType.DeliveryReceiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
        {
          using (CyrivelDataEntities db = new CyrivelDataEntities())
          {

            // This holds one integration entry per order RefNo, built up during the second pass.
            List<IntegrationModel> integrationModel = new List<IntegrationModel>();

            List<JsonItemSerial> serialList = receivingList.ItemSerialList;
            List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
            List<a_delivery_order> deliveryOrders = await db.a_delivery_order.ToListAsync();
            List<a_packing> packings = await db.a_packing.ToListAsync();
            List<a_picking_serial> pickingSerials = await db.a_picking_serial.ToListAsync();

            if (_userService.GetUserCompany().EnableDebugMode)
            {
              // The full request is serialized to JSON into the debug log before any validation.
              Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Incoming Transfer Receiving: " + JsonConvert.SerializeObject(receivingList));
            }

            a_warehouse wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
            if (wareHouse == null)
            {
              resp.Success = false;
              resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";

              if (_userService.GetUserCompany().EnableDebugMode)
              {
                Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Error: [" + resp.Message + "]");
              }

              return new JsonResult(resp);
            }

            int compId = wareHouse.a_entity.a_entity_group.CompanyId;
            // The company's EnableIntegration flag decides whether payloads are built and posted.
            bool isIntegration = wareHouse.a_entity.a_entity_group.a_company.EnableIntegration;

            if (serialList != null)
            {
              string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

              // First pass, validation only. Each line needs a matching transfer order and a
              // serial matched by Serial, or by EncodedEPC when EpcNo is given. The serial must
              // not be received yet, must be active, and must sit in a bin whose zone belongs to
              // the order's WarehouseId.
              foreach (JsonItemSerial serial in serialList)
              {
                // An order matches on DeliveryRefNo and must be active, not cancelled and flagged
                // IsTransfer.
                a_delivery_order checkOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled && x.a_order.IsTransfer);
                if (checkOrder == null)
                {
                  resp.Success = false;
                  resp.Message = "Delivery order " + serial.OrderNo + " not found";

                  if (_userService.GetUserCompany().EnableDebugMode)
                  {
                    Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Error: [" + resp.Message + "]");
                  }

                  return new JsonResult(resp);
                }

                if (!serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == checkOrder.a_order.WarehouseId))
                {
                  resp.Success = false;
                  resp.Message = "Serial: " + serial.SerialNo + " not found";

                  if (_userService.GetUserCompany().EnableDebugMode)
                  {
                    Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Error: [" + resp.Message + "]");
                  }

                  return new JsonResult(resp);
                }
              }

              // Second pass. Entities updated earlier in this loop are the same objects held in
              // the in-memory lists. If a serial appears twice, the first line marks it received,
              // so the second finds no match and the request returns "not found" after the first
              // line was saved.
              foreach (JsonItemSerial serial in serialList)
              {
                a_delivery_order deliveryOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled && x.a_order.IsTransfer);

                if (deliveryOrder != null)
                {
                  // The staging bin belongs to the receiving warehouse, not to the order's
                  // warehouse used in the serial match.
                  int? receivingBin = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, cleared: true);
                  if (receivingBin != null)
                  {
                    a_item_serial sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == deliveryOrder.a_order.WarehouseId);
                    if (sn != null)
                    {
                      if (_userService.GetUserCompany().EnableDebugMode)
                      {
                        Logger.Log(compId, "Transfer Receiving", "Serial Processing [Serial: " + sn.Serial + "]");
                      }

                      // This takes the first detail line for the serial's item that still has
                      // outstanding quantity (Qty - ReceivedQty > 0). If there is none, or no
                      // picked serial matches below, the serial is left unchanged and the loop
                      // moves on without an error.
                      a_delivery_order_detail doDetail = deliveryOrder.a_delivery_order_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId && x.Qty - x.ReceivedQty > 0);
                      if (doDetail != null)
                      {
                        a_delivery_order_serial pickedSerial;
                        // A plain serial is matched through its picking serial, and a package
                        // serial through its packing serial's picking serial. The ?. operator
                        // skips rows that lack that link.
                        if (!serial.IsPackage)
                        {
                          pickedSerial = doDetail.a_delivery_order_serial.FirstOrDefault(y => !y.IsReceived && !y.IsPutaway && y.a_picking_serial?.ItemSerialId == sn.ItemSerialId);
                        }
                        else
                        {
                          pickedSerial = doDetail.a_delivery_order_serial.FirstOrDefault(y => !y.IsReceived && !y.IsPutaway && y.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                        }

                        if (pickedSerial != null)
                        {
                          // ReceivedQty grows by the serial's Qty. For example, a detail with Qty
                          // 10 and ReceivedQty 6, given a serial of Qty 4, reaches 10 and no
                          // longer counts as outstanding.
                          pickedSerial.a_delivery_order_detail.ReceivedQty += sn.Qty;
                          pickedSerial.IsReceived = true;
                          pickedSerial.ReceivedBy = _userService.GetUserId();
                          pickedSerial.ReceivedDate = DateTime.Now;
                          db.Entry(pickedSerial).State = EntityState.Modified;
                          await db.SaveChangesAsync();

                          // The transit flags are cleared and the serial is marked received. The
                          // origin bin is captured before BinId is changed so the bin transaction
                          // can record the move.
                          sn.IsPicked = false;
                          sn.IsIssued = false;
                          sn.IsTransferTransit = false;
                          sn.IsReceived = true;
                          var originBin = sn.BinId;
                          var originZone = sn.a_bin.ZoneId;
                          var originWarehouse = sn.a_bin.a_zone.WarehouseId;
                          // The serial moves to the receiving warehouse's cleared staging bin.
                          sn.BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, cleared: true).Value;
                          db.Entry(sn).State = EntityState.Modified;
                          await db.SaveChangesAsync();

                          // The summaries add Qty at the serial's location after the move, reached
                          // through sn.a_bin.
                          InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                          InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                          InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                          InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                          // This records a bin-to-bin movement from the origin bin to the staging
                          // bin, referenced by the delivery order serial's id.
                          InventoryHelper.UpdateSerialBinTransaction(transactionId, "Receiving", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), "", TransactionType.InterWarehouseTransferReceiving, pickedSerial.DeliveryOrderSerialId);

                          // This success log is written whether or not debug mode is on.
                          Logger.Log(compId, "Transfer Receiving", "Serial Received [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Delivery Order: " + deliveryOrder.DeliveryRefNo + "]");

                          if (sn.IsPallet)
                          {
                            UpdatePalletReceiving(sn.ItemSerialId);
                            UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                          }

                          if (isIntegration)
                          {
                            // Orders whose TransferType is "IsConverted" are received but left out
                            // of the integration payload.
                            if (!"IsConverted".Equals(deliveryOrder.a_order.TransferType))
                            {
                              // Payloads are grouped by order RefNo, and item lines within each
                              // are merged by item code. For example, serials of Qty 3 and 5 of
                              // one item on the same order give one line of Qty 8. Remove followed
                              // by Add moves the updated line to the end of the list.
                              IntegrationModel itemFulfillment = integrationModel.FirstOrDefault(x => x.ItemFullfillmentModel.soid == deliveryOrder.a_order.RefNo);

                              if (itemFulfillment != null)
                              {
                                ItemDetailsModel itemDetail = itemFulfillment.ItemFullfillmentModel.items.FirstOrDefault(x => x.item_id == sn.a_item_master.Code);
                                if (itemDetail != null)
                                {
                                  itemDetail.qty += sn.Qty;
                                  itemFulfillment.ItemFullfillmentModel.items.Remove(itemDetail);
                                  itemFulfillment.ItemFullfillmentModel.items.Add(itemDetail);
                                }
                                else
                                {
                                  itemDetail = new ItemDetailsModel
                                  {
                                    item_id = sn.a_item_master.Code,
                                    location = wareHouse.Code,
                                    qty = sn.Qty
                                  };
                                  itemFulfillment.ItemFullfillmentModel.items.Add(itemDetail);
                                }
                              }
                              else
                              {
                                // A new order payload starts with status "received", and its
                                // location is the receiving warehouse's code.
                                ItemFullfillmentModel fulfillment = new ItemFullfillmentModel { soid = deliveryOrder.a_order.RefNo, status = "received" };
                                ItemDetailsModel item = new ItemDetailsModel
                                {
                                  item_id = sn.a_item_master.Code,
                                  location = wareHouse.Code,
                                  qty = sn.Qty
                                };
                                fulfillment.items.Add(item);

                                IntegrationModel integration = new IntegrationModel
                                {
                                  CompId = compId,
                                  TransactionType = TransactionType.InboundDelivery,
                                  ItemFullfillmentModel = fulfillment
                                };
                                integrationModel.Add(integration);
                              }
                            }
                          }
                        }
                      }
                    }
                    else
                    {
                      resp.Success = false;
                      resp.Message = "Serial: " + serial.SerialNo + " not found";

                      if (_userService.GetUserCompany().EnableDebugMode)
                      {
                        Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Error: [" + resp.Message + "]");
                      }

                      return new JsonResult(resp);
                    }
                  }
                  else
                  {
                    resp.Success = false;
                    resp.Message = "Receiving bin not found";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                      Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Error: [" + resp.Message + "]");
                    }

                    return new JsonResult(resp);
                  }

                  // This runs after each line of the order. Once no detail has outstanding
                  // quantity the order is marked received, and later lines for the same order save
                  // it again.
                  bool hasItem = deliveryOrder.a_delivery_order_detail.Any(x => x.Qty - x.ReceivedQty > 0);
                  if (!hasItem)
                  {
                    deliveryOrder.IsReceived = true;
                    deliveryOrder.ReceivedBy = _userService.GetUserId();
                    deliveryOrder.ReceivedDate = DateTime.Now;
                    db.Entry(deliveryOrder).State = EntityState.Modified;
                    await db.SaveChangesAsync();

                    Logger.Log(compId, "Transfer Receiving", "Delivery Order Received [Order No: " + deliveryOrder.DeliveryRefNo + "]");
                  }
                }
                else
                {
                  resp.Success = false;
                  resp.Message = "Delivery order " + serial.OrderNo + " not found";

                  if (_userService.GetUserCompany().EnableDebugMode)
                  {
                    Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Error: [" + resp.Message + "]");
                  }

                  return new JsonResult(resp);
                }
              }

              // The task is not awaited, so the response is returned before the posts finish. Each
              // order's payload is posted in turn, and the outcome is only logged. The & operator
              // evaluates both bool operands.
              Task.Run(async () =>
              {
                if (integrationModel.Count > 0 & isIntegration)
                {
                  foreach (var model in integrationModel)
                  {
                    ResponseModel response = await IntegrationHelper.PostDataAsync(model);

                    if (response.Success)
                    {
                      Logger.Log(_userService.GetUserCompanyId(), "API Integration", "Success: [" + response.Message + "], Receipt: [" + response.Receipt_Id + "]");
                    }
                    else
                    {
                      Logger.Log(_userService.GetUserCompanyId(), "API Integration", "Error: [" + response.Message + "], Receipt: [" + response.Receipt_Id + "]");
                    }
                  }
                  return;
                }
              });

              // Success is reported even when some lines were skipped for lack of an open detail
              // or picked serial.
              resp.Success = true;
              resp.Message = "Serials have done receiving";
            }
            else
            {
              resp.Success = false;
              resp.Message = "No items found";

              if (_userService.GetUserCompany().EnableDebugMode)
              {
                Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Error: [" + resp.Message + "]");
              }
            }
          }
        }
        else
        {
          resp.Success = false;
          resp.Message = "Not authenticated!";

          if (_userService.GetUserCompany().EnableDebugMode)
          {
            Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Error: [" + resp.Message + "]");
          }
        }
      }
      catch (Exception ex)
      {
        resp.Success = false;
        // The client gets a generic message, and the exception detail goes only to the debug log
        // through GetExceptionMessage. CreatePairingSerial instead returns ex.Message directly.
        resp.Message = "Error occured. Please contact administrator!";

        if (_userService.GetUserCompany().EnableDebugMode)
        {
          Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Error: [" + LogHelper.GetExceptionMessage(ex) + "]");
        }
      }

      return new JsonResult(resp);
    }
  }
}
