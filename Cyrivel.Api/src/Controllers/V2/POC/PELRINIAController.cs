/*
 * Serves four HTTP endpoints for item serials. Two anonymous GETs run Dapper queries on the
 * connection of a new entity context: one looks up a serial by its encoded EPC, and one lists
 * active item masters in the 'Tree' group. Two authorized POSTs read a raw JSON body as an
 * ExpandoObject. ReportSerial saves a disposal record with one image through Entity Framework.
 * RegisterSerial creates or updates an a_item_serial row and writes it with a Dapper Plus merge.
 * Each action opens its own context, so requests share no database state.
 */
using System;
using Cyrivel.Api.Middleware;
using Cyrivel.Data.Model;
using Dapper;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Services;
using Microsoft.AspNetCore.Mvc;
using JsonDataClass;
using Z.Dapper.Plus;


namespace Cyrivel.Api.Controllers.V2.POC
{
    /// <summary>
    /// The [controller] token becomes PELRINIA, so each action's route is appended to
    /// api/v2/POC/PELRINIA.
    /// </summary>
    [Route("api/v2/POC/[controller]")]
    [ApiController]
    public class PELRINIAController : ControllerBase
    {
        private readonly IUserService _userService;

        public PELRINIAController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Success is set only when a row matches, so a miss returns a null Serial with the
        /// response type's initial Success value.
        /// </summary>
        [AllowAnonymous]
        [Route(@"CheckSerial")]
        [HttpGet]
        public async Task<JsonResult> CheckSerial(string serial)
        {
            var resp = new JsonDataClass.HHT.JsonSerialResponse();

            using (var conn = new Cyrivel.Data.Model.CyrivelDataEntities().Database.Connection)
            {
                // The aliases map columns onto the EPC, Serial and ItemSerialId properties of
                // JsonOrderSerial. The input is matched against EncodedEpc, not Serial, and is
                // bound through the @Serial parameter.
                var sql = @$"
                        SELECT 
                            EncodedEPC AS EPC,
                            Serial AS Serial,
                            ItemSerialId AS ItemSerialId
                        FROM
                            a_item_serial
                        WHERE
                            EncodedEpc = @Serial
                        LIMIT 1
                    ";

                // QueryFirstOrDefault yields null when no row matches.
                var ser = conn.QueryFirstOrDefault<JsonDataClass.HHT.JsonOrderSerial>(sql,
                    new {Serial = serial});

                resp.Serial = ser;
                if (ser != null)
                    resp.Success = true;
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Expects a body with serialId, remarks and a base64 image, and stores one disposal row
        /// that owns one image row.
        /// </summary>
        [Authorize]
        [Route(@"ReportSerial")]
        [HttpPost]
        public async Task<JsonResult> ReportSerial([FromBody] dynamic body)
        {
            var qty = 1;
            // With System.Text.Json, each ExpandoObject member is a JsonElement, so the values
            // below go through ToString before parsing. Reading a key that is absent throws at
            // runtime.
            dynamic json = System.Text.Json.JsonSerializer.Deserialize<System.Dynamic.ExpandoObject>(body);

            var resp = new JsonDataClass.Dorvanix.V2.JsonResponse();

            using (var db = new CyrivelDataEntities())
            {
                
                // DisposalId, DisposeReasonId and CreatedBy are fixed at 1, and the quantity is
                // the qty of 1 above. For example, serialId "42" is parsed to ItemSerialId 42.
                var scannedSerial = new a_disposal_serial()
                {
                    DisposalId = 1,
                    DisposeReasonId = 1,
                    DisposeQty = qty,
                    ItemSerialId = long.Parse(json.serialId.ToString()),
                    Remark = json.remarks.ToString(),
                    IsActive = true,
                    IsCompleted = false,
                    CreatedBy = 1,
                    CreatedDate = DateTime.Now,
                };

                var imgList = new List<a_disposal_serial_image>();
                // FromBase64String throws on text that is not base64, and this happens before
                // anything is added to the context.
                imgList.Add(new a_disposal_serial_image()
                {
                    Image = Convert.FromBase64String(json.image.ToString()),
                    IsActive = true,
                    CreatedBy = 1,
                    CreatedDate = DateTime.Now
                });

                // Setting the navigation collection lets the single Add and SaveChangesAsync
                // insert the parent and its image together, with Entity Framework filling in the
                // link.
                scannedSerial.a_disposal_serial_image = imgList;

                var serial = scannedSerial;
                db.a_disposal_serial.Add(serial);
                await db.SaveChangesAsync();

                resp.Success = true;
                resp.Message = "Successfully updated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Success is false when no active item master belongs to a group whose code is 'Tree'.
        /// </summary>
        [AllowAnonymous]
        [Route(@"GetItemMaster")]
        [HttpGet]
        public async Task<JsonResult> GetItemMaster()
        {
       
            var responseItem = new JsonItemMastersResponse();
            
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                var sql = @$"
                                                                SELECT 
                                                                    a.Code AS ItemMasterCode,
                                                                    a.ItemMasterId AS ItemMasterId
                                                                FROM
                                                                    a_item_master a
                                                                        INNER JOIN
                                                                    a_item_group b ON b.ItemGroupId = a.ItemGroupId
                                                                WHERE
                                                                    a.IsActive
	                                                                AND b.Code = 'Tree'
                                                            ";

                // Buffered reading loads every row before the connection is released.
                var itemMasters = conn.Query<JsonItemMaster>(sql, commandType: CommandType.Text, buffered: true).ToList();
                responseItem.Items = itemMasters;

                if (responseItem.Items.Count > 0)
                {
                    responseItem.Success = true;
                }
                else
                {
                    responseItem.Success = false;
                }
            }

            return new JsonResult(responseItem);
        }
        
        /// <summary>
        /// Expects serial, itemMasterId, longitude and latitude. It inserts a serial that is not
        /// yet known, or changes only the item master of an existing one.
        /// </summary>
        [Authorize]
        [Route(@"RegisterSerial")]
        [HttpPost]
        public async Task<JsonResult> RegisterSerial([FromBody] dynamic body)
        {
            var response = new JsonDataClass.Dorvanix.V2.JsonResponse();

            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                //Deserialize json to dynamic
                dynamic json = System.Text.Json.JsonSerializer.Deserialize<System.Dynamic.ExpandoObject>(body);

                // Looks up the same EncodedEPC column that CheckSerial matches.
                var sql = $"select * from a_item_serial where EncodedEPC = @Serial";
                var result = conn.QueryFirstOrDefault<a_item_serial>(sql, new {Serial = json.serial});

                if (result == null)
                {
                    var sql1 = $"select * from a_item_uom where ItemMasterId = @ItemMaster";
                    // ExecuteScalar takes the first column of the first a_item_uom row for the
                    // item master, and that value becomes ItemUomId.
                    var result1 = conn.ExecuteScalar<int>(sql1, new {ItemMaster = json.itemMasterId});

                    // A new row stores the scanned value as both Serial and EncodedEPC. Longitude
                    // goes into ReservedString and latitude into ReservedString2.
                    result = new a_item_serial
                    {
                        Serial = Convert.ToString(json.serial),
                        EncodedEPC = Convert.ToString(json.serial),
                        Qty = 1,
                        IsReceived = true,
                        BinId = 1,
                        ItemMasterId = int.Parse(json.itemMasterId.ToString()),
                        ReservedString = Convert.ToString(json.longitude),
                        ReservedString2 = Convert.ToString(json.latitude),
                        ItemUomId = result1,
                        CreatedBy = 1,
                        CreatedDate = DateTime.Now,
                        PrintedCount = 1,
                        IsActive = true,
                        UpdatedDate = DateTime.Now,
                        Batch = "1",
                        IsPallet = true
                    };
                }
                else
                {
                    // For an existing row, only ItemMasterId changes; stored coordinates and other
                    // columns keep their values.
                    result.ItemMasterId = int.Parse(json.itemMasterId.ToString());
                }
                
                // BulkMerge updates a row whose key already exists and inserts otherwise, so this
                // one call covers both branches above.
                conn.BulkMerge(result);
                response.Success = true;
                response.Message = "Successfully updated!";
            }

            return new JsonResult(response);
        }
    }
}
