/*
 * Exposes HTTP endpoints for forwarding queued outbound requests, looking up item serials,
 * replacing an item image and listing a warehouse's zones. DequeueApi follows a fixed order. It
 * claims a batch of queue rows by setting IsProcessing, sends each row's stored JSON body to its
 * stored path, and then records either a posted date or a reset so the row is retried. The serial,
 * image and zone endpoints build a LogHelper and reply with a JsonResult carrying a Success flag.
 * The serial and image endpoints first check access through AclHelper and log failures only when
 * the caller's company has EnableDebugMode on.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using JsonDataClass;
using JsonDataClass.Dorvanix.V2;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Data.Entity;
using Cyrivel.Data.Model;
using System.Data.Common;
using Dapper;
using System.Net.Http;
using System.Text;
using Z.Dapper.Plus;
using Cyrivel.Core.V2.Models;
using JsonDataClass.HHT;

namespace Cyrivel.Api.Controllers.V2.Dorvanix
{
    public partial class DataController : ControllerBase
    {
        /// <summary>
        /// Takes no request body and returns nothing. Its whole effect is on the a_api_queue table
        /// and the remote calls it makes.
        /// </summary>
        [AllowAnonymous]
        [Route("DequeueApi")]
        [HttpPost]
        public async Task DequeueApi()
        {
            var Logger = new LogHelper();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Selects at most 30 rows per call, only those neither claimed nor posted, so
                // repeated calls work through the queue in batches.
                var apiQueueList = await connection.QueryAsync<a_api_queue>("SELECT * FROM a_api_queue WHERE NOT IsProcessing AND NOT IsPosted LIMIT 30").ConfigureAwait(false);
                // Marks the whole batch as processing before any request is sent, so a concurrent
                // call running the query above skips these rows.
                var updateInProcessing = await connection.ExecuteAsync("UPDATE a_api_queue SET IsProcessing = true WHERE QueueId IN @QueueId", new { QueueId = apiQueueList.Select(x => x.QueueId) }).ConfigureAwait(false);

                // One client serves the whole batch, and its Timeout applies to every request it
                // sends.
                var client = new HttpClient();
                foreach (var queue in apiQueueList)
                {
                    // Only values above 5000 ms are applied. For example, 3000 leaves the client's
                    // existing timeout in place, while 8000 sets it to 8 seconds.
                    if (queue.TimeoutMillisec != null && queue.TimeoutMillisec > 5000)
                    {
                        client.Timeout = TimeSpan.FromMilliseconds((double)queue.TimeoutMillisec);
                    }

                    // Path must be an absolute URI here; UriBuilder turns it into the Uri passed
                    // to the send call.
                    var uri = new UriBuilder(queue.Path);
                    var content = new StringContent(queue.Data, Encoding.UTF8, "application/json");

                    HttpResponseMessage response = new HttpResponseMessage();
                    // Upper-casing makes the match case-insensitive, so "post" and "Post" both go
                    // out as POST.
                    if (queue.Method.ToUpper() == "POST")
                    {
                        response = await client.PostAsync(uri.Uri, content);
                    }
                    else if (queue.Method.ToUpper() == "PUT")
                    {
                        response = await client.PutAsync(uri.Uri, content);
                    }
                    else
                    {
                        // Rows with any other method are skipped without an update, so they keep
                        // IsProcessing true and IsPosted false, and the select above never picks
                        // them again.
                        continue;
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        // Logs the remote status code and body under company id 0, since this call
                        // has no user context.
                        Logger.Log(0, "DequeueApi", $"Id: {queue.QueueId}, Status Code: {response.StatusCode}, Response: {response.Content.ReadAsStringAsync().Result}");

                        // Clearing IsProcessing while IsPosted stays false puts the row back into
                        // the pool for the next DequeueApi call.
                        var remarks = await connection.ExecuteAsync("UPDATE a_api_queue SET IsProcessing = false WHERE QueueId = @QueueId", new { queue.QueueId }).ConfigureAwait(false);
                        continue;
                    }

                    // Only a success status reaches this update, which stamps the server's local
                    // time as PostedDate.
                    var succeeded = await connection.ExecuteAsync("UPDATE a_api_queue SET IsPosted = true, PostedDate = @PostedDate WHERE QueueId = @QueueId", new { PostedDate = DateTime.Now, queue.QueueId }).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Static, so all requests in this process share its five slots.
        /// </summary>
        private static SemaphoreSlim _patchSummarySemaphore = new SemaphoreSlim(5);

        /// <summary>
        /// Answers the CheckReceivingSerial route and checks that the serial belongs to the given
        /// receiving order.
        /// </summary>
        [Authorize]
        [Route("CheckReceivingSerial")]
        [HttpGet]
        public async Task<JsonResult> GetSerialDetails(string serialNo, long orderId)
        {
            var resp = new JsonSingleSerialResponse();

            // The LogHelper fields identify the caller and action in each log entry written below.
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CheckReceivingSerial"
            };

            // Access is checked against the CheckSerial action on the Data controller, using the
            // caller's username, company and client IP.
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CheckSerial.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), Logger.Controller, $"Error: [{resp.Message}]");
                }

                return new JsonResult(resp);
            }

            using (var db = new CyrivelDataEntities())
            {
                // A serial matches only when it is active and its first active receiving-serial
                // link points to a receiving whose ReceivingId equals orderId. A serial received
                // under a different order yields the not-found reply.
                var serial = await db.a_item_serial
                    .FirstOrDefaultAsync(x => x.Serial == serialNo && x.IsActive && x.a_receiving_serial.FirstOrDefault(y => y.IsActive).a_receiving_detail.a_receiving.ReceivingId == orderId);

                if (serial != null)
                {
                    // Reads the receiving detail through the first active receiving-serial link,
                    // the same relation the filter tested. DetailId, DetailQty and GeneratedQty
                    // come from it.
                    var receivingDetail = serial.a_receiving_serial.FirstOrDefault(x => x.IsActive).a_receiving_detail;

                    var data = new JsonSerial()
                    {
                        SerialNo = serial.Serial,
                        Qty = serial.Qty,
                        ItemMasterCode = serial.a_item_master.Code,
                        ItemMasterId = serial.ItemMasterId,
                        ItemUomId = serial.ItemUomId,
                        Description = serial.a_item_master.Description,
                        ItemUomCode = serial.a_item_uom.Code,
                        DetailId = receivingDetail.ReceivingDetailId,
                        DetailQty = receivingDetail.Qty,
                        GeneratedQty = receivingDetail.GeneratedQty,
                    };

                    resp.SerialNo = data;
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = $"Serial: {serialNo} not found";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), Logger.Controller, $"Error: [{resp.Message}]");
                    }
                }

                // The same JsonResult carries either the serial data or the not-found message.
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Overloads the method name above with one parameter, and is served on its own
        /// GetSerialDetails route.
        /// </summary>
        [Authorize]
        [Route("GetSerialDetails")]
        [HttpGet]
        public async Task<JsonResult> GetSerialDetails(string serialNo)
        {
            var resp = new JsonDataClass.V2.JsonSingleSerialResponse();

            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerial"
            };

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CheckSerial.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), Logger.Controller, $"Error: [{resp.Message}]");
                }

                return new JsonResult(resp);
            }

            using (var db = new CyrivelDataEntities())
            {
                // Matches the input against either the Serial column or EncodedEPC, so both a
                // serial number and an encoded tag value resolve to the same row.
                var serial = await db.a_item_serial
                    .FirstOrDefaultAsync(x => (x.Serial == serialNo || x.EncodedEPC == serialNo) && x.IsActive);

                if (serial != null)
                {
                    // Looks up the active receiving link separately. When none exists,
                    // receivingSerial is null and the ?. operators leave OrderNo and ReceivedDate
                    // null instead of failing.
                    var receivingSerial = await db.a_receiving_serial
                        .FirstOrDefaultAsync(x => x.ItemSerialId == serial.ItemSerialId && x.IsActive);

                    // Status is checked in a fixed precedence: a serial flagged both issued and
                    // picked reports "Issued". Location joins the warehouse code and description,
                    // so code WH1 with description Main gives "WH1-Main". Image is sent as Base64
                    // text, or null when none is stored.
                    var data = new JsonDataClass.V2.JsonSerial()
                    {
                        SerialNo = serial.Serial,
                        Qty = serial.Qty,
                        ItemMasterId = serial.a_item_master.ItemMasterId,
                        ItemMasterCode = serial.a_item_master.Code,
                        Description = serial.a_item_master.Description,
                        ItemUomCode = serial.a_item_uom.Code,
                        Image = serial.a_item_master.Image != null ? Convert.ToBase64String(serial.a_item_master.Image) : null,
                        Location = serial.a_bin.a_zone.a_warehouse.Code + "-" + serial.a_bin.a_zone.a_warehouse.Description,
                        OrderNo = receivingSerial?.a_receiving_detail.a_receiving.ReceivingRefNo,
                        ReceivedDate = receivingSerial?.ReceivedDate,
                        Status = serial.IsIssued ? "Issued" : serial.IsPicked ? "Picked" : serial.IsReceived ? "Received" : "Active"
                    };

                    resp.SerialNo = data;
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = $"Serial: {serialNo} not found";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), Logger.Controller, $"Error: [{resp.Message}]");
                    }
                }
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [Route("UpdateSkuImage")]
        [HttpPut]
        public async Task<JsonResult> UpdateSkuImage(JsonItemMaster master)
        {
            var resp = new JsonBatchResponse();

            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateSkuImage"
            };

            // Requires the EditData action on the Item controller, not the CheckSerial right the
            // lookups use.
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), Logger.Controller, $"Error: [{resp.Message}]");
                }

                return new JsonResult(resp);
            }

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // master.Image must be Base64 text. Convert.FromBase64String throws on invalid or
                // null input before any update runs. The affected-row count is not read, so the
                // reply is the same whether or not ItemMasterId matched a row.
                connection.Execute("update a_item_master set Image = @Image where ItemMasterId = @ItemMaster", new { Image = Convert.FromBase64String(master.Image), ItemMaster = master.ItemMasterId });

                resp.Success = true;
                resp.Message = "SKU image has been updated!";
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetZoneLocationsByWarehouse")]
        [HttpGet]
        public async Task<JsonResult> GetZoneLocationsByWarehouse(int warehouseId)
        {
            // Unlike the endpoints above, this one makes no AclHelper call before querying.
            var resp = new JsonItemLocationResponse();

            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetZoneLocationsByWarehouse"
            };

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // The LIKE pattern drops zones whose code ends in "Zone". For example, "A-Zone" is
                // excluded and "A1" is kept.
                string sql = "SELECT * FROM a_zone WHERE WarehouseId = @Warehouse AND IsActive AND Code NOT LIKE '%Zone'";
                List<a_zone> locations = connection.Query<a_zone>(sql, new { Warehouse = warehouseId }).ToList();

                if (locations != null && locations.Count > 0)
                {
                    foreach (var model in locations)
                    {
                        // The zone's ZoneId is carried in the response's BinId field.
                        resp.Locations.Add(new JsonLocation
                        {
                            Code = model.Code,
                            BinId = model.ZoneId,
                            Description = model.Description
                        });
                    }

                    resp.Success = true;
                }
                else
                {
                    // An empty result is reported as Success false with no message, rather than as
                    // an empty successful list.
                    resp.Success = false;
                }

                return new JsonResult(resp);
            }
        }
    }
}
