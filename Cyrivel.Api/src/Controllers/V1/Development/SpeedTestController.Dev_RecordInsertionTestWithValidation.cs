/*
 * Runs a development-only benchmark that loads up to totalrecords rows of a_item_serial through an
 * Entity Framework context, optionally runs related lookups for each row, stamps each row's Remark
 * with the current time and saves. The mode argument picks one of six variants: a bulk update
 * alone, Entity Framework lookups untimed or timed, a custom-field read plus a fixed 10000-row
 * read, or raw MySQL lookups on a fresh connection per row. One stopwatch covers the whole run and
 * a second adds up only the per-row lookup time. Both times go into the JSON message with the last
 * values the MySQL lookups read. Only the devtester user can run it, an ACL check is also
 * required, and results are logged only when the caller's company has debug mode on.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using MySql.Data.MySqlClient;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Data;
using System.Diagnostics;
using System.Data.Entity;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Development
{
    public partial class SpeedTestController : Controller
    {
        /// <summary>
        /// POST endpoint for an authenticated caller: totalrecords caps how many a_item_serial rows
        /// are processed and mode selects the variant. No rows are inserted, whatever the name
        /// says; existing rows get their Remark overwritten, and mode 4 writes nothing at all.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "Record insertion test with validation")]
        [Route("Dev_RecordInsertionTestWithValidation")]
        public async Task<JsonResult> Dev_RecordInsertionTestWithValidation(int totalrecords, int mode)
        {
            // Every path below sets Success and Message before the single return at the end, so
            // the default values are never sent as they are.
            JsonDefaultResponse response = new JsonDefaultResponse();

            // The log context is filled before the try block, so an exception while reading the
            // client address or username here is not turned into a JSON error response.
            LogHelper logHelper = new LogHelper();
            logHelper.Controller = "Dev_RecordInsertionTestWithValidation";
            logHelper.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            logHelper.Username = _userService.GetUsername();
            // Action is recorded as Insert for every mode, including mode 4, which writes nothing.
            logHelper.Action = "Insert";

            try
            {
                // Only the exact, case-sensitive username devtester may run the benchmark. Any
                // other user gets the same Not authenticated reply as a failed ACL check.
                if (_userService.GetUsername() == "devtester")
                {
                    // The ACL check asks for insert rights on the record-insert-test controller
                    // type for the caller's company and client address; the rule itself lives in
                    // AclHelper.
                    if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Insert.ToString(), ControllerType.Dev_RecordInsertTest.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                    {
                        // Only lower bounds are checked. Zero or negative totalrecords is rejected
                        // before mode is looked at. A mode above 6 passes and matches no branch
                        // below, so it still yields a success message with zero query time and
                        // empty data fields.
                        if(totalrecords <= 0)
                        {
                            response.Success = false;
                            response.Message = "Please insert a value for totalrecords!";
                        }
                        else if (mode <= 0)
                        {
                            response.Success = false;
                            response.Message = "Please insert a value for mode! (1 to 6)";
                        }
                        else
                        {
                            // These hold the last values read by the MySQL lookups of modes 5 and
                            // 6; in every other mode they stay empty and print as blank fields in
                            // the message. Each loop iteration overwrites them, so the message
                            // shows the values read for the final row.
                            string sku = "";
                            string bin = "";
                            string uom = "";
                            string brand = "";
                            string category = "";
                            string itemTranDetail = "";
                            string receiving = "";
                            string pick = "";
                            string delivery = "";

                            // stopWatch measures the whole selected mode, including the save.
                            // queryWatch is started and stopped around each row's lookups and
                            // keeps adding up, so its Elapsed is the sum over all rows; it stays
                            // zero in modes 1 and 2.
                            Stopwatch stopWatch = new Stopwatch();
                            Stopwatch queryWatch = new Stopwatch();

                            // One context serves the whole run, and it is disposed before
                            // stopWatch stops, so disposal time is counted in the total.
                            using (CyrivelDataEntities entity = new CyrivelDataEntities())
                            {
                                a_bin a_Bin = entity.a_bin.FirstOrDefault();
                                a_user a_User = entity.a_user.FirstOrDefault(s => s.Username == "devtester");

                                // The timer starts after the two rows above are loaded, so those
                                // two reads are not part of the measured time.
                                stopWatch.Start();

                                #region Normal insert

                                // without query
                                if (mode == 1)
                                {
                                    // With automatic change detection off, each Entry call no
                                    // longer rescans every tracked entity, so marking N rows costs
                                    // about N steps instead of N times N. The explicit
                                    // DetectChanges before SaveChanges makes up for the skipped
                                    // scans.
                                    entity.Configuration.AutoDetectChangesEnabled = false;

                                    // No ordering is applied, so the database decides which rows
                                    // Take returns. If the table holds fewer than totalrecords
                                    // rows, fewer are updated, but the message still reports
                                    // totalrecords.
                                    var a_Item_Serial_List = entity.a_item_serial.Take(totalrecords).ToList();
                                    foreach (var serial in a_Item_Serial_List.ToList())
                                    {
                                        // Remark becomes a 14-digit local timestamp to the second,
                                        // so rows updated within the same second get identical
                                        // text.
                                        serial.Remark = DateTime.Now.ToString("yyyyMMddHHmmss");
                                        // Marking the entry Modified makes SaveChanges write the
                                        // row even with automatic detection off; Entity Framework
                                        // then updates every column of the row, not only Remark.
                                        entity.Entry(serial).State = EntityState.Modified;
                                    }

                                    entity.ChangeTracker.DetectChanges();
                                    entity.SaveChanges();
                                    // Restores the default so that any later use of this context
                                    // detects changes automatically again.
                                    entity.Configuration.AutoDetectChangesEnabled = true;
                                }
                                // normal query with lambda expression
                                else if (mode == 2)
                                {
                                    // An exception in this mode is caught below and only its text
                                    // is computed. The method then carries on, and the response
                                    // still reports success with whatever time had passed.
                                    try
                                    {
                                        entity.Configuration.AutoDetectChangesEnabled = false;

                                        var a_Item_Serial_List = entity.a_item_serial.Take(totalrecords).ToList();
                                        foreach (var serial in a_Item_Serial_List.ToList())
                                        {
                                            // Each lookup is its own database round trip, so this
                                            // mode issues nine queries per row before the save;
                                            // with totalrecords of 100 that is 900 lookup queries.
                                            var a_Item_Master = entity.a_item_master.FirstOrDefault(s => s.ItemMasterId == serial.ItemMasterId);
                                            var a_Serial_Bin = entity.a_bin.FirstOrDefault(s => s.BinId == serial.BinId);
                                            // The next three lookups read values from the item
                                            // master found above. If no master matches the
                                            // serial's ItemMasterId, building these queries
                                            // throws, and the catch below ends the mode before
                                            // anything is saved.
                                            var a_Item_Uom = entity.a_item_uom.FirstOrDefault(s => s.ItemMasterId == a_Item_Master.ItemMasterId);
                                            var a_Item_Brand = entity.a_item_brand.FirstOrDefault(s => s.ItemBrandId == a_Item_Master.ItemBrandId);
                                            var a_Item_Group = entity.a_item_group.FirstOrDefault(s => s.ItemGroupId == a_Item_Master.ItemGroupId);
                                            // These four use the constant ItemSerialId 1 instead
                                            // of the current row, so every iteration repeats the
                                            // same queries. The delivery-order lookup filters
                                            // through its a_picking_serial navigation property.
                                            var a_Item_Tran_Detail = entity.a_item_tran_detail.FirstOrDefault(s => s.ItemSerialId == 1);
                                            var a_Receiving_Serial = entity.a_receiving_serial.FirstOrDefault(s => s.ItemSerialId == 1);
                                            var a_Picking_Serial = entity.a_picking_serial.FirstOrDefault(s => s.ItemSerialId == 1);
                                            var a_Delivery_Order_Serial = entity.a_delivery_order_serial.FirstOrDefault(s => s.a_picking_serial.ItemSerialId == 1);

                                            serial.Remark = DateTime.Now.ToString("yyyyMMddHHmmss");
                                            entity.Entry(serial).State = EntityState.Modified;
                                        }

                                        // One DetectChanges followed by SaveChanges writes all
                                        // marked rows in a single call at the end, so the loop
                                        // itself does no writes.
                                        entity.ChangeTracker.DetectChanges();
                                        entity.SaveChanges();
                                        entity.Configuration.AutoDetectChangesEnabled = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        string exceptionMessage = LogHelper.GetExceptionMessage(ex);
                                    }
                                }
                                // timed query with lambda expression
                                else if (mode == 3)
                                {
                                    try
                                    {
                                        entity.Configuration.AutoDetectChangesEnabled = false;

                                        var a_Item_Serial_List = entity.a_item_serial.Take(totalrecords).ToList();
                                        foreach (var serial in a_Item_Serial_List.ToList())
                                        {
                                            // Start resumes without resetting, so only the lookup
                                            // block of each row adds to queryWatch; setting Remark
                                            // and the final save fall outside it.
                                            queryWatch.Start();

                                            var a_Item_Master = entity.a_item_master.FirstOrDefault(s => s.ItemMasterId == serial.ItemMasterId);
                                            var a_Serial_Bin = entity.a_bin.FirstOrDefault(s => s.BinId == serial.BinId);
                                            var a_Item_Uom = entity.a_item_uom.FirstOrDefault(s => s.ItemMasterId == a_Item_Master.ItemMasterId);
                                            var a_Item_Brand = entity.a_item_brand.FirstOrDefault(s => s.ItemBrandId == a_Item_Master.ItemBrandId);
                                            var a_Item_Group = entity.a_item_group.FirstOrDefault(s => s.ItemGroupId == a_Item_Master.ItemGroupId);
                                            var a_Item_Tran_Detail = entity.a_item_tran_detail.FirstOrDefault(s => s.ItemSerialId == 1);
                                            var a_Receiving_Serial = entity.a_receiving_serial.FirstOrDefault(s => s.ItemSerialId == 1);
                                            var a_Picking_Serial = entity.a_picking_serial.FirstOrDefault(s => s.ItemSerialId == 1);
                                            var a_Delivery_Order_Serial = entity.a_delivery_order_serial.FirstOrDefault(s => s.a_picking_serial.ItemSerialId == 1);

                                            queryWatch.Stop();

                                            // Unlike modes 1 and 2, the entry is not marked
                                            // Modified. The row is still saved because
                                            // DetectChanges below compares each tracked entity
                                            // with its loaded values and finds the changed Remark.
                                            serial.Remark = DateTime.Now.ToString("yyyyMMddHHmmss");
                                        }

                                        entity.ChangeTracker.DetectChanges();
                                        entity.SaveChanges();
                                        entity.Configuration.AutoDetectChangesEnabled = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        string exceptionMessage = LogHelper.GetExceptionMessage(ex);
                                    }
                                }
                                // custom field lookup and timed bulk read
                                else if (mode == 4)
                                {
                                    try
                                    {
                                        // Mode 4 writes nothing. It calls GetAllCustomField with
                                        // the arguments 1 and a_company outside queryWatch, then
                                        // times one fixed read; totalrecords only appears in the
                                        // message.
                                        List<CustomFieldFormat> a_Custom_Field_Format = CustomFieldHelper.GetAllCustomField(1, "a_company");

                                        queryWatch.Start();
                                        // queryWatch here covers a single bulk read, so its value
                                        // is the time to load and materialize up to 10000 tracked
                                        // entities.
                                        var a_Item_Serial_List = entity.a_item_serial.Take(10000).ToList();
                                        queryWatch.Stop();
                                    }
                                    catch (Exception ex)
                                    {
                                        string exceptionMessage = LogHelper.GetExceptionMessage(ex);
                                    }
                                }
                                #endregion
                                #region Mysql query
                                // normal query with mysql
                                else if (mode == 5)
                                {
                                    try
                                    {
                                        entity.Configuration.AutoDetectChangesEnabled = false;

                                        // Mode 5 keeps the Entity Framework load and save but
                                        // replaces the per-row lookups with raw MySQL commands on
                                        // a separate connection.
                                        var a_Item_Serial_List = entity.a_item_serial.Take(totalrecords).ToList();
                                        foreach (var serial in a_Item_Serial_List.ToList())
                                        {
                                            queryWatch.Start();

                                            // A new connection is opened for every row and closed
                                            // after its nine commands, so the timed span includes
                                            // connection setup as well as the queries.
                                            MySqlConnection conn = GetConnection();
                                            conn.Open();

                                            MySqlCommand cmd = new MySqlCommand("SELECT Code FROM a_item_master where ItemMasterId = @ItemMasterId", conn);
                                            // Only the first two commands take parameters from the
                                            // current row; AddWithValue infers the parameter type
                                            // from the value passed.
                                            cmd.Parameters.AddWithValue("@ItemMasterId", serial.ItemMasterId);
                                            // Each reader is disposed before the next command
                                            // runs, because a MySQL connection allows only one
                                            // open reader at a time. If several rows match, the
                                            // loop keeps the last value read.
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    // A NULL Code is stored as an empty string. When no
                                                    // row matches, the value from the previous iteration
                                                    // stays in place.
                                                    sku = rdr["Code"].ToString();
                                                }
                                            }

                                            cmd = new MySqlCommand("SELECT Code FROM a_bin where BinId = @BinId", conn);
                                            cmd.Parameters.AddWithValue("@BinId", serial.BinId);
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    bin = rdr["Code"].ToString();
                                                }
                                            }

                                            // The remaining commands use fixed ids of 1, so they
                                            // return the same rows on every iteration, whatever
                                            // the current serial is.
                                            cmd = new MySqlCommand("SELECT Code FROM a_item_uom where ItemUomId = 1", conn);
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    uom = rdr["Code"].ToString();
                                                }
                                            }

                                            cmd = new MySqlCommand("SELECT Code FROM a_item_brand where ItemBrandId = 1", conn);
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    brand = rdr["Code"].ToString();
                                                }
                                            }

                                            cmd = new MySqlCommand("SELECT Code FROM a_item_group where ItemGroupId = 1", conn);
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    category = rdr["Code"].ToString();
                                                }
                                            }

                                            cmd = new MySqlCommand("SELECT ItemTranDetailId FROM a_item_tran_detail where ItemSerialId = 1", conn);
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    itemTranDetail = rdr["ItemTranDetailId"].ToString();
                                                }
                                            }

                                            cmd = new MySqlCommand("SELECT ReceivingSerialId FROM a_receiving_serial where ItemSerialId = 1", conn);
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    receiving = rdr["ReceivingSerialId"].ToString();
                                                }
                                            }

                                            cmd = new MySqlCommand("SELECT PickingSerialId FROM a_picking_serial where ItemSerialId = 1", conn);
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    pick = rdr["PickingSerialId"].ToString();
                                                }
                                            }

                                            // This lookup filters on its own key,
                                            // DeliveryOrderSerialId = 1, not on an item serial id.
                                            cmd = new MySqlCommand("SELECT DeliveryOrderSerialId FROM a_delivery_order_serial where DeliveryOrderSerialId = 1", conn);
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    delivery = rdr["DeliveryOrderSerialId"].ToString();
                                                }
                                            }

                                            // Closing here ends this row's connection before the
                                            // timer stops, and the next iteration opens a fresh
                                            // one.
                                            conn.Close();

                                            queryWatch.Stop();

                                            // As in mode 3, DetectChanges below finds this change;
                                            // the entry is not marked.
                                            serial.Remark = DateTime.Now.ToString("yyyyMMddHHmmss");
                                        }

                                        entity.ChangeTracker.DetectChanges();
                                        entity.SaveChanges();
                                        entity.Configuration.AutoDetectChangesEnabled = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        string exceptionMessage = LogHelper.GetExceptionMessage(ex);
                                    }
                                }
                                // normal query with mysql
                                else if (mode == 6)
                                {
                                    try
                                    {
                                        // Mode 6 repeats mode 5 step for step, with the same
                                        // commands, the same connection handling and the same
                                        // fields, so it gives a second run of that measurement.
                                        entity.Configuration.AutoDetectChangesEnabled = false;

                                        var a_Item_Serial_List = entity.a_item_serial.Take(totalrecords).ToList();
                                        foreach (var serial in a_Item_Serial_List.ToList())
                                        {
                                            queryWatch.Start();

                                            MySqlConnection conn = GetConnection();
                                            conn.Open();

                                            MySqlCommand cmd = new MySqlCommand("SELECT Code FROM a_item_master where ItemMasterId = @ItemMasterId", conn);
                                            cmd.Parameters.AddWithValue("@ItemMasterId", serial.ItemMasterId);
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    sku = rdr["Code"].ToString();
                                                }
                                            }

                                            cmd = new MySqlCommand("SELECT Code FROM a_bin where BinId = @BinId", conn);
                                            cmd.Parameters.AddWithValue("@BinId", serial.BinId);
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    bin = rdr["Code"].ToString();
                                                }
                                            }

                                            cmd = new MySqlCommand("SELECT Code FROM a_item_uom where ItemUomId = 1", conn);
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    uom = rdr["Code"].ToString();
                                                }
                                            }

                                            cmd = new MySqlCommand("SELECT Code FROM a_item_brand where ItemBrandId = 1", conn);
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    brand = rdr["Code"].ToString();
                                                }
                                            }

                                            cmd = new MySqlCommand("SELECT Code FROM a_item_group where ItemGroupId = 1", conn);
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    category = rdr["Code"].ToString();
                                                }
                                            }

                                            cmd = new MySqlCommand("SELECT ItemTranDetailId FROM a_item_tran_detail where ItemSerialId = 1", conn);
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    itemTranDetail = rdr["ItemTranDetailId"].ToString();
                                                }
                                            }

                                            cmd = new MySqlCommand("SELECT ReceivingSerialId FROM a_receiving_serial where ItemSerialId = 1", conn);
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    receiving = rdr["ReceivingSerialId"].ToString();
                                                }
                                            }

                                            cmd = new MySqlCommand("SELECT PickingSerialId FROM a_picking_serial where ItemSerialId = 1", conn);
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    pick = rdr["PickingSerialId"].ToString();
                                                }
                                            }

                                            cmd = new MySqlCommand("SELECT DeliveryOrderSerialId FROM a_delivery_order_serial where DeliveryOrderSerialId = 1", conn);
                                            using (MySqlDataReader rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    delivery = rdr["DeliveryOrderSerialId"].ToString();
                                                }
                                            }

                                            // The connection is closed inside the timed span, just
                                            // as in mode 5.
                                            conn.Close();

                                            queryWatch.Stop();

                                            serial.Remark = DateTime.Now.ToString("yyyyMMddHHmmss");
                                        }

                                        entity.ChangeTracker.DetectChanges();
                                        entity.SaveChanges();
                                        entity.Configuration.AutoDetectChangesEnabled = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        string exceptionMessage = LogHelper.GetExceptionMessage(ex);
                                    }
                                }
                                #endregion
                            }

                            // The timer stops only after the context is disposed, so the total
                            // covers the load, lookups, save and disposal.
                            stopWatch.Stop();
                            TimeSpan ts = stopWatch.Elapsed;
                            // Hours, minutes, seconds and hundredths are each padded to two
                            // digits: 1 minute 5.437 seconds gives 00:01:05:43. TimeSpan.Hours
                            // leaves out whole days, so a run longer than 24 hours would wrap.
                            string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}:{3:00}",
                                        ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

                            // The same variable is reused for the summed lookup time, which
                            // formats as 00:00:00:00 when queryWatch never ran, as in modes 1 and
                            // 2.
                            ts = queryWatch.Elapsed;
                            string queryTime = String.Format("{0:00}:{1:00}:{2:00}:{3:00}",
                                        ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

                            response.Success = true;
                            // The message gives queryTime first, then totalrecords and the overall
                            // time, then the nine looked-up values separated by semicolons. For
                            // example, mode 1 with 500 rows gives Mode 1: Processed under
                            // 00:00:00:00; 500 inserted under the total time, followed by empty
                            // data fields.
                            response.Message = String.Format("Mode {0}: Processed under {1}; {2} inserted under {3} with data {4}; {5}; {6}; {7}; {8}; {9}; {10}; {11}; {12}",
                                mode, queryTime, totalrecords, elapsedTime, sku, bin, uom, brand, category, itemTranDetail, receiving, pick, delivery);

                            // A log entry is written only when the caller's company has
                            // EnableDebugMode set; otherwise the result is returned without one.
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                logHelper.Log(_userService.GetUserCompanyId(), nameof(Dev_RecordInsertionTestWithValidation), response.Message, null);
                            }

                        }
                    }
                    else
                    {
                        // The ACL failure and the username failure give the same message, so the
                        // caller cannot tell which check rejected them.
                        response.Success = false;
                        response.Message = "Not authenticated!";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            logHelper.Log(_userService.GetUserCompanyId(), nameof(Dev_RecordInsertionTestWithValidation), "Error: [" + response.Message + "]", null);
                        }
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        logHelper.Log(_userService.GetUserCompanyId(), nameof(Dev_RecordInsertionTestWithValidation), "Error: [" + response.Message + "]", null);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception not caught inside a mode, such as one from the validation or ACL
                // steps, ends here; its text becomes the message and Success is set to false.
                response.Success = false;
                response.Message = LogHelper.GetExceptionMessage(ex);

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    logHelper.Log(_userService.GetUserCompanyId(), nameof(Dev_RecordInsertionTestWithValidation), "Error: [" + response.Message + "]", null);
                }
            }

            // The response is always wrapped in a JsonResult with the default status, so failures
            // show only through Success and Message.
            return new JsonResult(response);
        }
    }
}
