/*
 * Synchronises a local warehouse database with an external retail platform through static methods
 * that share one REST client and one request and response slot. The inbound calls page through
 * items and purchase orders from a stored timestamp, save each page's lastTimestamp as a system
 * parameter once the page is applied, and read a single page of transfer notes. Master data such
 * as groups, brands, sizes, colours, vendors and warehouses is looked up by code and created when
 * missing. Orders are written with Dapper Plus bulk merges, whose AfterAction mappings copy each
 * generated parent key onto the child rows before those rows are merged. The outbound calls post
 * goods receiving, goods issuance and stock adjustments as JSON, and cancel a transfer note. Of
 * these, only receiving and cancel change local rows, and only after the platform answers with
 * success.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Serilog;
using System;
using RestSharp;
using JsonDataClass.stk;
using JsonDataClass;
using Newtonsoft.Json;
using System.Linq;
using System.Text.RegularExpressions;
using Z.Dapper.Plus;
using System.Collections.Generic;
using Cyrivel.Core.Services;
using System.Transactions;
using System.Threading.Tasks;
using JsonDataClass.stk.JsonBody;
using System.Data.Entity;

namespace Cyrivel.Core.V1.Logics.Integration.STK
{
    /// <summary>
    /// Static gateway to the external retail platform. Every method reads the same static endpoint,
    /// key and client fields, so these must be assigned before any call.
    /// </summary>
    public class XilnexApi
    {
        /// <summary>
        /// Each request URL is built by joining this value directly with one endpoint field, with
        /// no separator added between them.
        /// </summary>
        public static string BaseUrI;
        /// <summary>
        /// Path of the paged item list. GetItemMaster adds format, includedeleted and, once a
        /// checkpoint exists, a start timestamp as query text.
        /// </summary>
        public static string GetSkuEndPoint;
        /// <summary>
        /// Path of the paged purchase order list. It is requested with a limit and, once a
        /// checkpoint exists, a starttimestamp.
        /// </summary>
        public static string GetPOEndPoint;
        /// <summary>
        /// Path for reading one purchase order. The retry pass appends "/" and the receiving's
        /// IntegrationKey to it.
        /// </summary>
        public static string GetPOByIdEndPoint;
        /// <summary>
        /// Path of the outlet list. CreateLocationMaster reads it in one request with no paging
        /// parameters.
        /// </summary>
        public static string GetWarehouseEndPoint;
        /// <summary>
        /// Path of the transfer note list. CreateOrder requests it with a limit and an optional
        /// starttimestamp, in the same way as purchase orders.
        /// </summary>
        public static string GetTransferNoteEndPoint;
        /// <summary>
        /// Target of the JSON goods receiving post built by PostGoodsReceiving.
        /// </summary>
        public static string PostGoodsReceivingEndPoint;
        /// <summary>
        /// Target of the JSON goods issuance post built by PostGoodsIssuance.
        /// </summary>
        public static string PostGoodsIssuanceEndPoint;
        /// <summary>
        /// Target of the JSON stock adjustment post built by PostStockAdjustment.
        /// </summary>
        public static string PostStockAdjustmentEndPoint;
        /// <summary>
        /// CancelPickingOrder appends "/", the order's IntegrationKey and "/cancel" to this path,
        /// then sends the request as a PUT.
        /// </summary>
        public static string CancelTransferNoteEndPoint;

        public static string ApiKey;
        public static string AppId;
        public static string Auth;

        public static RestClientOptions restClientOptions;
        /// <summary>
        /// These request and response fields are shared by every method. Each call overwrites
        /// restRequest and response, so concurrent calls replace each other's values.
        /// </summary>
        public static RestClient restClient;
        /// <summary>
        /// After Execute, each method reads this field back to log the request's method, resource,
        /// query parameters and header parameters.
        /// </summary>
        public static RestRequest restRequest;
        public static RestResponse response;

        #region ### item master ###
        /// <summary>
        /// Pulls items page by page from the saved SKU timestamp. Each page's lastTimestamp is
        /// stored as the new checkpoint, so an interrupted run resumes after the last finished
        /// page.
        /// </summary>
        public static async Task<JsonResponse> GetItemMaster(bool includedeleted, string startTimeStamp, int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
        {
            // Starts as an empty envelope and is replaced by each successful page. The log object
            // built after each call holds whatever instance result refers to at that moment.
            var result = new ApiResponse<ItemMasterData>();
            // At the end this holds the outcome of the last non-empty page, or of the failed call
            // that ended the loop.
            var resp = new JsonResponse();

            // The loop ends on an empty page or on a failed call. If the first page is already
            // empty, resp keeps its default values.
            while (true)
            {
                // A caller-supplied timestamp takes priority. Otherwise the stored checkpoint is
                // used, and with no checkpoint the full list is requested.
                if (string.IsNullOrEmpty(startTimeStamp))
                {
                    // The stored checkpoint is read only while startTimeStamp is empty. Once a
                    // page has set it, every later pass takes the else branch with that page's
                    // lastTimestamp.
                    startTimeStamp = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.SyncStkXilnexLastSkuDate);

                    if (!string.IsNullOrEmpty(startTimeStamp))
                    {
                        // String.Format writes the bool as "True" or "False" in the query, and the
                        // checkpoint text is inserted exactly as it was stored.
                        restRequest = new RestRequest(String.Format("{0}{1}?format=json&includedeleted={2}&start={3}", BaseUrI, GetSkuEndPoint, includedeleted, startTimeStamp), Method.Get);
                    }
                    else
                    {
                        // With neither a caller timestamp nor a saved checkpoint, the start
                        // parameter is left out, so the listing begins from the platform's first
                        // item.
                        restRequest = new RestRequest(String.Format("{0}{1}?format=json&includedeleted={2}", BaseUrI, GetSkuEndPoint, includedeleted), Method.Get);
                    }
                }
                else
                {
                    // On the first pass this uses the caller's timestamp. On later passes it uses
                    // the lastTimestamp saved from the page before.
                    restRequest = new RestRequest(String.Format("{0}{1}?format=json&includedeleted={2}&start={3}", BaseUrI, GetSkuEndPoint, includedeleted, startTimeStamp), Method.Get);
                }

                // The call is synchronous inside this async method, and it overwrites the shared
                // response field that the checks below read.
                response = restClient.Execute(restRequest);
                var requestType = "Incoming";
                var requestBy = "Xilnex";
                var requestMessage = new
                {
                    ClientIP = Logger.ClientIP?.ToString(),
                    Method = restRequest.Method,
                    URL = restRequest.Resource,
                    Parameter = String.Join(",", restRequest.Parameters.Where(s => s.Type == ParameterType.QueryString).Select(s => string.Format("{0}={1}", s.Name, s.Value)).DefaultIfEmpty().Aggregate((current, next) => current + "&" + next)),
                    Header = restRequest.Parameters.Where(s => s.Type == ParameterType.HttpHeader).ToDictionary(s => s.Name, s => s.Value?.ToString()),
                    Response = result
                };

                // RestSharp reports success only when the transport completed and the status code
                // is a success code. Any other outcome ends the loop with Success false.
                if (response.IsSuccessful)
                {
                    var responseString = response.Content;

                    // The body must carry Data with an Items list, because the check below reads
                    // both directly.
                    result = JsonConvert.DeserializeObject<ApiResponse<ItemMasterData>>(responseString);

                    // An empty Items list marks the end of paging.
                    if (result.Data.Items.Any())
                    {
                        // Items are applied one at a time in page order. Each await completes
                        // before the next item starts, so an item's group, brand, size and colour
                        // rows exist before a later item looks them up.
                        foreach (var sku in result.Data.Items)
                        {
                            // Items lacking category, brand, code or unit are skipped without a
                            // log entry. They are still covered by the checkpoint below, so a
                            // later run will not fetch them again.
                            if (!string.IsNullOrEmpty(sku.Category) && !string.IsNullOrEmpty(sku.Brand) && !string.IsNullOrEmpty(sku.ItemCode) && !string.IsNullOrEmpty(sku.UnitOfMeasurement))
                            {
                                // UpdateUOM looks the item up by code, so the item row must exist
                                // first. This call has to stay ahead of it.
                                await UpdateSKU(sku.Deleted, sku.Id, sku.ItemCode, sku.ItemName, sku.Category, sku.Brand, sku.Color, sku.Size, userId, compId, Logger);
                                // UpdateUOM has no try block of its own, so a database error while
                                // saving a unit leaves GetItemMaster before this page's checkpoint
                                // is written. The whole page is then requested again on the next
                                // run.
                                await UpdateUOM(sku.ItemCode, sku.UnitOfMeasurement, sku.Height, sku.Length, sku.Width, userId, compId, Logger);
                            }
                        }

                        // Success is set again for every non-empty page, so an empty final page
                        // leaves the value from the last applied page in place.
                        resp.Success = true;
                        // The message is the name of RestSharp's ResponseStatus, such as
                        // Completed, and not the response body.
                        resp.Message = response.ResponseStatus.ToString();
                        Logger.Log(compId, "StkXilnexApiAccess", resp.Message);

                        // The checkpoint advances only after every item on the page has been
                        // applied.
                        startTimeStamp = result.Data.lastTimestamp;
                        // updateSystemParameter looks the row up by the enum member's name and
                        // stores the timestamp string in StringValue.
                        updateSystemParameter(SystemParameter.SyncStkXilnexLastSkuDate.ToString(), result.Data.lastTimestamp);

                        // Asks for the next page, starting at the timestamp just saved. The loop
                        // only ends on an empty Items list or a failed call.
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    // A failed call leaves the checkpoint where the last finished page put it, so
                    // the next run starts again from that page.
                    resp.Success = false;
                    resp.Message = response.ResponseStatus.ToString();
                    Logger.Log(compId, "StkXilnexApiAccess", resp.Message);
                    break;
                }
            }
            return resp;
        }

        /// <summary>
        /// Upserts one item by its code. A deleted item is only marked inactive and never removed.
        /// Exceptions are caught here, so one bad item does not stop the page loop.
        /// </summary>
        private static async Task UpdateSKU(bool IsDeleted, int id, string ItemMasterCode, string ItemMasterDesc, string ItemGroupCode, string ItemBrandCode, string ItemColorCode, string ItemSizeCode, int userId, int compId, LogHelper logger)
        {
            try
            {
                // Each item uses its own context. The four lookup helpers open their own contexts
                // too, so each helper commits its row before the item row is saved here.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // The item is matched by exact code alone. compId plays no part in this
                    // lookup, so an item with the same code in any company is treated as this one.
                    var exist = db.a_item_master.FirstOrDefault(s => s.Code == ItemMasterCode);
                    // The first printing template found, if any, is attached only to newly created
                    // items. Existing items keep the template they already have.
                    var printer = db.a_printing_template.FirstOrDefault();

                    // Group and brand rows are created on demand. Size and colour return 0 when
                    // their code is empty.
                    var ItemGroupId = await GetItemGroupId(compId, userId, ItemGroupCode, logger);
                    var ItemBrandId = await GetItemBrandId(compId, userId, ItemBrandCode, logger);
                    var ItemSizeId = await GetItemSizeId(compId, userId, ItemSizeCode, logger);
                    var ItemColorId = await GetItemColorId(compId, userId, ItemColorCode, logger);

                    if (exist == null)
                    {
                        // IntegrationKey stores the platform's item id. Group and brand are always
                        // set because the caller only passes items whose category and brand are
                        // non-empty.
                        var newRec = new a_item_master()
                        {
                            Code = ItemMasterCode,
                            Description = ItemMasterDesc,
                            PrintingTemplateId = printer == null ? default(int?) : printer.PrintingTemplateId,
                            ItemGroupId = ItemGroupId,
                            ItemBrandId = ItemBrandId,
                            ItemSizeId = ItemSizeId == 0 ? default(int?) : ItemSizeId,
                            ItemColorId = ItemColorId == 0 ? default(int?) : ItemColorId,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            IntegrationKey = id
                        };

                        db.a_item_master.Add(newRec);
                        // Saving here assigns the new item's key, which UpdateUOM then finds by
                        // code.
                        await db.SaveChangesAsync();

                        logger.Log(compId, "StkXilnexApiAccess", "Sku[" + newRec.Code + "] successfully created!");
                    }
                    else
                    {
                        // A deleted item keeps its other fields unchanged. Only IsActive is turned
                        // off.
                        if (IsDeleted)
                        {
                            exist.IsActive = false;
                            logger.Log(compId, "StkXilnexApiAccess", "Sku[" + exist.Code + "] successfully deleted!");
                        }
                        else
                        {
                            // The incoming values replace description, group, brand, size and
                            // colour. IntegrationKey and the printing template stay as they were.
                            exist.Description = ItemMasterDesc;
                            exist.ItemGroupId = ItemGroupId;
                            exist.ItemBrandId = ItemBrandId;
                            exist.ItemSizeId = ItemSizeId == 0 ? default(int?) : ItemSizeId;
                            exist.ItemColorId = ItemColorId == 0 ? default(int?) : ItemColorId;
                            exist.UpdatedBy = userId;
                            exist.UpdatedDate = DateTime.Now;

                            logger.Log(compId, "StkXilnexApiAccess", "Sku[" + exist.Code + "] successfully updated!");
                        }

                        // Setting the state to Modified makes Entity Framework write every column
                        // of the row, not only the ones changed above.
                        db.Entry(exist).State = EntityState.Modified;
                        await db.SaveChangesAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception text is only kept in a local variable. If creating the item
                // failed, the UpdateUOM call that follows finds no item row and does nothing.
                var a = ex.Message;
            }
        }

        /// <summary>
        /// Adds a unit to an item, or refreshes its dimensions. Units are matched per item by code.
        /// An unknown item code does nothing.
        /// </summary>
        private static async Task UpdateUOM(string ItemMasterCode, string ItemUomCode, decimal Height, decimal Length, decimal Width, int userId, int compId, LogHelper logger)
        {
            // UpdateUOM has its own context, separate from UpdateSKU's, so it only sees the item
            // once UpdateSKU has saved it.
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // This matches by exact code, the same way UpdateSKU stores it, so any difference
                // in case leaves the unit unmatched.
                var existSku = db.a_item_master.FirstOrDefault(s => s.Code == ItemMasterCode);

                if (existSku != null)
                {
                    // Unit codes are unique per item, not across items. The same code on two items
                    // gives two separate unit rows.
                    var existUom = db.a_item_uom.FirstOrDefault(s => s.ItemMasterId == existSku.ItemMasterId && s.Code == ItemUomCode);

                    if (existUom == null)
                    {
                        // The first unit created for an item becomes its base unit, and later ones
                        // are added as non-base. Every unit is created with Multiplier 1.
                        var anyUom = db.a_item_uom.FirstOrDefault(s => s.ItemMasterId == existSku.ItemMasterId && s.IsBase == true);

                        // The unit's description is set to its code, and the incoming dimensions
                        // are stored as they are.
                        var newRec = new a_item_uom()
                        {
                            Multiplier = 1,
                            ItemMasterId = existSku.ItemMasterId,
                            CompanyId = compId,
                            Code = ItemUomCode,
                            Description = ItemUomCode,
                            IsBase = anyUom == null ? true : false,
                            Height = Height,
                            Length = Length,
                            Width = Width,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };

                        // Saving each unit at once means the base-unit check sees it when the next
                        // unit of the same item arrives.
                        db.a_item_uom.Add(newRec);
                        await db.SaveChangesAsync();

                        logger.Log(compId, "StkXilnexApiAccess", "Uom[" + newRec.Code + "] successfully created!");
                    }
                    else
                    {
                        // Only the three dimensions and the update stamp change. IsBase,
                        // Multiplier and IsActive of an existing unit are left alone.
                        existUom.Height = Height;
                        existUom.Length = Length;
                        existUom.Width = Width;

                        existUom.UpdatedBy = userId;
                        existUom.UpdatedDate = DateTime.Now;

                        // Marked Modified as a whole, so every column of the unit row is written.
                        db.Entry(existUom).State = EntityState.Modified;
                        await db.SaveChangesAsync();

                        logger.Log(compId, "StkXilnexApiAccess", "Uom[" + existUom.Code + "] successfully updated!");
                    }
                }
            }
        }
        #endregion

        #region ### receive order ###
        /// <summary>
        /// Imports purchase orders as receiving orders. The first pass retries header-only orders
        /// saved earlier after a line error. The second pass pages new and changed orders from the
        /// stored PO timestamp.
        /// </summary>
        public static async Task<JsonResponse> CreateReceivingOrder(string startTimeStamp, int limit, int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
        {
            // Returned as is. It holds the outcome of the last page that had orders, or of the
            // failed call that ended paging.
            var resp = new JsonResponse();
            var result = new ApiResponse<JsonStkGetPurchaseOrder>();
            // Collects header-only receivings whose lines now all resolve. The list is never
            // cleared, and it is merged inside the page loop only on pages that carry orders, so
            // it is merged again on each of them.
            var dapperExistReceiving = new List<a_receiving>();
            // New receivings get this prefix followed by the platform's order id. For example,
            // prefix "PO" and id 1234 give ReceivingRefNo "PO1234".
            var receivingPrefix = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.DocNoPurchaseOrderPrefix);

            // Copies each generated ReceivingId onto its detail rows after the header insert or
            // merge. ThenBulkMerge then writes the details with the right parent key. The
            // navigation is ignored so it is not mapped as a column.
            DapperPlusManager.Entity<a_receiving>().Table("a_receiving").Identity(x => x.ReceivingId).Ignore(x => x.a_receiving_detail).AfterAction((ActionType, x) => {
                // Only inserts and merges copy the key. Other action kinds leave the detail rows
                // as they are.
                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                {
                    // ToList takes a copy of the collection before the ForEach, so the collection
                    // itself is only read here.
                    x.a_receiving_detail.ToList().ForEach(s => {
                        s.ReceivingId = x.ReceivingId;
                    });
                }
            });

            // One context serves both the retry pass and every page, so entities loaded here stay
            // tracked until the method returns.
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                #region ### update or delete order ###
                // Inactive, uncancelled receivings with no details are the header-only rows saved
                // when an order's lines failed. Each one is fetched again by IntegrationKey, and
                // details are added once all lines resolve.
                var pendingReceivings = db.a_receiving.Where(x => x.IsActive == false && x.a_receiving_detail.Any() == false && x.IsCancelled == false).ToList();
                // When nothing is pending, the method goes straight to paging new orders.
                if (pendingReceivings.Any())
                {
                    foreach (var receiving in pendingReceivings)
                    {
                        // IntegrationKey holds the platform order id that was stored when the
                        // header was first created.
                        restRequest = new RestRequest(String.Format("{0}{1}/{2}?format=json", BaseUrI, GetPOByIdEndPoint, receiving.IntegrationKey), Method.Get);
                        response = restClient.Execute(restRequest);
                        // A failed fetch leaves the receiving header-only without a log entry, so
                        // the next run tries it again.
                        if (response.IsSuccessful)
                        {
                            var content = response.Content;
                            // For this single-order endpoint, the envelope's purchaseOrder holds
                            // the order. The list endpoint fills purchaseOrders instead.
                            result = JsonConvert.DeserializeObject<ApiResponse<JsonStkGetPurchaseOrder>>(content);

                            // Resolved lines are numbered from 1 in source order. A merged
                            // duplicate takes no number.
                            var lineNo = 1;
                            var error = 0;
                            var dapperReceivingDetail = new List<a_receiving_detail>();

                            // If the response has no purchaseOrder, the receiving stays
                            // header-only and is tried again on a later run.
                            if (result.Data.purchaseOrder != null)
                            {
                                foreach (var sku in result.Data.purchaseOrder.PoItems)
                                {
                                    // Item and unit codes are matched without regard to case. The
                                    // first unresolved line stops the order and leaves it
                                    // header-only.
                                    var ItemMaster = db.a_item_master.FirstOrDefault(x => x.Code.Equals(sku.ItemCode, StringComparison.OrdinalIgnoreCase));
                                    if (ItemMaster == null)
                                    {
                                        Logger.Log(compId, "StkXilnexApiAccess", "Purchase order : [" + receiving.ReceivingRefNo + "] - Sku : [" + sku.ItemCode + "] not found!");
                                        error++;
                                        break;
                                    }

                                    // The unit is looked up by code alone, not by the matched
                                    // item, so the first unit with that code on any item is used.
                                    var ItemUom = db.a_item_uom.FirstOrDefault(x => x.Code.Equals(sku.PurchaseUOM, StringComparison.OrdinalIgnoreCase));
                                    if (ItemUom == null)
                                    {
                                        Logger.Log(compId, "StkXilnexApiAccess", "Purchase order : [" + receiving.ReceivingRefNo + "] - Uom : [" + sku.PurchaseUOM + "] not found!");
                                        error++;
                                        break;
                                    }

                                    // Repeated item and unit pairs in the source are merged, and
                                    // the first occurrence's quantity wins.
                                    if (dapperReceivingDetail.FirstOrDefault(x => x.ItemMasterId == ItemMaster.ItemMasterId && x.ItemUomId == ItemUom.ItemUomId) == null)
                                    {
                                        // The receiving already has a key, so ReceivingId is set
                                        // directly and needs no copy from AfterAction.
                                        var receivingDetail = new a_receiving_detail()
                                        {
                                            ReceivingId = receiving.ReceivingId,
                                            ItemMasterId = ItemMaster.ItemMasterId,
                                            ItemUomId = ItemUom.ItemUomId,
                                            Qty = sku.EnterQuantity,
                                            LineNo = lineNo++,
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now
                                        };

                                        dapperReceivingDetail.Add(receivingDetail);
                                    }
                                }
                            }

                            // Only fully resolved orders are queued. They are merged together with
                            // the new pages.
                            if (error <= 0 && result.Data.purchaseOrder != null)
                            {
                                foreach (var detail in dapperReceivingDetail)
                                {
                                    // Adding the lines to the tracked navigation is what lets
                                    // ThenBulkMerge find them through the header.
                                    receiving.a_receiving_detail.Add(detail);
                                }

                                // The header is queued with its flags unchanged. Only the new
                                // lines are added to it.
                                dapperExistReceiving.Add(receiving);
                            }
                        }
                    }
                }
                #endregion

                #region ### add new order ###
                // Each page is processed, bulk-merged and checkpointed before the next one is
                // requested.
                while (true)
                {
                    // These values appear only in the debug log written after a page has been
                    // handled.
                    var requestType = "Incoming";
                    var requestBy = "Xilnex";
                    var requestMessage = new Object();

                    // Rebuilt on every page, so each bulk merge writes only the headers built or
                    // changed on this page.
                    var dapperReceiving = new List<a_receiving>();
                    if (string.IsNullOrEmpty(startTimeStamp))
                    {
                        // The stored PO checkpoint is read only while startTimeStamp is empty.
                        // Later pages reuse the lastTimestamp of the page before.
                        startTimeStamp = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.SyncStkXilnexLastPoDate);

                        if (!string.IsNullOrEmpty(startTimeStamp))
                        {
                            // limit is passed to the platform as the number of orders per page.
                            // The checkpoint text is inserted as stored.
                            restRequest = new RestRequest(String.Format("{0}{1}?format=json&limit={2}&starttimestamp={3}", BaseUrI, GetPOEndPoint, limit, startTimeStamp), Method.Get);
                        }
                        else
                        {
                            // With no caller timestamp and no checkpoint, paging starts from the
                            // platform's first order.
                            restRequest = new RestRequest(String.Format("{0}{1}?format=json&limit={2}", BaseUrI, GetPOEndPoint, limit), Method.Get);
                        }
                    }
                    else
                    {
                        // Used for a caller-supplied timestamp on the first pass, and for the
                        // previous page's lastTimestamp on every later pass.
                        restRequest = new RestRequest(String.Format("{0}{1}?format=json&limit={2}&starttimestamp={3}", BaseUrI, GetPOEndPoint, limit, startTimeStamp), Method.Get);
                    }

                    // A synchronous call that replaces the shared response field.
                    response = restClient.Execute(restRequest);

                    if (response.IsSuccessful)
                    {
                        var content = response.Content;
                        // The list endpoint fills purchaseOrders. The empty-page check below reads
                        // it directly.
                        result = JsonConvert.DeserializeObject<ApiResponse<JsonStkGetPurchaseOrder>>(content);

                        #region ### stk call ###
                        // Captured only for the debug log. It holds the deserialised page and the
                        // request's query and header parameters.
                        requestMessage = new
                        {
                            ClientIP = Logger.ClientIP?.ToString(),
                            Method = restRequest.Method,
                            URL = restRequest.Resource,
                            Parameter = String.Join(",", restRequest.Parameters.Where(s => s.Type == ParameterType.QueryString).Select(s => string.Format("{0}={1}", s.Name, s.Value)).DefaultIfEmpty().Aggregate((current, next) => current + "&" + next)),
                            Header = restRequest.Parameters.Where(s => s.Type == ParameterType.HttpHeader).ToDictionary(s => s.Name, s => s.Value?.ToString()),
                            Response = result
                        };
                        #endregion

                        // An empty page ends paging. Non-empty pages always advance the
                        // checkpoint, even when some orders were skipped.
                        if (result.Data.purchaseOrders.Any())
                        {
                            // Both ids are reassigned for each new order before they are used, so
                            // a value from an earlier order never carries over.
                            int warehouseId = 0;
                            var vendorId = 0;

                            foreach (var item in result.Data.purchaseOrders)
                            {
                                var error = 0;
                                var lineNo = 1;
                                var dapperReceivingDetail = new List<a_receiving_detail>();
                                // The order is matched on IntegrationKey across all receivings,
                                // and the first match is used.
                                var existReceiving = db.a_receiving.FirstOrDefault(x => x.IntegrationKey == item.Id);

                                // Existing orders are updated in place. Every check below that
                                // fails skips just this order and moves on to the next one.
                                if (existReceiving != null)
                                {
                                    // An existing order receives no changes if the update carries
                                    // no lines.
                                    if (!item.PoItems.Any())
                                    {
                                        Logger.Log(compId, "StkXilnexApiAccess", "Error! Purchase order : [" + existReceiving.ReceivingRefNo + "] Order item list cannot be empty!");
                                        continue;
                                    }

                                    // Header-only rows are left to the retry pass above, so they
                                    // are not touched here.
                                    if (existReceiving.IsActive == false && existReceiving.a_receiving_detail.Any() == false)
                                    {
                                        continue;
                                    }

                                    // Received orders are frozen against further changes from the
                                    // source.
                                    if (existReceiving.IsReceived)
                                    {
                                        Logger.Log(compId, "StkXilnexApiAccess", "Error! Purchase order : [" + existReceiving.ReceivingRefNo + "] Order has been received, unable to edit!");
                                        continue;
                                    }

                                    // For an existing order, a repeated item and unit pair rejects
                                    // the whole update instead of being merged.
                                    var checkDuplicateSKu = item.PoItems.GroupBy(s => new
                                    {
                                        s.ItemCode,
                                        s.PurchaseUOM
                                    }).Where(g => g.Count() > 1).Select(s => s.Key).ToList();

                                    // Each duplicated pair is logged once by its item code, and
                                    // the order is then skipped without any of its lines being
                                    // touched.
                                    if (checkDuplicateSKu.Any())
                                    {
                                        foreach (var sku in checkDuplicateSKu.Select(s => s.ItemCode).ToList())
                                        {
                                            Logger.Log(compId, "StkXilnexApiAccess", "Error! Purchase order : [" + existReceiving.ReceivingRefNo + "] - Duplicated SKU[" + sku + "] found!");
                                        }
                                        continue;
                                    }

                                    // Lines are matched and renumbered in the order they arrive.
                                    // The first unresolved item or unit stops this order.
                                    foreach (var sku in item.PoItems)
                                    {
                                        // The item is matched without regard to case, unlike the
                                        // exact match that UpdateSKU uses when it creates items.
                                        var ItemMaster = db.a_item_master.FirstOrDefault(x => x.Code.Equals(sku.ItemCode, StringComparison.OrdinalIgnoreCase));
                                        if (ItemMaster == null)
                                        {
                                            Logger.Log(compId, "StkXilnexApiAccess", "Error! Purchase order : [" + existReceiving.ReceivingRefNo + "] - Sku : [" + sku.ItemCode + "] not found!");
                                            error++;
                                            break;
                                        }

                                        // The unit is found by code alone, across all items, in
                                        // the same way as in the retry pass.
                                        var ItemUom = db.a_item_uom.FirstOrDefault(x => x.Code.Equals(sku.PurchaseUOM, StringComparison.OrdinalIgnoreCase));
                                        if (ItemUom == null)
                                        {
                                            Logger.Log(compId, "StkXilnexApiAccess", "Error! Purchase order : [" + existReceiving.ReceivingRefNo + "] - Uom : [" + sku.PurchaseUOM + "] not found!");
                                            error++;
                                            break;
                                        }

                                        // Only active lines are updated in place. Line numbers
                                        // follow the order of the incoming items.
                                        var detail = existReceiving.a_receiving_detail.FirstOrDefault(s => s.ItemMasterId == ItemMaster.ItemMasterId && s.ItemUomId == ItemUom.ItemUomId && s.IsActive == true);
                                        // Only an active line with the same item and unit is
                                        // updated in place. An inactive line with that pair does
                                        // not count, so a new line is built instead.
                                        if (detail != null)
                                        {
                                            // The quantity is replaced by the incoming value, not
                                            // added to it.
                                            detail.Qty = sku.EnterQuantity;

                                            detail.LineNo = lineNo++;
                                            detail.UpdatedDate = DateTime.Now;
                                            detail.UpdatedBy = userId;

                                            Logger.Log(compId, "StkXilnexCreate", "Receiving detail : [" + existReceiving.ReceivingRefNo + "] - Sku : [" + detail.a_item_master.Code + "] successfully updated!");
                                        }
                                        else
                                        {
                                            // A pair already built as a new line for this order is
                                            // not created a second time.
                                            var checkLastCreateSKu = dapperReceivingDetail.FirstOrDefault(x => x.ItemMasterId == ItemMaster.ItemMasterId && x.ItemUomId == ItemUom.ItemUomId);
                                            if (checkLastCreateSKu == null)
                                            {
                                                // New lines keep the platform's line id in
                                                // IntegrationKey. Lines updated in place keep
                                                // whatever key they had.
                                                detail = new a_receiving_detail()
                                                {
                                                    ReceivingId = existReceiving.ReceivingId,
                                                    ItemMasterId = ItemMaster.ItemMasterId,
                                                    ItemUomId = ItemUom.ItemUomId,
                                                    Qty = sku.EnterQuantity,
                                                    LineNo = lineNo++,
                                                    IsActive = true,
                                                    CreatedBy = userId,
                                                    CreatedDate = DateTime.Now,
                                                    IntegrationKey = sku.Id
                                                };
                                            }

                                            Logger.Log(compId, "StkXilnexCreate", "Receiving order : [" + existReceiving.ReceivingRefNo + "] - Sku : [" + detail.a_item_master.Code + "] successfully created!");
                                        }

                                        // Both updated and new lines are collected here, and are
                                        // added to the order's detail collection later, once no
                                        // error has been found.
                                        dapperReceivingDetail.Add(detail);
                                    }

                                    // Lines missing from the incoming order are deactivated with
                                    // their quantity set to 0. A line that has already received
                                    // stock stops the order with an error instead.
                                    foreach (var detail in existReceiving.a_receiving_detail)
                                    {
                                        // A stored line counts as still present when some incoming
                                        // line has the same item code and unit code, ignoring
                                        // case.
                                        if (item.PoItems.FirstOrDefault(x => x.ItemCode.Equals(detail.a_item_master.Code, StringComparison.OrdinalIgnoreCase) && x.PurchaseUOM.Equals(detail.a_item_uom.Code, StringComparison.OrdinalIgnoreCase)) == null)
                                        {
                                            // Stock already received against a line blocks its
                                            // removal. Counting this as an error keeps the order
                                            // out of the merge.
                                            if (detail.ReceivedQty > 0)
                                            {
                                                Logger.Log(compId, "StkXilnexApiAccess", "Error! Purchase order : [" + existReceiving.ReceivingRefNo + "] - Sku : " + detail.a_item_master.Code + " has been received, unable to remove!");
                                                error++;
                                                break;
                                            }

                                            // The line is kept but set inactive with a quantity of
                                            // 0, so its received history and line number stay in
                                            // the table.
                                            detail.IsActive = false;
                                            detail.Qty = 0;
                                            detail.DeactivatedBy = userId;
                                            detail.DeactivatedDate = DateTime.Now;
                                            Logger.Log(compId, "StkXilnexCreate", "Receiving order : [" + existReceiving.ReceivingRefNo + "] - Sku : [" + detail.a_item_master.Code + "] has been deactivated!");
                                        }
                                    }
                                }

                                // An existing order is queued only if no line failed. Otherwise
                                // all edits to it are left out of the merge.
                                if (existReceiving != null && error <= 0) {
                                    // The new lines join the tracked collection, so ThenBulkMerge
                                    // writes them together with the updated ones.
                                    foreach (var detail in dapperReceivingDetail)
                                    {
                                        existReceiving.a_receiving_detail.Add(detail);
                                    }

                                    // Queued together with the page's new headers, and written in
                                    // the same bulk merge.
                                    dapperReceiving.Add(existReceiving);
                                }

                                if (existReceiving == null)
                                {
                                    // Starts as an empty instance. It is replaced by a filled
                                    // header below, unless this page has already queued the same
                                    // Id.
                                    var receivingOrder = new a_receiving();

                                    // A new order needs an outlet, a vendor and a positive Id.
                                    // Without any of these it is skipped, and no header is
                                    // created.
                                    if (string.IsNullOrEmpty(item.SubmitterOutlet))
                                    {
                                        // Nothing is saved for this order, and no vendor or
                                        // warehouse is created.
                                        Logger.Log(compId, "StkXilnexApiAccess", "Error! Purchase order : [" + item.ReferencePONo + "] - Warehouse field cannot be empty!");
                                        continue;
                                    }

                                    if (string.IsNullOrEmpty(item.VendorCode))
                                    {
                                        Logger.Log(compId, "StkXilnexApiAccess", "Error! Purchase order : [" + item.ReferencePONo + "] - Vendor field cannot be empty!");
                                        continue;
                                    }

                                    // The Id becomes IntegrationKey, so a missing id (0 or less)
                                    // would leave no way to match the order later.
                                    if (item.Id <= 0)
                                    {
                                        Logger.Log(compId, "StkXilnexApiAccess", "Error! Purchase order : [" + item.ReferencePONo + "] - Integration key field cannot be empty!");
                                        continue;
                                    }

                                    // An unknown outlet or vendor code is created on the spot. A
                                    // new warehouse also gets its zone and three staging bins.
                                    if (!db.a_warehouse.Any(x => x.Code.Equals(item.SubmitterOutlet, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        // GetWarehouseId saves through this same context, so the
                                        // new warehouse is found by code for later orders on the
                                        // page.
                                        warehouseId = await GetWarehouseId(compId, userId, item.SubmitterOutlet, Logger, db);
                                    }
                                    else
                                    {
                                        // The code is matched without regard to case. The first
                                        // match supplies the id.
                                        warehouseId = db.a_warehouse.FirstOrDefault(x => x.Code.Equals(item.SubmitterOutlet, StringComparison.OrdinalIgnoreCase)).WarehouseId;
                                    }

                                    if (!db.a_vendor.Any(x => x.Code.Equals(item.VendorCode, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        // GetVendorId inserts the vendor at once through this
                                        // context and returns its new key.
                                        vendorId = await GetVendorId(userId, compId, item.VendorCode, Logger, db);
                                    }
                                    else
                                    {
                                        // An existing vendor is matched by code without regard to
                                        // case, and the first match is used.
                                        vendorId = db.a_vendor.FirstOrDefault(x => x.Code.Equals(item.VendorCode, StringComparison.OrdinalIgnoreCase)).VendorId;
                                    }

                                    // A header is built only if this page has not already queued
                                    // the same Id.
                                    if (dapperReceiving.FirstOrDefault(x => x.IntegrationKey == item.Id) == null)
                                    {
                                        // DocType is set to "Pairing" on every receiving created
                                        // here. ReceivingRefNo combines the PO prefix with the
                                        // platform id.
                                        receivingOrder = new a_receiving
                                        {
                                            CompanyId = compId,
                                            WarehouseId = warehouseId,
                                            VendorId = vendorId,
                                            DocType = "Pairing",
                                            ReceivingRefNo = receivingPrefix + item.Id,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now,
                                            CreatedBy = userId,
                                            Remark = item.Remarks,
                                            IntegrationKey = item.Id
                                        };
                                    }

                                    // The same rules as the retry pass apply: case-insensitive
                                    // lookups, stop at the first unresolved line, and merge
                                    // repeated pairs.
                                    foreach (var sku in item.PoItems)
                                    {
                                        var ItemMaster = db.a_item_master.FirstOrDefault(x => x.Code.Equals(sku.ItemCode, StringComparison.OrdinalIgnoreCase));
                                        if (ItemMaster == null)
                                        {
                                            Logger.Log(compId, "StkXilnexApiAccess", "Purchase order : [" + item.ReferencePONo + "] - Sku : [" + sku.ItemCode + "] not found!");
                                            error++;
                                            break;
                                        }

                                        var ItemUom = db.a_item_uom.FirstOrDefault(x => x.Code.Equals(sku.PurchaseUOM, StringComparison.OrdinalIgnoreCase));
                                        if (ItemUom == null)
                                        {
                                            Logger.Log(compId, "StkXilnexApiAccess", "Purchase order : [" + item.ReferencePONo + "] - Uom : [" + sku.PurchaseUOM + "] not found!");
                                            error++;
                                            break;
                                        }

                                        if (dapperReceivingDetail.FirstOrDefault(x => x.ItemMasterId == ItemMaster.ItemMasterId && x.ItemUomId == ItemUom.ItemUomId) == null)
                                        {
                                            // For a new header, ReceivingId is still 0 here. The
                                            // AfterAction mapping fills it in once the header has
                                            // been inserted.
                                            var newReceivingDetail = new a_receiving_detail()
                                            {
                                                ReceivingId = receivingOrder.ReceivingId,
                                                ItemMasterId = ItemMaster.ItemMasterId,
                                                ItemUomId = ItemUom.ItemUomId,
                                                Qty = sku.EnterQuantity,
                                                LineNo = lineNo++,
                                                IsActive = true,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now
                                            };

                                            // The first occurrence of an item and unit pair sets
                                            // its quantity. Later repeats of the pair are dropped.
                                            dapperReceivingDetail.Add(newReceivingDetail);
                                        }
                                    }

                                    if (error <= 0)
                                    {
                                        // An order whose item list is empty passes this check and
                                        // is queued with no lines, still active.
                                        if (dapperReceivingDetail.Any())
                                        {
                                            foreach (var detail in dapperReceivingDetail)
                                            {
                                                receivingOrder.a_receiving_detail.Add(detail);
                                            }
                                        }

                                        // This is logged even when the order has no lines.
                                        Logger.Log(compId, "StkXilnexCreate", "Receiving order : [" + receivingOrder.ReceivingRefNo + "] successfully created!");
                                    }
                                    else
                                    {
                                        receivingOrder.IsActive = false; //this will cause receiving order still exist in dbase even there is no receiving detail added
                                        // An inactive header with no lines is exactly what the
                                        // retry pass looks for on the next run.
                                        Logger.Log(compId, "StkXilnexCreate", "Receiving order : [" + receivingOrder.ReceivingRefNo + "] successfully created without receiving detail due to integration error!");
                                    }

                                    // The header is queued whether or not its lines resolved. An
                                    // error only changes its IsActive flag.
                                    dapperReceiving.Add(receivingOrder);
                                }
                            }

                            // Orders are written in bulk once per page, after every order on it
                            // has been processed. A separate connection is opened for this,
                            // outside the EF context.
                            using (var dapperDb = new CyrivelDataEntities().Database.Connection)
                            {
                                if (dapperReceiving.Any())
                                {
                                    // Each header is written first. AfterAction then copies its
                                    // key onto its lines, and ThenBulkMerge writes those lines
                                    // through the navigation.
                                    dapperDb.BulkMerge(dapperReceiving).ThenBulkMerge(x => x.a_receiving_detail);
                                }

                                if (dapperExistReceiving.Any())
                                {
                                    // Retried headers are merged after the new ones, on the same
                                    // connection. Their keys already exist, so the copy only
                                    // confirms them.
                                    dapperDb.BulkMerge(dapperExistReceiving).ThenBulkMerge(x => x.a_receiving_detail);
                                }
                            }

                            // The count covers every header queued on this page, including
                            // inactive ones that were saved without lines.
                            Logger.Log(compId, "StkXilnexCreate", string.Format("Purchase order count : {0} successfully integrated!", dapperReceiving.Count()));

                            // The debug log records the request details and the raw page body only
                            // when debug mode is on.
                            if (enableDebugMode)
                                Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", content, true).Information("[Outgoing] Get purchase order from Xilnex");

                            // The page checkpoint is saved only after the bulk merge above has
                            // run.
                            startTimeStamp = result.Data.lastTimestamp;
                            // The enum member's name selects the parameter row. The timestamp
                            // string is written to its StringValue.
                            SystemParameter im = SystemParameter.SyncStkXilnexLastPoDate;
                            updateSystemParameter(im.ToString(), result.Data.lastTimestamp);

                            // Success is set for each merged page, and is kept when an empty page
                            // ends the loop afterwards.
                            resp.Success = true;
                            resp.Message = response.ResponseStatus.ToString();
                            Logger.Log(compId, "StkXilnexApiAccess", resp.Message);

                            // Requests the next page from the checkpoint just saved.
                            continue;
                        }
                        else
                        {
                            // An empty page ends paging without changing resp, and nothing is
                            // merged for that page.
                            break;
                        }
                    }
                    else
                    {
                        // On failure the raw body is only kept for the debug log. It is not
                        // parsed.
                        var content = response.Content;
                        if (enableDebugMode)
                            Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", content, true).Information("[Outgoing] Get purchase order from Xilnex");

                        // A failed call ends paging. Pages already merged keep their saved
                        // checkpoint, and the next run resumes from there.
                        resp.Success = false;
                        resp.Message = response.ResponseStatus.ToString();
                        Logger.Log(compId, "StkXilnexApiAccess", resp.Message);
                        break;
                    }
                }
                #endregion
            }

            return resp;
        }

        /// <summary>
        /// Always inserts a new vendor. Callers check for an existing code first.
        /// </summary>
        private static async Task<int> GetVendorId(int userId, int compId, string vendor, LogHelper logger, CyrivelDataEntities db)
        {
            // The vendor's description is set to its code, and the vendor is created for this
            // company.
            var vd = new a_vendor()
            {
                CompanyId = compId,
                Code = vendor,
                Description = vendor,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now
            };

            db.a_vendor.Add(vd);
            // Saved at once, so VendorId is assigned before it is returned and used by the new
            // header.
            await db.SaveChangesAsync();

            logger.Log(compId, "StkXilnexApiAccess", "vendor[" + vendor + "] successfully created!");

            return vd.VendorId;
        }
        #endregion

        #region ### warehouse ###
        /// <summary>
        /// Reads every outlet in a single call, with no paging, and upserts each one as a warehouse
        /// by code.
        /// </summary>
        public static async Task<JsonResponse> CreateLocationMaster(int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
        {
            var result = new ApiResponse<OutletData>();
            var resp = new JsonResponse();

            // A single GET with no paging or timestamp, so every outlet is returned and upserted
            // on every call.
            restRequest = new RestRequest(BaseUrI + GetWarehouseEndPoint + "?format=json", Method.Get);

            // A synchronous call that replaces the shared request and response fields.
            response = restClient.Execute(restRequest);
            // These tags label the request in the debug log only.
            var requestType = "Outgoing";
            var requestBy = "Cyrivel";
            var requestMessage = new
            {
                ClientIP = Logger.ClientIP?.ToString(),
                Method = restRequest.Method,
                URL = restRequest.Resource,
                Parameter = String.Join(",", restRequest.Parameters.Where(s => s.Type == ParameterType.QueryString).Select(s => string.Format("{0}={1}", s.Name, s.Value)).DefaultIfEmpty().Aggregate((current, next) => current + "&" + next)),
                Header = restRequest.Parameters.Where(s => s.Type == ParameterType.HttpHeader).ToDictionary(s => s.Name, s => s.Value?.ToString()),
                Response = result
            };

            if (response.IsSuccessful)
            {
                var content = response.Content;

                // The body must carry Data with an outlets list, because the loop below reads it
                // directly.
                result = JsonConvert.DeserializeObject<ApiResponse<OutletData>>(content);

                // Outlets are handled one at a time. Each UpdateWarehouse call opens its own
                // context, so a new warehouse is saved before the next outlet is checked.
                foreach (var warehouse in result.Data.outlets)
                {
                    // The outlet name is used as the warehouse code, and the outlet id is passed
                    // as the second argument. An exception here ends the method, and any outlets
                    // not yet handled are skipped.
                    await UpdateWarehouse(warehouse.name, warehouse.id, userId, compId, Logger);
                }

                if (enableDebugMode)
                    Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", content, true).Information("[Outgoing] Get Warehouse From Xilnex");

                // Success means the list was fetched and every outlet was applied without an
                // exception.
                resp.Success = true;
                resp.Message = response.ResponseStatus.ToString();
                Logger.Log(compId, "StkXilnexApiAccess", resp.Message);
            }
            else
            {
                var content = response.Content;
                if (enableDebugMode)
                    Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", content, true).Information("[Outgoing] Get Warehouse From Xilnex");

                // A failed call changes no warehouse. The message is the name of RestSharp's
                // ResponseStatus.
                resp.Success = false;
                resp.Message = response.ResponseStatus.ToString();
                Logger.Log(compId, "StkXilnexApiAccess", resp.Message);
            }

            return resp;
        }

        /// <summary>
        /// New outlets get a zone, a receiving bin, a picking bin and an issuance bin. Existing
        /// outlets are reactivated, and their description is reset to the code.
        /// </summary>
        private static async Task UpdateWarehouse(string warehouseCode, string id, int userId, int compId, LogHelper logger)
        {
            // A single context covers the warehouse, its zone, the bin type and the bins. Each is
            // saved in turn, so the next row can use the key of the one before.
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // EntityId comes from the calling user, and RegionId from the first region of the
                // company. Both rows must exist.
                var EntityId = db.a_user.FirstOrDefault(s => s.UserId == userId).EntityId;
                // The region is the first one found for the company, so every warehouse created
                // here goes to that region.
                var RegionId = db.a_region.FirstOrDefault(s => s.CompanyId == compId).RegionId;

                // The warehouse is matched by exact code across all warehouses, with no regard to
                // company or region.
                var existWarehouse = db.a_warehouse.FirstOrDefault(s => s.Code == warehouseCode);
                if (existWarehouse == null)
                {
                    // Code and description are both the outlet name, and the warehouse starts
                    // active.
                    var warehouse = new a_warehouse()
                    {
                        EntityId = EntityId,
                        RegionId = RegionId,
                        Code = warehouseCode,
                        Description = warehouseCode,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        ApkVersion = id //<--this is random use :/~
                    };

                    db.a_warehouse.Add(warehouse);
                    // Saved first, so WarehouseId exists before the zone refers to it.
                    await db.SaveChangesAsync();

                    logger.Log(compId, "StkXilnexApiAccess", "Warehouse[" + warehouse.Code + "] successfully created!");

                    // The zone is named after the warehouse. For example, warehouse "W01" gets
                    // zone "W01 zone".
                    var zone = new a_zone()
                    {
                        WarehouseId = warehouse.WarehouseId,

                        Code = warehouse.Code + " zone",
                        Description = warehouse.Code + " zone",
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    db.a_zone.Add(zone);
                    // Saved here, so ZoneId is assigned before the three bins use it.
                    await db.SaveChangesAsync();

                    logger.Log(compId, "StkXilnexApiAccess", "Zone[" + zone.Code + "] successfully created!");

                    // A default bin type is created only when the table is empty. After that,
                    // every bin uses whichever type is found first.
                    var any_bin_type = db.a_bin_type.FirstOrDefault();
                    // The instance is built either way but only added when no bin type exists. The
                    // bins read its key only in that case.
                    a_bin_type bin_type = new a_bin_type();

                    if (any_bin_type == null)
                    {
                        bin_type.Code = "Default bin type";
                        bin_type.Description = "Default bin type";
                        bin_type.IsActive = true;
                        bin_type.CreatedBy = userId;
                        bin_type.CreatedDate = DateTime.Now;

                        db.a_bin_type.Add(bin_type);
                        await db.SaveChangesAsync();

                        logger.Log(compId, "StkXilnexApiAccess", "bin Type[" + bin_type.Code + "] successfully created!");
                    }

                    // The bin starts empty, with capacity tracking off and the SERIAL capacity
                    // method. Of the three staging flags, only receiving is on.
                    var receiving_bin = new a_bin()
                    {
                        ZoneId = zone.ZoneId,
                        BinTypeId = any_bin_type == null ? bin_type.BinTypeId : any_bin_type.BinTypeId,
                        Code = warehouse.Code + " Receiving Bin",
                        Description = warehouse.Code + " Receiving Bin",
                        CurrentQty = 0,
                        CapacityMethod = "SERIAL",
                        OccupiedPercentage = 0,
                        CapacityActivated = false,
                        IsRack = false,
                        IsReceivingStaging = true,
                        IsPickingStaging = false,
                        IsIssuanceStaging= false,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    db.a_bin.Add(receiving_bin);
                    // Each bin is saved on its own, so one that fails leaves the earlier rows
                    // committed.
                    await db.SaveChangesAsync();

                    logger.Log(compId, "StkXilnexApiAccess", "bin[" + receiving_bin.Code + "] successfully created!");

                    // The same settings as the receiving bin, except that only the picking staging
                    // flag is on.
                    var picking_bin = new a_bin()
                    {
                        ZoneId = zone.ZoneId,
                        BinTypeId = any_bin_type == null ? bin_type.BinTypeId : any_bin_type.BinTypeId,
                        Code = warehouse.Code + " Picking Bin",
                        Description = warehouse.Code + " Picking Bin",
                        CurrentQty = 0,
                        CapacityMethod = "SERIAL",
                        OccupiedPercentage = 0,
                        CapacityActivated = false,
                        IsRack = false,
                        IsReceivingStaging = false,
                        IsPickingStaging = true,
                        IsIssuanceStaging = false,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    db.a_bin.Add(picking_bin);
                    await db.SaveChangesAsync();

                    logger.Log(compId, "StkSmartApiAccess", "bin[" + picking_bin.Code + "] successfully created!");

                    // The same settings again, with only the issuance staging flag on. Together
                    // the three bins give each new warehouse one bin per staging role.
                    var issuance_bin = new a_bin()
                    {
                        ZoneId = zone.ZoneId,
                        BinTypeId = any_bin_type == null ? bin_type.BinTypeId : any_bin_type.BinTypeId,
                        Code = warehouse.Code + " Issuance Bin",
                        Description = warehouse.Code + " Issuance Bin",
                        CurrentQty = 0,
                        CapacityMethod = "SERIAL",
                        OccupiedPercentage = 0,
                        CapacityActivated = false,
                        IsRack = false,
                        IsReceivingStaging = false,
                        IsPickingStaging = false,
                        IsIssuanceStaging = true,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    db.a_bin.Add(issuance_bin);
                    await db.SaveChangesAsync();

                    logger.Log(compId, "StkXilnexApiAccess", "bin[" + issuance_bin.Code + "] successfully created!");
                }
                else
                {
                    // An existing warehouse gets its description reset to the incoming name and is
                    // made active again. Its zones and bins are left alone.
                    existWarehouse.Description = warehouseCode;

                    existWarehouse.IsActive = true;
                    existWarehouse.UpdatedBy = userId;
                    existWarehouse.UpdatedDate = DateTime.Now;

                    // Marked Modified as a whole, so every column of the warehouse row is written.
                    db.Entry(existWarehouse).State = EntityState.Modified;
                    await db.SaveChangesAsync();

                    logger.Log(compId, "StkXilnexApiAccess", "Warehouse[" + existWarehouse.Code + "] successfully updated!");
                }
            }
        }

        /// <summary>
        /// Creates a warehouse with its zone and bins and returns its id. Callers check first that
        /// the code does not exist.
        /// </summary>
        private static async Task<int> GetWarehouseId(int compId, int userId, string code, LogHelper logger, CyrivelDataEntities db)
        {
            // As in UpdateWarehouse, the entity comes from the calling user's row and the region
            // from the company's first region.
            var EntityId = db.a_user.FirstOrDefault(s => s.UserId == userId).EntityId;
            var RegionId = db.a_region.FirstOrDefault(s => s.CompanyId == compId).RegionId;

            // This builds the same warehouse as UpdateWarehouse, but sets no ApkVersion, since no
            // outlet id is available here.
            var warehouse = new a_warehouse()
            {
                EntityId = EntityId,
                RegionId = RegionId,
                Code = code,
                Description = code,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now
            };

            db.a_warehouse.Add(warehouse);
            // Saved through the caller's context. Its key is then available to the zone below and,
            // after return, to the receiving header.
            await db.SaveChangesAsync();

            logger.Log(compId, "StkXilnexApiAccess", "Warehouse[" + warehouse.Code + "] successfully created!");

            var zone = new a_zone()
            {
                WarehouseId = warehouse.WarehouseId,

                Code = warehouse.Code + " zone",
                Description = warehouse.Code + " zone",
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now
            };

            db.a_zone.Add(zone);
            await db.SaveChangesAsync();

            logger.Log(compId, "StkXilnexApiAccess", "Zone[" + zone.Code + "] successfully created!");

            // Uses the same rule as UpdateWarehouse: the first existing bin type, or a new default
            // type when the table is empty.
            var any_bin_type = db.a_bin_type.FirstOrDefault();
            a_bin_type bin_type = new a_bin_type();

            if (any_bin_type == null)
            {
                bin_type.Code = "Default bin type";
                bin_type.Description = "Default bin type";
                bin_type.IsActive = true;
                bin_type.CreatedBy = userId;
                bin_type.CreatedDate = DateTime.Now;

                db.a_bin_type.Add(bin_type);
                await db.SaveChangesAsync();

                logger.Log(compId, "StkXilnexApiAccess", "bin Type[" + bin_type.Code + "] successfully created!");
            }

            // The receiving staging bin, with the same settings UpdateWarehouse gives it.
            var receiving_bin = new a_bin()
            {
                ZoneId = zone.ZoneId,
                BinTypeId = any_bin_type == null ? bin_type.BinTypeId : any_bin_type.BinTypeId,
                Code = warehouse.Code + " Receiving Bin",
                Description = warehouse.Code + " Receiving Bin",
                CurrentQty = 0,
                CapacityMethod = "SERIAL",
                OccupiedPercentage = 0,
                CapacityActivated = false,
                IsRack = false,
                IsReceivingStaging = true,
                IsPickingStaging = false,
                IsIssuanceStaging = false,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now
            };

            db.a_bin.Add(receiving_bin);
            await db.SaveChangesAsync();

            logger.Log(compId, "StkXilnexApiAccess", "bin[" + receiving_bin.Code + "] successfully created!");

            // The picking staging bin for the new zone.
            var picking_bin = new a_bin()
            {
                ZoneId = zone.ZoneId,
                BinTypeId = any_bin_type == null ? bin_type.BinTypeId : any_bin_type.BinTypeId,
                Code = warehouse.Code + " Picking Bin",
                Description = warehouse.Code + " Picking Bin",
                CurrentQty = 0,
                CapacityMethod = "SERIAL",
                OccupiedPercentage = 0,
                CapacityActivated = false,
                IsRack = false,
                IsReceivingStaging = false,
                IsPickingStaging = true,
                IsIssuanceStaging = false,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now
            };

            db.a_bin.Add(picking_bin);
            await db.SaveChangesAsync();

            logger.Log(compId, "StkSmartApiAccess", "bin[" + picking_bin.Code + "] successfully created!");

            // The issuance staging bin for the new zone.
            var issuance_bin = new a_bin()
            {
                ZoneId = zone.ZoneId,
                BinTypeId = any_bin_type == null ? bin_type.BinTypeId : any_bin_type.BinTypeId,
                Code = warehouse.Code + " Issuance Bin",
                Description = warehouse.Code + " Issuance Bin",
                CurrentQty = 0,
                CapacityMethod = "SERIAL",
                OccupiedPercentage = 0,
                CapacityActivated = false,
                IsRack = false,
                IsReceivingStaging = false,
                IsPickingStaging = false,
                IsIssuanceStaging = true,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now
            };

            db.a_bin.Add(issuance_bin);
            await db.SaveChangesAsync();

            logger.Log(compId, "StkXilnexApiAccess", "bin[" + issuance_bin.Code + "] successfully created!");

            // The key was set by the first save above, before the zone and bins were created.
            return warehouse.WarehouseId;
        }
        #endregion

        #region ### Item group, Item brand, Item size, Item Color ###
        /// <summary>
        /// Looks up a group by company and exact code, creating it when missing, and returns its
        /// id.
        /// </summary>
        private static async Task<int> GetItemGroupId(int compId, int userId, string code, LogHelper logger)
        {
            // Uses its own context, so the group is committed before the caller saves the item
            // that refers to it.
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // Groups are unique per company by exact code, so codes that differ only in case
                // give separate groups.
                var exist = db.a_item_group.FirstOrDefault(s => s.CompanyId == compId && s.Code == code);

                if (exist != null)
                {
                    return exist.ItemGroupId;
                }
                else
                {
                    // A new group uses the code as its description.
                    var newRec = new a_item_group
                    {
                        CompanyId = compId,
                        Code = code,
                        Description = code,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    db.a_item_group.Add(newRec);
                    await db.SaveChangesAsync();

                    logger.Log(compId, "StkXilnexApiAccess", "ItemGroup[" + newRec.Code + "] successfully created!");

                    // The key comes from the save above.
                    return newRec.ItemGroupId;
                }
            }
        }

        /// <summary>
        /// Looks up a brand by company and exact code, creating it with the code as description
        /// when missing, and returns its id. It applies no empty-code check, so an empty code would
        /// be looked up and created like any other.
        /// </summary>
        private static async Task<int> GetItemBrandId(int compId, int userId, string code, LogHelper logger)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // Matched by company and exact code, in the same way as groups.
                var exist = db.a_item_brand.FirstOrDefault(s => s.CompanyId == compId && s.Code == code);

                if (exist != null)
                {
                    return exist.ItemBrandId;
                }
                else
                {
                    // A new brand uses the code as its description and starts active.
                    var newRec = new a_item_brand()
                    {
                        CompanyId = compId,
                        Code = code,
                        Description = code,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    db.a_item_brand.Add(newRec);
                    await db.SaveChangesAsync();

                    logger.Log(compId, "StkXilnexApiAccess", "ItemBrand[" + newRec.Code + "] successfully created!");

                    return newRec.ItemBrandId;
                }
            }
        }

        /// <summary>
        /// Looks up a size by company and exact code, creating it when missing, and returns its id.
        /// An empty or null code returns 0 after the context is opened but before any query runs.
        /// </summary>
        private static async Task<int> GetItemSizeId(int compId, int userId, string code, LogHelper logger)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // An empty code returns 0, which callers store as a null size.
                if (string.IsNullOrEmpty(code))
                {
                    return 0;
                }


                // Only reached with a non-empty code. The match is exact and per company.
                var exist = db.a_item_size.FirstOrDefault(s => s.CompanyId == compId && s.Code == code);

                if (exist != null)
                {
                    return exist.ItemSizeId;
                }
                else
                {
                    // A new size uses the code as its description and starts active.
                    var newRec = new a_item_size()
                    {
                        CompanyId = compId,
                        Code = code,
                        Description = code,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    db.a_item_size.Add(newRec);
                    await db.SaveChangesAsync();

                    logger.Log(compId, "StkXilnexApiAccess", "ItemSize[" + newRec.Code + "] successfully created!");

                    return newRec.ItemSizeId;
                }
            }
        }

        /// <summary>
        /// Looks up a colour by company and exact code, creating it when missing, and returns its
        /// id. An empty or null code returns 0 without any query.
        /// </summary>
        private static async Task<int> GetItemColorId(int compId, int userId, string code, LogHelper logger)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // An empty code returns 0, which callers store as a null colour.
                if (string.IsNullOrEmpty(code))
                {
                    return 0;
                }

                // Only reached with a non-empty code. The match is exact and per company.
                var exist = db.a_item_color.FirstOrDefault(s => s.CompanyId == compId && s.Code == code);

                if (exist != null)
                {
                    return exist.ItemColorId;
                }
                else
                {
                    // A new colour uses the code as its description and starts active.
                    var newRec = new a_item_color()
                    {
                        CompanyId = compId,
                        Code = code,
                        Description = code,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    db.a_item_color.Add(newRec);
                    await db.SaveChangesAsync();

                    logger.Log(compId, "StkXilnexApiAccess", "ItemColor[" + newRec.Code + "] successfully created!");

                    return newRec.ItemColorId;
                }
            }
        }
        #endregion

        /// <summary>
        /// Applies transfer notes to existing reservation orders matched by IntegrationKey. Notes
        /// with no matching order are ignored. Only the first page is handled, and the TN
        /// checkpoint is not advanced here.
        /// </summary>
        public static async Task<JsonResponse> CreateOrder(string startTimeStamp, int limit, int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
        {
            // Returned as is. It records the single page call that the loop makes.
            var resp = new JsonResponse();
            var result = new ApiResponse<TransferNoteData>();

            // Mappings that copy the generated OrderId onto order details and pickings, and
            // PickingId onto picking details, after an insert or merge.
            DapperPlusManager.Entity<a_order>().Table("a_order").Identity(x => x.OrderId).Ignore(x => x.a_order_detail).Ignore(x => x.a_picking).AfterAction((ActionType, x) => {
                // Only inserts and merges copy the key, to both the order's details and its
                // pickings.
                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                {
                    x.a_order_detail.ToList().ForEach(s => {
                        s.OrderId = x.OrderId;
                    });

                    x.a_picking.ToList().ForEach(s => {
                        s.OrderId = x.OrderId;
                    });
                }
            });

            // This mapping copies PickingId onto picking details after a picking is inserted or
            // merged. Here the pickings are merged with AlsoBulkMerge, but their details are not.
            DapperPlusManager.Entity<a_picking>().Table("a_picking").Identity(x => x.PickingId).Ignore(x => x.a_picking_detail).AfterAction((ActionType, x) => {
                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                {
                    x.a_picking_detail.ToList().ForEach(s => {
                        s.PickingId = x.PickingId;
                    });
                }
            });

            // One context is used to load and change every order on the page. The bulk merge below
            // writes them through a separate connection.
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // Both branches inside end with break, so the loop body runs once.
                while (true)
                {
                    var requestType = "Incoming";
                    var requestBy = "Xilnex";
                    var requestMessage = new Object();

                    // Collects the orders from this page that passed every check.
                    var dapperOrders = new List<a_order>();

                    if (string.IsNullOrEmpty(startTimeStamp))
                    {
                        // The transfer note checkpoint is only read. Nothing in this method writes
                        // it.
                        startTimeStamp = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.SyncStkXilnexLastTnDate);

                        if (!string.IsNullOrEmpty(startTimeStamp))
                        {
                            restRequest = new RestRequest(String.Format("{0}{1}?format=json&limit={2}&starttimestamp={3}", BaseUrI, GetTransferNoteEndPoint, limit, startTimeStamp), Method.Get);
                        }
                        else
                        {
                            restRequest = new RestRequest(String.Format("{0}{1}?format=json&limit={2}", BaseUrI, GetTransferNoteEndPoint, limit), Method.Get);
                        }
                    }
                    else
                    {
                        restRequest = new RestRequest(String.Format("{0}{1}?format=json&limit={2}&starttimestamp={3}", BaseUrI, GetTransferNoteEndPoint, limit, startTimeStamp), Method.Get);
                    }

                    // A synchronous call that replaces the shared request and response fields.
                    response = restClient.Execute(restRequest);
                    if (response.IsSuccessful)
                    {
                        var content = response.Content;
                        // The body must carry Data with a TransferNotes list, because the check
                        // below reads it directly.
                        result = JsonConvert.DeserializeObject<ApiResponse<TransferNoteData>>(content);

                        #region ### stk call ###
                        requestMessage = new
                        {
                            ClientIP = Logger.ClientIP?.ToString(),
                            Method = restRequest.Method,
                            URL = restRequest.Resource,
                            Parameter = String.Join(",", restRequest.Parameters.Where(s => s.Type == ParameterType.QueryString).Select(s => string.Format("{0}={1}", s.Name, s.Value)).DefaultIfEmpty().Aggregate((current, next) => current + "&" + next)),
                            Header = restRequest.Parameters.Where(s => s.Type == ParameterType.HttpHeader).ToDictionary(s => s.Name, s => s.Value?.ToString()),
                            Response = result
                        };
                        #endregion
                        // With no notes, the merge is skipped but the call still reports success.
                        if (result.Data.TransferNotes.Any())
                        {
                            foreach (var tn in result.Data.TransferNotes)
                            {
                                var error = 0;
                                var lineNo = 1;
                                var dapperOrderDetail = new List<a_order_detail>();

                                // Notes are matched to orders by IntegrationKey, and the first
                                // match is used. Only the branch for an existing order does any
                                // work.
                                var existOrder = db.a_order.FirstOrDefault(x => x.IntegrationKey == tn.Id);

                                if (existOrder != null)
                                {
                                    // An order receives no changes when its note carries no lines.
                                    if (!tn.TransferItems.Any())
                                    {
                                        Logger.Log(compId, "StkXilnexApiAccess", "Error! Purchase order : [" + existOrder.RefNo + "] Order item list cannot be empty!");
                                        continue;
                                    }

                                    // Orders that are inactive, issued, closed or cancelled are
                                    // left unchanged. Header-only inactive orders are skipped
                                    // without a log entry.
                                    if (existOrder.IsActive == false && existOrder.a_order_detail.Any() == false)
                                    {
                                        continue;
                                    }

                                    if (existOrder.IsActive == false)
                                    {
                                        Logger.Log(compId, "StkXilnexApiAccess", "Error! Purchase order : [" + existOrder.RefNo + "] Order has been deactivated, unable to edit!");
                                        continue;
                                    }

                                    if (existOrder.IsIssued)
                                    {
                                        Logger.Log(compId, "StkXilnexApiAccess", "Error! Purchase order : [" + existOrder.RefNo + "] Order has been issued, unable to edit!");
                                        continue;
                                    }

                                    if (existOrder.IsClosed)
                                    {
                                        Logger.Log(compId, "StkXilnexApiAccess", "Error! Purchase order : [" + existOrder.RefNo + "] Order has been closed, unable to edit!");
                                        continue;
                                    }

                                    if (existOrder.IsCancelled)
                                    {
                                        Logger.Log(compId, "StkXilnexApiAccess", "Error! Purchase order : [" + existOrder.RefNo + "] Order has been cancelled, unable to edit!");
                                        continue;
                                    }

                                    // Any line with a quantity of 0 or less rejects the whole
                                    // note.
                                    if (tn.TransferItems.Any(x => x.EnterQuantity <= 0))
                                    {
                                        Logger.Log(compId, "StkXilnexApiAccess", "Error! Reservation order : [" + existOrder.RefNo + "] - Quantity cannot be less or equal to 0!");
                                        continue;
                                    }

                                    // A repeated item and unit pair rejects the whole note. Each
                                    // repeated code is logged once.
                                    var checkDuplicateSKu = tn.TransferItems.GroupBy(s => new
                                    {
                                        s.ItemCode,
                                        s.Uom
                                    }).Where(g => g.Count() > 1).Select(s => s.Key).ToList();

                                    if (checkDuplicateSKu.Any())
                                    {
                                        foreach (var sku in checkDuplicateSKu.Select(s => s.ItemCode).ToList())
                                        {
                                            Logger.Log(compId, "StkXilnexApiAccess", "Error! Reservation order : [" + existOrder.RefNo + "] - Duplicated SKU[" + sku + "] found!");
                                        }
                                        continue;
                                    }

                                    // Lines are handled in note order. The first unresolved item
                                    // or unit stops the note, and the order is left out of the
                                    // merge.
                                    foreach (var od in tn.TransferItems)
                                    {
                                        // The item code is matched without regard to case.
                                        var ItemMaster = db.a_item_master.FirstOrDefault(x => x.Code.Equals(od.ItemCode, StringComparison.OrdinalIgnoreCase));
                                        if (ItemMaster == null)
                                        {
                                            Logger.Log(compId, "StkXilnexApiAccess", "Error! Reservation order : [" + existOrder.RefNo + "] - Sku : [" + od.ItemCode + "] not found!");
                                            error++;
                                            break;
                                        }

                                        // The unit is found by code alone across all items, so the
                                        // first unit with that code is used.
                                        var ItemUom = db.a_item_uom.FirstOrDefault(x => x.Code.Equals(od.Uom, StringComparison.OrdinalIgnoreCase));
                                        if (ItemUom == null)
                                        {
                                            Logger.Log(compId, "StkXilnexApiAccess", "Error! Reservation order : [" + existOrder.RefNo + "] - Uom : [" + od.Uom + "] not found!");
                                            error++;
                                            break;
                                        }

                                        // Only an active line with the same item and unit is
                                        // updated in place.
                                        var existOrderDetail = existOrder.a_order_detail.FirstOrDefault(s => s.ItemMasterId == ItemMaster.ItemMasterId && s.ItemUomId == ItemUom.ItemUomId && s.IsActive == true);
                                        if (existOrderDetail != null)
                                        {
                                            // The reserved quantity is replaced by the incoming
                                            // value, not added to it, and the line is renumbered
                                            // in note order.
                                            existOrderDetail.Qty = od.EnterQuantity;

                                            existOrderDetail.LineNo = lineNo++;
                                            existOrderDetail.UpdatedDate = DateTime.Now;
                                            existOrderDetail.UpdatedBy = userId;

                                            Logger.Log(compId, "StkXilnexCreate", "Receiving detail : [" + existOrder.RefNo + "] - Sku : [" + existOrderDetail.a_item_master.Code + "] successfully updated!");
                                        }
                                        else
                                        {
                                            var checkLastCreateSKu = dapperOrderDetail.FirstOrDefault(x => x.ItemMasterId == ItemMaster.ItemMasterId && x.ItemUomId == ItemUom.ItemUomId);
                                            if (checkLastCreateSKu == null)
                                            {
                                                // A new line keeps the platform's line id in
                                                // IntegrationKey, which the presence check below
                                                // compares.
                                                existOrderDetail = new a_order_detail()
                                                {
                                                    OrderId = existOrder.OrderId,
                                                    ItemMasterId = ItemMaster.ItemMasterId,
                                                    ItemUomId = ItemUom.ItemUomId,
                                                    Qty = od.EnterQuantity,
                                                    IsActive = true,
                                                    CreatedBy = userId,
                                                    CreatedDate = DateTime.Now,
                                                    IntegrationKey = od.Id
                                                };
                                            }

                                            Logger.Log(compId, "StkXilnexCreate", "Receiving order : [" + existOrder.RefNo + "] - Sku : [" + ItemMaster.Code + "] successfully created!");
                                        }

                                        // Both updated and new lines are collected, and are added
                                        // to the order's details only when no error has been
                                        // found.
                                        dapperOrderDetail.Add(existOrderDetail);
                                    }

                                    // Existing lines missing from the note are deactivated here.
                                    // The first issued or picked one stops the order.
                                    foreach (var detail in existOrder.a_order_detail)
                                    {
                                        // A stored line counts as present only if item code, unit
                                        // code and the line's source Id all match. A line whose Id
                                        // changed is therefore deactivated.
                                        if (tn.TransferItems.FirstOrDefault(x => x.ItemCode.Equals(detail.a_item_master.Code, StringComparison.OrdinalIgnoreCase) && x.Uom.Equals(detail.a_item_uom.Code, StringComparison.OrdinalIgnoreCase) && x.Id == detail.IntegrationKey) == null)
                                        {
                                            // Lines that have been issued or picked cannot be
                                            // deactivated, and either case stops the order.
                                            if (detail.IssuedQty > 0)
                                            {
                                                Logger.Log(compId, "StkXilnexApiAccess", "Error! Reservation order : [" + existOrder.RefNo + "] - Order detail Sku : " + detail.a_item_master.Code + " has been issued, unable to deactivate!");
                                                error++;
                                                break;
                                            }

                                            if (detail.PickedQty > 0)
                                            {
                                                Logger.Log(compId, "StkXilnexApiAccess", "Error! Reservation order : [" + existOrder.RefNo + "] - Order detail Sku : " + detail.a_item_master.Code + " has been picked, unable to deactivate!");
                                                error++;
                                                break;
                                            }

                                            // The line stays in the table but is set inactive with
                                            // a quantity of 0.
                                            detail.IsActive = false;
                                            detail.Qty = 0;
                                            detail.DeactivatedBy = userId;
                                            detail.DeactivatedDate = DateTime.Now;
                                            Logger.Log(compId, "StkXilnexCreate", "Reservation order : [" + existOrder.RefNo + "] - Order detail Sku : [" + detail.a_item_master.Code + "] has been deactivated!");
                                        }
                                    }

                                    // Any error from the line lookups or the deactivation checks
                                    // keeps this order out of the merge, but changes already made
                                    // to tracked entities stay in memory.
                                    if (error <= 0)
                                    {
                                        // Only the first picking gets a new update stamp.
                                        var picking = existOrder.a_picking.FirstOrDefault();
                                        if (picking != null)
                                        {
                                            picking.UpdatedBy = userId;
                                            picking.UpdatedDate = DateTime.Now;
                                        }

                                        // The collected lines join the tracked collection, so
                                        // ThenBulkMerge writes them with the order.
                                        foreach (var detail in dapperOrderDetail)
                                        {
                                            existOrder.a_order_detail.Add(detail);
                                        }

                                        dapperOrders.Add(existOrder);
                                    }
                                }
                            }

                            // The page's orders are written in bulk once every note on it has been
                            // processed, as the purchase orders are.
                            using (var dapperDb = new CyrivelDataEntities().Database.Connection)
                            {
                                if (dapperOrders.Any())
                                {
                                    // Orders are written first. AlsoBulkMerge writes their
                                    // pickings, and ThenBulkMerge writes their details, after
                                    // AfterAction has copied OrderId onto both.
                                    dapperDb.BulkMerge(dapperOrders).AlsoBulkMerge(x => x.a_picking).ThenBulkMerge(x => x.a_order_detail);
                                }
                            }
                        }

                        // The debug log records the request details and the raw page body only
                        // when debug mode is on.
                        if (enableDebugMode)
                            Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", content, true).Information("[Incoming] Get Transfer Note From Xilnex");

                        // Success is reported whether or not any note matched an order.
                        resp.Success = true;
                        resp.Message = response.ResponseStatus.ToString();

                        Logger.Log(compId, "StkXilnexApiAccess", resp.Message);
                        // The loop stops after this page. A caller has to call again to read more
                        // notes.
                        break;
                    }
                    else 
                    {
                        var content = response.Content;
                        if (enableDebugMode)
                            Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", content, true).Information("[Incoming] Get Transfer Note From Xilnex");

                        // A failed call changes no order. The message is the name of RestSharp's
                        // ResponseStatus.
                        resp.Success = false;
                        resp.Message = response.ResponseStatus.ToString();
                        Logger.Log(compId, "StkXilnexApiAccess", resp.Message);
                        break;
                    }
                }
            }

            return resp;
        }

        #region ### update id ka picking number txn ###
        /// <summary>
        /// Builds a picking number from the prefix, the date part and a monthly sequence. Each 'c'
        /// in the date format is one digit of zero padding.
        /// </summary>
        public static string GetPickingOrderNumber(int compId, int number = 0)
        {
            using (var db = new CyrivelDataEntities())
            {
                // The prefix and the date format are company parameters. The format may contain
                // 'c' characters that mark the padding width.
                var prefixes = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.DocNoPickingPrefix);
                var dateFormat = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.DocNoDateFormat);

                // The current local date drives both the date part and the month whose pickings
                // are counted.
                var current_date = DateTime.Now;
                // Example: format "yyMMccc" has three 'c' characters, so the sequence is padded to
                // three digits.
                var zeroPadding = dateFormat.ToLower().Count(s => s == 'c');

                // Both 'c' and 'C' are removed before formatting, so they do not appear in the
                // date text. For example, "yyMMccc" becomes "yyMM".
                dateFormat = Regex.Replace(dateFormat, "[Cc]", string.Empty);
                // The remaining pattern is formatted with the current culture's DateTime rules.
                var datePart = current_date.ToString(dateFormat);
                // The sequence is this month's picking count plus 1 plus number. With 12 pickings
                // and number 2, it gives 15, padded to "015". Passing number lets one caller
                // reserve several numbers before any are saved.
                var count = db.a_picking.Where(s => s.CreatedDate.Year == current_date.Year && s.CreatedDate.Month == current_date.Month).Count() + 1 + number;

                // PadLeft only adds zeros and never trims, so 1000 with a padding of three stays
                // "1000".
                var sequence = count.ToString().PadLeft(zeroPadding, '0');

                // For example, prefix "PK", date part "2405" and sequence "015" give "PK2405015".
                return prefixes + datePart + sequence;
            }
        }
        #endregion

        #region ### update system parameter ###
        /// <summary>
        /// Writes a system parameter by name. Strings go to StringValue and ints to IntValue. Any
        /// other type saves the row unchanged, and an unknown name does nothing.
        /// </summary>
        public static void updateSystemParameter(string parameter, object updateValue)
        {
            // Each call uses its own context and saves synchronously, so the value is committed
            // before the caller requests the next page.
            using (var db = new CyrivelDataEntities())
            {
                // The row is matched by Name alone, with no company filter.
                var parameterRow = db.a_system_parameter.FirstOrDefault(x => x.Name == parameter);
                if (parameterRow != null)
                {
                    // Only string and int values are written. Other types leave both value columns
                    // as they were.
                    if (updateValue is string)
                    {
                        parameterRow.StringValue = (string)updateValue;
                    }
                    else if (updateValue is int)
                    {
                        parameterRow.IntValue = (int)updateValue;
                    }

                    // Marked Modified, so the row is saved even when neither value column changed.
                    db.Entry(parameterRow).State = EntityState.Modified;
                    db.SaveChanges();
                }
            }
        }
        #endregion

        #region ### UPDATE RECEIVING ORDER STATUS ###
        /// <summary>
        /// Posts the quantity received since the last post, then marks those lines and their
        /// received serials as posted.
        /// </summary>
        public static async Task<JsonResponse> PostGoodsReceiving(int userId, string username, int compId, int receiveId, bool enableDebugMode, LogHelper Logger)
        {
            // The body is filled from the receiving below and serialised once it is complete.
            var jsonBody = new JsonStkPostGoodsReceive();
            var resp = new JsonResponse();

            // The service loads the receiving. The database context opened below does not track
            // it.
            ReceivingService rs = new ReceivingService(Logger);

            // Only active lines are loaded, together with their serials, and the service's query
            // filter is bypassed.
            var receiving = await rs.GetReceivingByIdAsync(receiveId, includeactivedetailonly: true, includedetail: true, includeserial: true, includequeryfilter: false);

            // This context is never used to save. Local changes are written through a separate
            // Dapper connection below.
            using (var db = new CyrivelDataEntities())
            {
                // An unknown id returns before any platform call.
                if (receiving == null)
                {
                    resp.Success = false;
                    resp.Message = "Receiving data not found.";
                    return resp;
                }

                // Without an IntegrationKey, the platform has no order to post against.
                if (receiving.IntegrationKey == null)
                {
                    resp.Success = false;
                    resp.Message = "Order Integration Key not found.";
                    return resp;
                }

                // A receiving marked received is refused, in the same way as an inactive one.
                if (receiving.IsReceived)
                {
                    resp.Success = false;
                    resp.Message = "Receiving order already received.";
                    return resp;
                }

                if (!receiving.IsActive)
                {
                    resp.Success = false;
                    resp.Message = "Receiving order already deactivated.";
                    return resp;
                }

                // Blocks a repeat post when no active line has unposted quantity. An order with no
                // active lines also stops here.
                var all_qty = receiving.a_receiving_detail.Where(s => s.IsActive).All(s => s.ReceivedQty == s.PostedQty);
                if (all_qty)
                {
                    resp.Success = false;
                    resp.Message = "Receiving already posted before.";
                    return resp;
                }

                jsonBody.Outlet = receiving.a_warehouse.Code;
                jsonBody.InvoiceNo = receiving.ReceivingRefNo;
                // "-" is sent when there is no received date.
                jsonBody.ReceivingDate = receiving.ReceivedDate == null ? "-" : receiving.ReceivedDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                // Both date fields are filled with the same value.
                jsonBody.ReceiveDate = receiving.ReceivedDate == null ? "-" : receiving.ReceivedDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                // The receive type and status are sent as fixed values on every post.
                jsonBody.ReceiveType = "Receive";
                jsonBody.ReceivedStatus = "Completed";
                jsonBody.Remark = receiving.Remark;
                // The platform order id that the receiving was created from.
                jsonBody.Id = receiving.IntegrationKey;

                // This query is evaluated lazily. It is read for the body and again in the success
                // loop. Both reads happen before PostedQty changes, so they see the same rows.
                // Updating PostedQty before the body is built would empty it.
                var receivingDetailsPendingForPost = receiving.a_receiving_detail
                .Where(x => x.IsActive && x.ReceivedQty > x.PostedQty);

                // Each pending line sends only its unposted difference. For example, ReceivedQty
                // 10 and PostedQty 4 send 6.
                jsonBody.ReceivedItems = receivingDetailsPendingForPost
                    .Select(detail => new ReceivedItem
                    {
                        ItemCode = detail.a_item_master.Code,
                        ItemName = detail.a_item_master.Description,
                        Uom = detail.a_item_uom.Code,
                        QuantityReceived = detail.ReceivedQty - detail.PostedQty
                    })
                    .ToList();

                // The JSON string is also kept for the debug log's body field.
                var jsonString = JsonConvert.SerializeObject(jsonBody);

                restRequest = new RestRequest(BaseUrI + PostGoodsReceivingEndPoint + "?format=json", Method.Post);
                restRequest.AddJsonBody(jsonString);

                // Unlike the inbound calls, this post is awaited asynchronously, but it still
                // replaces the shared response field.
                response = await restClient.ExecuteAsync(restRequest);

                var requestType = "Outgoing";
                // Used only as a label in the debug log.
                var requestBy = "Xilnex";
                var requestMessage = new
                {
                    ClientIP = Logger.ClientIP?.ToString(),
                    Method = restRequest.Method,
                    URL = restRequest.Resource,
                    Parameter = String.Join(",", restRequest.Parameters.Where(s => s.Type == ParameterType.QueryString).Select(s => string.Format("{0}={1}", s.Name, s.Value)).DefaultIfEmpty().Aggregate((current, next) => current + "&" + next)),
                    Header = restRequest.Parameters.Where(s => s.Type == ParameterType.HttpHeader).ToDictionary(s => s.Name, s => s.Value?.ToString()),
                    Body = jsonString
                };

                if (response.IsSuccessful)
                {
                    // Local posted state changes only after the platform accepts the post. A
                    // failed call leaves everything unposted so it can be retried.
                    receiving.IsPosted = true;
                    // The header's posted date and user are set again on every successful post,
                    // including partial ones.
                    receiving.PostedDate = DateTime.Now;
                    receiving.PostedBy = userId;

                    // Enumerating the lazy query again gives the same lines as the body, because
                    // PostedQty has not changed yet.
                    foreach (var receiving_detail in receivingDetailsPendingForPost)
                    {
                        // PostedQty catches up with ReceivedQty. For example, 4 becomes 10, so the
                        // next post sends only what is received after this one.
                        receiving_detail.PostedQty = receiving_detail.ReceivedQty;
                        receiving_detail.IsPosted = true;
                        receiving_detail.PostedDate = DateTime.Now;
                        receiving_detail.PostedBy = userId;

                        // Only serials that are active, received and not yet posted are marked, so
                        // a serial is marked only once.
                        foreach (var receiving_detail_serial in receiving_detail.a_receiving_serial.Where(s => s.IsActive == true && s.IsReceived == true && s.IsPosted == false))
                        {
                            receiving_detail_serial.IsPosted = true;
                            receiving_detail_serial.PostedBy = userId;
                            receiving_detail_serial.PostedDate = DateTime.Now;
                        }
                    }

                    // A new context supplies the connection, so these writes do not go through any
                    // tracked context.
                    using (var dapperDb = new CyrivelDataEntities().Database.Connection)
                    {
                        // Header, detail and serial updates commit together within a five-minute
                        // transaction.
                        TransactionOptions transactionOptions = new TransactionOptions { Timeout = TimeSpan.FromMinutes(5) };
                        using (TransactionScope p = new TransactionScope(TransactionScopeOption.Required, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
                        {
                            // The header is written, then its details, then each detail's serials.
                            dapperDb.BulkUpdate(receiving).ThenBulkUpdate(x => x.a_receiving_detail).ThenBulkUpdate(x => x.a_receiving_serial);
                            // Complete commits the scope. Without it, disposing the scope rolls
                            // every update back.
                            p.Complete();
                        }
                    }

                    var content = response.Content;
                    if (enableDebugMode)
                        Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", content, true).Information("[Outgoing] POST Goods Receiving To Xilnex, Goods Receiving Number: " + receiving.ReceivingRefNo + "]");

                    resp.Success = true;
                    resp.Message = response.ResponseStatus.ToString();
                    Logger.Log(compId, "StkXilnexApiAccess", resp.Message);

                    return resp;
                }
                else
                {
                    var content = response.Content;
                    if (enableDebugMode)
                        Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", content, true).Error($"[Outgoing] POST Goods Receiving To Xilnex, Status Code : {response.StatusCode}, Goods Receiving Number: {receiving.ReceivingRefNo}]");

                    // A failed post changes no local row. The message is the name of RestSharp's
                    // ResponseStatus.
                    resp.Success = false;
                    resp.Message = response.ResponseStatus.ToString();
                    Logger.Log(compId, "StkXilnexApiAccess", resp.Message);
                    return resp;
                }
            }
        }
        #endregion

        #region ### ISSUANCE ORDER ###
        /// <summary>
        /// Sends every line of the delivery order under the reservation order's IntegrationKey. No
        /// local state changes either way.
        /// </summary>
        public static async Task<JsonResponse> PostGoodsIssuance(int userId, string username, int compId, int issuanceId, bool enableDebugMode, LogHelper Logger)
        {
            var jsonBody = new JsonStkPostGoodsIssuance();
            var resp = new JsonResponse();
            using (var db = new CyrivelDataEntities())
            {
                // Find loads the delivery order by key. Its order and lines are read through
                // navigation properties.
                var issuance = db.a_delivery_order.Find(issuanceId);

                if (issuance == null)
                {
                    resp.Success = false;
                    resp.Message = "Issuance data not found.";
                    return resp;
                }

                // The delivery order's parent order must carry the platform id that the sale is
                // posted against.
                if (issuance.a_order.IntegrationKey == null)
                {
                    resp.Success = false;
                    resp.Message = "Order Integration Key not found.";
                    return resp;
                }

                // The outlet is the code of the order's warehouse.
                jsonBody.SalesOrder.Outlet = issuance.a_order.a_warehouse.Code;
                // The order's IntegrationKey is cast to long for the sales order Id.
                jsonBody.SalesOrder.Id = (long)(issuance.a_order.IntegrationKey == null ? 0 : issuance.a_order.IntegrationKey);
                // The delivery order's creation time is sent, formatted to milliseconds.
                jsonBody.SalesOrder.DateTime = issuance.CreatedDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                // Every line of the delivery order is sent, with no filter. ItemName is filled
                // with the item code, not the description.
                jsonBody.SalesOrder.SalesOrderItems = issuance.a_delivery_order_detail
                    .Select(detail => new SalesOrderItem
                    {
                        ItemName = detail.a_item_master.Code,
                        Uom = detail.a_item_uom.Code,
                        Quantity = detail.Qty
                    })
                    .ToList();

                var jsonString = JsonConvert.SerializeObject(jsonBody);

                restRequest = new RestRequest(BaseUrI + PostGoodsIssuanceEndPoint + "?format=json", Method.Post);
                restRequest.AddJsonBody(jsonString);

                // Awaited asynchronously, and replaces the shared response field.
                response = await restClient.ExecuteAsync(restRequest);

                var requestType = "Outgoing";
                var requestBy = "Xilnex";
                var requestMessage = new
                {
                    ClientIP = Logger.ClientIP?.ToString(),
                    Method = restRequest.Method,
                    URL = restRequest.Resource,
                    Parameter = String.Join(",", restRequest.Parameters.Where(s => s.Type == ParameterType.QueryString).Select(s => string.Format("{0}={1}", s.Name, s.Value)).DefaultIfEmpty().Aggregate((current, next) => current + "&" + next)),
                    Header = restRequest.Parameters.Where(s => s.Type == ParameterType.HttpHeader).ToDictionary(s => s.Name, s => s.Value?.ToString()),
                    Body = jsonString
                };

                // Neither outcome writes to the database. Only logs and the returned result
                // differ.
                if (response.IsSuccessful)
                {
                    var content = response.Content;
                    if (enableDebugMode)
                        Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", content, true).Information("[Outgoing] POST Goods Issuance To Xilnex, Goods Issuance Number: " + issuance.DeliveryRefNo + "]");

                    resp.Success = true;
                    resp.Message = response.ResponseStatus.ToString();
                    Logger.Log(compId, "StkXilnexApiAccess", resp.Message);

                    return resp;
                }
                else
                {
                    var content = response.Content;
                    if (enableDebugMode)
                        Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", content, true).Information("[Outgoing] POST Goods Issuance To Xilnex, Goods Issuance Number: " + issuance.DeliveryRefNo + "]");

                    // A failed post changes nothing locally, so the same delivery order can be
                    // posted again.
                    resp.Success = false;
                    resp.Message = response.ResponseStatus.ToString();
                    Logger.Log(compId, "StkXilnexApiAccess", resp.Message);
                    return resp;
                }
            }
        }
        #endregion

        #region ### STOCK ADJUSTMENT ###
        /// <summary>
        /// Sends one adjust line per adjustment serial, using that serial's quantity. The
        /// adjustment must have an ApprovedDate and at least one serial.
        /// </summary>
        public static async Task<JsonResponse> PostStockAdjustment(int userId, string username, int compId, int adjustmentId, bool enableDebugMode, LogHelper Logger)
        {
            var jsonBody = new JsonStkPostStockAdjustment();
            var resp = new JsonResponse();

            using (var db = new CyrivelDataEntities())
            {
                // Find loads the adjustment by key. Its warehouse and type are read through
                // navigation properties.
                var adjustment = db.a_adjustment.Find(adjustmentId);

                if (adjustment == null)
                {
                    resp.Success = false;
                    resp.Message = "Adjustment data not found.";
                    return resp;
                }

                // Checks that at least one serial exists. Its row is not used after this.
                var serial = db.a_adjustment_serial.FirstOrDefault(a => a.AdjustmentId == adjustmentId);
                if (serial == null)
                {
                    resp.Success = false;
                    resp.Message = "Adjustment serial data not found.";
                    return resp;
                }

                // The outlet is the code of the adjustment's warehouse.
                jsonBody.StocksTakeTitle.Outlet = adjustment.a_warehouse.Code;
                // The approval time is sent, formatted to milliseconds.
                jsonBody.StocksTakeTitle.DateTime = adjustment.ApprovedDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                jsonBody.StocksTakeTitle.Remarks = adjustment.Remark;
                // Each serial row becomes one adjust line. The adjustment type code and the
                // in-or-out flag are the same on every line, taken from the adjustment.
                jsonBody.StocksTakeTitle.AdjustItems = db.a_adjustment_serial
                    .Where(a=>a.AdjustmentId == adjustmentId)
                    .Select(a => new AdjustItem
                    { 
                        Barcode = a.a_item_serial.Serial,
                        ItemCode = a.a_item_serial.a_item_master.Code,
                        Uom = a.a_item_serial.a_item_uom.Code,
                        AdjustQuantity = a.a_item_serial.Qty,
                        AdjustType = adjustment.a_adjustment_type.Code,
                        AdjustAvailable = adjustment.a_adjustment_type.IsAdjustIn ? 1 : 0
                    })
                    .ToList();

                var jsonString = JsonConvert.SerializeObject(jsonBody);

                restRequest = new RestRequest(BaseUrI + PostStockAdjustmentEndPoint + "?format=json", Method.Post);
                restRequest.AddJsonBody(jsonString);

                // Awaited asynchronously, and replaces the shared response field.
                response = await restClient.ExecuteAsync(restRequest);

                var requestType = "Outgoing";
                var requestBy = "Xilnex";
                var requestMessage = new
                {
                    ClientIP = Logger.ClientIP?.ToString(),
                    Method = restRequest.Method,
                    URL = restRequest.Resource,
                    Parameter = String.Join(",", restRequest.Parameters.Where(s => s.Type == ParameterType.QueryString).Select(s => string.Format("{0}={1}", s.Name, s.Value)).DefaultIfEmpty().Aggregate((current, next) => current + "&" + next)),
                    Header = restRequest.Parameters.Where(s => s.Type == ParameterType.HttpHeader).ToDictionary(s => s.Name, s => s.Value?.ToString()),
                    Body = jsonString
                };

                // Neither outcome writes to the database. Only logs and the returned result
                // differ.
                if (response.IsSuccessful)
                {
                    var content = response.Content;
                    if (enableDebugMode)
                        Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", content, true).Information("[Outgoing] POST Stock Adjustment To Xilnex, Stock Adjustment Number: " + adjustment.RefNo + "]");

                    resp.Success = true;
                    resp.Message = response.ResponseStatus.ToString();
                    Logger.Log(compId, "StkXilnexApiAccess", resp.Message);

                    return resp;
                }
                else
                {
                    var content = response.Content;
                    if (enableDebugMode)
                        Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", content, true).Information("[Outgoing] POST Stock Adjustment To Xilnex, Stock Adjustment Number: " + adjustment.RefNo + "]");

                    resp.Success = false;
                    resp.Message = response.ResponseStatus.ToString();
                    Logger.Log(compId, "StkXilnexApiAccess", resp.Message);
                    return resp;
                }
            }
        }
        #endregion

        #region ### CANCEL PICKING ###
        /// <summary>
        /// Cancels the transfer note remotely by the note id kept on the picking's order
        /// (IntegrationKey); an unknown picking is refused. Only when that succeeds does it
        /// release the picking's quantities and serials locally and recompute the order flags.
        /// </summary>
        public static async Task<JsonResponse> CancelPickingOrder(int userId, string username, int compId, int pickingId, bool enableDebugMode, LogHelper Logger)
        {
            var result = new ApiResponse<TransferNoteData>();
            var resp = new JsonResponse();

            using (var db = new CyrivelDataEntities())
            {
                // Find loads the picking by key. Its order, details and serials are then read
                // through navigation properties.
                var pickingHeader = db.a_picking.Find(pickingId);
                if (pickingHeader == null)
                {
                    resp.Success = false;
                    resp.Message = "Picking data not found.";
                    return resp;
                }

                // The note id comes from the picking's order, not from the picking itself.
                restRequest = new RestRequest(String.Format("{0}{1}/{2}/cancel?format=json", BaseUrI, CancelTransferNoteEndPoint, pickingHeader.a_order.IntegrationKey), Method.Put);
                // A synchronous call. Nothing local changes unless it succeeds.
                response = restClient.Execute(restRequest);
                var requestType = "Outgoing";
                var requestBy = "Xilnex";
                var requestMessage = new
                {
                    ClientIP = Logger.ClientIP?.ToString(),
                    Method = restRequest.Method,
                    URL = restRequest.Resource,
                    Parameter = String.Join(",", restRequest.Parameters.Where(s => s.Type == ParameterType.QueryString).Select(s => string.Format("{0}={1}", s.Name, s.Value)).DefaultIfEmpty().Aggregate((current, next) => current + "&" + next)),
                    Header = restRequest.Parameters.Where(s => s.Type == ParameterType.HttpHeader).ToDictionary(s => s.Name, s => s.Value?.ToString()),
                    Response = result
                };

                if (response.IsSuccessful)
                {
                    // The details are copied into a list before the header changes, so the loop
                    // below works on a fixed set.
                    var picking_detail = pickingHeader.a_picking_detail.ToList();
                    if (pickingHeader != null)
                    {
                        // The picking is marked cancelled and no longer picked, and the cancelling
                        // user and time are recorded.
                        pickingHeader.IsCancelled = true;
                        pickingHeader.IsPicked = false;
                        pickingHeader.CancelledBy = userId;
                        pickingHeader.CancelledDate = DateTime.Now;

                        // Each step is saved as soon as it is made, with no transaction, so a
                        // failure part way through leaves the earlier steps committed.
                        await db.SaveChangesAsync();
                    }

                        foreach (var detail in picking_detail)
                        {
                            var order_detail = detail.a_order_detail;
                            // The order line's picked quantity drops by what this picking picked.
                            // For example, 8 picked on the order minus 3 on this picking leaves 5.
                            order_detail.PickedQty -= detail.PickedQty;
                            // A closed picking reserved only what was picked. An open one reserved
                            // its full quantity, so that is what gets released.
                            if (detail.a_picking.IsClosed)
                            {
                                // For example, a closed picking that picked 3 releases 3 from
                                // ReservedQty.
                                order_detail.ReservedQty -= detail.PickedQty;
                            }
                            else
                            {
                                // For example, an open picking for Qty 5 releases all 5 reserved
                                // units, even if only 3 were picked.
                                order_detail.ReservedQty -= detail.Qty;
                            }
                            await db.SaveChangesAsync();

                            // Only the serial rows that belong to this picking detail are
                            // released.
                            var picking_serials = detail.a_picking_serial.Where(x => x.PickingDetailId == detail.PickingDetailId).ToList();
                            foreach (var picking_serial in picking_serials)
                            {
                                // The picking serial is cleared first and saved before the item
                                // serial is changed.
                                picking_serial.IsPicked = false;
                                await db.SaveChangesAsync();

                                var item_serial = picking_serial.a_item_serial;
                                item_serial.IsPicked = false;
                                // The item serial becomes free to pick and reserve again.
                                item_serial.IsReserved = false;

                                // A pallet's child serials are released together with it.
                                if (item_serial.IsPallet)
                                {
                                    // Child serials are found by ParentSerialId and cleared in the
                                    // same way.
                                    foreach (var child in db.a_item_serial.Where(x => x.ParentSerialId == item_serial.ItemSerialId).ToList())
                                    {
                                        child.IsPicked = false;
                                        child.IsReserved = false;
                                    }
                                }

                                await db.SaveChangesAsync();
                            }
                        }

                    var order = pickingHeader.a_order;
                    // Every detail line of the order counts toward the flags below, whether active
                    // or not.
                    var order_details = pickingHeader.a_order.a_order_detail;
                    // Order flags are rebuilt from the detail quantities, so a partly released
                    // order loses its reserved and picked state.
                    var isAllReserve = order_details.All(x => x.ReservedQty == x.Qty);
                    // Each flag is true only when the matching quantity equals Qty on every line.
                    // For example, one line with Qty 5 and PickedQty 2 makes isAllPick false.
                    var isAllPick = order_details.All(x => x.PickedQty == x.Qty);
                    var isAllIssueDO = order_details.All(x => x.IssuedDOQty == x.Qty);
                    var isAllIssue = order_details.All(x => x.IssuedQty == x.Qty);

                    if (isAllReserve)
                    {
                        // The reserved flag is set from isAllReserve, true or false.
                        order.IsReserved = true;
                    }
                    else
                    {
                        order.IsReserved = false;
                    }

                    if (isAllPick)
                    {
                        // PickedBy and PickedDate are set again to this user and time whenever
                        // every line still counts as picked.
                        order.IsPicked = true;
                        order.PickedBy = userId;
                        order.PickedDate = DateTime.Now;
                    }
                    else
                    {
                        order.IsPicked = false;
                    }

                    if (isAllIssueDO)
                    {
                        // The delivery-order-issued stamp is set again to this user and time when
                        // every line is still fully issued to delivery orders.
                        order.IsIssuedDO = true;
                        order.IssuedDOBy = userId;
                        order.IssuedDODate = DateTime.Now;
                    }
                    else
                    {
                        order.IsIssuedDO = false;
                    }

                    if (isAllIssue)
                    {
                        // The issued stamp is set again to this user and time when every line is
                        // still fully issued.
                        order.IsIssued = true;
                        order.IssuedBy = userId;
                        order.IssuedDate = DateTime.Now;
                    }
                    else
                    {
                        order.IsIssued = false;
                    }

                    // After cancellation the order is marked Manual.
                    order.DocType = "Manual";

                    // The order's flags and DocType are saved in one final call.
                    await db.SaveChangesAsync();
                    Logger.Log(compId, "StkXilnexApiAccess", "Order Cancelled["+order.RefNo+"]");

                    var content = response.Content;
                    if (enableDebugMode)
                        Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", content, true).Information("[Outgoing] Cancel Transfer Note at Xilnex, Transfer Note Number: " + pickingHeader.RefNo + "]");

                    // Success is reported once the platform accepted the cancel and every local
                    // save finished.
                    resp.Success = true;
                    resp.Message = response.ResponseStatus.ToString();
                    Logger.Log(compId, "StkXilnexApiAccess", resp.Message);
                }
                else
                {
                    var content = response.Content;
                    if (enableDebugMode)
                        Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", content, true).Information("[Outgoing] Cancel Transfer Note at Xilnex, Transfer Note Number: " + pickingHeader.RefNo + "]");

                    // A failed cancel leaves the picking, its serials and the order untouched.
                    resp.Success = false;
                    resp.Message = response.ResponseStatus.ToString();
                    Logger.Log(compId, "StkXilnexApiAccess", resp.Message);
                }
            }

            return resp;
        }
        #endregion

        #region ### update id ka picking number txn ###
        /// <summary>
        /// Builds a receiving or sales order number from prefix, date part and monthly count plus
        /// 1. If neither flag is set, the prefix and date are empty and the count stays 0, so the
        /// result is zeros padded to the width of the 'c' characters.
        /// </summary>
        public static string GetOrderNumber(int compId, bool IsReceiving, bool IsSales)
        {
            using (var db = new CyrivelDataEntities())
            {
                var prefixes = string.Empty;
                var dateFormat = string.Empty;

                // Receiving takes priority, so when both flags are set, the purchase order
                // settings are used.
                if (IsReceiving)
                {
                    // Receivings are numbered with the purchase order prefix and date format.
                    prefixes = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.DocNoPurchaseOrderPrefix);
                    dateFormat = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.DocNoPurchaseOrderDateFormat);
                }
                else if (IsSales)
                {
                    // Sales orders use their own prefix and date format.
                    prefixes = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.DocNoSoPrefix);
                    dateFormat = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.DocNoSoDateFormat);
                }

                var current_date = DateTime.Now;
                // Each 'c' or 'C' in the format adds one digit of zero padding to the sequence.
                var zeroPadding = dateFormat.ToLower().Count(s => s == 'c');

                // The 'c' characters are removed, so only real date patterns are formatted.
                dateFormat = Regex.Replace(dateFormat, "[Cc]", string.Empty);
                var datePart = current_date.ToString(dateFormat);
                var count = 0;

                if (IsReceiving) 
                {
                    // For example, 7 receivings created this month give 8. With three 'c'
                    // characters this becomes "008".
                    count = db.a_receiving.Where(s => s.CreatedDate.Year == current_date.Year && s.CreatedDate.Month == current_date.Month).Count() + 1;
                }
                else if (IsSales)
                {
                    // Every order created this month is counted, whatever its type, plus 1.
                    count = db.a_order.Where(s => s.CreatedDate.Year == current_date.Year && s.CreatedDate.Month == current_date.Month).Count() + 1;
                }

                // PadLeft never trims, so a count with more digits than the padding is kept whole.
                var sequence = count.ToString().PadLeft(zeroPadding, '0');

                // For example, prefix "PO", date part "2405" and sequence "008" give "PO2405008".
                return prefixes + datePart + sequence;
            }
        }
        #endregion
    }
}
