/*
 * Exposes read-style endpoints over item master data: active units of measure, active item
 * masters, items paired with their units, item lookups by code or barcode, and printing templates
 * filled with label data. All eight actions follow the same pattern. Each builds a LogHelper from
 * the request, checks AclHelper.hasApiAccess for Edit on MasterData, opens a CyrivelDataEntities
 * context for the query, and returns a JsonResult whose Success and Message fields carry the
 * outcome. Failures are written to the log only when the caller's company has EnableDebugMode set,
 * and some not-found branches skip logging. The two GetPrintingTemplate actions share a route and
 * differ only by HTTP verb.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.V2;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.Pelvilix
{
    public partial class DataController : ControllerBase
    {
        /// <summary>
        /// Returns every active unit of measure as a flat list of code and description pairs. The
        /// method itself does no paging or filtering beyond IsActive.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token"), Route("GetAllItemUom"), HttpGet]
        public async Task<JsonResult> GetAllItemUom()
        {
            JsonItemUomResponse resp = new JsonItemUomResponse();
            // The logger is built before the access check so that both the denied branch and the
            // data branches can use it, but it writes only when the company has debug mode on.
            LogHelper Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemUom"
            };

            // Every action here passes the same Edit-on-MasterData check, even though none of them
            // writes data. A denied caller still gets an HTTP 200 response, with Success false and
            // the "Not authenticated!" message.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {

                using (var db = new CyrivelDataEntities())
                {

                    // ToListAsync returns a list that is empty rather than null when no row
                    // matches, so a table with no active units produces Success true with an empty
                    // Uoms list.
                    var uom = await db.a_item_uom.Where(x => x.IsActive == true).ToListAsync();

                    if (uom != null)
                    {
                        List<JsonUom> itemUoms = new List<JsonUom>();

                        foreach (var item in uom)
                        {
                            // The unit's Code is exposed under the JSON name ItemCode. Clients
                            // read unit codes from that field.
                            var itemUom = new JsonUom { ItemCode = item.Code, Description = item.Description };
                            itemUoms.Add(itemUom);
                        }
                        resp.Uoms = itemUoms;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Item uom not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            };

            // JsonResult is built with no status code, so success and failure alike reach the
            // client as 200; callers must inspect Success.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Resolves a scanned barcode to its item master through the barcode map table, returning
        /// the first joined row.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to get all current printing request"), Route("GetUpcDetail"), HttpGet]
        public async Task<JsonResult> GetUpcDetail(string code)
        {
            JsonSkuResponse resp = new JsonSkuResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetUpcDetail"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {

                using (var db = new CyrivelDataEntities())
                {
                    // Each barcode map row is joined to its item master, and the result is
                    // filtered to the requested barcode. The value goes in as the @Code parameter
                    // rather than being concatenated into the SQL.
                    var sql = @"select * from a_sku_barcode_map a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId where Barcode = @Code and IsActive";
                    // Dapper multi-mapping splits each result row at the ItemMasterId column: the
                    // columns before it fill a_sku_barcode_map, and the rest fill a_item_master.
                    // The lambda then merges the two into one JsonSku. If one barcode maps to
                    // several items, FirstOrDefault keeps whichever row the database returns
                    // first.
                    var upc = db.Database.Connection.Query<a_sku_barcode_map, a_item_master, JsonSku>(sql, (header, itemmaster) =>
                    {
                        // The item master's id is taken from the barcode map side of the row. isFA
                        // is nullable and defaults to false here.
                        return new JsonSku
                        {
                            ItemMasterCode = itemmaster.Code,
                            ItemMasterId = header.ItemMasterId,
                            IsRfid = itemmaster.TrackByRFID,
                            Description = itemmaster.Description,
                            IsFA = itemmaster.isFA ?? false
                        };
                    },
                    new { Code = code }, splitOn: "ItemMasterId").FirstOrDefault();

                    if (upc != null)
                    {
                        resp.Sku = upc;
                        resp.Success = true;

                    }
                    else
                    {
                        // This not-found branch sets the message without writing to the log, even
                        // when debug mode is on.
                        resp.Success = false;
                        resp.Message = "Item master not found for the scanned UPC";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            };

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns two lists in one response, the active item masters and the active units of
        /// measure, with no link between them.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token"), Route("GetAllItemInfoDetails"), HttpGet]
        public async Task<JsonResult> GetAllItemInfoDetails()
        {
            JsonAllItemInfoResponse resp = new JsonAllItemInfoResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemInfoDetails"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {

                using (var db = new CyrivelDataEntities())
                {

                    // As with the unit query, an empty table gives an empty list rather than null,
                    // so the request moves on to load the units.
                    var items = await db.a_item_master.Where(x => x.IsActive == true).ToListAsync();

                    if (items != null)
                    {
                        var itemMasters = new List<JsonItemMaster>();

                        foreach (var itemx in items)
                        {
                            var itemMaster = new JsonItemMaster { ItemMasterCode = itemx.Code, Description = itemx.Description };
                            itemMasters.Add(itemMaster);
                        }
                        resp.ItemMasters = itemMasters;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Item master not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                        }
                        // This branch returns before the unit query runs, so the response then
                        // carries only the failure and no ItemUoms.
                        return new JsonResult(resp);
                    }

                    var uom = await db.a_item_uom.Where(x => x.IsActive == true).ToListAsync();

                    if (uom != null)
                    {
                        List<JsonUom> itemUoms = new List<JsonUom>();

                        foreach (var item in uom)
                        {
                            var itemUom = new JsonUom { ItemCode = item.Code, Description = item.Description };
                            itemUoms.Add(itemUom);
                        }
                        resp.ItemUoms = itemUoms;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Item uom not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                        }
                        return new JsonResult(resp);
                    }
                    // Success is set only after both lists have been filled. If either branch
                    // returns early, the response reports failure.
                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            };

            return new JsonResult(resp);
        }

        /// <summary>
        /// Builds one entry per active unit of measure, paired with the item master that the unit
        /// row points to, so an item with several units appears once per unit.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token"), Route("GetAllItemMasterWithUom"), HttpGet]
        public async Task<JsonResult> GetAllItemMasterWithUom()
        {
            JsonItemMastersResponse resp = new JsonItemMastersResponse();
            // The log action name here is "GetAllItemMaster", not the route name, so log searches
            // must use that string.
            LogHelper Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemMaster"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {

                using (var db = new CyrivelDataEntities())
                {
                    // The query starts from a_item_uom, not from a_item_master. The item's code
                    // and description come through each unit's a_item_master navigation property.
                    var item = await db.a_item_uom.Where(x => x.IsActive == true).ToListAsync();

                    if (item != null)
                    {
                        var itemMasters = new List<JsonItemMaster>();

                        foreach (var itemx in item)
                        {
                            // For example, two unit rows EA and BOX linked to item X produce two
                            // entries: (X, EA) and (X, BOX). Only the unit's IsActive flag filters
                            // the rows; the linked item's own flag is not checked.
                            var itemMaster = new JsonItemMaster { ItemMasterCode = itemx.a_item_master.Code, Description = itemx.a_item_master.Description, ItemUomCode = itemx.Code };
                            itemMasters.Add(itemMaster);
                        }
                        resp.Items = itemMasters;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Item master not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            };

            return new JsonResult(resp);
        }

        /// <summary>
        /// Looks up an active printing template by its Code and returns the raw template text
        /// unchanged.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to get all current printing request"), Route("GetPrintingTemplate"), HttpGet]
        public async Task<JsonResult> GetPrintingTemplate(string code)
        {
            JsonItemPrintListResp resp = new JsonItemPrintListResp();
            LogHelper Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPrintingTemplate"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {

                using (var db = new CyrivelDataEntities())
                {
                    // When code is null, the equality matches no row, so the caller gets "No
                    // template found".
                    var template = await db.a_printing_template.FirstOrDefaultAsync(x => x.Code == code && x.IsActive == true);

                    if (template != null)
                    {
                        resp.Template = template.Template;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No template found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            };

            return new JsonResult(resp);
        }

        /// <summary>
        /// Renders one label string per requested item by filling the active template named in
        /// printingList.Code with that item's fields. Results are returned in the same order as
        /// PrintList.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to get all current printing request"), Route("GetPrintingTemplate"), HttpPut]
        public async Task<JsonResult> GetPrintingTemplate(JsonItemPrint printingList)
        {
            JsonItemPrintListResp resp = new JsonItemPrintListResp();
            LogHelper Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPrintingTemplate"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {

                using (var db = new CyrivelDataEntities())
                {
                    // If the template is missing or inactive, no item is processed, and the
                    // response carries only the failure message.
                    var template = await db.a_printing_template.FirstOrDefaultAsync(x => x.Code == printingList.Code && x.IsActive == true);

                    if (template != null)
                    {
                        List<JsonItemPrint> printList = new List<JsonItemPrint>();
                        var serials = await db.a_item_serial.ToListAsync();
                        // A null PrintList would throw a NullReferenceException here, and this
                        // action has no try/catch to turn it into a failure response.
                        foreach (var li in printingList.PrintList)
                        {
                            JsonItemPrint p = new JsonItemPrint();
                            string line1 = "";
                            string line2 = "";
                            string line3 = "";
                            // Descriptions are capped at 150 characters so that three lines of up
                            // to 50 characters each can hold them; a null Description gives no lines.
                            if (li.Description != null && li.Description.Length > 150)
                            {
                                // The truncation writes back into the request object's
                                // Description. After the loop, the incoming list holds the
                                // shortened text.
                                li.Description = li.Description.Substring(0, 150);
                            }
                            var descriptions = UtilitiesHelper.SplitTheSentenceAtWord(li.Description, 50);
                            if (descriptions != null)
                            {
                                // The split result fills up to three lines, and the rest stay
                                // empty strings. For example, a split into four pieces uses only
                                // the first three, while a split into two leaves line3 as "".
                                if (descriptions.Count >= 3)
                                {
                                    line1 = descriptions[0];
                                    line2 = descriptions[1];
                                    line3 = descriptions[2];
                                }
                                else if (descriptions.Count == 2)
                                {
                                    line1 = descriptions[0];
                                    line2 = descriptions[1];
                                }
                                else if (descriptions.Count == 1)
                                {
                                    line1 = descriptions[0];
                                }
                            }

                            // Template placeholders map to {0} item code, {1}-{3} description
                            // lines, {4} unit code, {5} quantity, {6} serial number and {7} EPC
                            // number. A template that uses an index above 7, or has unescaped
                            // braces, makes String.Format throw a FormatException.
                            p.PrintCode = String.Format(template.Template, li.ItemMasterCode, line1, line2, line3, li.ItemUomCode, li.Qty, li.SerialNo, li.EpcNo);
                            printList.Add(p);
                        }

                        resp.ItemPrintList = printList;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No template found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            };

            return new JsonResult(resp);
        }

        /// <summary>
        /// Resolves an item by its code and, failing that, by a barcode in the map table. It
        /// returns code, description, colour, category, size and flags as display strings.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token"), Route("GetSkuDetails"), HttpGet]
        public async Task<JsonResult> GetSkuDetails(string code)
        {
            JsonSingleSerialResponse resp = new JsonSingleSerialResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerial"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {

                    using (var db = new CyrivelDataEntities())
                    {

                        // First pass: the code is treated as an active item master code.
                        var sku = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == code && x.IsActive == true);
                        if (sku == null)
                        {
                            // Second pass: the code is treated as a barcode. With no matching map
                            // row, barcode is null and itemmasterId becomes 0, which takes the
                            // not-found branch.
                            var barcode = await db.a_sku_barcode_map.FirstOrDefaultAsync(x => x.Barcode == code);
                            var itemmasterId = barcode?.ItemMasterId ?? 0;
                            if (itemmasterId > 0)
                            {
                                // This lookup by id does not filter on IsActive, so a barcode can
                                // resolve to an inactive item. For example, barcode "123" mapped
                                // to id 42 returns item 42 whatever its active flag.
                                sku = await db.a_item_master.FirstOrDefaultAsync(x => x.ItemMasterId == itemmasterId);
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "SKU: " + code + " not found";
                                // The barcode-miss case returns here without logging. The case
                                // where a mapped id has no item row falls through to the logged
                                // branch below.
                                return new JsonResult(resp);
                            }
                        }

                        if (sku != null)
                        {
                            // Missing colour, group or size relations become empty strings. isFA
                            // and TrackByRFID become "Yes" only when true, and "No" when false or
                            // null. The RFID flag is carried in the Remarks field.
                            var serial = new JsonSerial
                            {
                                ItemMasterCode = sku.Code,
                                Description = sku.Description,
                                Color = sku.a_item_color?.Code ?? string.Empty,
                                ItemCategory = sku.a_item_group?.Code ?? string.Empty,
                                Size = sku.a_item_size?.Code ?? string.Empty,
                                IsFA = sku.isFA == null ? "No" : sku.isFA.Value ? "Yes" : "No",
                                Remarks = sku.TrackByRFID == null ? "No" : sku.TrackByRFID.Value ? "Yes" : "No"
                            };
                            resp.SerialNo = serial;
                            resp.Success = true;

                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "SKU: " + code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                            }

                        }

                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                };
            }
            catch (Exception ex)
            {
                // Any exception from the access check, the queries or the mapping becomes a failed
                // response carrying the exception text instead of an error status.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Looks up an active item whose Code or Remark equals code. It then adds price-style
        /// fields from the serial row matching that item in the given warehouse.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token"), Route("GetSkuDetails_V2"), HttpGet]
        public async Task<JsonResult> GetSkuDetails_V2(string code, int warehouseId)
        {
            JsonSingleSerialResponse resp = new JsonSingleSerialResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerial"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {

                    using (var db = new CyrivelDataEntities())
                    {

                        // Code and Remark are tested in one query. If several active rows match,
                        // FirstOrDefault keeps whichever row the database returns first.
                        var sku = await db.a_item_master.FirstOrDefaultAsync(x => (x.Code == code || x.Remark == code) && x.IsActive == true);

                        if (sku != null)
                        {
                            // The serial row is matched on the item code, not on a serial number,
                            // and limited to bins whose zone belongs to the given warehouse. If no
                            // row matches, skuSerial is null and building the response below
                            // throws, which the catch turns into a failed response carrying the
                            // exception message.
                            var skuSerial = db.a_item_serial.FirstOrDefault(x => x.Serial == sku.Code && x.a_bin.a_zone.WarehouseId == warehouseId);

                            // The image bytes are sent as Base64, or null when absent. The first
                            // prices come from LongRemark and LongRemark2 on the item, and the
                            // second and third come from the serial row's Batch, SupplierSerial
                            // and reserved strings. a_item_group is read without a null check, so
                            // an item with no group also ends in the catch below.
                            var serial = new JsonSerial
                            {
                                Image = sku.Image == null ? null : Convert.ToBase64String(sku.Image),
                                ItemMasterCode = sku.Code,
                                Description = sku.Description,
                                ItemCategory = sku.a_item_group.Code,
                                NormalPrice1 = sku.LongRemark,
                                PromoPrice1 = sku.LongRemark2,
                                NormalPrice2 = skuSerial.Batch,
                                PromoPrice2 = skuSerial.SupplierSerial,
                                NormalPrice3 = skuSerial.ReservedString,
                                PromoPrice3 = skuSerial.ReservedString2

                            };
                            resp.SerialNo = serial;
                            resp.Success = true;

                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "SKU: " + code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                            }

                        }

                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                };
            }
            catch (Exception ex)
            {
                // The exception text becomes the response message, so a missing serial row or item
                // group surfaces to the client as that runtime message.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }
    }
}
