/*
 * Rebuilds the inventory summary tables from item serial rows, and lists stock serials to API
 * callers. The three recalculation endpoints follow one pattern. Each reads serials joined to
 * their bin and zone with Dapper, then collapses them into one SummaryModel per item master and
 * bin. It passes that list to an InventoryHelper UpdateSummary variant. The variants differ in
 * which serials they read, in scope, and in whether this class merges the results itself inside a
 * transaction. GenerateModules seeds module and action rows, and the two listing endpoints check
 * API access before projecting serials into JsonItemSerial records.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V2.Dorvanix
{
    public partial class DataController : ControllerBase
    {
        /// <summary>
        /// Reads serials from every warehouse and builds one summary entry per item and bin.
        /// UpdateSummary3 computes the warehouse, zone and bin rows, and this method merges them in
        /// batches inside one transaction. Unlike the other queries in this file, it filters only
        /// on IsActive and IsReceived. Issued, sold, written-off, disposed and pallet serials
        /// therefore still produce a summary entry.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to recalculate and update all inventory qty")]
        [Route("InventoryCalculateUpdateSummary3")]
        [HttpPost]
        public async Task<JsonResult> InventoryCalculateUpdateSummary3()
        {
            // construct output response object
            JsonBatchResponse resp = new JsonBatchResponse();

            // construct log helper
            LogHelper Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "InventoryCalculateUpdateSummary3"
            };

            // construct database instance
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            using (DbConnection con = db.Database.Connection)
            using (DapperPlusContext context = new DapperPlusContext(con))
            {
                // pull item serials
                string query = @"select * from a_item_serial a inner join
                    a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId where a.IsActive AND a.IsReceived;";

                // Dapper cuts each joined row into three objects at the BinId and ZoneId columns.
                // The map function then links them, so later code can reach the bin and zone
                // through the serial.
                var serials = con.Query<a_item_serial, a_bin, a_zone, a_item_serial>(query,
                    (header, bin, zone) =>
                    {
                        // Dapper builds new bin and zone objects for each row, so two serials in
                        // the same bin hold separate bin instances.
                        header.a_bin = bin;
                        bin.a_zone = zone;

                        // Returning the serial makes the result a flat sequence of serials, with
                        // their bin and zone attached.
                        return header;
                    }, splitOn: "BinId, ZoneId");

                // build summary
                var SerialModelList = serials.GroupBy(x => new { x.ItemMasterId, x.BinId }).Select(f => new Core.V2.Models.SummaryModel()
                {
                    Bin = f.FirstOrDefault().a_bin,
                    ItemMasterId = f.FirstOrDefault().ItemMasterId
                }).ToList();

                // open connection
                con.Open();
                var timeout = con.ConnectionTimeout;

                // constuct new transaction
                using (var transaction = con.BeginTransaction())
                {
                    // Any exception from UpdateSummary3 or from a merge lands in the catch, which
                    // rolls back. This includes the null check below.
                    try
                    {
                        // update inventory summary table
                        var summaries = Core.V2.Helpers.InventoryHelper.UpdateSummary3(SerialModelList, _userService.GetUserCompanyId(), context, con);
                        // A null result counts as a helper failure. Throwing sends it through the
                        // same rollback path, and the text becomes the response message.
                        if (summaries == null)
                        {
                            throw new Exception("Failed to update inventory summaries!");
                        }

                        // log
                        Logger.Log(_userService.GetUserCompany().CompanyId, "InventoryCalculate", $"WarehouseSummary: {summaries.WarehouseSummary.Count}, ZoneSummary: {summaries.ZoneSummary.Count}, BinSummary: {summaries.BinSummary.Count}");

                        // update warehouse summary
                        var offset = 0;
                        // Rows sent per BulkMerge call. With 7000 warehouse rows, the loop merges
                        // offsets 0, 3000 and 6000, and the last batch holds 1000 rows.
                        var batchNum = 3000;
                        while (offset < summaries.WarehouseSummary.Count)
                        {
                            var warehouseSummary = summaries.WarehouseSummary.Skip(offset).Take(batchNum).ToList();
                            // ThenBulkMerge merges the log collections of the summaries in this
                            // batch, after their parent rows.
                            context.BulkMerge(warehouseSummary).ThenBulkMerge(x => x.a_warehouse_summary_log);
                            offset += batchNum;
                        }

                        // update zone summary
                        offset = 0;
                        // Zone rows use the same batch size, and the offset is reset to 0 first.
                        while (offset < summaries.ZoneSummary.Count)
                        {
                            var zoneSummary = summaries.ZoneSummary.Skip(offset).Take(batchNum).ToList();
                            context.BulkMerge(zoneSummary).ThenBulkMerge(x => x.a_zone_summary_log);
                            offset += batchNum;
                        }

                        // update bin summary
                        offset = 0;
                        // Bin rows are merged last, with the same batching.
                        while (offset < summaries.BinSummary.Count)
                        {
                            var binSummary = summaries.BinSummary.Skip(offset).Take(batchNum).ToList();
                            context.BulkMerge(binSummary).ThenBulkMerge(x => x.a_bin_summary_log);
                            offset += batchNum;
                        }

                        // save
                        transaction.Commit();

                        // log
                        Logger.Log(_userService.GetUserCompany().CompanyId, "InventoryCalculate", $"Summaries updated successfully.");

                        // prepare output
                        resp.Success = true;
                        // Success is reported only after Commit has returned without throwing.
                        resp.Message = $"Updated";
                    }
                    catch (Exception err)
                    {
                        // log
                        Logger.Log(_userService.GetUserCompany().CompanyId, "InventoryCalculate", LogHelper.GetExceptionMessage(err));
                        // The error is logged first, then every merge done so far in this
                        // transaction is undone.
                        transaction.Rollback();

                        // prepare output
                        resp.Success = false;
                        // The caller gets the raw exception message, including the helper failure
                        // text thrown above.
                        resp.Message = err.Message;
                    }
                }
            }

            // return output response
            return new JsonResult(resp);
        }

        /// <summary>
        /// Runs in one of two modes. With itemMasterId above 0, no serials are read, and a single
        /// entry for that item at the warehouse's staging bin is rebuilt. Otherwise it reads that
        /// warehouse's serials and builds one entry per item and bin. UpdateSummaryDorvanix
        /// receives only the list and company id, and its success flag and message become the
        /// response.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to recalculate and update all inventory qty")]
        [Route("InventoryCalculateUpdateSummaryDorvanix")]
        [HttpPost]
        public async Task<JsonResult> InventoryCalculateUpdateSummaryDorvanix(int warehouseId, int itemMasterId = 0)
        {
            // construct output response object
            JsonBatchResponse resp = new JsonBatchResponse();

            // construct log helper
            LogHelper Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "InventoryCalculateUpdateSummaryDorvanix"
            };

            // construct database instance
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            using (DbConnection con = db.Database.Connection)
            using (DapperPlusContext context = new DapperPlusContext(con))
            {
                // The list starts empty. With itemMasterId 0 and no matching serials in the
                // warehouse, the helper receives an empty list.
                var SerialModelList = new System.Collections.Generic.List<Core.V2.Models.SummaryModel>();
                // check product updated
                if (itemMasterId > 0)
                {
                    // pull staging bin
                    var stagingBin = StandardHelper.GetStagingBinLocation(warehouseId, true, false, false);
                    // The entry carries only the staging bin and the item id; no serial rows back
                    // it.
                    SerialModelList.Add(new Core.V2.Models.SummaryModel()
                    {
                        Bin = stagingBin,
                        ItemMasterId = itemMasterId
                    });
                }
                else
                {
                    // pull item serials
                    string query = @"select * from a_item_serial a inner join
                        a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId where a.IsActive AND a.IsReceived AND !a.IsIssued AND !a.IsWriteOff AND !a.IsSold AND !a.IsDisposed AND !a.IsPallet AND c.WarehouseId = @warehouseId;";

                    // Besides the stock flags, rows are restricted to bins whose zone belongs to
                    // the requested warehouse, bound through @warehouseId.
                    var serials = con.Query<a_item_serial, a_bin, a_zone, a_item_serial>(query,
                        (header, bin, zone) =>
                        {
                            // Links the serial to its bin and the bin to its zone, so grouping can
                            // reach the bin object.
                            header.a_bin = bin;
                            bin.a_zone = zone;

                            return header;
                        }, new { warehouseId = warehouseId }, splitOn: "BinId, ZoneId");

                    // build summary
                    SerialModelList = serials.GroupBy(x => new { x.ItemMasterId, x.BinId }).Select(f => new Core.V2.Models.SummaryModel()
                    {
                        Bin = f.FirstOrDefault().a_bin,
                        ItemMasterId = f.FirstOrDefault().ItemMasterId
                    }).ToList();
                }

                // update inventory summary
                var output = Core.V2.Helpers.InventoryHelper.UpdateSummaryDorvanix(SerialModelList, _userService.GetUserCompanyId());

                // prepare output
                resp.Success = output.success;
                // The message is passed through from the helper unchanged. It is logged below with
                // a success or failed prefix.
                resp.Message = output.message;

                // log
                if (output.success) Logger.Log(_userService.GetUserCompany().CompanyId, "InventoryCalculate", $"Result: success, Message: {output.message}");
                else Logger.Log(_userService.GetUserCompany().CompanyId, "InventoryCalculate", $"Result: failed, Message: {output.message}");
            }

            // return output response
            return new JsonResult(resp);
        }

        /// <summary>
        /// Rebuilds summaries for every warehouse from serials that are active, received and not
        /// issued, written off, sold, disposed or palletized. UpdateSummary2 does the writes on its
        /// own. Its return value is not checked, so success here means only that no exception
        /// escaped.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to recalculate and update all inventory qty")]
        [Route("InventoryCalculateUpdateSummaryStandard")]
        [HttpPost]
        public async Task<JsonResult> InventoryCalculateUpdateSummaryStandard()
        {
            // construct output response object
            JsonBatchResponse resp = new JsonBatchResponse();

            // construct log helper
            LogHelper Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "InventoryCalculateUpdateSummaryStandard"
            };

            // The try covers opening the context, the query and the helper call. Any failure
            // becomes resp.Message, and the catch sets nothing else.
            try
            {
                // construct database instance
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                using (DbConnection con = db.Database.Connection)
                using (DapperPlusContext context = new DapperPlusContext(con))
                {
                    // Same filter as the Dorvanix query, but without the warehouse condition and
                    // without parameters.
                    string q = @"select * from a_item_serial a inner join
                        a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId where a.IsActive AND a.IsReceived AND !a.IsIssued AND !a.IsWriteOff AND !a.IsSold AND !a.IsDisposed AND !a.IsPallet";

                    // The same three-way split as the other recalculation queries. Each row yields
                    // a serial with its bin and zone attached.
                    var serials = con.Query<a_item_serial, a_bin, a_zone, a_item_serial>(q,
                        (header, bin, zone) =>
                        {
                            header.a_bin = bin;
                            bin.a_zone = zone;

                            return header;
                        }, splitOn: "BinId, ZoneId");

                    // build summary
                    var SerialModelList = serials.GroupBy(x => new { x.ItemMasterId, x.BinId }).Select(f => new Core.V2.Models.SummaryModel()
                    {
                        Bin = f.FirstOrDefault().a_bin,
                        ItemMasterId = f.FirstOrDefault().ItemMasterId
                    }).ToList();

                    // update inventory summary table
                    Core.V2.Helpers.InventoryHelper.UpdateSummary2(SerialModelList, _userService.GetUserCompanyId());

                    // prepare output
                    resp.Success = true;
                    // Reached whenever UpdateSummary2 returns, whatever it did internally.
                    resp.Message = "Warehouse summary successfully updated!";
                }
            }
            catch (Exception err)
            {
                // prepare output
                resp.Message = err.Message;
            }

            // return output response
            return new JsonResult(resp);
        }

        /// <summary>
        /// After the ACL check, adds an a_module row and one linked a_action row for each
        /// ControllerType value. A value is skipped when some module already has its name in
        /// Controller. The lookup reads every a_module row, not only the caller's company, and
        /// existing rows are never updated.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GenerateModules")]
        [HttpPost]
        public async Task<JsonResult> GenerateModules()
        {
            // construct output response object
            JsonBatchResponse resp = new JsonBatchResponse();

            // construct log helper
            LogHelper Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GenerateModules"
            };

            // check and validate current request
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DataApi.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // Refused requests return before any database work.
                resp.Success = false;
                resp.Message = "Not authenticated!";
                return new JsonResult(resp);
            }

            // construct database instance
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // construct module listing
                var moduleListing = await db.a_module.ToListAsync();

                // The enum member name is used as the module's Controller, the match key, and as
                // the action's Name.
                foreach (ControllerType type in Enum.GetValues(typeof(ControllerType)))
                {
                    // check if module exist in db
                    if (moduleListing.FirstOrDefault(x => x.Controller == type.ToString()) == null)
                    {
                        // construct module
                        var module = new a_module
                        {
                            CompanyId = _userService.GetUserCompanyId(),
                            Name = type.GetStringSlow(),
                            Controller = type.ToString(),
                            IsHHT = true,
                            IsActive = true,
                            CreatedBy = _userService.GetUserId(),
                            CreatedDate = DateTime.Now
                        };

                        // insert to db
                        db.a_module.Add(module);
                        // Saving here lets EF fill in the generated ModuleId, which the action
                        // built next needs as its foreign key.
                        await db.SaveChangesAsync();

                        // construct action
                        var action = new a_action
                        {
                            CompanyId = _userService.GetUserCompanyId(),
                            Name = type.ToString(),
                            ModuleId = module.ModuleId,
                            IsPublic = true,
                            IsActive = true,
                            CreatedBy = _userService.GetUserId(),
                            CreatedDate = DateTime.Now
                        };

                        // insert to db
                        db.a_action.Add(action);
                        // Each module and action pair is saved on its own. If one save throws, the
                        // pairs saved before it stay in the database.
                        await db.SaveChangesAsync();
                    }
                }

                // prepare output
                resp.Success = true;
                // Also reported when every controller type already had a module and nothing was
                // inserted.
                resp.Message = "Successfully updated";
            }

            // return output response
            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists received, active serials that are not disposed, issued, missing, in disposal
        /// transit, written off or in write-off transit. The query has no company or warehouse
        /// filter. Each row is projected with its item master, UOM and warehouse codes.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerials")]
        [HttpGet]
        public async Task<JsonResult> GetAllSerials()
        {
            // construct output response object
            JsonItemSerialResponse resp = new JsonItemSerialResponse();

            // construct log helper
            LogHelper Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllSerials"
            };

            // check and validate current request
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Select.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // construct structure and database instance
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // pull item serials
                    var itemSerials = await db.a_item_serial.Where(x => x.IsReceived && x.IsActive && !x.IsDisposed && !x.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit).ToListAsync();
                    if (itemSerials != null)
                    {
                        // One output record per loaded serial, in the order EF returned them.
                        var serials = new List<JsonItemSerial>();
                        foreach(var itemSerial in itemSerials)
                        {
                            // The UOM navigation is read only when ItemUomId is set. Otherwise
                            // ItemUomCode is null. The item master and bin-zone-warehouse chain
                            // are read for every serial.
                            var serial = new JsonItemSerial
                            {
                                SerialNo = itemSerial.Serial,
                                Qty = itemSerial.Qty,
                                ItemMasterCode = itemSerial.a_item_master.Code,
                                Description = itemSerial.a_item_master.Description,
                                ItemUomCode = itemSerial.ItemUomId != null ? itemSerial.a_item_uom.Code : null,
                                WarehouseCode = itemSerial.a_bin.a_zone.a_warehouse.Code
                            };
                            serials.Add(serial);
                        }
                        // Message stays unset on success; only SerialNos and Success are filled.
                        resp.SerialNos = serials;
                        resp.Success = true;
                    }
                    else
                    {
                        // prepare output
                        resp.Success = false;
                        // The failure is logged only when the company has debug mode enabled.
                        resp.Message = "Serials not found";

                        // log
                        if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{resp.Message}]");
                    }
                }
            }
            else
            {
                // prepare output
                resp.Success = false;
                // Refusals are logged only when the company has debug mode enabled.
                resp.Message = "Not authenticated!";

                // log
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{resp.Message}]");
            }

            // return output response
            return new JsonResult(resp);
        }

        /// <summary>
        /// Resolves the warehouse in the request body, then returns its serials using the same
        /// stock filters as GetAllSerials. IsLoanTransit must also equal the request's flag, so one
        /// call returns either loan-transit serials or the others, never both.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerialsByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllSerialsByLoc([FromBody] JsonOrderQuery query)
        {
            // construct output response object
            JsonItemSerialResponse resp = new JsonItemSerialResponse();

            // construct log helper
            LogHelper Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllSerialsByLoc"
            };

            // check and validate current request
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Select.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // construct structure and database instance
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // pull warehouse
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    // An unknown warehouse ends the request before any serial query runs.
                    if (wareHouse == null) {
                        // prepare output
                        resp.Success = false;
                        // The message reads query.Warehouse.Code, so the request's Warehouse must
                        // be non-null to reach this line without throwing.
                        resp.Message = $"Warehouse: {query.Warehouse.Code} not found";

                        // log
                        if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{resp.Message}]");

                        // return output
                        return new JsonResult(resp);
                    }

                    // pull item serials
                    var itemSerials = await db.a_item_serial.Where(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsReceived && x.IsActive && !x.IsDisposed && !x.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit && x.IsLoanTransit == query.IsLoanTransit).ToListAsync();
                    if (itemSerials != null)
                    {
                        var serials = new List<JsonItemSerial>();
                        foreach (var itemSerial in itemSerials)
                        {
                            // No WarehouseCode is set, since every row belongs to the warehouse
                            // the caller named.
                            var serial = new JsonItemSerial
                            {
                                SerialNo = itemSerial.Serial,
                                Qty = itemSerial.Qty,
                                ItemMasterCode = itemSerial.a_item_master.Code,
                                Description = itemSerial.a_item_master.Description,
                                ItemUomCode = itemSerial.ItemUomId != null ? itemSerial.a_item_uom.Code : null
                            };
                            serials.Add(serial);
                        }
                        // The list replaces SerialNos whole and may be empty when nothing matches.
                        resp.SerialNos = serials;
                        resp.Success = true;
                    }
                    else
                    {
                        // prepare output
                        resp.Success = false;
                        // Logged only under the company's debug mode, like the other failures
                        // here.
                        resp.Message = "Serials not found for selected location";

                        // log
                        if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{resp.Message}]");
                    }
                }
            }
            else
            {
                // prepare output
                resp.Success = false;
                // Access is denied before the warehouse is resolved or any serial is read.
                resp.Message = "Not authenticated!";

                // log
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{resp.Message}]");
            }

            // return output response
            return new JsonResult(resp);
        }
    }
}
