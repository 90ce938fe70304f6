/*
 * Serves inbound Dorvanix calls guarded by ApiKeyAuthorize. Two GET actions read item serials
 * (EPCs) straight from the database with Dapper, while three POST actions hand the work to SAPApi
 * or ExternalApiCaller and pass back their result. Every action follows the same order: read the
 * caller's username and the company debug flag from IUserService, build a request snapshot whose
 * headers pass through MaskHeaderValue, do the work, write Serilog entries only when the company's
 * EnableDebugMode is on, then map failure to HTTP 400. The GET actions set the status on Response
 * and still return a JsonResult body. The POST actions choose between BadRequest and Ok, with the
 * result object as the body.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V1.Logics.Integration.DORVANIX;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.Dorvanix;
using JsonDataClass.Dorvanix.SAP;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Dorvanix
{
    //Contains integration methods for API able to be accessed from DORVANIX end

    /// <summary>
    /// Controls the inbound transactions that received from Dorvanix.
    /// </summary>
    [Route("api/v1/Dorvanix/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class DataController : ControllerBase
    {
        private readonly IUserService _userService;
        /// <summary>
        /// Shared SAP integration logic; PatchItemMaster and PostReverseSorting delegate their work
        /// to it.
        /// </summary>
        private readonly SAPApi _sAPApi;

        public DataController(IUserService userService, SAPApi sAPApi)
        {
            _userService = userService;
            _sAPApi = sAPApi;
        }

        /// <summary>
        /// Returns the header value as text for logging, or "***" when the name is exactly
        /// Authorization or Cookie, or contains "key" or "token" anywhere, all ignoring case. For
        /// example "X-Api-Key" and "RefreshToken" are masked while "Accept" passes through. A
        /// header with several values is joined by StringValues.ToString with commas.
        /// </summary>
        private static string MaskHeaderValue(string key, StringValues value)
        {
            if (key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                || key.Equals("Cookie", StringComparison.OrdinalIgnoreCase)
                || key.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0
                || key.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "***";
            }

            return value.ToString();
        }

        /// <summary>
        /// Retrieve serial (EPC) information of the article variants whose code starts with the given article.
        /// </summary>
        [ApiKeyAuthorize]
        [Route("GetSerial")]
        [HttpGet]
        [SwaggerOperation(Summary = "Retrieve serials information based on general article no")]
        public async Task<JsonResult> GetSerial(string article)
        {
            var username = _userService.GetUsername();
            // GetUserCompany is dereferenced directly, so the authenticated caller must resolve to
            // a company before any work happens.
            var enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            const string requestType = "Incoming";
            var requestBy = username;

            // Snapshot of the request used only as log context. Headers are copied into a
            // dictionary through MaskHeaderValue so that credential-like values are replaced
            // before they reach a log sink.
            var requestMessage = new
            {
                RemoteIpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                HttpContext.Request.Method,
                HttpContext.Request.Path,
                HttpContext.Request.QueryString,
                Headers = HttpContext.Request.Headers.ToDictionary(h => h.Key, h => MaskHeaderValue(h.Key, h.Value))
            };

            var resp = new DorvanixRespSerialJson();
            resp.article = article;

            // Null and empty article both end in a failure response without touching the database.
            if (string.IsNullOrEmpty(article))
            {
                resp.success = false;
                resp.message = "Error! Article cannot be empty!";
            }
            else
            {
                // The connection comes from a new entity context and is disposed by the using
                // block. Dapper opens a closed connection for each query and closes it afterwards.
                using (var con = new CyrivelDataEntities().Database.Connection)
                {
                    var sql = "";

                    sql += "select ItemMasterId from a_item_master ";
                    sql += "where Code like @Parameter";

                    // First query: collects the ids of every item master whose Code begins with
                    // the article, through the trailing "%". For example, article "ABC" would
                    // match the codes "ABC-RED-S" and "ABC-BLU-M". Only ids are fetched, to feed
                    // the second query.
                    var list = (await con.QueryAsync<long>(sql, new { Parameter = article + "%"}, null, null, null)).ToList();
                    if(list.Count > 0)
                    {
                        sql = "";

                        // Second query: returns one row per active serial of the matched variants,
                        // with the variant code, the encoded EPC, and UpdatedDate when set or else
                        // CreatedDate. MySQL DATE_FORMAT renders that date as day/month/year plus
                        // 24-hour time (%T is hh:mm:ss).
                        sql += "select sku.Code AS sku, serial.EncodedEPC AS epc, if(serial.UpdatedDate is null, DATE_FORMAT(serial.CreatedDate, @Format), DATE_FORMAT(serial.UpdatedDate, @Format)) AS updateddate from a_item_serial serial ";
                        sql += "inner join a_item_master sku on sku.ItemMasterId = serial.ItemMasterId ";
                        sql += "where serial.ItemMasterId in @sku_listing and serial.IsActive ";

                        // Dapper expands the @sku_listing list into an IN (...) parameter list
                        // with one entry per id. The aliases sku, epc and updateddate map onto
                        // RespFormat properties by name.
                        resp.details = (await con.QueryAsync<RespFormat>(sql, new { sku_listing = list, Format = "%d/%m/%Y %T" }, null, null, null)).ToList();

                        // Variants can exist with no active serial; zero rows is still reported as
                        // a failure.
                        if(resp.details.Count > 0)
                        {
                            resp.success = true;
                            resp.message = "Successfully retrieve a total of " + resp.details.Count + " serial(s) under " + article;
                        }
                        else
                        {
                            resp.success = false;
                            resp.message = "No serial found under " + article;
                        }
                    }
                    else
                    {
                        resp.success = false;
                        resp.message = "No matching article variant found under " + article;
                    }
                }
            }

            // Only failures are logged, and only when the company has debug mode on; successful
            // lookups leave no log entry.
            if (enableDebugMode)
            {
                if (!resp.success)
                {
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", resp, destructureObjects: true)
                    .Error("[Incoming] GET Serial Response, Article: {RefNo1}", article);
                }
            }

            if (resp.success == false)
            {
                // The JsonResult carries no status code of its own, so the 400 set here stands and
                // the caller still receives the body with success false and the message.
                Response.StatusCode = 400;
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Retrieve serial (EPC) information based on a certain return delivery order number (a.k.a. original reference number of return order)
        /// ---
        /// </summary>
        [ApiKeyAuthorize]
        [Route("GetReturnEpc")]
        [HttpGet]
        [SwaggerOperation(Summary = "Retrieve serials information based on return delivery order no")]
        public async Task<JsonResult> GetReturnEpc(string rdo)
        {
            var username = _userService.GetUsername();
            var enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            const string requestType = "Incoming";
            var requestBy = username;

            var requestMessage = new
            {
                RemoteIpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                HttpContext.Request.Method,
                HttpContext.Request.Path,
                HttpContext.Request.QueryString,
                Headers = HttpContext.Request.Headers.ToDictionary(h => h.Key, h => MaskHeaderValue(h.Key, h.Value))
            };

            // Same shape as the GetSerial response but without an article field; each detail row
            // also carries a carton id.
            var resp = new DorvanixRespSerialWithoutArticleJson();

            var db = new CyrivelDataEntities();

            // Only the first a_order whose RefNo equals rdo is used if several share it.
            var order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == rdo);

            // Checks run in this order: empty rdo first, then a missing order, and only then the
            // serial query.
            if (string.IsNullOrEmpty(rdo))
            {
                resp.success = false;
                resp.message = "Error! RDO cannot be empty!";
            }
            else if (order == null)
            {
                resp.success = false;
                resp.message = "Error! RDO [" + rdo + "] not found!";
            }
            else
            {
                // Walks down from the order: its delivery orders, their detail lines, the picking
                // serials recorded against those lines, then the item serial and its item master.
                // Each row is one picked serial, with the picking container reported as cartonid.
                // The date column uses the same UpdatedDate-else-CreatedDate rule as GetSerial,
                // and no IsActive filter is applied.
                var sql = @"
                SELECT 
                    im.Code AS sku,
                    its.EncodedEPC AS epc,
                    IF(its.UpdatedDate IS NULL,
                        DATE_FORMAT(its.CreatedDate, @Format),
                        DATE_FORMAT(its.UpdatedDate, @Format)) AS updateddate,
                    ps.Container AS cartonid
                FROM
                    a_delivery_order_serial ds
                        INNER JOIN
                    a_picking_serial ps ON ps.PickingSerialId = ds.PickingSerialId
                        INNER JOIN
                    a_item_serial its ON its.ItemSerialId = ps.ItemSerialId
                        INNER JOIN
                    a_item_master im ON im.ItemMasterId = its.ItemMasterId
                WHERE
                    DeliveryOrderDetailId IN (SELECT 
                            DeliveryOrderDetailId
                        FROM
                            a_delivery_order_detail
                        WHERE
                            DeliveryOrderId IN (SELECT 
                                    DeliveryOrderId
                                FROM
                                    a_delivery_order
                                WHERE
                                    orderid = @OrderId))
                ";

                // Runs on the entity context's own connection. The aliases map onto
                // RespFormatWithCartonId by name.
                resp.details = (await db.Database.Connection.QueryAsync<RespFormatWithCartonId>(sql, new { OrderId = order.OrderId, Format = "%d/%m/%Y %T" }, null, null, null)).ToList();

                // An order with no delivered serials is reported as a failure with HTTP 400.
                if (resp.details.Count > 0)
                {
                    resp.success = true;
                    resp.message = "Successfully retrieve a total of " + resp.details.Count + " serial(s) under " + rdo;
                }
                else
                {
                    resp.success = false;
                    resp.message = "No serial found under " + rdo;
                }
            }

            // As in GetSerial, only failed lookups are logged, and only in debug mode.
            if (enableDebugMode)
            {
                if (!resp.success)
                {
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", resp, destructureObjects: true)
                    .Error("[Incoming] GET Return Serial Response, RDO: {RefNo1}", rdo);
                }
            }

            if (resp.success == false)
            {
                Response.StatusCode = 400;
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Resync the particular item brand based on the provided root start id.
        /// ---
        /// &#160;&#160;- Batch size is the amount of item that you wish to process in a single batch.
        /// ---
        /// </summary>
        [ApiKeyAuthorize]
        [Route("PatchItemMaster")]
        [HttpPost]
        public async Task<IActionResult> PatchItemMaster(long startId, int batchSize, bool checkBarcode = false)
        {
            var username = _userService.GetUsername();

            var companyId = _userService.GetUserCompanyId();
            var userId = _userService.GetUserId();

            var enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            const string requestType = "Incoming";
            var requestBy = username;

            var requestMessage = new
            {
                RemoteIpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                HttpContext.Request.Method,
                HttpContext.Request.Path,
                HttpContext.Request.QueryString,
                Headers = HttpContext.Request.Headers.ToDictionary(h => h.Key, h => MaskHeaderValue(h.Key, h.Value))
            };

            // Unlike the GET actions, the incoming request is logged before the work as well as
            // after.
            if (enableDebugMode)
            {
                Log.ForContext("RequestType", requestType)
                .ForContext("RequestBy", requestBy)
                .ForContext("RequestUser", username)
                .ForContext("RequestMessage", requestMessage, true)
                .Information("[Incoming] Patch Item Master Brand Request, Start Id: {StartId}, Batch Size: {BatchSize}", startId, batchSize);
            }

            // The caller's company and user scope the patch. startId, batchSize and checkBarcode
            // are passed to SAPApi unchanged, with no range check here.
            var result = await _sAPApi.PatchItemMaster(companyId, userId, startId, batchSize, checkBarcode);

            // In debug mode both outcomes are logged with the full result: an Error entry on
            // failure, an Information entry on success.
            if (enableDebugMode)
            {
                if (!result.Success)
                {
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", result, destructureObjects: true)
                    .Error("[Incoming] Patch Item Master Brand Response, Start Id: {StartId}, Batch Size: {BatchSize}", startId, batchSize);
                }
                else
                {
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", result, destructureObjects: true)
                    .Information("[Incoming] Patch Item Master Brand Response, Start Id: {StartId}, Batch Size: {BatchSize}", startId, batchSize);
                }
            }

            // A failed result is returned as the 400 body, so the caller sees the same object
            // either way.
            if (!result.Success)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }

        /// <summary>
        /// Using the stored GTIN 13 on each warehouse-level location, it will validate that is there any location not exist in Dorvanix's Entity Location (legacy),
        /// If there any, the outcome response will be a list of those Dorvanix's Entity Location (legacy) that not exist in GTIN.
        /// </summary>
        /// <returns></returns>
        [ApiKeyAuthorize]
        [Route("SyncEntityWarehouse")]
        [HttpPost]
        public async Task<IActionResult> SyncEntityWarehouse()
        {
            var username = _userService.GetUsername();

            var companyId = _userService.GetUserCompanyId();
            var userId = _userService.GetUserId();

            var enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            const string requestType = "Incoming";
            var requestBy = username;

            var requestMessage = new
            {
                RemoteIpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                HttpContext.Request.Method,
                HttpContext.Request.Path,
                HttpContext.Request.QueryString,
                Headers = HttpContext.Request.Headers.ToDictionary(h => h.Key, h => MaskHeaderValue(h.Key, h.Value))
            };

            if (enableDebugMode)
            {
                Log.ForContext("RequestType", requestType)
                .ForContext("RequestBy", requestBy)
                .ForContext("RequestUser", username)
                .ForContext("RequestMessage", requestMessage, true)
                .Information("[Incoming] Sync Entity Warehouse Request");
            }

            // A new ExternalApiCaller is created for each request rather than taken from the
            // constructor.
            var api = new ExternalApiCaller();

            // The comparison runs for the caller's company and user. The result is read through
            // its lowercase success property, unlike the SAPApi result in PatchItemMaster.
            var result = await api.SyncEntityWarehouse(companyId, userId);

            if (enableDebugMode)
            {
                if (!result.success)
                {
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", result, destructureObjects: true)
                    .Error("[Incoming] Sync Entity Warehouse Response");
                }
                else
                {
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", result, destructureObjects: true)
                    .Information("[Incoming] Sync Entity Warehouse Response");
                }
            }

            // Failure and success both return the full result object, with status 400 or 200
            // respectively.
            if (!result.success)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }

        /// <summary>
        /// Handling Reverse Sorting transaction after E-con Sorting process that initiated by SAP automatically.
        /// </summary>
        /// <returns></returns>
        [ApiKeyAuthorize]
        [Route("PostReverseSorting")]
        [HttpPost]
        public async Task<IActionResult> PostReverseSorting([FromBody] DorvanixReverseSortingJson data)
        {
            var companyId = _userService.GetUserCompanyId();
            var userId = _userService.GetUserId();

            var username = _userService.GetUsername();

            var enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            const string requestType = "Incoming";
            var requestBy = username;

            // Wave number and container id tag every log line for this request.
            var refNo1 = data.WaveNo;
            var refNo2 = data.ContainerId;

            // Unlike the GET actions, this snapshot includes the posted body, so the whole payload
            // is logged in debug mode.
            var requestMessage = new
            {
                RemoteIpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                HttpContext.Request.Method,
                HttpContext.Request.Path,
                HttpContext.Request.QueryString,
                Headers = HttpContext.Request.Headers.ToDictionary(h => h.Key, h => MaskHeaderValue(h.Key, h.Value)),

                //Core Request Body here
                RequestBody = data
            };

            if (enableDebugMode)
            {
                Log.ForContext("RequestType", requestType)
                .ForContext("RequestBy", requestBy)
                .ForContext("RequestUser", username)
                .ForContext("RequestMessage", requestMessage, true)
                .Information("[Incoming] POST Reverse Sorting Request From SAP, Wave Number: {RefNo1}, Container Id: {RefNo2}", refNo1, refNo2);
            }

            // SAPApi processes the sorting payload for the caller's company and user and returns
            // one response detail per outcome.
            var resp = await _sAPApi.CreateReverseSorting(companyId, userId, data);

            if (enableDebugMode)
            {
                // Any single failed detail marks the whole call as failed. An empty responseDetail
                // list counts as success.
                if (resp.responseDetail.Exists(s => s.Success == false))
                {
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", resp, destructureObjects: true)
                    .Error("[Incoming] POST Reverse Sorting Response To SAP, Wave Number: {RefNo1}, Container Id: {RefNo2}", refNo1, refNo2);
                }
                else
                {
                    Log.ForContext("RequestType", requestType)
                    .ForContext("RequestBy", requestBy)
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", requestMessage, true)
                    .ForContext("Response", resp, destructureObjects: true)
                    .Information("[Incoming] POST Reverse Sorting Response To SAP, Wave Number: {RefNo1}, Container Id: {RefNo2}", refNo1, refNo2);
                }
            }

            // Same rule as the log check: one failed detail turns the whole reply into a 400
            // carrying every detail.
            if (resp.responseDetail.Exists(s => s.Success == false))
            {
                return BadRequest(resp);
            }

            return Ok(resp);
        }

    }
}
