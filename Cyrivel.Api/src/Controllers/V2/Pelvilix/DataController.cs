/*
 * Maintenance endpoints that repair inventory rows and push a manual transfer order to an external
 * system. SubWhAdjust reads active warehouses joined to their sub-warehouses and moves every
 * serial in a warehouse's bins to the sub-warehouse coded M1APRV. EpcAdjust and UpcAdjust find
 * eight-character serials that repeat within a bin, split by the item master's RFID flag, fold
 * their quantities into the oldest row and deactivate the rest, one transaction per group.
 * ManualTransferPost builds a DODN adjustment from an order and its lines, sends it through
 * PelvilixAPI and, for non-transfer orders, retrieves a DO number and may send an email. Each
 * action opens its own connection, and the injected user service is the only state they share.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.V1.Logics.Integration.PELVILIX;
using Cyrivel.Core.V2.Helpers;
using EmailHelper = Cyrivel.Core.V2.Helpers.EmailHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Pelvilix;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V2.Pelvilix
{
    /// <summary>
    /// API used by pelvilix application (mobile and web)
    /// </summary>
    [Route("api/v2/pelvilix/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public partial class DataController : ControllerBase
    {
        #region Simple settings

        /// <summary>
        /// Supplies the username for the loggers, and the user id and company id passed to
        /// PelvilixAPI and used in the notification lookup.
        /// </summary>
        private readonly IUserService _userService;

        #endregion Simple settings

        #region Initialization

        /// <summary>
        /// The user service arrives through dependency injection and is the only dependency kept.
        /// </summary>
        public DataController(IUserService userService)
        {
            _userService = userService;
        }

        #endregion Initialization

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("SubWhAdjust")]
        [HttpPut]
        public async Task<JsonResult> SubWhAdjust()
        {
            // One DetailedResponseFormat is appended per mapped warehouse row, so the caller gets
            // a success flag and message for each row instead of a single result.
            var response = new JsonDetailedResponse();

            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "SubWhAdjust"
            };

            // The connection is the entity context's underlying connection and is disposed when
            // the using block ends; Dapper opens and closes a closed connection around each query.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                string query = @"select * from a_warehouse a 
                                            inner join a_sub_warehouse b on a.WarehouseId = b.WarehouseId 
                                            where a.IsActive";

                // Dapper builds a new warehouse object for every joined row, so a warehouse with
                // sub-warehouses M1APRV and X produces two list entries, each holding one
                // sub-warehouse; the M1APRV entry runs the update and the X entry reports "M1APRV
                // not found". Warehouses without any sub-warehouse are dropped by the inner join.
                var warehouses = connection.Query<a_warehouse, a_sub_warehouse, a_warehouse>(query,
                    (header, subwh) =>
                    {
                        header.a_sub_warehouse.Add(subwh);
                        return header;
                    }, splitOn: "SubWarehouseId").ToList();

                foreach (var wh in warehouses)
                {
                    var res = new DetailedResponseFormat();
                    response.responseDetail.Add(res);
                    // Exact, case-sensitive match on the code inside this entry's own
                    // sub-warehouse collection.
                    var sub_wh = wh.a_sub_warehouse.FirstOrDefault(x => x.Code == "M1APRV");
                    if (sub_wh is not null)
                    {
                        // Takes every serial whose bin sits in a zone of this warehouse, whatever
                        // sub-warehouse it currently has.
                        var serials_for_update = connection.Query<a_item_serial>(@"select a.* from a_item_serial a 
                                                                inner join a_bin b on b.BinId = a.BinId
                                                                inner join a_zone c on c.ZoneId = b.ZoneId
                                                                where c.WarehouseId = @Warehouse",
                                new { Warehouse = wh.WarehouseId }).ToList();

                        if (serials_for_update != null)
                        {
                            // Only the in-memory entities change here; the bulk update on the next
                            // step writes them back to the table.
                            serials_for_update.ForEach(x => x.SubWarehouseId = sub_wh.SubWarehouseId);

                            connection.BulkUpdate(serials_for_update);
                        }

                        // Success is reported even when the warehouse had no serials to move.
                        res.Success = true;
                        res.Message = "Update serials sub warehouse for " + wh.Code;
                    }
                    else
                    {
                        res.Success = false;
                        res.Message = "M1APRV not found for " + wh.Code;
                    }
                }
            }

            return new JsonResult(response);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("EpcAdjust")]
        [HttpPost]
        public async Task<JsonResult> EpcAdjust(int orderId)
        {
            var response = new JsonBatchResponse();

            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "SerialAdjust"
            };

            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                // Opened explicitly because BeginTransaction below needs an open connection.
                conn.Open();

                // Restricts to serials exactly eight characters long whose item is RFID-tracked;
                // UpcAdjust runs the same query for items that are not.
                string query_itm = @"SELECT a.* FROM a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId where  length(Serial) = 8 and b.TrackByRfid = true";

                // Dapper buffers the result by default, so these rows are read once and reused for
                // grouping and for each group's filter.
                var serials = conn.Query<a_item_serial>(query_itm);

                // Groups by serial text and bin and keeps only groups with two or more rows, as
                // key = serial, value = bin. Example: a serial present three times in bin 7 and
                // once in bin 9 yields only the pair for bin 7.
                var parametersList = serials
                    .GroupBy(x => new { serial = x.Serial, bin = x.BinId })
                    .Where(grp => grp.Count() >= 2)
                    .Select(grp => new KeyValuePair<string, int>(grp.FirstOrDefault().Serial, grp.FirstOrDefault().BinId))
                    .ToList();

                foreach (var duplicate in parametersList)
                {
                    // Each duplicate group gets its own transaction, so groups committed before a
                    // failure stay committed.
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            // Sorting by CreatedDate ascending makes the earliest created row the
                            // survivor that keeps the merged quantity.
                            var filteredWithBinList = serials.Where(y => y.Serial == duplicate.Key && y.BinId == duplicate.Value).OrderBy(y => y.CreatedDate);

                            if (filteredWithBinList != null)
                            {
                                // The survivor receives the sum of all Qty values in the group and
                                // every later row is deactivated and tagged 'Duplicate'; Dapper
                                // expands the Duplicates sequence into the IN list. Example: rows
                                // created in order with Qty 2, 3 and 5 leave the first row at 10
                                // and the other two inactive.
                                query_itm = "update a_item_serial set Qty = @TotalQty where ItemSerialId = @Serial;" +
                                    "update a_item_serial set IsActive = false, ReservedStringColumn = 'Duplicate' where ItemSerialId in @Duplicates";

                                conn.Execute(query_itm,
                                                new
                                                {
                                                    TotalQty = filteredWithBinList.Sum(q => q.Qty),
                                                    Serial = filteredWithBinList.FirstOrDefault().ItemSerialId,
                                                    Duplicates = filteredWithBinList.Skip(1).Select(x => x.ItemSerialId)
                                                });

                                // If Execute throws, the transaction is disposed without commit,
                                // which rolls back that group's updates.
                                transaction.Commit();
                            }
                        }
                        catch (Exception ex)
                        {
                            // The first failing group ends the request with that error message;
                            // later groups are not processed.
                            response.Success = false;
                            response.Message = LogHelper.GetExceptionMessage(ex);

                            return new JsonResult(response);
                        }
                    }
                }
                response.Success = true;
                response.Message = "Updated";
            }

            return new JsonResult(response);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpcAdjust")]
        [HttpPost]
        public async Task<JsonResult> UpcAdjust(int orderId)
        {
            var response = new JsonBatchResponse();

            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "SerialAdjust"
            };

            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                conn.Open();

                // Same duplicate merge as EpcAdjust, but for items not tracked by RFID, plus
                // remapping of receiving serial rows.
                string query_itm = @"SELECT a.* FROM a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId where  length(Serial) = 8 and b.TrackByRfid = false";

                var serials = conn.Query<a_item_serial>(query_itm);

                var parametersList = serials
                    .GroupBy(x => new { serial = x.Serial, bin = x.BinId })
                    .Where(grp => grp.Count() >= 2)
                    .Select(grp => new KeyValuePair<string, int>(grp.FirstOrDefault().Serial, grp.FirstOrDefault().BinId))
                    .ToList();

                foreach (var duplicate in parametersList)
                {
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            // Earliest created row first, so the survivor and the remap target are
                            // the oldest entry of the group.
                            var filteredWithBinList = serials.Where(y => y.Serial == duplicate.Key && y.BinId == duplicate.Value).OrderBy(y => y.CreatedDate);

                            if (filteredWithBinList != null)
                            {
                                //Update Qty on remaining serial Id

                                query_itm = "update a_item_serial set Qty = @TotalQty where ItemSerialId = @Serial;" +
                                    "update a_item_serial set IsActive = false, ReservedStringColumn = 'Duplicate' where ItemSerialId in @Duplicates;" +
                                    "update a_receiving_serial set ItemSerialId = @Serial where ItemSerialId in @Duplicates"; //-----Remap to the first item serial

                                // All three statements run as one command inside the group's
                                // transaction, so quantity merge, deactivation and receiving remap
                                // commit or roll back together.
                                conn.Execute(query_itm,
                                                new
                                                {
                                                    TotalQty = filteredWithBinList.Sum(q => q.Qty),
                                                    Serial = filteredWithBinList.FirstOrDefault().ItemSerialId,
                                                    Duplicates = filteredWithBinList.Skip(1).Select(x => x.ItemSerialId)
                                                });

                                transaction.Commit();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure stops the loop and returns immediately, leaving earlier
                            // groups committed.
                            response.Success = false;
                            response.Message = LogHelper.GetExceptionMessage(ex);

                            return new JsonResult(response);
                        }
                    }
                }
                response.Success = true;
                response.Message = "Updated";
            }

            return new JsonResult(response);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("ManualTransferPost")]
        [HttpPost]
        public async Task<JsonResult> ManualTransferPost(int orderId)
        {
            var resp = new JsonBatchResponse();

            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "ManualTransferPost"
            };

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // The order is looked up by id; its fields feed both the detail query and the DODN
                // model.
                var order = connection.QueryFirstOrDefault<a_order>("select * from a_order where OrderId = @Order", new { Order = orderId });

                // The mapping attaches each line's item master to the detail so its Code can be
                // sent as the item number.
                var details = connection.Query<a_order_detail, a_item_master, a_order_detail>(@"select * from a_order_detail a 
                                                                                inner join a_item_master b on a.ItemMasterId = b.ItemMasterId
                                                                                where a.OrderId = @Order",
                        (header, itemmaster) =>
                        {
                            header.a_item_master = itemmaster;
                            return header;
                        }, new { Order = order.OrderId }, splitOn: "ItemMasterId").ToList();


                // CUNO is the destination warehouse code and WHLO the source warehouse code;
                // DestinationWarehouseId must have a value, otherwise .Value throws
                // InvalidOperationException before anything is sent.
                var dodn = new DODNAdjustmentModel()
                {
                    WHSL = "M1APRV", //Hardcoded for now
                    CUNO = StandardHelper.GetWarehouse(order.DestinationWarehouseId.Value).Code,
                    WHLO = StandardHelper.GetWarehouse(order.WarehouseId).Code,
                    RPDT = DateTime.Now.ToString("yyyyMMdd"),
                    RORN = order.RefNo,
                    MSGN = "",
                    DODNAdjustmentDetails = details.Select(x => new DODNAdjustmentDetails()
                    {
                        ITNO = x.a_item_master.Code,
                        ALQT = ((int)x.Qty).ToString(), //Cast to int to formater to remove decimal part
                        DLQT = ((int)x.Qty).ToString(), //Cast to int to formater to remove decimal part,
                        TRTP = StandardHelper.GetWarehouse(order.DestinationWarehouseId.Value).LocationTypeId == "1" ? "STW" : "STS",
                    }).ToList(),
                };

                #region DODN request

                // Logs bracket the external call so a hang or failure can be located between them.
                Logger.Log(1, TransactionType.COMPLETE.ToString(), $"M3 DODNRequest initiated", null);

                // The DODN request is tagged "TransferIssuance" with the order id and carries the
                // current user's company, id and name.
                JsonDefaultResponse DODNRequestResponse = await PelvilixAPI.DODNRequest(CompId: _userService.GetUserCompanyId(), UserId: _userService.GetUserId(), Username: _userService.GetUsername(), model: dodn, EnableDebugMode: true, type: "TransferIssuance", id: order.OrderId);

                Logger.Log(1, TransactionType.COMPLETE.ToString(), $"M3 DODNRequest completed", null);

                #endregion DODN request

                // Starts from the DODN outcome; a later DO number failure can still clear it.
                var integrated = DODNRequestResponse.Success;

                if (DODNRequestResponse.Success)
                {
                    // Transfer orders stop after DODN, so their result depends only on that call;
                    // other orders also need a DO number.
                    if (!order.IsTransfer)
                    {
                        // The order's RefNo fills the ref-no fields, including both ends of the
                        // F_RORN/T_RORN range, so the lookup targets this single order.
                        var doNumberRequest = new GetM3DOModel()
                        {
                            MGRORN = order.RefNo,
                            F_RORN = order.RefNo,
                            T_RORN = order.RefNo,
                            ANTZDOId = order.OrderId
                        };

                        PelvilixJsonDOResponse vsfa_2_non_vsfa = await PelvilixAPI.GetDONumber2(CompId: _userService.GetUserCompanyId(), UserId: _userService.GetUserId(), Username: _userService.GetUsername(),
                                model: doNumberRequest, EnableDebugMode: true, type: "DONumberRetrieval");

                        if (vsfa_2_non_vsfa.Success)
                        {
                            var notificationType = "Transfer Out";
                            // Looks for an active "Transfer Out" notification for the user's
                            // company; the result is a dynamic row or null.
                            var notificationId = connection.QueryFirstOrDefault(@"select NotificationId from a_notification where Name = @Type and CompanyId = @compId and IsActive",
                            new
                            {
                                Type = notificationType,
                                compId = _userService.GetUserCompanyId(),
                            });

                            // The email task is discarded, not awaited, so the response neither
                            // waits for it nor reflects whether it succeeded.
                            if (notificationId != null)
                            {
                                //Don't send email if notification is not found or disabled
                                _ = EmailHelper.SendDODNMappedEmail(_userService.GetUserCompanyId(), order.OrderId, true, notificationType);
                            }
                        }
                        else
                        {
                            // A DO number failure marks the whole post as not integrated even
                            // though the DODN request already succeeded.
                            Logger.Log(1, TransactionType.COMPLETE.ToString(), $"Transfer picking (vsfa to non-vsfa) DO number retrieval failed", null);
                            integrated = false;
                        }
                    }
                }
                else
                {
                    Logger.Log(1, TransactionType.COMPLETE.ToString(), $"Transfer picking integration failed", null);
                }

                // Only Success is set on the batch response; no message is added on either path.
                resp.Success = integrated;
            }

            return new JsonResult(resp);
        }
    }
}
