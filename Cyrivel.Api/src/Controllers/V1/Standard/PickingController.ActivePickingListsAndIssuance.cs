/*
 * Serves the warehouse picking screens. Three POST endpoints return a user's open picking lines
 * together with one order header. A fourth posts picked items to an issuance bin and then answers
 * with the refreshed picking list. Each endpoint wraps the request in a JsonTransaction and reads
 * optional settings from its ItemMaster entries by Code. The list endpoints map pending picking
 * rows into JsonItemSerial lines, choose a header, attach an "SOInfo" entry and return header and
 * lines as JSON strings inside a JsonModel. The V4 list takes its header from
 * GetPendingOrderForPicking, which matches order details against location codes built by
 * prepareLocation.
 */
using Cyrivel.Api.Models.Shared;
using Cyrivel.Core;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class PickingController : ControllerBase
    {
        /// <summary>
        /// GetActivePickingDetailList: Get Active Picking Detail for User List
        /// </summary>        
        [HttpPost]
        [Route("GetActivePickingDetailList")]
        public async Task<ActionResult<JsonItemResponse>> PostGetActivePickingDetailList(JsonModel argJsonData)
        {
            try
            {
                var trans = new JsonTransaction(argJsonData);
                SalesOrderDao salesOrderDao = new SalesOrderDao();
                PickingDao pickingDao = new PickingDao();
                InventoryTransDao inventoryTransDao = new InventoryTransDao();
                OrderDao orderDao = new OrderDao();
                ResponseString responseStr = new ResponseString();

                // The customer filter is the first ItemMaster entry whose Code is "customerid",
                // compared without case. Its BigRemarks goes through Convert.ToInt32, which gives
                // 0 for a null string and throws on non-numeric text, so a bad value ends in the
                // 500 handler below. With no such entry the customer id is 0.
                JsonItemMasterObj customerId = trans.ItemMaster.Where(a => a.Code.ToLower() == "customerid").FirstOrDefault();

                // A missing user id or company id becomes 0 and is passed on as is to the DAO
                // calls.
                int userId = trans.UserMaster.UserId ?? 0;
                int compId = trans.CompanyId ?? 0;
                List<JsonItemSerial> pickingList = new List<JsonItemSerial>();
                // Pending picking rows for this company, customer and user; the loop below turns
                // each row into one JsonItemSerial line.
                var picking_trans = await inventoryTransDao.GetPendingPickingDetailDataListByUser(compId,
                                                            customerId == null ? 0 : Convert.ToInt32(customerId.BigRemarks),
                                                            userId);

                List<JsonItemSerial> tempList = new List<JsonItemSerial>();
                foreach (var pt in picking_trans)
                {
                    JsonItemSerial pickingItem = new JsonItemSerial();
                    pickingItem.PickingId = pt.PickingId;
                    pickingItem.OrderId = Convert.ToInt64(pt.OrderId);
                    pickingItem.PickingDetailId = pt.PickingDetailId;
                    pickingItem.ProductId = (int)pt.ProductId;
                    pickingItem.ProductCode = pt.ProductCode;
                    pickingItem.ProductBarcode = pt.Barcode;
                    pickingItem.ProductGroup = pt.ProductGroup;
                    pickingItem.ProductCategory = pt.ProductCategory;
                    pickingItem.ProductName = pt.ProductName;
                    pickingItem.PackingTypeId = (int)pt.PackingTypeId;
                    pickingItem.PackSize = pt.PackSize;
                    // Qty sent back is the amount still left to pick: a row with Qty 10 and
                    // PickedQty 4 is returned with Qty 6.
                    pickingItem.Qty = pt.Qty - pt.PickedQty;
                    tempList.Add(pickingItem);
                }

                pickingList = tempList;

                // When the user has no pending picking rows, the endpoint returns 404 with error
                // 12140 before any order lookup.
                if (pickingList != null && pickingList.Count > 0)
                {
                    HeaderModel modelInputHeader = new HeaderModel()
                    {
                        WarehouseId = trans.WarehouseId,
                        OrderType = trans.TransType,
                        CustomerId = customerId == null ? 0 : Convert.ToInt32(customerId.BigRemarks),
                    };

                    // The header is looked up by warehouse, transaction type and customer, and the
                    // first order returned becomes the response header. An empty result gives 404
                    // with error 12141.
                    var orderResult = orderDao.GetOrderForPickingProcess(modelInputHeader);

                    if (orderResult == null || orderResult.Count() <= 0)
                        return NotFound(new JsonItemResponse(
                            new Error(12141,
                            "Cannot find order data!!!",
                            "ไม่พบข้อมูลใบสั่ง")));

                    var header = orderResult.FirstOrDefault();
                    if (header != null)
                    {
                        // The header's JSON info is reloaded by order id. When it is found, it is
                        // stamped with the calling user, the current time and the number of
                        // picking lines. These values are set on the object that is serialized
                        // into HeaderString below.
                        header.json_header_info = salesOrderDao.GetOrderHeaderJsonInfo(header.OrderId);

                        if (header.json_header_info != null)
                        {
                            header.json_header_info.LastEditUserId = trans.UserMaster.UserId;

                            header.UpdatedBy = userId;
                            header.UpdatedDate = DateTime.Now;

                            // PickingCount counts lines, not units: three lines with quantities 6,
                            // 2 and 1 give a count of 3.
                            header.json_header_info.PickingCount = pickingList.Count();
                        }
                    }

                    JsonItemMasterObj jsonMaster = new JsonItemMasterObj();
                    jsonMaster.Code = "SOInfo";

                    // Serializing json_header_info and reading it back as JsonSoHeader maps its
                    // properties onto that type by JSON property name, whatever type
                    // json_header_info has. The result is then serialized into the SmallRemarks of
                    // the "SOInfo" entry.
                    JsonSoHeader jsonHeaderInfo = JsonConvert.DeserializeObject<JsonSoHeader>(JsonConvert.SerializeObject(header.json_header_info));

                    jsonMaster.SmallRemarks = JsonConvert.SerializeObject(new JsonSoHeader(jsonHeaderInfo));
                    // The "SOInfo" entry is appended to the request's own ItemMaster list, so the
                    // response echoes every item the caller sent plus this one.
                    trans.ItemMaster.Add(jsonMaster);

                    responseStr.HeaderString = JsonConvert.SerializeObject(header);
                    responseStr.DetailString = JsonConvert.SerializeObject(pickingList);

                    JsonModel jsonModel = new JsonModel();
                    jsonModel.ResponseString = responseStr;
                    jsonModel.ItemMaster = trans.ItemMaster;

                    JsonItemResponse response = new JsonItemResponse(true, jsonModel);

                    return response;
                }
                else
                {
                    return NotFound(new JsonItemResponse(new Error(12140, "No order!!!", "ไม่มีใบสั่ง")));
                }
            }
            catch (Exception ex)
            {
                // The 500 body joins the exception message and the inner exception's message with
                // "|". Concatenating a null leaves nothing, so with no inner exception the text
                // simply ends in "|".
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message + "|" + (ex.InnerException != null ? ex.InnerException.Message : null));
            }
        }

        /// <summary>
        /// Builds order headers from the active detail lines stored at locations assigned to the
        /// user in this warehouse. Six location lookups are turned into codes, merged into one list
        /// and matched by a single query. The lines are then grouped by OrderId into a_order
        /// objects that carry only OrderId, WarehouseId and their details.
        /// </summary>
        private async Task<IEnumerable<a_order>> GetPendingOrderForPicking(int warehouseId, int userId)
        {
            ASTypeDao apiDao = new ASTypeDao();
            IEnumerable<a_order> result;

            // DefaultIfEmpty turns an empty lookup into a list holding one null, and
            // prepareLocation skips nulls, so an empty source adds no codes. Each source is tagged
            // with its own destination prefix: SP, A, N, P, BR or Tr.
            var pkSp = (apiDao.GetSPLocationByUser(warehouseId, userId)).DefaultIfEmpty().ToList();
            var pkSp_flat = prepareLocation(pkSp, "SP");
            var pkA = (apiDao.GetALocationByUser(warehouseId, userId)).DefaultIfEmpty().ToList();
            var pkA_flat = prepareLocation(pkA, "A");
            var pkN = (apiDao.GetNLocationByUser(warehouseId, userId)).DefaultIfEmpty().ToList();
            var pkN_flat = prepareLocation(pkN, "N");
            var pkP = (apiDao.GetPLocationByUser(warehouseId, userId)).DefaultIfEmpty().ToList();
            var pkP_flat = prepareLocation(pkP, "P");
            var pkBR = (apiDao.GetRLocationByUser(warehouseId, userId)).DefaultIfEmpty().ToList();
            var pkBR_flat = prepareLocation(pkBR, "BR");
            var pkTr = (apiDao.GetTrLocationByUser(warehouseId, userId)).DefaultIfEmpty().ToList();
            var pkTr_flat = prepareLocation(pkTr, "Tr");

            List<a_order_detail> order_detail = new List<a_order_detail>();
            using (CyrivelEntities db = new CyrivelEntities())
            {
                // Codes are merged in the fixed order SP, A, N, P, BR, Tr. Duplicates are kept,
                // which an SQL IN list accepts.
                List<string> locList = new List<string>();
                if (pkSp_flat.Count() > 0)
                {
                    foreach (string locCode in pkSp_flat)
                    {
                        locList.Add(locCode);
                    }
                }

                if (pkA_flat.Count() > 0)
                {
                    foreach (string locCode in pkA_flat)
                    {
                        locList.Add(locCode);
                    }
                }

                if (pkN_flat.Count() > 0)
                {
                    foreach (string locCode in pkN_flat)
                    {
                        locList.Add(locCode);
                    }
                }

                if (pkP_flat.Count() > 0)
                {
                    foreach (string locCode in pkP_flat)
                    {
                        locList.Add(locCode);
                    }
                }

                if (pkBR_flat.Count() > 0)
                {
                    foreach (string locCode in pkBR_flat)
                    {
                        locList.Add(locCode);
                    }
                }

                if (pkTr_flat.Count() > 0)
                {
                    foreach (string locCode in pkTr_flat)
                    {
                        locList.Add(locCode);
                    }
                }

                // When no codes were built, one fixed code is added so the list handed to the IN
                // clause is never empty. The query can then match only details whose LocationCode
                // equals that exact string.
                if (locList.Count == 0)
                    locList.Add("HAHA");


                // Selects active detail lines of orders in this warehouse that have TransTypeId 1,
                // 7 or 8 and OrderStatus 15 or 30, and whose LocationCode is one of the built
                // codes. Dapper expands the @locList list parameter into the values of the IN
                // list.
                string sqlOrder = "SELECT a_order_detail.* FROM a_order_detail " +
                                    "INNER JOIN a_order ON a_order.OrderId = a_order_detail.OrderId " +
                                    "WHERE a_order.WarehouseId = $warehouseId " +
                                    "AND a_order.TransTypeId in (1,7,8) " +
                                    "AND a_order.OrderStatus in (15,30) " +
                                    "AND a_order_detail.IsActive = true " +
                                    "AND a_order_detail.LocationCode in @locList;";

                var parameter = new DynamicParameters();
                parameter.Add("$warehouseId", warehouseId);
                parameter.Add("@locList", locList);

                // The query runs through Dapper on the Entity Framework context's underlying
                // connection. ToList materializes the details before the using block disposes the
                // context.
                order_detail = db.Database.GetDbConnection().Query<a_order_detail>(sqlOrder, parameter).ToList();
            }

            // Orders with no matching lines do not appear at all; each group holds every matching
            // line of one order.
            var orderGroups = order_detail.GroupBy(x => x.OrderId);

            // The Select is deferred. Each enumeration by the caller, such as Count() followed by
            // FirstOrDefault(), builds new a_order objects from the groups, so changes must be
            // made on the instance the caller keeps.
            result = orderGroups.Select(g => new a_order()
            {
                OrderId = g.Key,
                WarehouseId = warehouseId,
                a_order_detail = g.ToList()
            });

            return result;
        }

        /// <summary>
        /// Turns location range records into tagged strings of the form destination{code|x}. Null
        /// records are skipped, and a null list gives an empty result.
        /// </summary>
        private List<string> prepareLocation(IEnumerable<a_asap_location> locationList, string destination)
        {
            List<string> result = new List<string>();

            if (locationList != null)
            {
                foreach (var l in locationList)
                {
                    if (l == null)
                        continue;

                    string locCode;

                    // A record gets a real code only when at least one prefix field and at least
                    // one suffix field are non-blank; otherwise its code is "x". The blank tests
                    // use Trim, but the untrimmed prefix or suffix goes into the code.
                    if ((l.AislePre.Trim() != "" || l.BayPre.Trim() != "" ||
                        l.LevelPre.Trim() != "" || l.PalletPre.Trim() != "" ||
                        l.CartonPre.Trim() != "") &&
                        (l.AisleSuf.Trim() != "" || l.BaySuf.Trim() != "" ||
                         l.LevelSuf.Trim() != "" || l.PalletSuf.Trim() != "" ||
                         l.CartonSuf.Trim() != ""))
                    {
                        // The code is LocationStructureId and a colon, then five prefix parts and
                        // five suffix parts joined by "-", then "-1-1". A blank part adds nothing,
                        // but its dash remains. Suffix parts use the To value when SetFrom is 0
                        // and the From value otherwise. Example: structure 3, AislePre "A",
                        // AisleFrom 1, AisleSuf "A", AisleTo 5, all other parts blank and SetFrom
                        // 0 gives "3:A1-----A5-----1-1". With SetFrom 1 the suffix part becomes
                        // A1.
                        locCode = l.LocationStructureId + ":" +
                            (l.AislePre.Trim() == "" ? "" : l.AislePre + l.AisleFrom) + "-" +
                            (l.BayPre.Trim() == "" ? "" : l.BayPre + l.BayFrom) + "-" +
                            (l.LevelPre.Trim() == "" ? "" : l.LevelPre + l.LevelFrom) + "-" +
                            (l.PalletPre.Trim() == "" ? "" : l.PalletPre + l.PalletFrom) + "-" +
                            (l.CartonPre.Trim() == "" ? "" : l.CartonPre + l.CartonFrom) + "-" +
                            (l.AisleSuf.Trim() == "" ? "" : (l.SetFrom == 0 ? l.AisleSuf + l.AisleTo : l.AisleSuf + l.AisleFrom)) + "-" +
                            (l.BaySuf.Trim() == "" ? "" : (l.SetFrom == 0 ? l.BaySuf + l.BayTo : l.BaySuf + l.BayFrom)) + "-" +
                            (l.LevelSuf.Trim() == "" ? "" : (l.SetFrom == 0 ? l.LevelSuf + l.LevelTo : l.LevelSuf + l.LevelFrom)) + "-" +
                            (l.PalletSuf.Trim() == "" ? "" : (l.SetFrom == 0 ? l.PalletSuf + l.PalletTo : l.PalletSuf + l.PalletFrom)) + "-" +
                            (l.CartonSuf.Trim() == "" ? "" : (l.SetFrom == 0 ? l.CartonSuf + l.CartonTo : l.CartonSuf + l.CartonFrom)) + "-" +
                            "1" + "-" + "1";
                    }
                    else
                    {
                        locCode = "x";
                    }

                    // With destination "A", the example record becomes "A{3:A1-----A5-----1-1|x}".
                    // The text after "|" is always "x", and a record with no usable prefix or
                    // suffix gives "A{x|x}".
                    result.Add(destination + "{" + locCode + "|" + "x" + "}");
                }
            }

            return result;
        }

        /// <summary>
        /// GetActivePickingDetailListV2: Get Active Picking Detail for User List
        /// </summary>        
        [HttpPost]
        [Route("GetActivePickingDetailListV2")]
        public async Task<ActionResult<JsonItemResponse>> PostGetActivePickingDetailListV2(JsonModel argJsonData)
        {
            // Follows the first list endpoint step for step. The difference is that each line also
            // carries lot and serial flags and the row's issuance bin.
            try
            {
                var trans = new JsonTransaction(argJsonData);
                SalesOrderDao salesOrderDao = new SalesOrderDao();
                PickingDao pickingDao = new PickingDao();
                InventoryTransDao inventoryTransDao = new InventoryTransDao();
                OrderDao orderDao = new OrderDao();
                ResponseString responseStr = new ResponseString();

                JsonItemMasterObj customerId = trans.ItemMaster.Where(a => a.Code.ToLower() == "customerid").FirstOrDefault();

                int userId = trans.UserMaster.UserId ?? 0;
                int compId = trans.CompanyId ?? 0;
                List<JsonItemSerial> pickingList = new List<JsonItemSerial>();
                var picking_trans = await inventoryTransDao.GetPendingPickingDetailDataListByUser(compId,
                                                            customerId == null ? 0 : Convert.ToInt32(customerId.BigRemarks),
                                                            userId);

                List<JsonItemSerial> tempList = new List<JsonItemSerial>();
                foreach (var pt in picking_trans)
                {
                    JsonItemSerial pickingItem = new JsonItemSerial();
                    pickingItem.PickingId = pt.PickingId;
                    pickingItem.OrderId = Convert.ToInt64(pt.OrderId);
                    pickingItem.PickingDetailId = pt.PickingDetailId;
                    pickingItem.ProductId = (int)pt.ProductId;
                    pickingItem.ProductCode = pt.ProductCode;
                    pickingItem.ProductBarcode = pt.Barcode;
                    pickingItem.ProductGroup = pt.ProductGroup;
                    pickingItem.ProductCategory = pt.ProductCategory;
                    pickingItem.ProductName = pt.ProductName;
                    // IsLot and IsSerial are copied from the row here, while the first list
                    // endpoint leaves them at their defaults.
                    pickingItem.IsLot = pt.IsLot;
                    pickingItem.IsSerial = pt.IsSerial;
                    pickingItem.PackingTypeId = (int)pt.PackingTypeId;
                    pickingItem.PackSize = pt.PackSize;
                    pickingItem.Qty = pt.Qty - pt.PickedQty;

                    // A row without an issuance bin is sent with IssuanceBinId 0 and
                    // IssuanceBinCode "", so neither field is ever null in the response.
                    pickingItem.IssuanceBinId = pt.IssuanceBinId == null ? 0 :
                        (int)pt.IssuanceBinId;

                    pickingItem.IssuanceBinCode = pt.IssuanceBinCode ?? "";

                    tempList.Add(pickingItem);
                }

                pickingList = tempList;

                // As in the first endpoint, having no pending lines returns error 12140 before the
                // order lookup.
                if (pickingList != null && pickingList.Count > 0)
                {
                    HeaderModel modelInputHeader = new HeaderModel()
                    {
                        WarehouseId = trans.WarehouseId,
                        OrderType = trans.TransType,
                        CustomerId = customerId == null ? 0 : Convert.ToInt32(customerId.BigRemarks),
                    };

                    var orderResult = orderDao.GetOrderForPickingProcess(modelInputHeader);
                    
                    if (orderResult == null || orderResult.Count() <= 0)
                        return NotFound(new JsonItemResponse(
                            new Error(12141,
                            "Cannot find order data!!!",
                            "ไม่พบข้อมูลใบสั่ง")));

                    var header = orderResult.FirstOrDefault();
                    if (header != null)
                    {
                        header.json_header_info = salesOrderDao.GetOrderHeaderJsonInfo(header.OrderId);

                        if (header.json_header_info != null)
                        {
                            header.json_header_info.LastEditUserId = trans.UserMaster.UserId;

                            header.UpdatedBy = userId;
                            header.UpdatedDate = DateTime.Now;

                            header.json_header_info.PickingCount = pickingList.Count();
                        }
                    }

                    JsonItemMasterObj jsonMaster = new JsonItemMasterObj();
                    jsonMaster.Code = "SOInfo";

                    JsonSoHeader jsonHeaderInfo = JsonConvert.DeserializeObject<JsonSoHeader>(JsonConvert.SerializeObject(header.json_header_info));

                    jsonMaster.SmallRemarks = JsonConvert.SerializeObject(new JsonSoHeader(jsonHeaderInfo));
                    trans.ItemMaster.Add(jsonMaster);

                    responseStr.HeaderString = JsonConvert.SerializeObject(header);
                    responseStr.DetailString = JsonConvert.SerializeObject(pickingList);

                    JsonModel jsonModel = new JsonModel();
                    jsonModel.ResponseString = responseStr;
                    jsonModel.ItemMaster = trans.ItemMaster;

                    JsonItemResponse response = new JsonItemResponse(true, jsonModel);

                    return response;
                }
                else
                {
                    return NotFound(new JsonItemResponse(new Error(12140, "No order!!!", "ไม่มีใบสั่ง")));
                }
            }
            catch (Exception ex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message + "|" + (ex.InnerException != null ? ex.InnerException.Message : null));
            }
        }

        /// <summary>
        /// GetActivePickingDetailListV4: Get Active Picking Detail for User List
        /// </summary>        
        [HttpPost]
        [Route("GetActivePickingDetailListV4")]
        public async Task<ActionResult<JsonItemResponse>> PostGetActivePickingDetailListV4(JsonModel argJsonData)
        {
            // Unlike the first two list endpoints, this one has no 12140 check. An empty line list
            // still returns success with PickingCount 0, as long as some order was found at the
            // user's locations.
            try
            {
                var trans = new JsonTransaction(argJsonData);
                SalesOrderDao salesOrderDao = new SalesOrderDao();
                PickingDao pickingDao = new PickingDao();
                InventoryTransDao inventoryTransDao = new InventoryTransDao();
                OrderDao orderDao = new OrderDao();
                ResponseString responseStr = new ResponseString();

                JsonItemMasterObj customerId = trans.ItemMaster.Where(a => a.Code.ToLower() == "customerid").FirstOrDefault();

                int userId = trans.UserMaster.UserId ?? 0;
                int compId = trans.CompanyId ?? 0;
                List<JsonItemSerial> pickingList = new List<JsonItemSerial>();
 
                var picking_trans = await inventoryTransDao.GetPendingPickingDetailDataListByUser(compId,
                                                            customerId == null ? 0 : Convert.ToInt32(customerId.BigRemarks),
                                                            userId);

                // The mapping matches V2, but lines are added straight to pickingList without a
                // temporary list.
                foreach (var pt in picking_trans)
                {
                    JsonItemSerial pickingItem = new JsonItemSerial();
                    pickingItem.PickingId = pt.PickingId;
                    pickingItem.OrderId = Convert.ToInt64(pt.OrderId);
                    pickingItem.PickingDetailId = pt.PickingDetailId;
                    pickingItem.ProductId = (int)pt.ProductId;
                    pickingItem.ProductCode = pt.ProductCode;
                    pickingItem.ProductBarcode = pt.Barcode;
                    pickingItem.ProductGroup = pt.ProductGroup;
                    pickingItem.ProductCategory = pt.ProductCategory;
                    pickingItem.ProductName = pt.ProductName;
                    pickingItem.IsLot = pt.IsLot;
                    pickingItem.IsSerial = pt.IsSerial;
                    pickingItem.PackingTypeId = (int)pt.PackingTypeId;
                    pickingItem.PackSize = pt.PackSize;
                    pickingItem.Qty = pt.Qty - pt.PickedQty;

                    pickingItem.IssuanceBinId = pt.IssuanceBinId == null ? 0 :
                        (int)pt.IssuanceBinId;

                    pickingItem.IssuanceBinCode = pt.IssuanceBinCode ?? "";

                    pickingList.Add(pickingItem);
                }

                // The header comes from GetPendingOrderForPicking, keyed by warehouse and user
                // instead of transaction type and customer. Until its JSON info is loaded, it
                // holds only OrderId, WarehouseId and the detail lines.
                var orderResult = await GetPendingOrderForPicking(trans.WarehouseId, userId);

                if (orderResult == null || orderResult.Count() <= 0)
                    return NotFound(new JsonItemResponse(
                        new Error(12141,
                        "Cannot find order data!!!",
                        "ไม่พบข้อมูลใบสั่ง")));

                // FirstOrDefault takes the first group in query result order. That a_order
                // instance is the one stamped and serialized below.
                var header = orderResult.FirstOrDefault();
                if (header != null)
                {
                    header.json_header_info = salesOrderDao.GetOrderHeaderJsonInfo(header.OrderId);

                    if (header.json_header_info != null)
                    {
                        header.json_header_info.LastEditUserId = trans.UserMaster.UserId;

                        header.UpdatedBy = userId;
                        header.UpdatedDate = DateTime.Now;

                        // Stamping happens only when JSON info exists for the chosen order.
                        // Otherwise the header is returned without user, date or count.
                        header.json_header_info.PickingCount = pickingList.Count();
                    }
                }

                JsonItemMasterObj jsonMaster = new JsonItemMasterObj();
                jsonMaster.Code = "SOInfo";

                JsonSoHeader jsonHeaderInfo = JsonConvert.DeserializeObject<JsonSoHeader>(JsonConvert.SerializeObject(header.json_header_info));

                jsonMaster.SmallRemarks = JsonConvert.SerializeObject(new JsonSoHeader(jsonHeaderInfo));
                trans.ItemMaster.Add(jsonMaster);

                responseStr.HeaderString = JsonConvert.SerializeObject(header);
                responseStr.DetailString = JsonConvert.SerializeObject(pickingList);

                JsonModel jsonModel = new JsonModel();
                jsonModel.ResponseString = responseStr;
                jsonModel.ItemMaster = trans.ItemMaster;

                JsonItemResponse response = new JsonItemResponse(true, jsonModel);

                return response;
            }
            catch (Exception ex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message + "|" + (ex.InnerException != null ? ex.InnerException.Message : null));
            }
        }

        /// <summary>
        /// Picking_Issuance: Post picked items to the issuance bin
        /// </summary>        
        [HttpPost]
        [Route("Picking_Issuance")]
        public async Task<ActionResult<JsonItemResponse>> PostPicking_Issuance(JsonModel argJsonData)
        {
            // Posts the picked items in JsonString to the issuance bin. When an "uppickoldstatus"
            // entry is present, it also marks the order Picked, moves inventory to the bin,
            // completes the status update through the API and writes a trace log. It finishes by
            // returning the caller's refreshed active picking list.
            try
            {

                var trans = new JsonTransaction(argJsonData);

                int cnt = 0;
                var responseStr = new ResponseString();

                // "issuebinid" and "issuebincode" are read from SmallRemarks. "customerid" is not
                // used here directly but stays in ItemMaster for the list endpoint called at the
                // end.
                JsonItemMasterObj binIdObj = trans.ItemMaster.Where(a => a.Code.ToLower() == "issuebinid").FirstOrDefault();
                JsonItemMasterObj binCodeObj = trans.ItemMaster.Where(a => a.Code.ToLower() == "issuebincode").FirstOrDefault();
                JsonItemMasterObj customerId = trans.ItemMaster.Where(a => a.Code.ToLower() == "customerid").FirstOrDefault();

                int userId = trans.UserMaster.UserId ?? 0;
                string userName = trans.UserMaster.UserName;
                string ipAddress = trans.HostAddress;
                int compId = trans.CompanyId ?? 0;

                PickingDao pickingDao = new PickingDao();
                InventoryTransDao inventoryTransDao = new InventoryTransDao();
                // The warehouse record decides below whether the inventory summary is updated as
                // well as the inventory detail.
                var wareHouse = InventoryTransDao.GetDynamicWarehouse(compId, trans.WarehouseId);

                var Logger = new LogHelper();
                JsonItemSerialList pickingList = new JsonItemSerialList();
                pickingList.ItemList = new List<JsonItemSerial>();

                // A null or empty JsonString leaves ItemList empty, which leads to the 404 further
                // down. JSON that cannot be parsed returns 400 with error 12000.
                if (trans.JsonString != null && !trans.JsonString.Equals(string.Empty))
                {
                    try
                    {
                        pickingList = JsonConvert.DeserializeObject<JsonItemSerialList>(trans.JsonString);
                    }
                    catch
                    {
                        return BadRequest(new JsonItemResponse(new Error(12000, "Invalid data", "ข้อมูลไม่ถูกต้อง")));
                    }
                }

                if (pickingList != null && pickingList.ItemList.Count > 0)
                {
                    // The DAO posts all items in one call and receives the logger by reference. A
                    // null result means nothing was saved and gives 400 "Failed to save data".
                    var pickingResult = pickingDao.PostPickingIssuance_Single(trans, pickingList, ref Logger);

                    string responseMsg, orderType;

                    if (pickingResult != null)
                    {
                        responseStr.DetailString = JsonConvert.SerializeObject(pickingResult);
                        responseMsg = "Picking success";

                        responseStr.HeaderString = trans.OrderNo;

                        // orderType is fixed at "PG" here, so the block below runs only when the
                        // request carries an "uppickoldstatus" entry.
                        orderType = "PG";

                        JsonItemMasterObj oldMaster = trans.ItemMaster.Where(a => a.Code.ToLower() == "uppickoldstatus").FirstOrDefault();

                        OrderDao orderDao = new OrderDao();
                        var transModel = new OrderTransactionModel();
                        var transHelper = new TransactionHelper();
                        if (oldMaster != null || orderType == "PS")
                        {
                            // The entry's BigRemarks is passed as the old status while the order
                            // is moved to Picked. This call sits outside the inner try, so its
                            // exceptions reach the outer handler and give a 500 instead of the
                            // error redirect.
                            var orderTran = InventoryTransDao.VerifyOrderStatusUpdateSync(compId, trans.OrderNo,
                                oldMaster.BigRemarks, OrderStatus.Picked, true, true);

                            try
                            {
                                transModel.SubProcess = false;
                                transModel.ShowReceipt = false;
                                transModel.TransactionId = orderTran.TransactionId;
                                transModel.OrderType = OrderType.Picking;

                                // Fetches the picking result lines for the transaction returned by
                                // the status update. A null result ends in 404 with error 12141.
                                var orderResult = orderDao.GetPickingResultForTransaction(transModel);
                                if (orderResult == null)
                                {
                                    return NotFound(new JsonItemResponse(
                                        new Error(12141, "Cannot find data!", "ไม่พบข้อมูลการจัดสินค้า")));
                                }

                                // Bin id 0 and bin code "IssAreaDefault" are used when those
                                // entries are absent. A non-numeric issuebinid makes int.Parse
                                // throw, and the inner catch turns that into the error redirect.
                                transModel.IssuanceBinId = binIdObj != null ? int.Parse(binIdObj.SmallRemarks) : 0;
                                transModel.IssuanceBinCode = binCodeObj != null ? binCodeObj.SmallRemarks : "IssAreaDefault";

                                List<OrderTransactionModel> orderTranModel =
                                    new List<OrderTransactionModel>()
                                    {
                                        transModel,
                                    };

                                // Every result line is pointed at the issuance bin, both as
                                // IssuanceBinId and as LocationCode, before the inventory updates
                                // read these lines.
                                foreach (var x in orderResult)
                                {
                                    x.IssuanceBinId = transModel.IssuanceBinId;
                                    x.LocationCode = transModel.IssuanceBinCode;
                                }

                                // The summary is updated from the result lines only for warehouse
                                // type 1. The detail update below runs for any warehouse, from the
                                // single transaction model that carries the bin.
                                if (wareHouse != null && wareHouse.WarehouseTypeId == 1)
                                {
                                    transHelper.UpdateInventorySummary(compId, wareHouse.WarehouseId,
                                        orderResult.ToList(), OrderStatus.Picked, userId, userName, ipAddress);
                                }

                                transHelper.UpdateInventoryDetail(compId, wareHouse.WarehouseId, orderTranModel,
                                    OrderStatus.Picked.ToString(),
                                    userId, userName, ipAddress);

                                // The completion call targets this same API, with its base URL
                                // taken from the current request.
                                string thisApiUrl = ConnApi.GetApiUrl(Request);
                                ConnApi.CompleteOrderStatusUpdate(thisApiUrl, trans.OrderNo, orderTran.TransType, OrderStatus.Picked);

                                // Writes a success trace for the issuance, keyed by the
                                // transaction id, or 0 when that id is null.
                                Logger.WriteTraceUserLog(
                                    compId,
                                    ipAddress,
                                    "StkIssue",
                                    OrderType.Picking.ToString(),
                                    transModel.TransactionId ?? 0,
                                    userId,
                                    userName,
                                    trans.WarehouseId,
                                    null,
                                    0,
                                    null,
                                    null,
                                    "Issuance transaction with status " + OrderStatus.Picked.ToString(),
                                    "Success"
                                );
                            }
                            catch (Exception stkEx)
                            {
                                // Failures in the stock steps are logged with the message and
                                // inner message joined by "|", and the endpoint redirects to the
                                // "Response" action with error 12100. The catch does not reverse
                                // steps that already ran.
                                string msg = stkEx.Message + (stkEx.InnerException != null ? "|" + stkEx.InnerException.Message : "");
                                Logger.WriteErrorLog(compId, userId, userName, OrderType.Picking.ToString(), transModel.TransactionId ?? 0,
                                    ipAddress, msg);

                                return RedirectToAction("Response", ConnApi.TranferParameterObject(
                                    false, "12100",
                                    "Picking transaction error => " + msg,
                                    "เกิดข้อผิดพลาดการพิมพ์เอกสาร",
                                    "Picking transaction error => " + msg));
                            }
                        }
                        // The reply is the refreshed picking list, whether or not the status block
                        // ran. A new JsonModel is built from the caller's company, warehouse, user
                        // and ItemMaster and passed to PostGetActivePickingDetailList. Its result
                        // becomes this endpoint's result, including a 404 when nothing is left to
                        // pick.
                        return await PostGetActivePickingDetailList(
                            ConnApi.TranferParameterObject("", "228", false, false, false,
                            "bearer", trans.CompanyId ?? 0, trans.WarehouseId, trans.UserMaster, trans.ItemMaster));
                    }
                    else
                    {
                        return BadRequest(new JsonItemResponse(new Error(12000, "Failed to save data", "การบันทึกข้อมูลล้มเหลว")));
                    }
                }
                else
                {
                    // An empty item list, including one left empty by a missing JsonString,
                    // returns 404 with error 12141.
                    return NotFound(new JsonItemResponse(new Error(12141, "Cannot find data", "ไม่พบข้อมูล productBarcode")));
                }
            }
            catch (Exception ex)
            {
                // Handles exceptions from the deserialization setup, the DAO post and the status
                // verification, formatted the same way as in the list endpoints.
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message + "|" + (ex.InnerException != null ? ex.InnerException.Message : null));
            }
        }
    }
}
