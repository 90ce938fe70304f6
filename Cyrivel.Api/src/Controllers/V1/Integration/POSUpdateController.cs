/*
 * Handles one point-of-sale posting for the calling company: after an access check it validates
 * the store code, POS id, reference, sales date and time, then finds the matching item serials
 * with a Dapper query. A sale marks each matched serial sold, picked and issued, or lowers its
 * quantity; a return reverses those changes. Every matched line records an inventory transaction
 * under one shared batch id. All changed serials are written in one bulk update after the loop.
 * Every outcome, including exceptions, becomes a `JsonSimpleResponse` with a success flag and a
 * message, and the response is logged on the way out.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Pelvilix;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V1.Integration
{
    [Route("api/v1/integration/[controller]")]
    [ApiController]
    public class POSUpdateController : Controller
    {
        private readonly IUserService _userService;

        public POSUpdateController(IUserService userService)
        {
            _userService = userService;
        }

        [SwaggerOperation(Summary = "Update Transaction from POS System")]
        [ApiKeyAuthorize]
        [Route("UpdatePOSTransaction")]
        [HttpPost]
        public async Task<JsonResult> UpdatePOSTransaction(PelvilixJsonPOSUpdate record)
        {
            // This context serves only the store lookup; the serial query and the bulk update use
            // a separate connection opened further down.
            CyrivelDataEntities db = new CyrivelDataEntities();

            // `success` starts true, and each check below can only turn it false, so later steps
            // just test this flag instead of nesting further.
            JsonSimpleResponse resp = new JsonSimpleResponse();
            resp.success = true;
            // The logger carries the caller's IP and username, so every `Log` call in this request
            // is tagged with them.
            LogHelper Logger = new LogHelper()
            {
                Controller = "PosUpdate API",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create",
            };

            try
            {
                // Only in debug mode is the full incoming payload written to the log; the outgoing
                // response is logged every time at the end.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Incoming", "Incoming POS Update " + JsonConvert.SerializeObject(record));
                }

                string permissions = ActionType.Add.ToString();
                string controller = ControllerType.PosUpdate.ToString();
                // Access depends on the username, company, an Add permission on the PosUpdate
                // controller, and the client IP; any denial skips all processing.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), permissions, controller, this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (record != null)
                    {
                        System.Globalization.CultureInfo enUS = System.Globalization.CultureInfo.InvariantCulture;

                        // These defaults are overwritten by the parse steps below whenever
                        // `SalesDate` and `SalesTime` are valid.
                        DateTime processedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
                        TimeSpan processedTime = new TimeSpan();

                        // The else-if chain stops at the first empty field, so only one
                        // missing-field message is reported, in this order: StoreCode, POSId,
                        // RefNo, SalesDate, SalesTime.
                        if (string.IsNullOrEmpty(record.StoreCode))
                        {
                            resp.success = false;
                            resp.message = "Error! StoreCode cannot be empty!";
                        }
                        else if (string.IsNullOrEmpty(record.POSId))
                        {
                            resp.success = false;
                            resp.message = "Error! POSId cannot be empty!";
                        }
                        else if (string.IsNullOrEmpty(record.RefNo))
                        {
                            resp.success = false;
                            resp.message = "Error! RefNo cannot be empty!";
                        }
                        else if (string.IsNullOrEmpty(record.SalesDate))
                        {
                            resp.success = false;
                            resp.message = "Error! SalesDate cannot be empty!";
                        }
                        else if (string.IsNullOrEmpty(record.SalesTime))
                        {
                            resp.success = false;
                            resp.message = "Error! SalesTime cannot be empty!";
                        }

                        if (resp.success)
                        {
                            int companyId = _userService.GetUserCompanyId();
                            int userId = _userService.GetUserId();

                            // The store is matched by code within the caller's company only,
                            // through warehouse → entity → entity group, so another company's
                            // store code counts as invalid.
                            var store = await db.a_warehouse.FirstOrDefaultAsync(s => s.Code == record.StoreCode && s.a_entity.a_entity_group.CompanyId == companyId);
                            if (store == null)
                            {
                                resp.success = false;
                                resp.message = "Error! Invalid StoreCode!";
                            }

                            // The date and time are still parsed when the store is invalid, and a
                            // later parse failure replaces the earlier message, so the caller sees
                            // only the last error found.
                            try
                            {
                                processedDate = DateTime.ParseExact(record.SalesDate, "yyyyMMdd", enUS);
                            }
                            catch (Exception)
                            {
                                resp.success = false;
                                resp.message = "Error! Invalid SalesDate, please make sure its in YYYYMMDD format!";
                            }

                            try
                            {
                                // The pattern needs colon-separated hours, minutes and seconds,
                                // e.g. "14:05:09" parses to 14h 5m 9s; any other shape falls into
                                // the catch.
                                processedTime = TimeSpan.ParseExact(record.SalesTime, "hh\\:mm\\:ss", enUS);
                            }
                            catch (Exception)
                            {
                                resp.success = false;
                                resp.message = "Error! Invalid SalesTime, please make sure its in HH:MM:SS format!";
                            }

                            // Checking for an empty message as well as the flag keeps processing
                            // from starting if any earlier step left a message behind.
                            if (resp.success && string.IsNullOrEmpty(resp.message))
                            {
                                using (var conn = new CyrivelDataEntities().Database.Connection)
                                {
                                    // The 17-digit timestamp, down to milliseconds, ties together
                                    // every transaction row written by this request.
                                    string batchId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                                    var dbSerials = new System.Collections.Generic.List<a_item_serial>();

                                    //Query Serial IDs
                                    string query = "select * from a_item_serial serial ";
                                    // A return may match a serial in any bin of any warehouse
                                    // belonging to the company, while a sale below is limited to
                                    // bins in zones of the named store. Both forms check
                                    // `EncodedEPC` against the EPCs and also against the item
                                    // codes, because untagged stock keeps its item code in that
                                    // column. Dapper expands each sequence into an IN list.
                                    if (record.IsReturn)
                                    {
                                        query += "where (serial.EncodedEPC in @Serials or serial.EncodedEPC in @ArticleNo) and serial.BinId in (select bin.BinId from a_bin bin inner join a_zone zone on zone.ZoneId = bin.ZoneId inner join a_warehouse wh on wh.WarehouseId = zone.WarehouseId inner join a_entity e on e.EntityId = wh.EntityId inner join a_entity_group eg on eg.EntityGroupId = e.EntityGroupId where eg.CompanyId = @CompanyId) and serial.IsActive";
                                        dbSerials = conn.Query<a_item_serial>(query, new { CompanyId = companyId, Serials = record.Details.Select(s => s.EPC), ArticleNo = record.Details.Select(s => s.ItemCode) }).ToList();
                                    }
                                    else
                                    {
                                        query += "inner join a_bin bin on bin.BinId = serial.BinId ";
                                        query += "inner join a_zone zone on zone.ZoneId = bin.ZoneId ";
                                        query += "where (serial.EncodedEPC in @Serials or serial.EncodedEPC in @ArticleNo) and zone.WarehouseId = @WarehouseId and serial.IsActive";
                                        dbSerials = conn.Query<a_item_serial>(query, new { WarehouseId = store.WarehouseId, Serials = record.Details.Select(s => s.EPC), ArticleNo = record.Details.Select(s => s.ItemCode) }).ToList();
                                    }

                                    var updateSerials = new System.Collections.Generic.List<a_item_serial>();


                                    //Update Serial
                                    foreach (var item in record.Details)
                                    {
                                        // A detail line with an EPC is matched by EPC, otherwise
                                        // by item code. `FirstOrDefault` takes the first match.
                                        // Two lines naming the same serial share one object, so
                                        // their quantity changes add up and it is queued twice.
                                        a_item_serial dbSerial = new a_item_serial();
                                        if (!string.IsNullOrEmpty(item.EPC))
                                        {
                                            dbSerial = dbSerials.FirstOrDefault(s => s.EncodedEPC == item.EPC);
                                        }
                                        else
                                        {
                                            dbSerial = dbSerials.FirstOrDefault(s => s.EncodedEPC == item.ItemCode);
                                        }
                                        if (dbSerial != null)
                                        {
                                            //Sales Transaction
                                            if (!record.IsReturn)
                                            {
                                                // A code of at least 24 characters is handled as a
                                                // single tagged unit whose state is in flags; a
                                                // shorter one is a bulk stock record whose `Qty` is
                                                // adjusted.
                                                if (dbSerial.EncodedEPC.Length >= 24)
                                                {
                                                    dbSerial.IsSold = true;
                                                    dbSerial.IsPicked = true;
                                                    dbSerial.IsIssued = true;
                                                }
                                                else
                                                {
                                                    // The quantity is clamped at zero rather than going
                                                    // negative, e.g. Qty 5 with a sale of 8 gives -3,
                                                    // which becomes 0.
                                                    dbSerial.Qty -= item.Quantity;
                                                    if (dbSerial.Qty < 0)
                                                    {
                                                        dbSerial.Qty = 0;
                                                    }
                                                }
                                                updateSerials.Add(dbSerial);

                                                // The transaction passes the line's `Quantity` even
                                                // for a tagged unit, and a package count only for
                                                // pallets (0 otherwise); the warehouse is the
                                                // posting store, not the serial's own location.
                                                InventoryHelper.UpdateSerialTransaction(batchId, "Mark Sold", dbSerial.ItemSerialId, (dbSerial.IsPallet ? dbSerial.Packages.Value : 0), item.Quantity, store.WarehouseId, _userService.GetUserId(), record.RefNo, TransactionType.POS_UPDATE, dbSerial.ItemSerialId);

                                            }
                                            //Return Transaction
                                            else
                                            {
                                                if (dbSerial.EncodedEPC.Length >= 24)
                                                {
                                                    dbSerial.IsSold = false;
                                                    dbSerial.IsPicked = false;
                                                    dbSerial.IsIssued = false;
                                                }
                                                else
                                                {
                                                    // A return adds the quantity back onto the matched
                                                    // bulk record, with the same zero floor as the sale
                                                    // path.
                                                    dbSerial.Qty += item.Quantity;
                                                    if (dbSerial.Qty < 0)
                                                    {
                                                        dbSerial.Qty = 0;
                                                    }
                                                }
                                                updateSerials.Add(dbSerial);

                                                InventoryHelper.UpdateSerialTransaction(batchId, "Sales Return", dbSerial.ItemSerialId, (dbSerial.IsPallet ? dbSerial.Packages.Value : 0), item.Quantity, store.WarehouseId, _userService.GetUserId(), record.RefNo, TransactionType.POS_UPDATE, dbSerial.ItemSerialId);
                                            }

                                        }
                                        else
                                        {
                                            // An unmatched line is only logged and skipped; the
                                            // request still ends with the success message.
                                            Logger.Log(_userService.GetUserCompanyId(), "Process", $"POS Transaction Processing [ Serial not found, Code: {item.ItemCode} EPC: {item.EPC} ]");
                                        }
                                    }

                                    // All serial changes reach the database here in one call,
                                    // after every line has been processed.
                                    conn.BulkUpdate(updateSerials);

                                    Logger.Log(_userService.GetUserCompanyId(), "Create", "POS Transaction Updated Successfully");
                                    resp.success = true;
                                    resp.message = " POS transaction(s) updated successfully!";
                                }
                            }
                        }
                    }
                    else
                    {
                        resp.success = false;
                        resp.message = "No data!";
                        Logger.Log(_userService.GetUserCompanyId(), "Create", resp.message);
                    }
                }
                else
                {
                    resp.success = false;
                    resp.message = "Unauthenticated Access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Create", resp.message);
                }
            }
            catch (Exception ex)
            {
                resp.success = false;
                resp.message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Create", resp.message);
            }

            Logger.Log(_userService.GetUserCompanyId(), "Outgoing", "Outgoing POS Update Response" + JsonConvert.SerializeObject(resp));
            return new JsonResult(resp);
        }
    }
}
