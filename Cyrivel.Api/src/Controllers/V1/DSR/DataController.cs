/*
 * Answers an inventory query for a comma-separated list of SKU codes, returning per-warehouse
 * stock counts above zero. The request is validated first, and the resulting error code is carried
 * into the response. A queryType of 1 with a store code narrows the query to that warehouse;
 * otherwise every warehouse holding stock is returned. Each request is logged, incoming only in
 * company debug mode and outgoing always, and any exception becomes a generic 9999 response.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.DSR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.DSR
{
    /// <summary>
    /// Kept out of the generated API description, so the endpoint is reachable by route but not
    /// listed.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/v1/dsr/[controller]")]
    [ApiController]
    public class DataController : ControllerBase
    {
        private readonly IUserService _userService;
        /// <summary>
        /// The injected user service supplies the caller's username, company id and the company's
        /// debug flag for logging.
        /// </summary>
        public DataController(IUserService userService)
        {
            _userService = userService;
        }

        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "Retrieve inventory based on specific outlet or within certain vicinity")]
        [Route("GetInventory")]
        [HttpGet]
        public async Task<JsonResult> GetInventory(DSRDataJson record)
        {
            var db = new CyrivelDataEntities();
            var resp = new DSRDataRespJson();
            var Logger = new LogHelper
            {
                Controller = "DSR Inventory Query API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Query"
            };
            try
            {
                // The using block disposes the connection when the request ends; Dapper opens a
                // closed connection for each Query call.
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        // The raw request is logged only when the company has debug mode on, so
                        // normal traffic records only the response.
                        Logger.Log(_userService.GetUserCompanyId(), "Incoming", "DSR Incoming Inventory Query " + JsonConvert.SerializeObject(record));
                    }

                    if (record != null)
                    {
                        a_warehouse warehouse = new a_warehouse();

                        // Only 0 and 1 pass. Value 1 takes the store branch below, and value 0
                        // takes the default branch.
                        if (record.queryType != 0 && record.queryType != 1)
                        {
                            resp.code = "0002";
                            resp.msg = "Invalid queryType!";
                        }
                        else if (record.skuCodes.Length == 0)
                        {
                            // A null skuCodes throws here at Length and ends in the catch with
                            // code 9999 instead of a validation code.
                            resp.code = "0003";
                            resp.msg = "skuCodes cannot be empty!";
                        }
                        else
                        {
                            switch(record.queryType)
                            {
                                case 1:
                                    if (record.StoreInfo == null)
                                        {
                                            resp.code = "0004";
                                            resp.msg = "No StoreInfo found!";
                                        }
                                        else if (string.IsNullOrEmpty(record.StoreInfo.code))
                                        {
                                            resp.code = "0005";
                                            resp.msg = "StoreInfo's code cannot be empty!";
                                        }
                                        else if (!string.IsNullOrEmpty(record.StoreInfo.code))
                                        {
                                            // Looks up the warehouse by exact code and takes the
                                            // first match; a null result means the store code is
                                            // unknown.
                                            warehouse = conn.Query<a_warehouse>("select * from a_warehouse where Code = @Code", new { Code = record.StoreInfo.code }).FirstOrDefault();
                                            if (warehouse == null)
                                            {
                                                resp.code = "0005";
                                                resp.msg = "Invalid StoreInfo's code!";
                                            }
                                        }
                                        else if (string.IsNullOrEmpty(record.StoreInfo.address))
                                        {
                                            resp.code = "0006";
                                            resp.msg = "StoreInfo's address cannot be empty!";
                                        }
                                        else if (record.StoreInfo.longitude <= 0)
                                        {
                                            resp.code = "0007";
                                            resp.msg = "StoreInfo's longitude cannot be empty!";
                                        }
                                        else if (record.StoreInfo.latitude <= 0)
                                        {
                                            resp.code = "0008";
                                            resp.msg = "StoreInfo's latitude cannot be empty!";
                                        }
                                    break;
                                default:
                                    // queryType 0 needs UserInfo with an address, though neither
                                    // value is used in the query that follows.
                                    if (record.UserInfo == null)
                                    {
                                        resp.code = "0009";
                                        resp.msg = "No UserInfo found!";
                                    }
                                    else if (string.IsNullOrEmpty(record.UserInfo.address))
                                    {
                                        resp.code = "0010";
                                        resp.msg = "UserInfo's address cannot be empty!";
                                    }
                                    break;
                            }                       

                            // Runs even when validation above set an error code; rows with a zero
                            // or negative summary Count are excluded.
                            var sql = @"SELECT * FROM
                                                a_warehouse_summary summary
                                            INNER JOIN
                                                a_item_master master ON master.ItemMasterId = summary.ItemMasterId
                                            INNER JOIN
                                                a_warehouse warehouse on warehouse.WarehouseId = summary.WarehouseId
                                            WHERE
                                                master.Code IN @Listing
                                            AND
                                                summary.Count > 0 ";

                            // The null-conditional lets a queryType 1 request without StoreInfo
                            // reach here and fall through to the unfiltered query.
                            if (record.queryType != 0 && !string.IsNullOrEmpty(record.StoreInfo?.code))
                            { 
                                sql += "AND warehouse.Code = @Code ";
                                // Dapper splits each joined row into summary, master and warehouse
                                // objects at the splitOn columns, and the lambda flattens them
                                // into one DataResp.
                                resp.Data = conn.Query<a_warehouse_summary, a_item_master, a_warehouse, DataResp>(sql, (summary, master, warehouse) => {
                                    DataResp data = new DataResp();
                                    data.storeCode = warehouse.Code;
                                    data.skuCode = master.Code;
                                    data.inventory = (int)summary.Count;
                                    return data;
                                }, new { Listing = record.skuCodes.Split(','), Code = record.StoreInfo.code }, splitOn: "ItemMasterId, WarehouseId").ToList();
                            }
                            else
                            {
                                // Same mapping as the store-filtered query, but without the Code
                                // parameter, so matches from every warehouse are returned.
                                resp.Data = conn.Query<a_warehouse_summary, a_item_master, a_warehouse, DataResp>(sql, (summary, master, warehouse) => {
                                    DataResp data = new DataResp();
                                    data.storeCode = warehouse.Code;
                                    data.skuCode = master.Code;
                                    data.inventory = (int)summary.Count;
                                    return data;
                                }, new { Listing = record.skuCodes.Split(',') }, splitOn: "ItemMasterId, WarehouseId").ToList();
                            }

                            // Success is set only if no earlier step set a code. For example, an
                            // unknown store code leaves 0005 in place, while the filtered query
                            // returns an empty Data list.
                            if (string.IsNullOrEmpty(resp.code))
                            {
                                resp.code = "0000";
                                resp.msg = "Successfully retrieved inventory information!";
                            }
                        }
                        // Runs for every non-null request, whether or not validation failed, and
                        // records the full response.
                        Logger.Log(_userService.GetUserCompanyId(), "Outgoing", "DSR Outgoing Inventory Query Response " + JsonConvert.SerializeObject(resp));
                    }
                    else
                    {
                        // A request body that does not bind to a record gets a success code with
                        // the message "No data" and no Data.
                        resp.code = "0000";
                        resp.msg = "No data";
                        Logger.Log(_userService.GetUserCompanyId(), "Query", resp.msg);
                    }
                }
            }
            catch (Exception e)
            {
                // The caller sees only a generic message; the exception detail goes to the log
                // under the caller's company.
                resp.code = "9999";
                resp.msg = "Unexpected error occured, please contact the administrator";
                Logger.Log(_userService.GetUserCompanyId(), "Query", LogHelper.GetExceptionMessage(e));
            }

            // Built without setting a status code, so validation failures and errors both go out
            // with the default 200 status and are told apart only by code.
            return new JsonResult(resp);
        }
    }
}
