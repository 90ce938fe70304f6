/*
 * Looks up item serials by identifier and returns each one's SKU code, unit-of-measure code,
 * quantity and status flags. The request goes through the same debug log and access check as the
 * POS update endpoint, using the same Add permission on the PosUpdate controller. It then sends
 * the identifier list to one Dapper query on its own connection. The response is a success when at
 * least one row comes back, and every outcome is logged on the way out.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Standard;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Integration
{
    [Route("api/v1/integration/[controller]")]
    [ApiController]
    public class QueryController : Controller
    {
        private readonly IUserService _userService;

        public QueryController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// This endpoint only reads serial data, but it still requires the API key attribute and
        /// the access check below.
        /// </summary>
        [SwaggerOperation(Summary = "Query item serial status")]
        [ApiKeyAuthorize]
        [Route("GetSerialStatus")]
        [HttpGet]
        public async Task<JsonResult> GetSerialStatus(JsonQuerySerial record)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();

            JsonQuerySerialResp resp = new JsonQuerySerialResp();
            resp.success = true;
            LogHelper Logger = new LogHelper()
            {
                Controller = "Query API",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Query",
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Incoming", "Incoming Serial Query " + JsonConvert.SerializeObject(record));
                }

                string permissions = ActionType.Add.ToString();
                string controller = ControllerType.PosUpdate.ToString();
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), permissions, controller, this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // An empty list returns "No data!" without running a query; a null `listing`
                    // throws here, and the catch block turns that into a failure response.
                    if (record.listing.Count > 0)
                    {
                        using (var conn = new CyrivelDataEntities().Database.Connection)
                        {
                            // Each identifier is matched against both the serial number and the
                            // encoded EPC, so callers may mix the two. Because the OR sits in one
                            // WHERE clause, a serial hit by both columns still returns one row.
                            // The inner joins drop serials that lack an item master or UOM row.
                            // There is no active filter, so inactive serials come back with
                            // `isactive` shown.
                            string query = @"SELECT 
                                            serial.serial,
                                            serial.encodedepc AS epc,
                                            sku.code AS sku,
                                            uom.code AS uom,
                                            serial.qty,
                                            serial.isactive,
                                            serial.isreceived,
                                            serial.ispicked,
                                            serial.isissued,
                                            serial.istransfertransit,
                                            serial.issold,
                                            serial.ismissing,
                                            serial.isdisposaltransit,
                                            serial.isdisposed
                                        FROM
                                            a_item_serial serial
                                                INNER JOIN
                                            a_item_master sku ON sku.itemmasterid = serial.ItemMasterId
                                                INNER JOIN
                                            a_item_uom uom ON uom.itemuomid = serial.itemuomid
                                        WHERE
                                            serial.serial IN @listing
                                                OR serial.encodedepc IN @listing";

                            // Only the identifier strings are sent as parameters. Column aliases
                            // such as `epc`, `sku` and `uom` let Dapper map each row onto
                            // `JsonQuerySerialFormat` by name.
                            resp.listing = conn.Query<JsonQuerySerialFormat>(query, new { listing = record.listing.Select(s => s.identifier).ToList() }).ToList();
                            // Zero matches is reported as a failure, so callers can tell "not
                            // found" apart from an empty success.
                            if (resp.listing.Count > 0)
                            {
                                resp.success = true;
                                resp.message = "Record(s) retrieved successfully!";
                            }
                            else
                            {
                                resp.success = false;
                                resp.message = "No matching serial(s) found!";
                            }
                        }
                    }
                    else
                    {
                        resp.success = false;
                        resp.message = "No data!";
                        Logger.Log(_userService.GetUserCompanyId(), "Query", resp.message);
                    }
                }
                else
                {
                    resp.success = false;
                    resp.message = "Unauthenticated Access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Query", resp.message);
                }
            }
            catch (Exception ex)
            {
                resp.success = false;
                resp.message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Query", resp.message);
            }

            // The full response, listing included, is always written to the log whether or not
            // debug mode is on.
            Logger.Log(_userService.GetUserCompanyId(), "Outgoing", "Outgoing Serial Query Response" + JsonConvert.SerializeObject(resp));
            return new JsonResult(resp);
        }
    }
}
