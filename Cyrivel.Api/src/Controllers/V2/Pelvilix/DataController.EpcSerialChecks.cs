/*
 * Handles RFID EPC lookups and a daily discrepancy check for the data controller. GetEpcDetails
 * and GetPelvilixSerials both decode raw EPC strings through DecodeHelper.DecodeEpc. The first
 * counts the decoded tags per item master; the second drops serials that are reserved in bins of
 * the requested warehouse. CheckSerialExist reports success only when no a_item_serial row carries
 * the given serial. Verify_Today_Transactions starts a background thread that queries the previous
 * day's receiving, delivery order and adjustment rows where received and posted quantities differ,
 * then groups them per warehouse and document and emails each warehouse's list when an active
 * "Daily Integration Discrepancy" notification exists. Each endpoint opens its own
 * CyrivelDataEntities and runs SQL on its connection through Dapper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;

using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

using Cyrivel.Api.Middleware;
using Cyrivel.Data.Model;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;

using Dapper;
using Microsoft.Extensions.Configuration;

using JsonDataClass;
using static Cyrivel.Core.V2.Helpers.EmailHelper;
using Cyrivel.Core.V2.Helpers;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;

namespace Cyrivel.Api.Controllers.V2.Pelvilix
{
    public partial class DataController : ControllerBase
    {
        /// <summary>
        /// Anonymous endpoint that turns scanned EPCs into per-item counts: for example, tags
        /// decoding to items A, A and B give two details, A with ScannedQty 2 and B with ScannedQty
        /// 1. Success is set true only when at least one EPC decodes; otherwise the response is
        /// returned exactly as constructed.
        /// </summary>
        [AllowAnonymous]
        [HttpPut]
        [Route("GetEpcDetails")]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> GetEpcDetails(List<string> epcs)
        {
            JsonDataClass.HHT.JsonSkuResponse response = new JsonDataClass.HHT.JsonSkuResponse();
            using (var _context = new CyrivelDataEntities())
            {
                // The decode flag is passed as true unconditionally here, whereas
                // GetPelvilixSerials derives it from the warehouse brand.
                var results = Cyrivel.Core.V2.Helpers.DecodeHelper.DecodeEpc(epcs, true, _context.Database.Connection);
                if (results.Count > 0)
                {
                    // Grouping by ItemMasterId gives one row per item, and the code is read from
                    // the group's first row, so every row with the same id is taken to share that
                    // code; the count is cast to uint for ScannedQty.
                    response.Details = results.GroupBy(x => x.ItemMasterId).Select(l => new JsonDataClass.HHT.JsonSKU
                    {
                        ItemMasterCode = l.FirstOrDefault().ItemMasterCode,
                        ScannedQty = (uint)l.Count()
                    }).ToList();
                    response.Success = true;
                }
            }

            return new JsonResult(response);
        }

        /// <summary>
        /// Answers whether a serial is free to use: Success ends up true only when the lookup finds
        /// no row, so an existing serial leaves Success at its initial value. The lookup matches on
        /// the Serial column alone, across all rows.
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("CheckSerialExist")]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> CheckSerialExist(string serialNo, int warehouseId)
        {
            var response = new JsonDataClass.V2.JsonSingleSerialResponse();
            // The logger is built up front but is used only in the catch block, and only when the
            // user's company has debug mode on.
            var _logger = new LogHelper 
            { 
                Controller = "Data", 
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), 
                Username = _userService.GetUsername(), 
                Action = "CheckSerialExist" 
            };
            
            try
			{
                using (var _context = new CyrivelDataEntities())
                {
                    // Dapper binds @Serial from the anonymous object and returns null when no row
                    // matches, which is the case that means the serial does not exist.
                    var serial = _context.Database.Connection.QueryFirstOrDefault<a_item_serial>("select * from a_item_serial where Serial = @Serial", new { Serial = serialNo });
                    if (serial == null)
                    {
                        response.Success = true;
                    }
                }
            }
			catch (Exception ex)
			{
                // Any query failure is reported as Success false with the exception text, so
                // callers can tell it apart from a serial that already exists.
                response.Success = false;
                response.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    _logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{response.Message}]");
            }

            return new JsonResult(response);
        }

        /// <summary>
        /// Decodes the posted EPC list for a warehouse and returns the decoded serials minus any
        /// reserved in that warehouse. For example, if E1, E2 and E3 decode and E2 is reserved in a
        /// bin of the warehouse, SerialNos holds E1 and E3, each with Qty 1.
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("GetPelvilixSerials")]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> GetPelvilixSerials(JsonItemSerialQuery queryReq)
        {
            var response = new JsonDataClass.V2.JsonSerialResponse();
            var _logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetPelvilixSerials" };
            
            // The ACL check combines username, company, action GET, controller SERIAL and the
            // client IP; a refusal skips all database work and returns "Not authenticated!".
            if (Cyrivel.Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.GET.ToString(), JsonDataClass.ControllerType.SERIAL.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var _context = new CyrivelDataEntities())
                {
                    // The warehouse brand decides how the EPCs are decoded, so it must be read
                    // before the decode call.
                    var warehouseBrand = Cyrivel.Core.V2.Helpers.StandardHelper.GetWarehouseBrand(queryReq.Warehouse.WarehouseId, _context.Database.Connection);
                    var _epcList = queryReq.EpcList;

                    // The decode flag is true when the brand Description is VSF or VCS, or its
                    // Code is VCS; any other brand decodes with false.
                    List<JsonItemSerial> serialList = Cyrivel.Core.V2.Helpers.DecodeHelper.DecodeEpc(_epcList, (warehouseBrand.Description == "VSF" || warehouseBrand.Description == "VCS" || warehouseBrand.Code == "VCS"), _context.Database.Connection);

                    // When decoding yields null or nothing, SerialNos and Success are left
                    // untouched.
                    if (serialList != null && serialList.Count > 0)
                    {
                        // Serials are tied to the warehouse through their bin and that bin's zone,
                        // so a serial with no bin, or whose bin has no zone, never matches. Only
                        // rows with ReservedFlag set are returned; Dapper expands @Serials into
                        // one parameter per value.
                        string query2 = $@"
                                        SELECT 
                                            serial.Serial
                                        FROM
                                            a_item_serial serial
                                                INNER JOIN
                                            a_bin bin ON bin.BinId = serial.BinId
                                                INNER JOIN
                                            a_zone zone ON zone.ZoneId = bin.ZoneId
                                        WHERE
                                            (Serial IN @Serials OR Serial IN @Serials)
                                                AND serial.ReservedFlag
                                                AND zone.WarehouseId = @Warehouse
                                    ";

                        // The values compared with the Serial column are the decoded EpcNo values,
                        // not the SerialNo values.
                        var serials = _context.Database.Connection.Query<string>(query2, new { Serials = serialList.Select(x => x.EpcNo) , Warehouse = queryReq.Warehouse.WarehouseId }).ToList();

                        if (serials != null && serials.Count > 0)
                        {
                            // A decoded row is kept only if its EpcNo is not among the reserved
                            // serials; each kept row is compared against the whole reserved list.
                            List<JsonItemSerial> remainingSerials = serialList.Where(x => !serials.Any(s => s == x.EpcNo)).ToList();
                            response.SerialNos = remainingSerials.Select(x => new JsonDataClass.V2.JsonSerial
                            {
                                EpcNo = x.EpcNo,
                                ItemMasterId = x.ItemMasterId,
                                ItemMasterCode = x.ItemMasterCode,
                                SerialNo = x.SerialNo,
                                Qty = 1
                            }).ToList();
                        }
                        else
                        {
                            // With nothing reserved, every decoded row is returned with the same
                            // mapping; in both branches each EPC counts as a quantity of 1.
                            response.SerialNos = serialList.Select(x => new JsonDataClass.V2.JsonSerial
                            {
                                EpcNo = x.EpcNo,
                                ItemMasterId = x.ItemMasterId,
                                ItemMasterCode = x.ItemMasterCode,
                                SerialNo = x.SerialNo,
                                Qty = 1
                            }).ToList();
                        }

                        // Success is true even when every decoded serial was reserved and
                        // SerialNos is empty.
                        response.Success = true;
                    }
                }
            }
            else
            {
                response.Success = false;
                response.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                    _logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{response.Message}]");
            }

            return new JsonResult(response);
        }

        /// <summary>
        /// Returns Success true as soon as the background thread starts, so the response says
        /// nothing about whether the check finds discrepancies or fails.
        /// </summary>
        [ApiKeyOrTokenAuthorize]
        [HttpPost]
        [Route("Verify_Today_Transactions")]
        [SwaggerOperation(Summary = "Cron to detect discrepancy in various orders and email")]
        public async Task<JsonResult> Verify_Today_Transactions()
        {
            CyrivelDataEntities _context = new CyrivelDataEntities();

            var response = new JsonDataClass.JsonDefaultResponse();
            response.Success = true;

            // A dedicated thread runs the check without being awaited, so the HTTP request
            // finishes while the queries and emails run.
            var th = new System.Threading.Thread(() => { Verify_Today_Transactions_Thread(); });
            th.Start();

            return new JsonResult(response);
        }

        /// <summary>
        /// Contains no await, so all its work runs on the calling thread. The whole body sits in a
        /// try so that any failure is logged and does not escape the thread.
        /// </summary>
        async private void Verify_Today_Transactions_Thread()
        {
            try
            {
            //fg1: DOCTYPE, Warehouse, SKU, OrderQty, ReceivedQty, PostedQty
            CyrivelDataEntities _context = new CyrivelDataEntities();

            // Takes the CompanyId of the first active company found; the notification and culture
            // lookups below use this one company. If no company is active, this line throws and
            // the outer catch logs the error.
            var CompanyId = _context.a_company.FirstOrDefault(s => s.IsActive == true).CompanyId;
            
            var _logger = new LogHelper { Controller = "DataController", Action = "Verify_Today_Transactions" };
            // Start and end messages are logged under company id 0.
            _logger.Log(0, "Verify_Today_Transactions", $"Commencing Verification...");

            // A second context supplies the connection for the raw SQL queries, while _context
            // serves the EF notification lookup.
            using (var apiContext = new CyrivelDataEntities())
            {
                //1. subconn retrieve 24hours, for closed disrepancy by sku, doc
                var discrepancyListA = new List<JsonDataClass.Pelvilix.IntegrationDiscrepancyFormat>();
                // Together with list A, these lists hold, in order, PO receiving, ASN receiving,
                // delivery order, DODN receiving and adjustment rows; each list is replaced by its
                // query result.
                var discrepancyListB = new List<JsonDataClass.Pelvilix.IntegrationDiscrepancyFormat>();
                var discrepancyListC = new List<JsonDataClass.Pelvilix.IntegrationDiscrepancyFormat>();
                var discrepancyListD = new List<JsonDataClass.Pelvilix.IntegrationDiscrepancyFormat>();
                var discrepancyListE = new List<JsonDataClass.Pelvilix.IntegrationDiscrepancyFormat>();

                DynamicParameters parameters = new DynamicParameters();
                // The window is the whole previous day: run at any time on day D, From is D-1
                // 00:00:00 and To is D 00:00:00 minus one second, that is D-1 23:59:59, and
                // BETWEEN includes both ends.
                DateTime fromDate = DateTime.Today.AddDays(-1);
                DateTime toDate = DateTime.Today.AddSeconds(-1);

                parameters.Add("From", fromDate);
                parameters.Add("To", toDate);

                // Selects detail lines of active PO receivings that have at least one active
                // receiving serial received in the window and whose ReceivedQty differs from
                // PostedQty. The inner GROUP BY only reduces the subquery to distinct detail ids.
                var query1 = $@"SELECT 
                                rcv.ReceivingId AS DocId,
                                rcv.ReceivingRefno AS DocNo,
                                rcv.doctype AS DocType,
                                wh.WarehouseId AS WarehouseId,
                                wh.Code AS Warehouse,
                                sku.Code AS SKU,
                                rcv_dtl.Qty AS OrderQty,
                                rcv_dtl.ReceivedQty AS ReceivedQty,
                                rcv_dtl.PostedQty AS PostedQty
                            FROM
                                a_receiving_detail rcv_dtl
                                    INNER JOIN
                                a_receiving rcv ON rcv.ReceivingId = rcv_dtl.ReceivingId
                                    INNER JOIN
                                a_warehouse wh ON wh.WarehouseId = rcv.WarehouseId
                                    INNER JOIN
                                a_item_master sku ON sku.ItemMasterId = rcv_dtl.ItemMasterId
                            WHERE
                                rcv_dtl.ReceivingDetailId IN (SELECT 
                                        rcv_serial.ReceivingDetailId
                                    FROM
                                        a_receiving_serial rcv_serial
                                    WHERE
                                        rcv_serial.isactive
                                            AND rcv_serial.receiveddate BETWEEN @From AND @To
                                    GROUP BY rcv_serial.ReceivingDetailId)
                                    AND rcv.IsActive
                                    AND rcv_dtl.ReceivedQty != rcv_dtl.PostedQty
                                    AND rcv.DocType = 'PO'";
                discrepancyListA = apiContext.Database.Connection.Query<JsonDataClass.Pelvilix.IntegrationDiscrepancyFormat>(query1, parameters).ToList();

                // Same selection as query1, restricted to ASN receivings.
                var query2 = $@"SELECT 
                                rcv.ReceivingId AS DocId,
                                rcv.ReceivingRefno AS DocNo,
                                rcv.doctype AS DocType,
                                wh.WarehouseId AS WarehouseId,
                                wh.Code AS Warehouse,
                                sku.Code AS SKU,
                                rcv_dtl.Qty AS OrderQty,
                                rcv_dtl.ReceivedQty AS ReceivedQty,
                                rcv_dtl.PostedQty AS PostedQty
                            FROM
                                a_receiving_detail rcv_dtl
                                    INNER JOIN
                                a_receiving rcv ON rcv.ReceivingId = rcv_dtl.ReceivingId
                                    INNER JOIN
                                a_warehouse wh ON wh.WarehouseId = rcv.WarehouseId
                                    INNER JOIN
                                a_item_master sku ON sku.ItemMasterId = rcv_dtl.ItemMasterId
                            WHERE
                                rcv_dtl.ReceivingDetailId IN (SELECT 
                                        rcv_serial.ReceivingDetailId
                                    FROM
                                        a_receiving_serial rcv_serial
                                    WHERE
                                        rcv_serial.isactive
                                            AND rcv_serial.receiveddate BETWEEN @From AND @To
                                    GROUP BY rcv_serial.ReceivingDetailId)
                                    AND rcv.IsActive
                                    AND rcv_dtl.ReceivedQty != rcv_dtl.PostedQty
                                    AND rcv.DocType = 'ASN'";
                discrepancyListB = apiContext.Database.Connection.Query<JsonDataClass.Pelvilix.IntegrationDiscrepancyFormat>(query2, parameters).ToList();

                // Delivery order lines come from orders created in the window, with something
                // received and received differing from posted. DocType is the constant DODN, and
                // the warehouse is reached through the linked order by LEFT JOINs, so lines are
                // kept even when the order, item or warehouse is missing.
                var query3 = $@"SELECT 
                                hdr.DeliveryOrderId AS DocId,
                                hdr.DeliveryRefNo AS DocNo,
                                'DODN' AS DocType,
                                wh.WarehouseId AS WarehouseId,
                                wh.Code AS Warehouse,
                                sku.Code AS SKU,
                                dtl.qty AS OrderQty,
                                dtl.ReceivedQty AS ReceivedQty,
                                dtl.PostedQty AS PostedQty
                            FROM
                                a_delivery_order_detail dtl
                                    INNER JOIN
                                a_delivery_order hdr ON dtl.DeliveryOrderId = hdr.DeliveryOrderId
                                    LEFT JOIN
                                a_order ord ON ord.OrderId = hdr.OrderId
                                    LEFT JOIN
                                a_item_master sku ON sku.ItemMasterId = dtl.ItemMasterId
                                    LEFT JOIN
                                a_warehouse wh ON wh.WarehouseId = ord.WarehouseId
                            WHERE
                                hdr.isactive AND dtl.ReceivedQty > 0
                                    AND hdr.CreatedDate BETWEEN @From AND @To
                                    AND dtl.ReceivedQty != dtl.PostedQty";
                discrepancyListC = apiContext.Database.Connection.Query<JsonDataClass.Pelvilix.IntegrationDiscrepancyFormat>(query3, parameters).ToList();

                // Same receiving selection as query1 for DocType DODN, so DODN rows can come both
                // from receivings here and from delivery orders in query3.
                var query4 = $@"SELECT 
                                        rcv.ReceivingId AS DocId,
                                        rcv.ReceivingRefno AS DocNo,
                                        rcv.doctype AS DocType,
                                        wh.WarehouseId AS WarehouseId,
                                        wh.Code AS Warehouse,
                                        sku.Code AS SKU,
                                        rcv_dtl.Qty AS OrderQty,
                                        rcv_dtl.ReceivedQty AS ReceivedQty,
                                        rcv_dtl.PostedQty AS PostedQty
                                    FROM
                                        a_receiving_detail rcv_dtl
                                            INNER JOIN
                                        a_receiving rcv ON rcv.ReceivingId = rcv_dtl.ReceivingId
                                            INNER JOIN
                                        a_warehouse wh ON wh.WarehouseId = rcv.WarehouseId
                                            INNER JOIN
                                        a_item_master sku ON sku.ItemMasterId = rcv_dtl.ItemMasterId
                                    WHERE
                                        rcv_dtl.ReceivingDetailId IN (SELECT 
                                                rcv_serial.ReceivingDetailId
                                            FROM
                                                a_receiving_serial rcv_serial
                                            WHERE
                                                rcv_serial.isactive
                                                    AND rcv_serial.receiveddate BETWEEN @From AND @To
                                            GROUP BY rcv_serial.ReceivingDetailId)
                                            AND rcv.IsActive
                                            AND rcv_dtl.ReceivedQty != rcv_dtl.PostedQty
                                            AND rcv.DocType = 'DODN'";
                discrepancyListD = apiContext.Database.Connection.Query<JsonDataClass.Pelvilix.IntegrationDiscrepancyFormat>(query4, parameters).ToList();

                // Picks adjustments posted at header level that still have at least one unposted
                // serial row, limited to serial rows created in the window and summed per
                // adjustment and SKU. For example, five serial rows of quantity 1, three of them
                // posted, give OrderQty 5, ReceivedQty 5 and PostedQty 3.
                var query5 = $@"SELECT 
                                a.AdjustmentId AS DocId,
                                a.RefNo AS DocNo,
                                'ADJUSTMENT' AS DocType,
                                wh.WarehouseId AS WarehouseId,
                                wh.Code AS Warehouse,
                                sku.Code AS SKU,
                                SUM(asr.QtyToAdjust) AS OrderQty,
                                SUM(asr.QtyToAdjust) AS ReceivedQty,
                                SUM(CASE
                                    WHEN asr.IsPosted = 1 THEN COALESCE(asr.QtyToAdjust, 0)
                                    ELSE 0
                                END) AS PostedQty
                            FROM
                                a_adjustment_serial asr
                                    INNER JOIN
                                a_adjustment a ON a.AdjustmentId = asr.AdjustmentId
                                    LEFT JOIN
                                a_item_serial sr ON sr.ItemSerialId = asr.ItemSerialId
                                    LEFT JOIN
                                a_item_master sku ON sku.ItemMasterId = sr.ItemMasterId
                                    LEFT JOIN
                                a_warehouse wh ON wh.WarehouseId = a.WarehouseId
                            WHERE
                                asr.AdjustmentId IN (SELECT 
                                        AdjustmentId
                                    FROM
                                        a_adjustment sub_a
                                    WHERE
                                        IsPosted = 1
                                            AND EXISTS( SELECT 
                                                1
                                            FROM
                                                a_adjustment_serial sub_asr
                                            WHERE
                                                sub_asr.AdjustmentId = sub_a.AdjustmentId
                                                    AND sub_asr.IsPosted = 0)
                                    GROUP BY AdjustmentId)
                                    AND (asr.CreatedDate BETWEEN @From AND @To)
                            GROUP BY a.AdjustmentId , a.RefNo , wh.Code , sku.Code";
                discrepancyListE = apiContext.Database.Connection.Query<JsonDataClass.Pelvilix.IntegrationDiscrepancyFormat>(query5, parameters).ToList();

                // Lists A to E are merged in order into one list, which feeds both the warehouse
                // split and the per-document totals.
                var discrepancyList = discrepancyListA.Concat(discrepancyListB).Concat(discrepancyListC).Concat(discrepancyListD).Concat(discrepancyListE).ToList();
                // One email is sent per distinct warehouse id found in the merged rows; with no
                // rows, the loop does not run and no email is sent.
                var filteredWarehouse = discrepancyList.Select(s => s.WarehouseId).Distinct().ToList();
                foreach (var warehouse in filteredWarehouse)
                {
                    // Collapses a document's SKU lines into one row with summed quantities; SKU is
                    // not carried into the grouped row. For example, a PO with lines ordered 10
                    // and 5, received 10 and 5, posted 8 and 5 becomes one row with 15, 15 and 13.
                    var filteredList = discrepancyList.Where(s => s.WarehouseId == warehouse).GroupBy(s => new { s.DocId, s.DocNo, s.DocType, s.WarehouseId, s.Warehouse }).Select(g => new JsonDataClass.Pelvilix.IntegrationDiscrepancyFormat
                    {
                        DocId = g.Key.DocId,
                        DocNo = g.Key.DocNo,
                        DocType = g.Key.DocType,
                        WarehouseId = g.Key.WarehouseId,
                        Warehouse = g.Key.Warehouse,
                        OrderQty = g.Sum(x => x.OrderQty),
                        ReceivedQty = g.Sum(x => x.ReceivedQty),
                        PostedQty = g.Sum(x => x.PostedQty)
                    }).ToList();

                    var type = "Daily Integration Discrepancy";
                    // The notification is looked up again for each warehouse; when no active
                    // notification with this name exists for the company, no warehouse gets an
                    // email.
                    var notification = _context.a_notification.FirstOrDefault(s => s.Name == type && s.CompanyId == CompanyId && s.IsActive == true);
                    if (notification != null)
                    {
                        var systemCultureInfo = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(CompanyId, JsonDataClass.SystemParameter.SYSTEM_CULTURE_INFO);
                        // Only a non-empty culture name is applied, and it changes only this
                        // thread's UI culture; the second assignment replaces the culture made by
                        // CreateSpecificCulture with one built directly from the name, and
                        // CurrentCulture is left unchanged.
                        if (systemCultureInfo != null && !string.IsNullOrEmpty(systemCultureInfo))
                        {
                            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture(systemCultureInfo);
                            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(systemCultureInfo);
                        }

                        // Each call covers one warehouse and passes the window bounds along with
                        // its grouped document rows.
                        var emailResult = Cyrivel.Core.V2.Helpers.EmailHelper.SendDiscrepancyTranEmail(CompanyId, type, warehouse, fromDate, toDate, filteredList);
                    }
                }
            }

            // The end message is logged only when every query and email step finished without
            // throwing.
            _logger.Log(0, "Verify_Today_Transactions", $"Verification Ended");
            }
            catch (Exception ex)
            {
                // Logging the error has its own try, so even a logging failure stays inside the
                // thread.
                try
                {
                    new LogHelper { Controller = "DataController", Action = "Verify_Today_Transactions" }.Log(0, "Verify_Today_Transactions", $"Error: [{ex.Message}]");
                }
                catch (Exception)
                {
                }
            }
        }

    }
}
