/*
 * Three authorised endpoints for a handheld or client app. One turns a list of items into
 * printable label strings by filling an active print template from a_printing_template. Two return
 * counts of orders that still have work pending in one warehouse. Each endpoint first checks read
 * access to the data controller through AclHelper.hasApiAccess, using the current user, company
 * and client IP, before opening a CyrivelDataEntities context. The label endpoint uses Entity
 * Framework. The count endpoints run raw SQL through Dapper on the context's underlying
 * connection, one query at a time, and put the scalar results into a response object.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.HHT;
using JsonDataClass.Dorvanix.V2;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Data.SqlTypes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using static Dapper.SqlMapper;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V2.Dorvanix
{
    public partial class DataController : ControllerBase
    {
        /// <summary>
        /// Builds one PrintCode string per requested item from the template whose Code matches the
        /// request. The response lists them in the same order as printingList.PrintList. A PUT
        /// carries the item list in the body.
        /// </summary>
        [Authorize]
        [HttpPut, Route("GetPrintingTemplate")]
        [SwaggerOperation(Summary = "API to get all current printing request")]
        public async Task<JsonResult> GetPrintingTemplate(JsonDataClass.JsonItemPrint printingList)
        {
            JsonItemPrintListResp resp = new JsonItemPrintListResp();
            // The logger is built before the access check because both failure branches below use
            // it. It writes only when the company has debug mode enabled.
            LogHelper Logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetPrintingTemplate" };
            // Only users with read access to the data controller get past this check. Everyone
            // else gets Success false with "Not authenticated!".
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.read.ToString(), ControllerType.data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // Only an active template counts. If several active rows share the code,
                    // FirstOrDefaultAsync takes whichever comes first, and no match leads to the
                    // "No template found" branch.
                    var template = await db.a_printing_template.FirstOrDefaultAsync(x => x.Code == printingList.Code && x.IsActive == true);
                    if (template != null)
                    {
                        List<JsonItemPrint> printList = new List<JsonItemPrint>();
                        
                           var serialList = await db.a_item_serial.ToListAsync();
                            // Each request item yields exactly one print entry, so the output
                            // count equals the input count. An empty PrintList gives an empty list
                            // with Success true.
                            foreach (var item in printingList.PrintList)
                            {
                                JsonItemPrint printObj = new JsonItemPrint();
                                string desc1 = "";
                                string desc2 = "";
                                string desc3 = "";
                                // Descriptions are capped at 150 characters so that three
                                // 50-character lines can hold them. A null Description is left to
                                // the split, which gives no lines for it.
                                if(item.Description != null && item.Description.Length > 150)
                                {
                                    item.Description = item.Description.Substring(0, 150);
                                }
                                // The description is broken into pieces of up to 50 characters.
                                // Only the first three pieces are used below.
                                var descArr = UtilitiesHelper.SplitTheSentenceAtWord(item.Description, 50);
                                if (descArr != null)
                                {
                                    // Pieces beyond the third are dropped. Missing pieces leave
                                    // their placeholders as empty strings. For example, two pieces
                                    // fill desc1 and desc2, and desc3 stays "".
                                    if(descArr.Count >= 3)
                                    {
                                        desc1 = descArr[0];
                                        desc2 = descArr[1];
                                        desc3 = descArr[2];
                                    }else if (descArr.Count == 2)
                                    {
                                        desc1 = descArr[0];
                                        desc2 = descArr[1];
                                    }
                                    else if(descArr.Count == 1)
                                    {
                                        desc1 = descArr[0];
                                    }
                                }
                              
                                // The template's composite-format placeholders map by index: {0}
                                // item code, {1}–{3} the three description lines, {4} UOM code,
                                // {5} quantity, {6} serial number and {7} EPC number. A
                                // placeholder index above 7 or a stray single brace in the
                                // template makes string.Format throw a FormatException. Literal
                                // braces in a template must be doubled.
                                printObj.PrintCode = string.Format(template.Template, item.ItemMasterCode, desc1, desc2, desc3, item.ItemUomCode, item.Qty, item.SerialNo, item.EpcNo);
                                printList.Add(printObj);
                            }
                            
                       
                        // Success is set only after every item has been formatted. A format
                        // failure on any item therefore means no partial list is returned.
                        resp.ItemPrintList = printList;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No template found";
                        // The failure is logged only in debug mode. The caller always gets the
                        // message in the response.
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                        }
                    }
                }
            }
            else
            {
                // This is the failure branch for the access check.
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            // Every branch returns a JsonResult wrapping the same response type, with Success
            // telling the caller which path was taken.
            return new JsonResult(resp);
        }


        /// <summary>
        /// Returns three counts for one warehouse: receivings pending receipt for "Generate"
        /// documents, the same for "Pairing" documents, and received receivings still awaiting
        /// putaway. The response object is returned directly, not wrapped in a JsonResult.
        /// </summary>
        [Authorize]
        [HttpGet, Route("GetPendingOrderCount")]
        [SwaggerOperation(Summary = "API to get all pending order count")]
        public async Task<JsonDataClass.HHT.JsonOrderPendingCountResponse> GetPendingOrderCount(int WarehouseId)
        {
            JsonDataClass.HHT.JsonOrderPendingCountResponse resp = new JsonDataClass.HHT.JsonOrderPendingCountResponse();

            // Without read access, the method returns Success false and no message. All counts
            // stay at whatever the response type starts with.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.read.ToString(), ControllerType.data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    using (var connection = db.Database.Connection)
                    {
                        // The query is built by appending to a null string. This works because C#
                        // string concatenation treats null as empty.
                        string queryReceiving = null;
                        queryReceiving += "SELECT COUNT(DISTINCT(a.ReceivingId)) as orderCount ";
                        queryReceiving += "FROM a_receiving a ";
                        queryReceiving += "INNER JOIN a_receiving_detail b ON a.ReceivingId = b.ReceivingId ";
                        queryReceiving += "WHERE a.WarehouseId = @Warehouse ";
                        queryReceiving += "AND a.IsActive AND NOT a.IsReceived AND NOT a.IsPutaway AND NOT a.IsClosed AND NOT a.IsCancelled ";
                        queryReceiving += "AND b.IsActive AND b.Qty > 0 AND b.GeneratedQty > b.ReceivedQty and a.DocType = 'Generate'";
                        // COUNT(DISTINCT ReceivingId) is needed because the join produces one row
                        // per matching detail line. For example, a receiving with three lines
                        // where GeneratedQty exceeds ReceivedQty counts as 1, not 3. A receiving
                        // counts only while it is active, not received, not put away, not closed
                        // and not cancelled, and has at least one active line with Qty > 0 still
                        // short of its generated quantity.
                        resp.PendingReceivingCount = await connection.ExecuteScalarAsync<int>(queryReceiving, new { Warehouse = WarehouseId });

                        // The query variable is reset and rebuilt for the next count. Each query
                        // is awaited before the next starts because they all run on the same
                        // connection.
                        queryReceiving = null;
                        queryReceiving += "SELECT COUNT(DISTINCT(a.ReceivingId)) as orderCount ";
                        queryReceiving += "FROM a_receiving a ";
                        queryReceiving += "INNER JOIN a_receiving_detail b ON a.ReceivingId = b.ReceivingId ";
                        queryReceiving += "WHERE a.WarehouseId = @Warehouse ";
                        queryReceiving += "AND a.IsActive AND NOT a.IsReceived AND NOT a.IsPutaway AND NOT a.IsClosed AND NOT a.IsCancelled ";
                        queryReceiving += "AND b.IsActive AND b.Qty > 0 AND b.GeneratedQty > b.ReceivedQty and a.DocType = 'Pairing'";
                        // This is identical to the Generate count except for DocType = 'Pairing'.
                        resp.PendingPairingCount = await connection.ExecuteScalarAsync<int>(queryReceiving, new { Warehouse = WarehouseId });

                        queryReceiving = null;
                        queryReceiving += "SELECT COUNT(DISTINCT(a.ReceivingId)) as orderCount ";
                        queryReceiving += "FROM a_receiving a ";
                        queryReceiving += "INNER JOIN a_receiving_detail b ON a.ReceivingId = b.ReceivingId ";
                        queryReceiving += "WHERE a.WarehouseId = @Warehouse ";
                        // The putaway count looks at receivings that are already received
                        // (IsReceived true) but not yet put away. It has no DocType filter.
                        queryReceiving += "AND a.IsActive AND a.IsReceived AND NOT a.IsPutaway AND NOT a.IsClosed AND NOT a.IsCancelled ";
                        queryReceiving += "AND b.IsActive AND b.Qty > 0 AND b.ReceivedQty > b.PutawayQty ";
                        // A receiving counts here if any active line has ReceivedQty greater than
                        // PutawayQty. For example, ReceivedQty 10 with PutawayQty 4 still counts.
                        resp.PendingPutawayCount = await connection.ExecuteScalarAsync<int>(queryReceiving, new { Warehouse = WarehouseId });

                        // Success is set only after all three queries finish. An exception in any
                        // query stops the method before this line.
                        resp.Success = true;
                    }
                }
            }
            else
            {
                // No Message is set here, unlike the other two endpoints.
                resp.Success = false;
            }

            // The three counts are independent, so a receiving can appear in both a receiving
            // count and the putaway count only if its flags allow it. The IsReceived conditions
            // make that impossible for the same receiving.
            return resp;
        }



        /// <summary>
        /// Returns two totals, PendingInboundCount and PendingOutboundCount, each summed from
        /// several per-document-type queries. IsOutlet chooses which document types are counted.
        /// </summary>
        [Authorize]
        [HttpGet, Route("GetPendingOrderCount2")]
        [SwaggerOperation(Summary = "API to get all pending order count")]
        public async Task<JsonResult> GetPendingOrderCount2(int WarehouseId, bool IsOutlet)
        {
            // Both count fields are built up with +=. Their starting values come from this
            // response type's defaults.
            JsonDataClass.Dorvanix.V2.JsonOrderPendingCountResponse resp = new JsonDataClass.Dorvanix.V2.JsonOrderPendingCountResponse();

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.read.ToString(), ControllerType.data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    using (var connection = db.Database.Connection)
                    {
                        // Warehouse mode: inbound is ASN receivings plus RDO transfers arriving
                        // here, and outbound is STO, ECOM and RPO orders still to be picked.
                        // Outlet mode, in the else branch, counts only inbound: PO receivings plus
                        // STO, DPO and GI transfers arriving here.
                        if (!IsOutlet)
                        {

                            // The inner GROUP BY reduces the joined rows to one per receiving, so
                            // the outer COUNT counts receivings, not detail lines. A receiving
                            // qualifies if at least one active line with Qty > 0 has ReceivedQty
                            // below Qty.
                            string queryReceiving = @"
                                                    SELECT
                                                        COUNT(grp.ReceivingId) AS OrderCount
                                                    FROM
                                                    (
                                                        SELECT
                                                            ord.ReceivingId
                                                        FROM a_receiving ord
                                                        INNER JOIN a_receiving_detail dtl
                                                            ON ord.ReceivingId = dtl.ReceivingId
                                                        WHERE ord.IsActive AND NOT ord.IsReceived AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.WarehouseId = @Warehouse AND ord.DocType = 'ASN'
                                                            AND dtl.IsActive AND dtl.Qty > 0 AND dtl.Qty > dtl.ReceivedQty 
                                                        GROUP BY ord.ReceivingId
                                                    ) AS grp
                        ";
                            // This is the first contribution to the inbound total. The RDO
                            // transfer count below is added to it.
                            resp.PendingInboundCount += await connection.ExecuteScalarAsync<int>(queryReceiving, new { Warehouse = WarehouseId });


                        // The transfer query counts delivery orders, not orders. One issued RDO
                        // transfer split into two unreceived delivery orders adds 2. It matches on
                        // the order's DestinationWarehouseId, so it finds stock sent to this
                        // warehouse rather than from it.
                        queryReceiving = @"
                                                    SELECT
                                                        COUNT(grp.DeliveryOrderId) AS OrderCount
                                                    FROM
                                                    (
                                                        SELECT
                                                            dord.DeliveryOrderId
                                                        FROM a_order ord
                                                        INNER JOIN a_delivery_order dord
                                                            ON ord.OrderId = dord.OrderId
                                                        INNER JOIN a_delivery_order_detail ddtl
                                                            ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                                        WHERE ord.IsTransfer AND ord.IsActive AND ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.DestinationWarehouseId = @Warehouse AND ord.DocType = 'RDO'
                                                            AND dord.IsTransfer AND dord.IsActive AND dord.IsIssued AND NOT dord.IsReceived AND NOT dord.IsClosed AND NOT dord.IsCancelled
                                                            AND ddtl.Qty > ddtl.ReceivedQty
                                                        GROUP BY dord.DeliveryOrderId
                                                    ) AS grp
                        ";
                        // For example, 3 pending ASN receivings plus 2 pending RDO deliveries
                        // makes PendingInboundCount 5, assuming it started at 0.
                        resp.PendingInboundCount += await connection.ExecuteScalarAsync<int>(queryReceiving, new { Warehouse = WarehouseId });

                       
                        // An STO transfer order counts as outbound while it is active, not picked,
                        // not issued, not closed and not cancelled, and has an active line with
                        // Qty > 0 still above PickedQty.
                        queryReceiving = @"
                                                    SELECT
                                                        COUNT(grp.OrderId) AS OrderCount
                                                    FROM 
                                                    (
                                                        SELECT 
                                                            ord.OrderId 
                                                        FROM a_order ord
                                                        INNER JOIN a_order_detail dtl
                                                            ON ord.OrderId = dtl.OrderId
                                                        WHERE ord.IsTransfer AND ord.IsActive AND NOT ord.IsPicked AND NOT ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.WarehouseId = @Warehouse AND ord.DocType = 'STO'
                                                            AND dtl.IsActive AND dtl.Qty > 0 AND dtl.Qty > dtl.PickedQty
                                                        GROUP BY ord.OrderId
                                                    ) AS grp
                        ";
                        // The three outbound queries differ only in DocType, except that this STO
                        // query also requires ord.IsTransfer. Their results are summed into one
                        // total.
                        resp.PendingOutboundCount += await connection.ExecuteScalarAsync<int>(queryReceiving, new { Warehouse = WarehouseId });


                        // ECOM orders use the same pick-pending rules as STO, without the transfer
                        // flag.
                        queryReceiving = @"
                                                    SELECT
                                                        COUNT(grp.OrderId) AS OrderCount
                                                    FROM
                                                    (
                                                        SELECT
                                                            ord.OrderId 
                                                        FROM a_order ord
                                                        INNER JOIN a_order_detail dtl
                                                            ON ord.OrderId = dtl.OrderId
                                                        WHERE ord.IsActive AND NOT ord.IsPicked AND NOT ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.WarehouseId = @Warehouse AND ord.DocType = 'ECOM'
                                                            AND dtl.IsActive AND dtl.Qty > 0 AND dtl.Qty > dtl.PickedQty
                                                        GROUP BY ord.OrderId
                                                    ) AS grp
                        ";
                        // This adds the ECOM count to the outbound total.
                        resp.PendingOutboundCount += await connection.ExecuteScalarAsync<int>(queryReceiving, new { Warehouse = WarehouseId });


                        // RPO orders use the same pick-pending rules as ECOM.
                        queryReceiving = @"
                                                    SELECT
                                                        COUNT(grp.OrderId) AS OrderCount
                                                    FROM
                                                    (
                                                        SELECT
                                                            ord.OrderId 
                                                        FROM a_order ord
                                                        INNER JOIN a_order_detail dtl
                                                            ON ord.OrderId = dtl.OrderId
                                                        WHERE ord.IsActive AND NOT ord.IsPicked AND NOT ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.WarehouseId = @Warehouse AND ord.DocType = 'RPO'
                                                            AND dtl.IsActive AND dtl.Qty > 0 AND dtl.Qty > dtl.PickedQty
                                                        GROUP BY ord.OrderId
                                                    ) AS grp
                        ";
                        // This is the last of the three outbound additions. In warehouse mode,
                        // PendingOutboundCount is the sum of the STO, ECOM and RPO counts.
                        resp.PendingOutboundCount += await connection.ExecuteScalarAsync<int>(queryReceiving, new { Warehouse = WarehouseId });

                        }
                        else
                        {

                            // In outlet mode the receiving count uses DocType 'PO' in place of
                            // 'ASN'. All other receiving conditions are the same as in the
                            // warehouse branch.
                            string queryReceiving = @"
                                                    SELECT
                                                        COUNT(grp.ReceivingId) AS OrderCount
                                                    FROM
                                                    (
                                                        SELECT
                                                            ord.ReceivingId
                                                        FROM a_receiving ord
                                                        INNER JOIN a_receiving_detail dtl
                                                            ON ord.ReceivingId = dtl.ReceivingId
                                                        WHERE ord.IsActive AND NOT ord.IsReceived AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.WarehouseId = @Warehouse AND ord.DocType = 'PO'
                                                            AND dtl.IsActive AND dtl.Qty > 0 AND dtl.Qty > dtl.ReceivedQty 
                                                        GROUP BY ord.ReceivingId
                                                    ) AS grp
                        ";
                            // In outlet mode, PendingOutboundCount is never added to.
                            resp.PendingInboundCount += await connection.ExecuteScalarAsync<int>(queryReceiving, new { Warehouse = WarehouseId });


                            // Outlet inbound transfers accept three parent order types, STO, DPO
                            // and GI, through the IN list. They are again counted per unreceived
                            // delivery order sent to this warehouse.
                            queryReceiving = @"
                                                    SELECT
                                                        COUNT(grp.DeliveryOrderId) AS OrderCount
                                                    FROM
                                                    (
                                                        SELECT
                                                            dord.DeliveryOrderId 
                                                        FROM a_order ord
                                                        INNER JOIN a_delivery_order dord
                                                            ON ord.OrderId = dord.OrderId
                                                        INNER JOIN a_delivery_order_detail ddtl
                                                            ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                                        WHERE ord.IsTransfer AND ord.IsActive AND ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.DestinationWarehouseId = @Warehouse AND ord.DocType IN ('STO', 'DPO', 'GI')
                                                            AND dord.IsTransfer AND dord.IsActive AND dord.IsIssued AND NOT dord.IsReceived AND NOT dord.IsClosed AND NOT dord.IsCancelled
                                                            AND ddtl.Qty > ddtl.ReceivedQty
                                                        GROUP BY dord.DeliveryOrderId
                                                    ) AS grp
                        ";
                            // In outlet mode, inbound is the PO receiving count plus the transfer
                            // delivery count.
                            resp.PendingInboundCount += await connection.ExecuteScalarAsync<int>(queryReceiving, new { Warehouse = WarehouseId });
                        }
                        // Success is set only after every query for the chosen mode has finished.
                        resp.Success = true;
                    }
                }
            }
            else
            {
                // Access failures here report "Unauthorized", a different message from the print
                // endpoint's "Not authenticated!".
                resp.Success = false;
                resp.Message = "Unauthorized";
            }

            // Both the success and the failure path return the response wrapped in a JsonResult.
            return new JsonResult(resp);
        }

    }
}
