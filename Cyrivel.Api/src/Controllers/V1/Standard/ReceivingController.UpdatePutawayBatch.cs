/*
 * Handles a putaway request that moves a list of serials, matched by serial number or encoded EPC,
 * into one bin of a named warehouse. After an access check it loads the matching serial rows,
 * resolves the warehouse and bin, and snapshots the named receiving orders as JSON old values. For
 * each serial it changes the bin, marks its first open received-but-not-put-away receiving line as
 * put away (which can complete the whole order), and records an inventory bin transaction. When
 * the EnablePutawayOrder parameter is on, moves between bin types are also gathered into one
 * PUTAWAY misc document. The changes are saved and tally generation is started in the background.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Cyrivel.Api.Models;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Newtonsoft.Json;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Models.Qilinsoft;
using Cyrivel.Core.Services;
using System.Linq.Expressions;
using Cyrivel.Core.V2.Controllers;
using Cyrivel.Api.Models.Standard;
using System.IdentityModel.Tokens.Jwt;
using System.Text.Json;
using Event = JsonDataClass.Event;
using Cyrivel.Sync.Alien;
using Cyrivel.Sync.Zebra;
using System.Net.Sockets;
using Z.Expressions;
using MPUPDATEDATA = ActionLibraryTCPIP.MPUPDATEDATA;
using Member = JsonDataClass.Member;
using Microsoft.IO;
using Microsoft.Extensions.Caching.Memory;
using System.Threading.Tasks.Dataflow;
using Cyrivel.Data.Repository;
using TimeZoneConverter;
using System.Security.Policy;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR.Protocol;
using Cyrivel.Sync.Common;
using System.IO.Ports;
using Cyrivel.Sync.OnRhino;
using Microsoft.AspNetCore.Cors;
using ZXing.Datamatrix.Encoder;
using static System.Net.WebRequestMethods;
using JsonDataClass.Unitech;
using Microsoft.AspNetCore.Server.IIS.Core;
using System.Transactions;
using Cyrivel.Core.Configuration;
using Microsoft.Extensions.Configuration;
using JsonDataClass.TradeCloud;
using Polly;
using System.Diagnostics.Eventing.Reader;
using Dapper;

namespace Cyrivel.Api.Controllers.V1.Standard
{
  public partial class ReceivingController : ControllerBase
  {
    /// <summary>
    /// Moves every listed serial into one bin of the named warehouse. Every serial is looked up
    /// first, so a serial that is not found ends the request with a failure before anything is
    /// saved.
    /// </summary>
    private async Task<JsonResult> UpdatePutawayBatch(JsonItemSerialList putawayList)
    {
      #region Update Logic Migrated

      // Filled with Success and Message on every exit path; each early return hands it back as
      // JSON.
      var jsonResult = new JsonBatchResponse();
      // Carries controller, action, user name and client IP for every log call below.
      var logger = new LogHelper
      {
        Controller = Enum.GetName(ControllerType.Receiving),
        ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
        Username = _userService.GetUsername(),
        Action = Enum.GetName(ActionType.UpdateSerialBin)
      };

      // Access is checked per user, company, action, controller and client IP; on denial nothing
      // is read and the request falls through to the final return.
      if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
        Enum.GetName(ActionType.UpdateSerialBin), Enum.GetName(ControllerType.Receiving),
        HttpContext.Connection.RemoteIpAddress.ToString()))
      {
        using (var db = new CyrivelDataEntities())
        {
          // With automatic change detection off, edits to tracked entities are picked up only by
          // the explicit DetectChanges call before the final save, or by an entry whose State is
          // set directly.
          db.Configuration.AutoDetectChangesEnabled = false;

          List<JsonItemSerial> itemSerialItems = putawayList.ItemSerialList;
          // A null list becomes empty so the query below can still be built; a null list is later
          // answered with "No items found".
          var serialNoList = (itemSerialItems ?? new List<JsonItemSerial>()).Select(x => x.SerialNo);
          var epcNoList = (itemSerialItems ?? new List<JsonItemSerial>()).Select(x => x.EpcNo);
          // One query loads every row whose serial or encoded EPC appears in the request; the
          // per-item matching below runs in memory on this list.
          var serialList = await db.a_item_serial.Where(s => serialNoList.Contains(s.Serial) ||
            epcNoList.Contains(s.EncodedEPC)).ToListAsync().ConfigureAwait(false);

          // A null result is answered in the outer else branch with a "Warehouse not found"
          // message.
          var warehouse = StandardHelper.GetWarehouse(putawayList.Warehouse);

          List<TransactionModel> newTransactions = new List<TransactionModel>();
          // Stays empty unless the order snapshot below succeeds; it is handed to the tally
          // generator at the end.
          List<OrderTransactionModel> orderTran = new List<OrderTransactionModel>();

          // These values are read into locals here, and the background tally task at the end
          // receives the locals.
          var userId = _userService.GetUserId();
          var userName = _userService.GetUsername();
          var compId = _userService.GetUserCompanyId();
          var ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();

          // In debug mode the whole request is logged as JSON before any lookup of bin or serials.
          if (_userService.GetUserCompany().EnableDebugMode)
          {
            logger.Log(_userService.GetUserCompanyId(), "Putaway",
              $"Incoming Putaway: {JsonConvert.SerializeObject(putawayList)}");
          }

          if (warehouse != null)
          {
            // The bin code is looked up only within this warehouse, so the same code in another
            // warehouse does not match.
            var bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, warehouse.WarehouseId);

            if (bin != null)
            {
              if (itemSerialItems != null)
              {
                try
                {
                  // Dapper queries run on the raw connection of a separate context, so rows read
                  // here are not tracked by db.
                  using (var connection = new CyrivelDataEntities().Database.Connection)
                  {
                    // The inner join yields one row per detail line; an order with no detail lines
                    // yields no rows at all.
                    string sql = "select * from a_receiving a inner join a_receiving_detail b " +
                      "on a.receivingid = b.receivingid where a.receivingid in @Orders";

                    // Columns from ReceivingDetailId onward map to the detail, and each row
                    // produces its own header object holding one detail, so an order with three
                    // lines comes back as three header objects.
                    var orderlist = connection.Query<a_receiving, a_receiving_detail, a_receiving>(sql,
                      param: new { Orders = putawayList.ItemSerialList.Select(x => x.OrderId) }, splitOn: "ReceivingDetailId",
                      map: (header, detail) =>
                      {
                        header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                        header.a_receiving_detail.Add(detail);
                        return header;
                      }).ToList();

                    // Get Original Order Data
                    if (orderlist != null)
                    {
                      // Regroups by ReceivingId, keeping the first header and giving it the single
                      // detail of each row, deduplicated by ReceivingDetailId; rows (R1,D1),
                      // (R1,D2), (R1,D2) become R1 with D1 and D2.
                      var uniqueorderlist = orderlist.GroupBy(x => x.ReceivingId).Select(g =>
                      {
                        var header = g.First();
                        header.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).ToList()
                          .GroupBy(a => a.ReceivingDetailId).Select(v =>
                          {
                            var detail = v.First();
                            return detail;
                          }).ToList();
                        return header;
                      }).ToList();

                      if (uniqueorderlist.Count > 0)
                      {
                        // Each detail is serialized into JsonOldValue, capturing its state before
                        // this request changes PutawayQty.
                        orderTran = uniqueorderlist.Select(x => new OrderTransactionModel
                        {
                          TransactionId = x.ReceivingId,
                          TransactionDetail = x.a_receiving_detail.Select(d => new OrderTransactionDetailModel
                          {
                            DetailId = d.ReceivingDetailId,
                            JsonOldValue = JsonConvert.SerializeObject(d)
                          }).ToList()
                        }).ToList();
                      }
                    }
                  }
                }
                catch (Exception ex)
                {
                  // A failure in the snapshot is only logged; the putaway goes on with orderTran
                  // as it stood.
                  logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(ex));
                }

                var date = DateTime.Now;
                // A year-to-millisecond timestamp string shared as the reference of every
                // inventory transaction in this request.
                var transRef = date.ToString("yyyyMMddHHmmssfff");

                // A missing parameter row counts as off; otherwise BitValue, which may be null, is
                // used, so later checks need both HasValue and Value.
                var enablePutawayOrder = db.a_system_parameter.FirstOrDefault(x => x.Name == "EnablePutawayOrder") == null ? (bool?)false : db.a_system_parameter.FirstOrDefault(x => x.Name == "EnablePutawayOrder").BitValue;
                
                // Always created, but RefNo stays empty when the feature is off, and later checks
                // test RefNo as well as the flag.
                var putawayMisc = new a_misc();

                if (enablePutawayOrder.HasValue && enablePutawayOrder.Value)
                {
                  var dateTime = new DateTimeOffset(DateTime.Now);
                  putawayMisc.WarehouseId = warehouse.WarehouseId;
                  // RefNo is PTA followed by Unix seconds, so two requests in the same second get
                  // the same RefNo; Remark holds the destination bin type id.
                  putawayMisc.RefNo = $"PTA{dateTime.ToUnixTimeSeconds()}";
                  putawayMisc.Type = "PUTAWAY";
                  putawayMisc.IsActive = true;
                  putawayMisc.Remark = bin.BinTypeId.ToString();
                  putawayMisc.CreatedBy = userId;
                  putawayMisc.CreatedDate = DateTime.Now;
                }

                foreach (var serial in itemSerialItems)
                {
                  // The EPC comparison is skipped when the request's EpcNo is null or empty, so an
                  // empty EPC never matches a row by EncodedEPC.
                  if (!serialList.Any(s => s.Serial == serial.SerialNo || (!string.IsNullOrEmpty(serial.EpcNo) && s.EncodedEPC == serial.EpcNo)))
                  {
                    jsonResult.Success = false;
                    jsonResult.Message = $"Serial: {serial.SerialNo} not found";
                    return new JsonResult(jsonResult);
                  }
                }

                foreach (var serial in itemSerialItems)
                {
                  // Same match as the check above; when the serial and the EPC match different
                  // rows, the first loaded row wins.
                  var sn = serialList.FirstOrDefault(s => s.Serial == serial.SerialNo || (!string.IsNullOrEmpty(serial.EpcNo) && s.EncodedEPC == serial.EpcNo));

                  if (sn != null)
                  {
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                      logger.Log(compId, "Putaway", $"Serial Processing [Serial: {sn.Serial}]");
                    }

                    // Only non-pallet serials with both item and UOM, moving to a bin whose type
                    // differs from their current bin's type, go into the misc document.
                    if (enablePutawayOrder.HasValue && enablePutawayOrder.Value && !string.IsNullOrEmpty(putawayMisc.RefNo) && !sn.IsPallet && sn.ItemMasterId != null && sn.ItemUomId != null && bin.BinTypeId != sn.a_bin.BinTypeId)
                    {
                      // Lines are merged per item and UOM: serials of one item and UOM with Qty 5
                      // and 3 give one line with Qty 8; a new line gets the next LineNo, count
                      // plus one.
                      var miscItem = putawayMisc.a_misc_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId && x.ItemUomId == sn.ItemUomId);
                      if (miscItem != null)
                      {
                        miscItem.Qty += sn.Qty;
                      }
                      else
                      {
                        var newMiscItem = new a_misc_detail
                        {
                          LineNo = putawayMisc.a_misc_detail.Count + 1,
                          ItemMasterId = sn.ItemMasterId.Value,
                          ItemUomId = sn.ItemUomId.Value,
                          Qty = sn.Qty,
                          IsActive = true,
                          CreatedBy = userId,
                          CreatedDate = DateTime.Now
                        };
                        miscItem = newMiscItem;
                        putawayMisc.a_misc_detail.Add(miscItem);
                      }

                      // Each serial is recorded under its line, with the type of the bin it is
                      // leaving kept in Remark.
                      var miscDoItem = new a_misc_serial
                      {
                        ItemSerialId = sn.ItemSerialId,
                        Qty = sn.Qty,
                        Remark = sn.a_bin.BinTypeId.ToString(),
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                      };

                      miscItem.a_misc_serial.Add(miscDoItem);
                    }

                    // The current bin is kept before BinId is overwritten, because it is passed
                    // below as the source bin of the inventory transaction.
                    var originalBinId = sn.BinId;
                    var originalZone = sn.a_bin.ZoneId;
                    sn.BinId = bin.BinId;

                    // Handle Pallet Serial
                    if (sn.IsPallet)
                    {
                      UpdatePalletBin(sn.ItemSerialId, bin.BinId);
                    }

                    // Order Putaway Transaction Log
                    var orderPutawaySN = sn.a_receiving_serial.FirstOrDefault(x => x.IsReceived && !x.IsPutaway && x.IsActive);
                    // Only the first active line that is received but not put away is closed, so
                    // one request closes at most one receiving line per serial.
                    if (orderPutawaySN != null)
                    {
                      orderPutawaySN.IsPutaway = true;
                      orderPutawaySN.PutawayBy = _userService.GetUserId();
                      orderPutawaySN.PutawayDate = DateTime.Now;
                      // The detail's PutawayQty grows by the line's Qty: ReceivedQty 10,
                      // PutawayQty 6 and a line Qty of 4 give PutawayQty 10.
                      orderPutawaySN.a_receiving_detail.PutawayQty += orderPutawaySN.Qty;
                      // Setting the state marks this entry modified, so the following save writes
                      // it even though change detection is off.
                      db.Entry(orderPutawaySN).State = EntityState.Modified;
                      
                      await db.SaveChangesAsync().ConfigureAwait(false);

                      #region Mark Order Putaway
                      var dbrd = orderPutawaySN.a_receiving_detail.a_receiving;

                      if (!dbrd.IsPutaway)
                      {
                        if (dbrd.IsReceived || dbrd.IsClosed)
                        {
                          var isPutaway = dbrd.a_receiving_detail.Any(x => (x.ReceivedQty - x.PutawayQty) > 0 && x.IsActive);
                          if (!isPutaway)
                          {
                            dbrd.IsPutaway = true;
                            dbrd.PutawayBy = _userService.GetUserId();
                            dbrd.PutawayDate = DateTime.Now;
                            dbrd.UpdatedBy = _userService.GetUserId();
                            dbrd.UpdatedDate = DateTime.Now;

                            logger.Log(compId, "Putaway", $"Order Putaway [Order No: {dbrd.ReceivingRefNo}]");
                          }
                        }
                      }
                      #endregion

                      #region Update Inventory
                      // Pallets pass their Packages value as the package count and other serials
                      // pass 0; the last argument links the transaction to the closed receiving
                      // line.
                      InventoryHelper.UpdateSerialBinTransaction(transRef, "Putaway",
                        sn.ItemSerialId,
                        !sn.IsPallet ? 0 : sn.Packages.Value, originalBinId, sn.BinId,
                        sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.OrderPutaway, orderPutawaySN.ReceivingSerialId);
                      #endregion
                    }
                    else
                    {
                      #region Update Inventory
                      // Without an open receiving line, the serial's own ItemSerialId goes into
                      // the slot that otherwise holds the receiving serial id.
                      InventoryHelper.UpdateSerialBinTransaction(transRef, "Putaway",
                        sn.ItemSerialId,
                        !sn.IsPallet ? 0 : sn.Packages.Value, originalBinId, sn.BinId,
                        sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.OrderPutaway, sn.ItemSerialId);
                      #endregion
                    }

                    // Logged after the bin change, so Location reflects sn.a_bin as it stands at
                    // this point.
                    logger.Log(compId, "Putaway", $"Serial Putaway [Serial: {sn.Serial}; Location: {sn.a_bin.Code}; Qty: {sn.Qty}; SKU: {sn.a_item_master.Code}; UOM: {sn.a_item_uom.Code}]");
                    orderPutawaySN = null;
                  }
                  else
                  {
                    jsonResult.Success = false;
                    jsonResult.Message = $"Serial: {serial.SerialNo} not found";
                    return new JsonResult(jsonResult);
                  }
                }

                // The misc document is added only when at least one line was collected.
                if (enablePutawayOrder.HasValue && enablePutawayOrder.Value && !string.IsNullOrEmpty(putawayMisc.RefNo) && putawayMisc.a_misc_detail.Any())
                {
                  db.a_misc.Add(putawayMisc);
                }

                // Needed because automatic detection is off; it picks up BinId, the order flags
                // and the misc graph before the save.
                db.ChangeTracker.DetectChanges();
                await db.SaveChangesAsync().ConfigureAwait(false);

                // Generate TransferBy Tallies
                Task.Run(async () => await GenerateTallyOperationProcessor
                (compId, userId, userName, ipAddress, default, default, default, default, default, default, default, orderTran, default, default, default, Convert.ToInt32(bin.BinId), warehouse.WarehouseId,
                default, OperationTransactionType.Putaway, OwnershipTransactionType.OnHand)
                  .ConfigureAwait(false));

                // The tally task above is started with Task.Run and not awaited, so success is
                // reported once the save completes, whatever the task's outcome.
                jsonResult.Success = true;
                jsonResult.Message = "Serials have done putaway";
              }
              else
              {
                // Reached only for a null list; an empty list passes through the loops and reports
                // success.
                jsonResult.Success = false;
                jsonResult.Message = "No items found";
                return new JsonResult(jsonResult);
              }
            }
            else
            {
              jsonResult.Success = false;
              jsonResult.Message = $"Bin: {putawayList.BinCode} not found";
              return new JsonResult(jsonResult);
            }
          }
          else
          {
            jsonResult.Success = false;
            // The message reads the request's warehouse code, not a looked-up record.
            jsonResult.Message = $"Warehouse: {putawayList.Warehouse.Code} not found";
            return new JsonResult(jsonResult);
          }
        }
      }
      else
      {
        jsonResult.Success = false;
        jsonResult.Message = "Not authenticated!";
      }

      // Reached after access denial or after a full successful putaway; every failure inside
      // returns earlier.
      return new JsonResult(jsonResult);

      #endregion Update Logic Migrated
    }
  }
}
