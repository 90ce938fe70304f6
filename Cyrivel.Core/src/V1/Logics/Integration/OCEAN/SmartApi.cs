/*
 * Pulls SKU and warehouse master data from the remote Smart service over the shared static
 * RestSharp client and writes it into the local database through Entity Framework.
 * GetSmartEditedSKU pages through edited SKUs and hands each one to UpdateSKU and then UpdateUOM.
 * UpdateSKU first resolves group, brand, size and color ids, creating lookup rows as needed.
 * GetSmartEditedWarehouse fetches every location in one call, and UpdateWarehouse inserts or
 * updates each one; a new warehouse also gets a zone, a bin type if none exists, and three staging
 * bins. Each helper opens and disposes its own data context, so every step is committed before the
 * next starts.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass.Ocean;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.V1.Logics.Integration.OCEAN
{
    public partial class SmartApi
    {
        /// <summary>
        /// These fields are static and shared across every call. Each call keeps its own request
        /// and response in locals of the same names, so they are not shared between calls.
        /// </summary>
        public static string BaseUrI;
        /// <summary>
        /// The endpoint strings and restClient below are read directly by the Get methods, so they
        /// must be assigned before any call. The SKU endpoint is followed by "/", the edit date and
        /// the paging query.
        /// </summary>
        public static string GetSkuEndPoint;
        public static string GetWarehouseEndPoint;
        public static string GetAdjustmentTypeEndPoint;
        public static string GetCustomerSalesOrdersSimpleEndPoint;
        public static string GetCustomerInvoicesSimpleEndPoint;
        public static string PostCreateCustomerDeliveryOrderSimpleEndPoint;
        public static string PostCreateCustomerInvoiceEndPoint;
        public static string PostCreateStockAdjustmentSimpleEndPoint;
        public static string PostCreateStockAdjustmentRFIDSimpleEndPoint;
        public static string PostCreateSupplierGoodsReceiveNoteSimpleEndPoint;
        public static string PostCreateSupplierGoodsReturnNoteSimpleEndPoint;
        public static string PostCreateStockTransitSimpleEndPoint;
        public static string PostCreateStockTransferSimpleEndPoint;
        public static string PostCreateStockReceiveSimpleEndPoint;
        public static string PostCreateStockTakeSimpleEndPoint;
        public static string ApiKey;
        public static RestClientOptions restClientOptions;
        /// <summary>
        /// Shared by GetSmartEditedSKU and GetSmartEditedWarehouse for every request. If it is
        /// unset when either method runs, the Execute call fails.
        /// </summary>
        public static RestClient restClient;

        /// <summary>
        /// Requests edited SKUs one page at a time and upserts each SKU and its unit of measure. It
        /// returns the status of the last page that was handled. The loop ends at the first page
        /// with no stocks or at the first failed request.
        /// </summary>
        public static async Task<JsonResponse> GetSmartEditedSKU(string editDate, int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
        {
            int page = 1; //使用此值查询sku列表接口
            int recordAmountPerPage = 1000;//使用此值查询sku列表接口
            // On the first page this object is still the empty body used for the debug log. After
            // each successful page it is replaced by the deserialized reply.
            JsonOceanGetSKUBody clientStockResolvedList = new JsonOceanGetSKUBody();
            JsonResponse resp = new JsonResponse();
            clientStockResolvedList.Stocks = null;
            // Worked example: 2500 edited SKUs at 1000 per page give pages 1, 2 and 3 with 1000,
            // 1000 and 500 stocks. Page 4 comes back empty, so the loop breaks after four
            // requests, and resp still holds the success set by page 3.
            while (true)
            {
                var restRequest = new RestRequest($"{GetSkuEndPoint}/{editDate}?format=json&RecordsPerPage={recordAmountPerPage}&Page={page}");
                // Execute blocks until the reply arrives. Transport errors are not thrown but are
                // reported through response.IsSuccessful and ResponseStatus.
                var response = restClient.Execute(restRequest);
                string requestType = "Incoming";
                string requestBy = "Cyrivel";
                // This snapshot is written only to the debug log. DefaultIfEmpty("") lets
                // Aggregate return an empty string when there are no query parameters instead of
                // throwing. RequestBody holds the previous page's list, or the empty initial body
                // on page 1.
                var requestMessage = new
                {
                    RequestTime = Logger.ClientIP?.ToString(),
                    restRequest.Method,
                    restRequest.Resource,
                    Query = restRequest.Parameters.Where(s => s.Type == ParameterType.QueryString).Select(s => $"{s.Name}={s.Value}").DefaultIfEmpty("").Aggregate((current, next) => $"{current}&{next}"),
                    Headers = restRequest.Parameters.Where(s => s.Type == ParameterType.HttpHeader).ToDictionary(s => s.Name, s => s.Value?.ToString()),
                    RequestBody = clientStockResolvedList,
                };
                if (response.IsSuccessful)
                {
                    var RES = response.Content;
                    clientStockResolvedList = JsonConvert.DeserializeObject<JsonOceanGetSKUBody>(RES);
                    // An empty Stocks list is the end-of-data signal. If the very first page is
                    // empty, resp is returned exactly as it was constructed.
                    if (clientStockResolvedList.Stocks.Any())
                    {
                        foreach (var sku in clientStockResolvedList.Stocks)
                        {
                            // UpdateSKU must finish before UpdateUOM, because UpdateUOM looks up
                            // the item master row by the same code and needs it to exist.
                            await UpdateSKU(sku, userId, compId, Logger);
                            await UpdateUOM(sku, userId, compId, Logger);
                        }
                        if (enableDebugMode)
                        {
                            // Serilog's ForContext with true destructures the request object and
                            // the raw response into structured properties.
                            Log.ForContext("RequestType", requestType)
                           .ForContext("RequestBy", requestBy)
                           .ForContext("RequestUser", username)
                           .ForContext("RequestMessage", requestMessage, true)
                           .ForContext("Response", RES, true)
                           .Information("[Incoming] Get SKU From Smart");
                        }
                        // Page is advanced only after every stock on this page has been saved.
                        page += 1;
                        // success log
                        resp.Success = true;
                        // RestSharp reports transport state here, not the HTTP code. On success
                        // this reads Completed.
                        resp.Message = response.ResponseStatus.ToString();
                        // Logger.Log runs whatever enableDebugMode is set to, so each page leaves
                        // one access entry for the company.
                        Logger.Log(compId, "OceanSmartApiAccess", resp.Message);
                    }
                    else break;
                }
                else
                {
                    var RES = response.Content;
                    if (enableDebugMode)
                    {
                        Log.ForContext("RequestType", requestType)
                           .ForContext("RequestBy", requestBy)
                           .ForContext("RequestUser", username)
                           .ForContext("RequestMessage", requestMessage, true)
                           .ForContext("Response", RES, true)
                           .Information("[Incoming] Get SKU From Smart");
                    }
                    // IsSuccessful is false for non-2xx replies as well as for transport errors.
                    // For example, a 404 reply still has ResponseStatus Completed, so the message
                    // reads Completed while Success is false.
                    resp.Success = false;
                    resp.Message = response.ResponseStatus.ToString();
                    // failed log
                    Logger.Log(compId, "OceanSmartApiAccess", resp.Message);
                    // A failure stops paging, so later pages are not requested in this call. SKUs
                    // already saved from earlier pages stay saved.
                    break;
                }
            }
            // The result reflects only the final iteration, not a summary of all pages.
            return resp;
        }
        /// <summary>
        /// Inserts or updates one a_item_master row, matched on Code equal to AcStockID. The match
        /// does not filter by company. Each lookup id is resolved before the insert or update, and
        /// each lookup helper may create and save its own row in a separate context.
        /// </summary>
        private static async Task UpdateSKU(Sku sku, int userId, int compId, LogHelper logger)
        {
            using (var db = new CyrivelDataEntities())
            {
                var exist = db.a_item_master.FirstOrDefault(s => s.Code == sku.AcStockID);
                // Only new items take the first printing template. Updates leave
                // PrintingTemplateId as it is, and with no templates it is stored as null.
                var printer = db.a_printing_template.FirstOrDefault();
                // Each helper keeps its own context and saves immediately. A new group, brand,
                // size or color is therefore committed even if the item save later throws.
                int ItemGroupId = await GetItemGroupId(compId, userId, sku.AcStockGroupID, logger);
                int ItemBrandId = await GetItemBrandId(compId, userId, sku.AcStockBrandID, logger);
                int ItemSizeId = await GetItemSizeId(compId, userId, sku.AcStockSizeID, logger);
                int ItemColorId = await GetItemColorId(compId, userId, sku.AcStockColorID, logger);
                if (exist == null)
                {
                    // IsActive is true only for the exact string "Y". "y", "N", null or anything
                    // else gives false.
                    var newRec = new a_item_master
                    {
                        Code = sku.AcStockID,
                        Description = sku.StockDescription1,
                        LongDesription = sku.StockDescription2,
                        PrintingTemplateId = printer == null ? new int?() : printer.PrintingTemplateId,
                        ItemGroupId = ItemGroupId,
                        ItemBrandId = ItemBrandId,
                        ItemSizeId = ItemSizeId,
                        ItemColorId = ItemColorId,
                        MinStockLevel = sku.QuantityMinimumLevel,
                        IsActive = sku.StockIsActive == "Y" ? true : false,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                    };
                    db.a_item_master.Add(newRec);
                    await db.SaveChangesAsync();
                    logger.Log(compId, "OceanSmartApiAccess", $"Sku[{newRec.Code}] successfully created!");
                }
                else
                {
                    // Code, CreatedBy, CreatedDate and PrintingTemplateId are left untouched on
                    // update. Only the descriptive, lookup, stock level, active and audit fields
                    // are overwritten.
                    exist.Description = sku.StockDescription1;
                    exist.LongDesription = sku.StockDescription2;
                    exist.ItemGroupId = ItemGroupId;
                    exist.ItemBrandId = ItemBrandId;
                    exist.ItemSizeId = ItemSizeId;
                    exist.ItemColorId = ItemColorId;
                    exist.MinStockLevel = sku.QuantityMinimumLevel;
                    exist.IsActive = sku.StockIsActive == "Y" ? true : false;
                    exist.UpdatedBy = userId;
                    exist.UpdatedDate = DateTime.Now;
                    // The row was loaded through this same context, so it is already tracked.
                    // Setting Modified marks every column for update rather than only the changed
                    // ones.
                    db.Entry(exist).State = System.Data.Entity.EntityState.Modified;
                    await db.SaveChangesAsync();
                    logger.Log(compId, "OceanSmartApiAccess", $"Sku[{exist.Code}] successfully updated!");
                }
            }
        }
        /// <summary>
        /// Ensures the item has a UOM row for the SKU's AcStockUOMID. The item master row is found
        /// by code, so this relies on UpdateSKU having saved it first.
        /// </summary>
        private static async Task UpdateUOM(Sku sku, int userId, int compId, LogHelper logger)
        {
            using (var db = new CyrivelDataEntities())
            {
                var existSku = db.a_item_master.FirstOrDefault(s => s.Code == sku.AcStockID);
                // The UOM is matched on both the item and the code, so the same UOM code can exist
                // separately under different items.
                var existUom = db.a_item_uom.FirstOrDefault(s => s.ItemMasterId == existSku.ItemMasterId && s.Code == sku.AcStockUOMID);
                if (existUom == null)
                {
                    // The first UOM created for an item becomes its base unit. Any later new code
                    // for the same item is added as non-base. For example, if an item first
                    // arrives as "PCS" and later as "BOX", PCS is the base and BOX is not.
                    var existBaseUom = db.a_item_uom.FirstOrDefault(s => s.ItemMasterId == existSku.ItemMasterId && s.IsBase == true);
                    // New UOMs are stored with Multiplier 1 and use the code as the description.
                    // Nothing here changes the multiplier afterwards.
                    var newRec = new a_item_uom
                    {
                        Multiplier = 1M,
                        ItemMasterId = existSku.ItemMasterId,
                        CompanyId = compId,
                        Code = sku.AcStockUOMID,
                        Description = sku.AcStockUOMID,
                        IsBase = existBaseUom == null ? true : false,
                        IsActive = true,
                        Height = sku.StockDimensionHeight,
                        Length = sku.StockDimensionLength,
                        Width = sku.StockDimensionWidth,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                    };
                    db.a_item_uom.Add(newRec);
                    await db.SaveChangesAsync();
                    logger.Log(compId, "OceanSmartApiAccess", $"Uom[{newRec.Code}] successfully created!");
                }
                else
                {
                    // Existing UOMs get only their dimensions and audit fields refreshed. Base
                    // flag, multiplier, description and active state are kept.
                    existUom.Height = sku.StockDimensionHeight;
                    existUom.Length = sku.StockDimensionLength;
                    existUom.Width = sku.StockDimensionWidth;
                    existUom.UpdatedBy = userId;
                    existUom.UpdatedDate = DateTime.Now;
                    db.Entry(existUom).State = System.Data.Entity.EntityState.Modified;
                    await db.SaveChangesAsync();
                    logger.Log(compId, "OceanSmartApiAccess", $"Uom[{existUom.Code}] successfully updated!");
                }
            }
        }

        /// <summary>
        /// Returns the id of the company's item group with this code, inserting one whose
        /// description is the code when none exists. The brand, size and color helpers below follow
        /// the same pattern against their own tables.
        /// </summary>
        private static async Task<int> GetItemGroupId(int compId, int userId, string code, LogHelper logger)
        {
            using (var db = new CyrivelDataEntities())
            {
                // Unlike the item and warehouse lookups, this match is scoped to the company as
                // well as the code.
                var exist = db.a_item_group.FirstOrDefault(s => s.CompanyId == compId && s.Code == code);
                if (exist == null)
                {
                    var newRec = new a_item_group()
                    {
                        CompanyId = compId,
                        Code = code,
                        Description = code,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                    };
                    db.a_item_group.Add(newRec);
                    // Entity Framework fills the generated key into newRec after SaveChangesAsync,
                    // which is why the id can be returned straight after the save.
                    await db.SaveChangesAsync();
                    logger.Log(compId, "OceanSmartApiAccess", $"ItemGroup[{newRec.Code}] successfully created!");
                    return newRec.ItemGroupId;
                }
                else return exist.ItemGroupId;
            }
        }
        /// <summary>
        /// Same get-or-create pattern as GetItemGroupId, applied to a_item_brand and keyed by
        /// company and code.
        /// </summary>
        private static async Task<int> GetItemBrandId(int compId, int userId, string code, LogHelper logger)
        {
            using (var db = new CyrivelDataEntities())
            {
                var exist = db.a_item_brand.FirstOrDefault(s => s.CompanyId == compId && s.Code == code);
                if (exist == null)
                {
                    var newRec = new a_item_brand()
                    {
                        CompanyId = compId,
                        Code = code,
                        Description = code,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                    };
                    db.a_item_brand.Add(newRec);
                    await db.SaveChangesAsync();
                    logger.Log(compId, "OceanSmartApiAccess", $"ItemBrand[{newRec.Code}] successfully created!");
                    return newRec.ItemBrandId;
                }
                else return exist.ItemBrandId;
            }
        }
        /// <summary>
        /// Same get-or-create pattern as GetItemGroupId, applied to a_item_size and keyed by
        /// company and code.
        /// </summary>
        private static async Task<int> GetItemSizeId(int compId, int userId, string code, LogHelper logger)
        {
            using (var db = new CyrivelDataEntities())
            {
                var exist = db.a_item_size.FirstOrDefault(s => s.CompanyId == compId && s.Code == code);
                if (exist == null)
                {
                    var newRec = new a_item_size()
                    {
                        CompanyId = compId,
                        Code = code,
                        Description = code,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                    };
                    db.a_item_size.Add(newRec);
                    await db.SaveChangesAsync();
                    logger.Log(compId, "OceanSmartApiAccess", $"ItemSize[{newRec.Code}] successfully created!");
                    return newRec.ItemSizeId;
                }
                else return exist.ItemSizeId;
            }
        }
        /// <summary>
        /// Same get-or-create pattern as GetItemGroupId, applied to a_item_color and keyed by
        /// company and code.
        /// </summary>
        private static async Task<int> GetItemColorId(int compId, int userId, string code, LogHelper logger)
        {
            using (var db = new CyrivelDataEntities())
            {
                var exist = db.a_item_color.FirstOrDefault(s => s.CompanyId == compId && s.Code == code);
                if (exist == null)
                {
                    var newRec = new a_item_color()
                    {
                        CompanyId = compId,
                        Code = code,
                        Description = code,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                    };
                    db.a_item_color.Add(newRec);
                    await db.SaveChangesAsync();
                    logger.Log(compId, "OceanSmartApiAccess", $"ItemColor[{newRec.Code}] successfully created!");
                    return newRec.ItemColorId;
                }
                else return exist.ItemColorId;
            }
        }
        /// <summary>
        /// Fetches all locations in a single unpaged request and upserts each one as a warehouse.
        /// It returns the transport status of that one request.
        /// </summary>
        public static async Task<JsonResponse> GetSmartEditedWarehouse(int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
        {
            JsonOceanGetWarehouseBody clientWarehouseResolvedList = new JsonOceanGetWarehouseBody();
            JsonResponse resp = new JsonResponse();
            // Unlike the SKU call, there is no paging and no date filter.
            var restRequest = new RestRequest($"{GetWarehouseEndPoint}?format=json");
            var response = restClient.Execute(restRequest);
            string requestType = "Incoming";
            string requestBy = "Cyrivel";
            var requestMessage = new
            {
                RequestTime = Logger.ClientIP?.ToString(),
                restRequest.Method,
                restRequest.Resource,
                Query = restRequest.Parameters.Where(s => s.Type == ParameterType.QueryString).Select(s => $"{s.Name}={s.Value}").DefaultIfEmpty("").Aggregate((current, next) => $"{current}&{next}"),
                Headers = restRequest.Parameters.Where(s => s.Type == ParameterType.HttpHeader).ToDictionary(s => s.Name, s => s.Value?.ToString()),
                RequestBody = clientWarehouseResolvedList,
            };
            if (response.IsSuccessful)
            {
                var RES = response.Content;
                // Debug logging happens before the locations are saved, so the raw reply is logged
                // even if a later save throws.
                clientWarehouseResolvedList = JsonConvert.DeserializeObject<JsonOceanGetWarehouseBody>(RES);
                if (enableDebugMode)
                {
                    Log.ForContext("RequestType", requestType)
                       .ForContext("RequestBy", requestBy)
                       .ForContext("RequestUser", username)
                       .ForContext("RequestMessage", requestMessage, true)
                       .ForContext("Response", RES, true)
                       .Information("[Incoming] Get Warehouse From Smart");
                }
                // Locations are saved one after another. Each call completes its own warehouse,
                // zone and bin inserts before the next location starts.
                foreach (var location in clientWarehouseResolvedList.Locations)
                {
                    await UpdateWarehouse(userId, compId, location, Logger);
                }
                // Success is set only after every location has been processed.
                resp.Success = true;
                resp.Message = response.ResponseStatus.ToString();
                Logger.Log(compId, "OceanSmartApiAccess", resp.Message);
            }
            else
            {
                var RES = response.Content;
                if (enableDebugMode)
                {
                    Log.ForContext("RequestType", requestType)
                       .ForContext("RequestBy", requestBy)
                       .ForContext("RequestUser", username)
                       .ForContext("RequestMessage", requestMessage, true)
                       .ForContext("Response", RES, true)
                       .Information("[Incoming] Get Warehouse From Smart");
                }
                // On failure no location is touched and the status string is returned as-is.
                resp.Success = false;
                resp.Message = response.ResponseStatus.ToString();
                // failed log
                Logger.Log(compId, "OceanSmartApiAccess", resp.Message);
            }
            return resp;
        }
        /// <summary>
        /// Creates or updates one warehouse matched on Code equal to AcLocationId, without a
        /// company filter. A new warehouse is built out with one zone and three staging bins.
        /// </summary>
        private static async Task UpdateWarehouse(int userId, int compId, Warehouse location, LogHelper logger)
        {
            using (var db = new CyrivelDataEntities())
            {
                // The warehouse takes the EntityId of the calling user and the first region found
                // for the company. Both are looked up even when the warehouse already exists.
                var entityId = db.a_user.FirstOrDefault(s => s.UserId == userId).EntityId;
                var regionId = db.a_region.FirstOrDefault(s => s.CompanyId == compId).RegionId;
                // These two values are used only when a new warehouse is inserted.
                var existWarehouse = db.a_warehouse.FirstOrDefault(s => s.Code == location.AcLocationId);
                if (existWarehouse == null)
                {
                    // IsActive follows the same exact-"Y" rule as SKUs.
                    var warehouse = new a_warehouse()
                    {
                        EntityId = entityId,
                        RegionId = regionId,
                        Code = location.AcLocationId,
                        Description = location.AcLocationDesc,
                        AddressLine1 = location.Address1,
                        AddressLine2 = location.Address2,
                        AddressLine3 = location.Address3,
                        Phone = location.Phone1,
                        IsActive = location.IsActive == "Y" ? true : false,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                    };
                    db.a_warehouse.Add(warehouse);
                    await db.SaveChangesAsync();
                    logger.Log(compId, "OceanSmartApiAccess", $"Warehouse[{warehouse.Code}] successfully created!");


                    // The zone needs the WarehouseId generated by the previous save, so the
                    // warehouse must be saved first. With code "WH01" the zone code is "WH01
                    // zone".
                    var zone = new a_zone()
                    {
                        WarehouseId = warehouse.WarehouseId,
                        Code = warehouse.Code + " zone",
                        Description = warehouse.Code + " zone",
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                    };
                    db.a_zone.Add(zone);
                    await db.SaveChangesAsync();
                    logger.Log(compId, "OceanSmartApiAccess", $"Zone[{zone.Code}] successfully created!");

                    // An existing bin type is reused if one exists. Otherwise "Default bin type"
                    // is created once and its generated id is used for all three bins below.
                    var any_bin_type = db.a_bin_type.FirstOrDefault();
                    //WH# Bin Type
                    var bin_type = new a_bin_type();
                    if (any_bin_type == null)
                    {
                        bin_type.Code = "Default bin type";
                        bin_type.Description = "Default bin type";
                        bin_type.IsActive = true;
                        bin_type.CreatedBy = userId;
                        bin_type.CreatedDate = DateTime.Now;
                        db.a_bin_type.Add(bin_type);
                        await db.SaveChangesAsync();
                        logger.Log(compId, "OceanSmartApiAccess", $"bin Type[{bin_type.Code}] successfully created!");
                    }
                    //WH# Receiving Bin
                    var receiving_bin = new a_bin()
                    {
                        ZoneId = zone.ZoneId,
                        BinTypeId = any_bin_type == null?bin_type.BinTypeId: any_bin_type.BinTypeId,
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
                        CreatedDate = DateTime.Now,
                    };
                    // The receiving, picking and issuance bins differ only in their staging flag
                    // and suffix. For "WH01" they become "WH01 Receiving Bin", "WH01 Picking Bin"
                    // and "WH01 Issuance Bin". All three start empty, with SERIAL capacity and
                    // capacity checks off.
                    db.a_bin.Add(receiving_bin);
                    await db.SaveChangesAsync();
                    logger.Log(compId, "OceanSmartApiAccess", $"bin[{receiving_bin.Code}] successfully created!");
                    //WH# Picking Bin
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
                        CreatedDate = DateTime.Now,
                    };
                    // Each bin is saved on its own, so a failure part way through leaves the
                    // warehouse with only the bins saved before it.
                    db.a_bin.Add(picking_bin);
                    await db.SaveChangesAsync();
                    logger.Log(compId, "OceanSmartApiAccess", $"bin[{picking_bin.Code}] successfully created!");
                    //WH# Issuance Bin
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
                        CreatedDate = DateTime.Now,
                    };
                    // This is the last of the three bins. After this save the new warehouse has
                    // one zone holding one bin for each staging role.
                    db.a_bin.Add(issuance_bin);
                    await db.SaveChangesAsync();
                    logger.Log(compId, "OceanSmartApiAccess", $"bin[{issuance_bin.Code}] successfully created!");
                }
                else
                {
                    // Only header fields are refreshed on update. Entity, region, zone and bins
                    // are not changed for an existing warehouse.
                    existWarehouse.Description = location.AcLocationDesc;
                    existWarehouse.AddressLine1 = location.Address1;
                    existWarehouse.AddressLine2 = location.Address2;
                    existWarehouse.AddressLine3 = location.Address3;
                    existWarehouse.Phone = location.Phone1;
                    existWarehouse.IsActive = location.IsActive == "Y" ? true : false;
                    existWarehouse.UpdatedBy = userId;
                    existWarehouse.UpdatedDate = DateTime.Now;
                    // The warehouse row is tracked from the query above, and Modified writes every
                    // column back.
                    db.Entry(existWarehouse).State = System.Data.Entity.EntityState.Modified;
                    await db.SaveChangesAsync();
                    logger.Log(compId, "OceanSmartApiAccess", $"Warehouse[{existWarehouse.Code}] successfully updated!");
                }
            }
        }
    }
}
