/*
 * Accepts an inbound contract as a work order and stores it as a receiving header with one line
 * per ordered SKU, keyed by order id plus contract reference and scoped to the company. The
 * payload is validated first; the header is then inserted, or its lines are rebuilt, inside a
 * transaction. Lookups for warehouse, item, unit, group, brand, size and color each open their own
 * short-lived database context and create a missing record on the spot, so those records are saved
 * apart from the receiving itself. After commit, a background task fetches each line's item
 * details over HTTP and copies them onto the item master, pulling category and hierarchy records
 * through the same client. The client's base address and the three static endpoint paths must be
 * set before any outgoing call.
 */
#nullable enable
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Dorvanix.SAP;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using TransactionHelper = Cyrivel.Core.Helpers.TransactionHelper;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class SAPApi
    {
        /// <summary>
        /// Shared by every outgoing call in this class. Its BaseAddress is required, because each
        /// request URL is built from it with the path swapped for one of the endpoint properties
        /// below.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Static, so one value applies to all instances. Used as the URL path for the per-SKU item
        /// lookup, with the SKU passed as the "sku" query value.
        /// </summary>
        public static string GetItemMasterEndpoint { get; set; }
        /// <summary>
        /// URL path for the category lookup that backs GetItemInfoId, queried with "mccode".
        /// </summary>
        public static string GetMCEndpoint { get; set; }
        /// <summary>
        /// URL path for the hierarchy lookup that backs GetItemInfo2Id, queried with "ahcode".
        /// </summary>
        public static string GetAHEndpoint { get; set; }

        /// <summary>
        /// The client is kept as given; the base address and headers must be configured by whoever
        /// supplies it.
        /// </summary>
        public SAPApi(
            HttpClient httpClient
        )
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Returns a 400 response for invalid or non-updatable orders and a 200 response once the
        /// header and lines are committed. Item details are filled in afterwards by a background
        /// task, so a success response does not mean the item data is complete.
        /// </summary>
        public async Task<JsonDetailedResponse> CreateWorkOrder(int compId, int userId, DorvanixContractJson data)
        {
            var username = AclHelper.GetUserName(userId);
            var logger = new LogHelper
            {
                Controller = "SAPApi",
                Username = username,
                Action = "CreateWorkOrder"
            };

            // Every problem is collected before returning, so one response can report several
            // missing fields at once.
            var validation_error = ValidateContractData(data);
            if (validation_error.Count > 0)
            {
                Serilog.Log.ForContext("RequestType", "Incoming")
                   .ForContext("RequestBy", "Dorvanix")
                   .ForContext("RequestUser", username)
                   .ForContext("RequestMessage", validation_error)
                   .ForContext("ResponseBody", validation_error)
                   .Error("[Incoming] Unable to create Work Order, Validation Mesage: {StatusCode}", validation_error);

                // Messages are joined with ", ", e.g. "OrderId is empty, Details is empty".
                await logger.LogAsync(compId, "ValidationError", "Unable to create Work Order, Message: " + string.Join(", ", validation_error), null, data);
                return new JsonDetailedResponse
                {
                    data = new { orderId = data.OrderId },
                    detailed_error = validation_error,
                    http_message = "Unable to create Work Order",
                    http_meta_code = 400,
                    http_status_code = Data.Util.HttpStatusCode.BAD_REQUEST,
                };
            }

            // The header, the removal of old lines and the new lines are committed together
            // through this transaction and the single save below.
            using (TransactionHelper tran = new TransactionHelper())
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // Key for matching an incoming order to a stored one, e.g. OrderId "A100" and
                    // ContractReferenceNumber "C7" give "A100-C7". Validation has already ensured
                    // both parts are non-blank.
                    string refNo = data.OrderId! + "-" + data.ContractReferenceNumber!;
                    // The match is scoped to the company, so the same reference under another
                    // company counts as a new order.
                    a_receiving? exist = await db.a_receiving.FirstOrDefaultAsync(s => s.ReceivingRefNo == refNo && s.CompanyId == compId);
                    bool isInsert = false;
                    if (exist == null)
                    {
                        isInsert = true;
                        exist = new a_receiving();
                    }
                    else
                    {
                        // A header whose status is one of these values is rejected outright; an
                        // order is treated as closed when every stored line's status is one of
                        // them.
                        int[] status = { 1883, 1884, 1885, 1887, 1889 };
                        // Loaded before the checks so the closed test and the later removal use
                        // the same set of lines.
                        List<a_receiving_detail> details = await db.a_receiving_detail.Where(s => s.ReceivingId == exist.ReceivingId).ToListAsync();
                        // An update is refused unless the stored warehouse's entity code equals
                        // VendorId, the stored date equals OrderDate and the mode is "PO". A
                        // missing warehouse or entity gives null here, which fails the vendor
                        // comparison for any non-null VendorId. A header inserted with the
                        // DateTime.Now fallback below cannot match a later request whose OrderDate
                        // is null, so such an update is refused.
                        if (exist.a_warehouse?.a_entity?.Code != data.VendorId || exist.ReceivingDate != data.OrderDate || status.Contains(exist.ReceivingStatus) || exist.ReceivingMode != "PO")
                        {
                            await logger.LogAsync(compId, "ResponseError", "Unable to update this Work Order, Information is not match in Cyrivel", null, data);
                            return new JsonDetailedResponse
                            {
                                data = new { orderId = data.OrderId },
                                detailed_error = new List<string> { "Unable to update this Work Order, Information is not match in Cyrivel" },
                                http_message = "Unable to update this Work Order",
                                http_meta_code = 400,
                                http_status_code = Data.Util.HttpStatusCode.BAD_REQUEST,
                            };
                        }
                        else if (details.Count > 0 && details.All(s => status.Contains(s.RecordStatus)))
                        {
                            await logger.LogAsync(compId, "ResponseError", "Unable to update this Work Order, this Work Order is already closed", null, data);
                            return new JsonDetailedResponse
                            {
                                data = new { orderId = data.OrderId },
                                detailed_error = new List<string> { "Unable to update this Work Order, this Work Order is already closed" },
                                http_message = "Unable to update this Work Order",
                                http_meta_code = 400,
                                http_status_code = Data.Util.HttpStatusCode.BAD_REQUEST,
                            };
                        }
                        // Lines are replaced, not merged: a stored order with three lines updated
                        // by a two-line payload ends with two fresh lines, each with ReceivedQty
                        // 0, once the save below runs.
                        db.a_receiving_detail.RemoveRange(details);
                    }

                    // Three tries, first hit wins. With CompanyCode "W01" and StoreCode "S9": a
                    // warehouse "W01" under entity "S9"; else any warehouse "W01" under any
                    // entity; else GetWarehouseId creates "W01" under entity "S9" in its own
                    // context and returns its id for FindAsync here.
                    a_warehouse warehouse = await db.a_warehouse.FirstOrDefaultAsync(s => s.Code == data.CompanyCode && s.a_entity.Code == data.StoreCode)
                                        ?? await db.a_warehouse.FirstOrDefaultAsync(s => s.Code == data.CompanyCode)
                                        ?? await db.a_warehouse.FindAsync(await GetWarehouseId(compId, userId, data.StoreCode!, data.CompanyCode!));

                    // FirstOrDefaultAsync over an int projection gives 0 when no row matches, so
                    // any of these ids can be 0 if the lookup data is absent.
                    int FGStatusId = await db.a_inventory_status.Where(s => s.a_warehouse.Code == "FG").Select(s => s.InventoryStatusId).FirstOrDefaultAsync();
                    int VASProdStatusId = await db.a_inventory_status.Where(s => s.Code == "IS").Select(s => s.InventoryStatusId).FirstOrDefaultAsync();
                    int MHPStatusId = await db.a_inventory_status.Where(s => s.a_warehouse.Code == "MHP").Select(s => s.InventoryStatusId).FirstOrDefaultAsync();
                    int WarehouseMasterId = await db.a_inventory_status.Where(s => s.Code == "ID").Select(s => s.InventoryStatusId).FirstOrDefaultAsync();
                    // The lines code used to look up VASProdStatusId is the default. The checks
                    // below run in order and the first that holds wins: entity "MHPP" gives
                    // MHPStatusId even when the vendor differs, warehouse "WMBI050" gives
                    // WarehouseMasterId, and otherwise a warehouse whose entity code differs from
                    // VendorId gives FGStatusId.
                    int InvStatusId = VASProdStatusId;

                    if (warehouse.a_entity.Code == "MHPP")
                    {
                        InvStatusId = MHPStatusId;
                    }
                    else if (warehouse.Code == "WMBI050")
                    {
                        InvStatusId = WarehouseMasterId;
                    }
                    else if (warehouse.a_entity.Code != data.VendorId)
                    {
                        InvStatusId = FGStatusId;
                    }

                    // Warehouse and InvStatusId are written only on insert; an update keeps the
                    // values chosen when the order was first stored.
                    if (isInsert)
                    {
                        exist.CompanyId = compId;
                        exist.WarehouseId = warehouse.WarehouseId;
                        exist.ReceivingRefNo = refNo;
                        // Falls back to the current time when the payload has no OrderDate.
                        exist.ReceivingDate = data.OrderDate ?? DateTime.Now;
                        exist.ReceivingMode = "PO";
                        exist.InvStatusId = InvStatusId;
                        exist.Remark = data.ContractStatus;
                        exist.CreatedBy = userId;
                        exist.CreatedDate = DateTime.Now;
                        db.a_receiving.Add(exist);
                    }
                    else
                    {
                        // On update only the remark and audit fields change on the header.
                        exist.Remark = data.ContractStatus;
                        exist.UpdatedBy = userId;
                        exist.UpdatedDate = DateTime.Now;
                    }

                    // Validation guarantees Details is non-empty and every Sku is non-blank.
                    // Duplicate SKUs in the payload each become their own line.
                    foreach (var detail in data.Details!)
                    {
                        // Both lookups may create the item or unit in a separate context and save
                        // it at once, before and apart from this transaction's own save.
                        int itemMasterId = await GetItemMasterId(compId, userId, detail.Sku!);
                        int itemUomId = await GetItemUomId(compId, userId, itemMasterId, detail.UOM!);
                        // For a new header ReceivingId is still 0 here; adding the line through
                        // the header's collection is what links it, and the key is filled in on
                        // save.
                        a_receiving_detail newRec = new a_receiving_detail()
                        {
                            ReceivingId = exist.ReceivingId,
                            ItemMasterId = itemMasterId,
                            ItemUomId = itemUomId,
                            ExpectedQty = detail.OrderedQty ?? 0,
                            ReceivedQty = 0,
                            RejectedQty = 0,
                            RecordStatus = 1,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        exist.a_receiving_detail!.Add(newRec);
                    }

                    // One save writes the header, the removed lines and the new lines together;
                    // the commit must follow it.
                    await db.SaveChangesAsync();
                    await tran.CommitAsync();
                    // Runs after commit so the background context can see the saved header, and
                    // uses the id assigned by the save. The request returns without waiting for
                    // it.
                    _ = Task.Run(async () => await UpdateInboundOrderItemMasterDetails(compId, userId, exist.ReceivingId));
                    // CurrentValues.ToObject logs a snapshot of the saved header, including the
                    // generated id.
                    Log.ForContext("RequestType", "Incoming")
                       .ForContext("RequestBy", "Dorvanix")
                       .ForContext("RequestUser", username)
                       .ForContext("RequestMessage", data)
                       .ForContext("ResponseBody", validation_error)
                       .Information("[Incoming] Work Order Created, InboundOrder: {@InboundOrder}", db.Entry(exist).CurrentValues.ToObject());

                    // cyrivelRef echoes the stored reference, which equals the refNo built above.
                    return new JsonDetailedResponse
                    {
                        data = new { orderId = data.OrderId, cyrivelRef = exist.ReceivingRefNo },
                        detailed_error = null,
                        http_message = $"Work Order has been {(isInsert ? "created" : "updated")} successfully",
                        http_meta_code = 200,
                        http_status_code = Data.Util.HttpStatusCode.OK,
                    };
                }
            }
        }

        /// <summary>
        /// For each receiving line, fetches its SKU from the item endpoint and copies the result
        /// onto the line's item master, including price, barcode, brand, category, hierarchy, size
        /// and color. Each line is handled on its own, so one failed request skips only that item
        /// and the loop continues.
        /// </summary>
        private async Task UpdateInboundOrderItemMasterDetails(int compId, int userId, long receivingId)
        {
            string username = AclHelper.GetUserName(userId);
            var logger = new LogHelper
            {
                Controller = "SAPApi",
                Username = username,
                Action = "UpdateInboundOrderItemMasterDetails"
            };

            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // A header that cannot be found ends the work quietly with nothing logged.
                a_receiving? receiving = db.a_receiving.FirstOrDefault(s => s.ReceivingId == receivingId);
                if (receiving == null) return;
                // The Include loads each item master into this context so the edits below are
                // tracked and saved through it.
                List<a_receiving_detail> details = db.a_receiving_detail.Where(s => s.ReceivingId == receivingId).Include(s => s.a_item_master).ToList();
                foreach (var detail in details)
                {
                    var itemMaster = detail.a_item_master!;
                    // The query collection URL-encodes the SKU, and UriBuilder replaces any path
                    // in the base address with GetItemMasterEndpoint.
                    NameValueCollection query = HttpUtility.ParseQueryString(string.Empty);
                    query["sku"] = itemMaster.Code!;
                    UriBuilder builder = new UriBuilder(_httpClient.BaseAddress!) { Path = GetItemMasterEndpoint, Query = query.ToString() };
                    HttpResponseMessage responseMessage = await _httpClient.GetAsync(builder.Uri);
                    // A non-success status is logged with its body and leaves this item unchanged.
                    if (!responseMessage.IsSuccessStatusCode)
                    {
                        Log.ForContext("RequestType", "Outgoing")
                           .ForContext("RequestBy", "Cyrivel")
                           .ForContext("RequestUser", username)
                           .ForContext("RequestMessage", responseMessage.RequestMessage, true)
                           .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                           .Error("[Outgoing] GET Item Master details from SAP, Status Code: {StatusCode}", responseMessage.StatusCode);

                        await logger.LogAsync(compId, "ResponseError", $"Work Order ({receiving.ReceivingRefNo}) Item: {detail.a_item_master.Code} ,Status Code: {responseMessage.StatusCode}, Response: {responseMessage.Content.ReadAsStringAsync().Result}");
                    }
                    else
                    {
                        JsonDataClass.Dorvanix.SAP.DorvanixResponseJson<DorvanixItemMasterListJson>? resObj = JsonConvert.DeserializeObject<JsonDataClass.Dorvanix.SAP.DorvanixResponseJson<DorvanixItemMasterListJson>>(await responseMessage.Content.ReadAsStringAsync());

                        Log.ForContext("RequestType", "Outgoing")
                           .ForContext("RequestBy", "Cyrivel")
                           .ForContext("RequestUser", username)
                           .ForContext("RequestMessage", responseMessage.RequestMessage, true)
                           .ForContext("ResponseBody", resObj, true)
                           .Information("[Outgoing] GET Item Master details from SAP, Status Code: {StatusCode}", responseMessage.StatusCode);

                        // Nothing is changed when the body does not parse or has no response or
                        // SKU list.
                        if (resObj != null && resObj.Response != null && resObj.Response.Sku_List != null)
                        {
                            // Only the first entry of the returned list is used.
                            DorvanixItemMasterListJson.DorvanixItemMasterJson? dorvanixItemMaster = resObj.Response.Sku_List[0];
                            if (dorvanixItemMaster != null)
                            {
                                // These fields are overwritten as returned, including with null or
                                // empty values.
                                itemMaster.Description = dorvanixItemMaster.ItemDescription;
                                itemMaster.Type = dorvanixItemMaster.Status;
                                itemMaster.LongDesription = dorvanixItemMaster.Season;
                                itemMaster.LongRemark = dorvanixItemMaster.SeasonYear;
                                itemMaster.LongRemark2 = dorvanixItemMaster.TaxCode;
                                itemMaster.Remark = dorvanixItemMaster.Remark;

                                // A blank price, or one decimal.TryParse cannot read with the
                                // current culture, leaves prices untouched.
                                if (!string.IsNullOrWhiteSpace(dorvanixItemMaster.RetailPrice))
                                {
                                    decimal price = 0;
                                    if (decimal.TryParse(dorvanixItemMaster.RetailPrice, out price))
                                    {
                                        // A price that already exists for this item, unit and
                                        // value changes nothing. A different price overwrites the
                                        // active price row of this unit instead of adding another,
                                        // so earlier prices are not kept. A new row is added only
                                        // when this unit has no active row.
                                        a_unit_price? exist = itemMaster.a_unit_price!.FirstOrDefault(s => s.ItemMasterId == detail.ItemMasterId && s.ItemUomId == detail.ItemUomId && s.UnitPrice == price);
                                        if (exist == null)
                                        {
                                            a_unit_price? newRec = itemMaster.a_unit_price!.FirstOrDefault(x => x.IsActive && x.ItemUomId == detail.ItemUomId);
                                            if (newRec != null)
                                            {
                                                newRec.UnitPrice = price;
                                                newRec.UpdatedBy = userId;
                                                newRec.UpdatedDate = DateTime.Now;
                                            }
                                            else
                                            {
                                                newRec = new a_unit_price();
                                                newRec.ItemMasterId = detail.ItemMasterId;
                                                newRec.ItemUomId = (int)detail.ItemUomId!;
                                                newRec.UnitPrice = price;
                                                newRec.CreatedBy = userId;
                                                newRec.CreatedDate = DateTime.Now;
                                                itemMaster.a_unit_price!.Add(newRec);
                                            }
                                        }
                                    }
                                }

                                // Runs only for a non-blank UPC the item does not already carry.
                                // An item with barcode rows gets its first row's barcode replaced
                                // rather than gaining another; an item with none gets a new row.
                                if (!string.IsNullOrWhiteSpace(dorvanixItemMaster.UPC) && itemMaster.a_sku_barcode_map!.FirstOrDefault(s => s.Barcode == dorvanixItemMaster.UPC) == null)
                                {
                                    a_sku_barcode_map? newRec = itemMaster.a_sku_barcode_map!.FirstOrDefault();
                                    if (newRec != null)
                                    {
                                        newRec.Barcode = dorvanixItemMaster.UPC;
                                    }
                                    else
                                    {
                                        newRec = new a_sku_barcode_map();
                                        newRec.ItemMasterId = itemMaster.ItemMasterId;
                                        newRec.Barcode = dorvanixItemMaster.UPC;
                                        newRec.CreatedBy = userId;
                                        newRec.CreatedDate = DateTime.Now;
                                        itemMaster.a_sku_barcode_map.Add(newRec);
                                    }
                                }

                                // The brand code is the category's first two characters, and the
                                // item info is keyed by the whole category, e.g. "AB1234" gives
                                // brand "AB" and info "AB1234". A category shorter than two
                                // characters makes Substring throw.
                                if (!string.IsNullOrWhiteSpace(dorvanixItemMaster.MerchandiseCategory))
                                {
                                    itemMaster.ItemBrandId = await GetItemBrandId(compId, userId, dorvanixItemMaster.MerchandiseCategory.Substring(0, 2));
                                    itemMaster.ItemInfoId = await GetItemInfoId(userId, dorvanixItemMaster.MerchandiseCategory);
                                }
                                // Looked up or created by hierarchy code, which may call the
                                // hierarchy endpoint.
                                if (!string.IsNullOrWhiteSpace(dorvanixItemMaster.ArticleHierarchy))
                                {
                                    itemMaster.ItemInfo2Id = await GetItemInfo2Id(userId, dorvanixItemMaster.ArticleHierarchy);
                                }
                                if (!string.IsNullOrWhiteSpace(dorvanixItemMaster.SizeCode))
                                {
                                    itemMaster.ItemSizeId = await GetItemSizeId(compId, userId, dorvanixItemMaster.SizeCode);
                                }
                                if (!string.IsNullOrWhiteSpace(dorvanixItemMaster.ColorCode))
                                {
                                    itemMaster.ItemColorId = await GetItemColorId(compId, userId, dorvanixItemMaster.ColorCode);
                                }

                                // Marking the whole entity modified writes every column. Saving
                                // per line keeps the items already done even if a later line
                                // throws.
                                db.Entry(itemMaster).State = EntityState.Modified;
                                await db.SaveChangesAsync();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds an active item master by code alone, with no company filter, or creates one and
        /// saves it at once in its own context.
        /// </summary>
        private static async Task<int> GetItemMasterId(int compId, int userId, string code)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                a_item_master? exist = db.a_item_master.FirstOrDefault(s => s.Code == code && s.IsActive);
                if (exist != null)
                    return exist.ItemMasterId;
                else
                {
                    // A new item uses its code as description, goes into this company's "Default"
                    // group, and takes as brand the code's first two characters, e.g. "AB12345"
                    // gives brand "AB". A code shorter than two characters makes Substring throw.
                    a_item_master newRec = new a_item_master()
                    {
                        Code = code,
                        Description = code,
                        ItemGroupId = await GetItemGroupId(compId, userId, "Default"),
                        ItemBrandId = await GetItemBrandId(compId, userId, code.Substring(0, 2)),
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };
                    db.a_item_master.Add(newRec);
                    await db.SaveChangesAsync();
                    // The id is set by SaveChangesAsync, so it is valid only after the save above.
                    return newRec.ItemMasterId;
                }
            }
        }

        /// <summary>
        /// Finds an active unit by item and code, defaulting a blank code to "EA", or creates one
        /// with multiplier 1.
        /// </summary>
        private static async Task<int> GetItemUomId(int compId, int userId, int itemMasterId, string uom = null)
        {
            if (string.IsNullOrWhiteSpace(uom)) uom = "EA";
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                a_item_uom? exist = db.a_item_uom.FirstOrDefault(s => s.ItemMasterId == itemMasterId && s.Code == uom && s.IsActive);
                if (exist != null)
                    return exist.ItemUomId;
                else
                {
                    // The first unit created for an item with no active base unit becomes its base
                    // unit and its default for display, inbound and outbound. For example, "EA"
                    // added to a new item becomes base, while a later "BOX" is added with all four
                    // flags false.
                    a_item_uom? baseUom = db.a_item_uom.FirstOrDefault(s => s.ItemMasterId == itemMasterId && s.IsBase && s.IsActive);
                    a_item_uom newRec = new a_item_uom()
                    {
                        ItemMasterId = itemMasterId,
                        CompanyId = compId,
                        Code = uom,
                        Description = uom,
                        IsActive = true,
                        IsBase = baseUom is null,
                        Multiplier = 1,
                        IsDefaultDisplay = baseUom is null,
                        IsDefaultInbound = baseUom is null,
                        IsDefaultOutbound = baseUom is null,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };
                    db.a_item_uom.Add(newRec);
                    await db.SaveChangesAsync();
                    return newRec.ItemUomId;
                }
            }
        }

        /// <summary>
        /// Find-or-create by company and code. IsActive is not part of the match, so an inactive
        /// group is returned as found.
        /// </summary>
        private static async Task<int> GetItemGroupId(int compId, int userId, string code)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                a_item_group? exist = db.a_item_group.FirstOrDefault(s => s.CompanyId == compId && s.Code == code);
                if (exist != null)
                    return exist.ItemGroupId;
                else
                {
                    a_item_group newRec = new a_item_group()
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
                    return newRec.ItemGroupId;
                }
            }
        }

        /// <summary>
        /// Same find-or-create rule as GetItemGroupId: company and code, active or not.
        /// </summary>
        private static async Task<int> GetItemBrandId(int compId, int userId, string code)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                a_item_brand? exist = db.a_item_brand.FirstOrDefault(s => s.CompanyId == compId && s.Code == code);
                if (exist != null)
                    return exist.ItemBrandId;
                else
                {
                    a_item_brand newRec = new a_item_brand()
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
                    return newRec.ItemBrandId;
                }
            }
        }

        /// <summary>
        /// entityCode is the owning entity's code and code is the warehouse code; CreateWorkOrder
        /// passes StoreCode and CompanyCode in that order. A missing warehouse is built together
        /// with every parent and child record it needs.
        /// </summary>
        private static async Task<int> GetWarehouseId(int compId, int userId, string entityCode, string code)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // Matches by warehouse code and entity code only, with no company filter.
                a_warehouse? exist = db.a_warehouse.FirstOrDefault(s => s.Code == code && s.a_entity.Code == entityCode);
                if (exist != null)
                    return exist.WarehouseId;
                else
                {
                    // The entity is looked up by code alone; when absent, it is created under an
                    // entity group of the same code, which is itself created if needed.
                    a_entity? entity_exist = db.a_entity.FirstOrDefault(s => s.Code == entityCode);
                    if (entity_exist is null)
                    {
                        a_entity_group? ent_group = db.a_entity_group.FirstOrDefault(s => s.Code == entityCode);
                        if (ent_group is null)
                        {
                            ent_group = new a_entity_group()
                            {
                                CompanyId = compId,
                                Code = entityCode,
                                Description = entityCode,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            };
                            db.a_entity_group.Add(ent_group);
                            // Each save runs before the next record so its generated id is
                            // available for the following foreign key.
                            await db.SaveChangesAsync();
                        }
                        entity_exist = new a_entity()
                        {
                            EntityGroupId = ent_group.EntityGroupId,
                            Code = entityCode,
                            Description = entityCode,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        db.a_entity.Add(entity_exist);
                        await db.SaveChangesAsync();
                    }

                    // Any active country is reused; a "DEFAULT" country is created only when none
                    // exists.
                    a_country? country = db.a_country.FirstOrDefault(s => s.IsActive);
                    if (country is null)
                    {
                        country = new a_country()
                        {
                            Code = "DEFAULT",
                            Description = "DEFAULT",
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        db.a_country.Add(country);
                        await db.SaveChangesAsync();
                    }

                    // Any active region is reused, regardless of company or country; a new
                    // "DEFAULT" region is tied to the country chosen above.
                    a_region? region = db.a_region.FirstOrDefault(s => s.IsActive);
                    if (region is null)
                    {
                        region = new a_region()
                        {
                            CompanyId = compId,
                            CountryId = country.CountryId,
                            Code = "DEFAULT",
                            Description = "DEFAULT",
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        db.a_region.Add(region);
                        await db.SaveChangesAsync();
                    }

                    a_warehouse newRec = new a_warehouse()
                    {
                        EntityId = entity_exist.EntityId,
                        RegionId = region.RegionId,
                        Code = code,
                        Description = code,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };
                    db.a_warehouse.Add(newRec);
                    await db.SaveChangesAsync();

                    // One zone per new warehouse, named after it, e.g. "W01 Zone" for warehouse
                    // "W01".
                    a_zone zone = new a_zone()
                    {
                        WarehouseId = newRec.WarehouseId,
                        Code = newRec.Code + " Zone",
                        Description = newRec.Code + " Zone",
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };
                    db.a_zone.Add(zone);
                    await db.SaveChangesAsync();

                    // Any active bin type is reused; one is created only when none exists.
                    a_bin_type? default_bin_type = db.a_bin_type.FirstOrDefault(s => s.IsActive);
                    if (default_bin_type is null)
                    {
                        default_bin_type = new a_bin_type
                        {
                            Code = "Default Bin Type",
                            Description = "Default Bin Type",
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        db.a_bin_type.Add(default_bin_type);
                        await db.SaveChangesAsync();
                    }

                    // Creates exactly three bins, e.g. "W01 Default Bin 1" to "W01 Default Bin 3":
                    // bin 1 is the receiving staging bin, bin 2 the picking staging bin and bin 3
                    // the issuance staging bin.
                    for (int i = 1; i < 4; i++)
                    {
                        a_bin bin = new a_bin
                        {
                            ZoneId = zone.ZoneId,
                            BinTypeId = default_bin_type.BinTypeId,
                            Code = newRec.Code + " Default Bin " + i.ToString(),
                            Description = newRec.Code + " Default Bin " + i.ToString(),
                            CurrentQty = 0,
                            CapacityMethod = "SERIAL",
                            OccupiedPercentage = 0,
                            CapacityActivated = false,
                            IsRack = false,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        if (i == 1)
                        {
                            bin.IsReceivingStaging = true;
                        }
                        else if (i == 2)
                        {
                            bin.IsPickingStaging = true;
                        }
                        else
                        {
                            bin.IsIssuanceStaging = true;
                        }
                        db.a_bin.Add(bin);
                        await db.SaveChangesAsync();
                    }

                    return newRec.WarehouseId;
                }
            }
        }

        /// <summary>
        /// Returns the item info with this category code, matched across all companies, or fetches
        /// the code's details over HTTP and stores them as a new record.
        /// </summary>
        private async Task<long> GetItemInfoId(int userId, string code)
        {
            string username = AclHelper.GetUserName(userId);
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                a_item_info? exist = db.a_item_info.FirstOrDefault(s => s.Code == code);
                if (exist != null)
                    return exist.ItemInfoId;
                else
                {
                    // The code goes into the "mccode" query value on the GetMCEndpoint path of the
                    // client's base address.
                    NameValueCollection query = HttpUtility.ParseQueryString(string.Empty);
                    query["mccode"] = code;
                    UriBuilder builder = new UriBuilder(_httpClient.BaseAddress!) { Path = GetMCEndpoint, Query = query.ToString() };
                    HttpResponseMessage responseMessage = await _httpClient.GetAsync(builder.Uri);
                    // A non-success status is logged with its body.
                    if (!responseMessage.IsSuccessStatusCode)
                    {
                        Log.ForContext("RequestType", "Outgoing")
                           .ForContext("RequestBy", "Cyrivel")
                           .ForContext("RequestUser", username)
                           .ForContext("RequestMessage", responseMessage.RequestMessage, true)
                           .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                           .Error("[Outgoing] GET MC details from SAP, Status Code: {StatusCode}", responseMessage.StatusCode);
                    }
                    JsonDataClass.Dorvanix.SAP.DorvanixMCJson data = JsonConvert.DeserializeObject<JsonDataClass.Dorvanix.SAP.DorvanixResponseJson<JsonDataClass.Dorvanix.SAP.DorvanixMCJson>>(await responseMessage.Content.ReadAsStringAsync())!.Response!;
                    // The five category levels from the response fill InfoLine1 to InfoLine5 in
                    // order: brand, product group, department, category, subcategory.
                    a_item_info newRec = new a_item_info()
                    {
                        Code = code,
                        InfoLine1 = data.MCBrand,
                        InfoLine2 = data.MCProductGroup,
                        InfoLine3 = data.MCDepartment,
                        InfoLine4 = data.MCCategory,
                        InfoLine5 = data.MCSubCategory,
                        CreatedBy = userId,
                        Createddate = DateTime.Now
                    };
                    db.a_item_info.Add(newRec);
                    await db.SaveChangesAsync();
                    return newRec.ItemInfoId;
                }
            }
        }

        /// <summary>
        /// Same flow as GetItemInfoId for the hierarchy code: a code-only lookup, then an "ahcode"
        /// request on GetAHEndpoint, then a new record with the five hierarchy levels as InfoLine1
        /// to InfoLine5.
        /// </summary>
        private async Task<long> GetItemInfo2Id(int userId, string code)
        {
            string username = AclHelper.GetUserName(userId);
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                a_item_info2? exist = db.a_item_info2.FirstOrDefault(s => s.Code == code);
                if (exist != null)
                    return exist.ItemInfo2Id;
                else
                {
                    NameValueCollection query = HttpUtility.ParseQueryString(string.Empty);
                    query["ahcode"] = code;
                    UriBuilder builder = new UriBuilder(_httpClient.BaseAddress!) { Path = GetAHEndpoint, Query = query.ToString() };
                    HttpResponseMessage responseMessage = await _httpClient.GetAsync(builder.Uri);
                    if (!responseMessage.IsSuccessStatusCode)
                    {
                        Log.ForContext("RequestType", "Outgoing")
                           .ForContext("RequestBy", "Cyrivel")
                           .ForContext("RequestUser", username)
                           .ForContext("RequestMessage", responseMessage.RequestMessage, true)
                           .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                           .Error("[Outgoing] GET AH details from SAP, Status Code: {StatusCode}", responseMessage.StatusCode);
                    }
                    JsonDataClass.Dorvanix.SAP.DorvanixAHJson data = JsonConvert.DeserializeObject<JsonDataClass.Dorvanix.SAP.DorvanixResponseJson<JsonDataClass.Dorvanix.SAP.DorvanixAHJson>>(await responseMessage.Content.ReadAsStringAsync())!.Response!;
                    a_item_info2 newRec = new a_item_info2()
                    {
                        Code = code,
                        InfoLine1 = data.AHBrand,
                        InfoLine2 = data.AHProductGroup,
                        InfoLine3 = data.AHDepartment,
                        InfoLine4 = data.AHCategory,
                        InfoLine5 = data.AHSubCategory,
                        CreatedBy = userId,
                        Createddate = DateTime.Now
                    };
                    db.a_item_info2.Add(newRec);
                    await db.SaveChangesAsync();
                    return newRec.ItemInfo2Id;
                }
            }
        }

        /// <summary>
        /// Find-or-create by company and code, active or not; a new size uses its code as
        /// description.
        /// </summary>
        private static async Task<int> GetItemSizeId(int compId, int userId, string code)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                a_item_size? exist = db.a_item_size.FirstOrDefault(s => s.CompanyId == compId && s.Code == code);
                if (exist != null)
                    return exist.ItemSizeId;
                else
                {
                    a_item_size newRec = new a_item_size()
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
                    return newRec.ItemSizeId;
                }
            }
        }

        /// <summary>
        /// Find-or-create by company and code, active or not; a new color uses its code as
        /// description.
        /// </summary>
        private static async Task<int> GetItemColorId(int compId, int userId, string code)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                a_item_color? exist = db.a_item_color.FirstOrDefault(s => s.CompanyId == compId && s.Code == code);
                if (exist != null)
                    return exist.ItemColorId;
                else
                {
                    a_item_color newRec = new a_item_color()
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
                    return newRec.ItemColorId;
                }
            }
        }

        /// <summary>
        /// Returns one message per problem, or an empty list when the payload passes. Blank or
        /// whitespace strings count as empty.
        /// </summary>
        private static List<string> ValidateContractData(DorvanixContractJson data)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrWhiteSpace(data.OrderId)) result.Add("OrderId is empty");
            if (string.IsNullOrWhiteSpace(data.ContractReferenceNumber)) result.Add("ContractReferenceNumber is empty");
            if (string.IsNullOrWhiteSpace(data.ContractStatus)) result.Add("ContractStatus is empty");
            if (string.IsNullOrWhiteSpace(data.SupplierDescription)) result.Add("SupplierDescription is empty");
            if (string.IsNullOrWhiteSpace(data.VendorDescription)) result.Add("VendorDescription is empty");
            // A null or empty Details list gives one message and skips the per-line checks.
            if (data.Details == null || data.Details.Count == 0)
            {
                result.Add("Details is empty");
            }
            else
            {
                for (int i = 0; i < data.Details.Count; i++)
                {
                    // The index in each message is zero-based, e.g. a blank SKU on the third line
                    // gives "Details[2] Sku is empty".
                    if (string.IsNullOrWhiteSpace(data.Details[i].Sku)) result.Add($"Details[{i}] Sku is empty");
                }
            }
            return result;
        }
    }
}
