/*
 * Receives master data pushed by a vendor system and upserts it into the local model: items with
 * their brand and grouping lookups, prices, stores with their warehouse scaffolding, and sub
 * locations inside stores. Every endpoint follows the same path: optional debug logging of the
 * payload, an ACL check for the signed-in user, then field validation that stops at the first
 * failure. After that, each referenced lookup is found by code or created, and the main row is
 * inserted or updated. Lookups are saved one at a time so their generated ids can feed the rows
 * that depend on them, and no transaction wraps those saves. The reply is a JSON list carrying a
 * success or error entry, and exceptions become such an entry instead of an HTTP error.
 */
using Cyrivel.Api.Hubs;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Pelvilix;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Pelvilix
{
    [Route("api/v1/pelvilix/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class MasterDataController : ControllerBase
    {
        private readonly IHubContext<MobileSyncHub> _hub;
        private readonly IUserService _userService;

        public MasterDataController(IUserService userService, IHubContext<MobileSyncHub> hub)
        {
            _userService = userService;
            _hub = hub;
        }

        /// <summary>
        /// Upserts one item keyed by ItemCode among active items. Brand, category, size and colour
        /// are found by code or created; the sub group and sub-sub group are handled only when
        /// their codes are sent. A new item also gets a base PCS unit of measure, and in both paths
        /// the UPC is mapped as a barcode if no mapping for it exists yet.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Item Master Creation")]
        [Route("ItemMaster")]
        [HttpPost]
        public async Task<JsonResult> ItemMaster(PelvilixJsonItemMaster record)
        {
            // Every query and save in this method goes through this one context. Later lookups
            // query the database, so rows created earlier must already be saved to be found.
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat new_response = new DetailedResponseFormat();

            // These fields tag every log line below with this endpoint's name, the caller IP and
            // the user; the action stays Create even when a row is updated.
            LogHelper Logger = new LogHelper
            {
                Controller = "VItemMaster API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = ActionType.Create.ToString()
            };

            try
            {
                // The incoming payload is logged only when the user's company has debug mode on;
                // the outgoing response further down is logged either way.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Serialises the whole bound record before any validation, so rejected
                    // payloads are recorded too while debug mode is on.
                    Logger.Log(_userService.GetUserCompanyId(), "Incoming", $"Pelvilix Incoming ItemMaster {JsonConvert.SerializeObject(record)}", null);
                }

                // All four endpoints pass the same action and controller type to the ACL check, so
                // the same access decides item, price, store and sub location pushes; a denial
                // returns an Unauthenticated access! entry, not an HTTP 401.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Quarovo_Item_Master.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (record != null)
                    {
                        #region Validation

                        // Checks run in order and only the first missing field is reported; size
                        // and colour codes are not among them, so any value, empty included, goes
                        // on to the lookups below.
                        if (String.IsNullOrEmpty(record.ItemCode))
                        {
                            new_response.Success = false;  
                            new_response.Message = "Error! ItemCode cannot be empty!";
                        }
                        else if (String.IsNullOrEmpty(record.ItemDescription))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! ItemDescription cannot be empty!";
                        }
                        else if (String.IsNullOrEmpty(record.UPC))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! UPC cannot be empty!";
                        }
                        else if (String.IsNullOrEmpty(record.ItemBrandCode))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! ItemBrandCode cannot be empty!";
                        }
                        else if (String.IsNullOrEmpty(record.ItemCategory))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! ItemCategory cannot be empty!";
                        }
                        else
                        {
                            // Both ids come from the signed-in user and stamp every row created or
                            // updated below.
                            int CompanyId = _userService.GetUserCompanyId();
                            int UserId = _userService.GetUserId();

                            #region Item Brand

                            // The query matches on code and active flag only and does not filter
                            // by company id, so any active brand with this code is reused; a new
                            // brand falls back to its code as description when no ItemBrandDesc is
                            // sent.
                            a_item_brand brand = await db.a_item_brand.FirstOrDefaultAsync(s => s.Code == record.ItemBrandCode & s.IsActive);
                            if (brand == null)
                            {
                                brand = new a_item_brand
                                {
                                    CompanyId = CompanyId,
                                    Code = record.ItemBrandCode,
                                    Description = String.IsNullOrEmpty(record.ItemBrandDesc) ? record.ItemBrandCode : record.ItemBrandDesc,
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_item_brand.Add(brand);
                                // Saved at once so the generated ItemBrandId exists before the
                                // item row refers to it.
                                db.SaveChanges();
                            }

                            #endregion

                            #region Item Category

                            // The category is stored as an item group; its id is needed by the
                            // item and by a sub group created below.
                            a_item_group group = await db.a_item_group.FirstOrDefaultAsync(s => s.Code == record.ItemCategory & s.IsActive);
                            if (group == null)
                            {
                                group = new a_item_group
                                {
                                    CompanyId = CompanyId,
                                    Code = record.ItemCategory,
                                    Description = String.IsNullOrEmpty(record.ItemCategoryDesc) ? record.ItemCategory : record.ItemCategoryDesc,
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_item_group.Add(group);
                                db.SaveChanges();
                            }

                            #endregion

                            #region Item Subgroup

                            // Stays null when no sub group code is sent, which leaves
                            // ItemSubGroupId null on the item.
                            a_item_sub_group subgroup = null;
                            if (!String.IsNullOrEmpty(record.ItemSubGroup))
                            {
                                // A sub group found by code is reused even if it sits under a
                                // different group than this record's category; only a newly
                                // created one is tied to the current group.
                                subgroup = await db.a_item_sub_group.FirstOrDefaultAsync(s => s.Code == record.ItemSubGroup & s.IsActive);
                                if (subgroup == null)
                                {
                                    subgroup = new a_item_sub_group
                                    {
                                        CompanyId = CompanyId,
                                        Code = record.ItemSubGroup,
                                        ItemGroupId = group.ItemGroupId,
                                        Description = String.IsNullOrEmpty(record.ItemSubGroupDesc) ? record.ItemSubGroup : record.ItemSubGroupDesc,
                                        IsActive = true,
                                        CreatedBy = UserId,
                                        CreatedDate = DateTime.Now
                                    };
                                    db.a_item_sub_group.Add(subgroup);
                                    db.SaveChanges();
                                }
                            }

                            #endregion

                            #region Item Subgroup 2

                            // A new sub-sub group is attached to the sub group resolved above;
                            // when no sub group code was sent, that parent link is null.
                            a_item_sub_group2 subgroup2 = null;
                            if (!String.IsNullOrEmpty(record.ItemSubSubGroup))
                            {
                                subgroup2 = await db.a_item_sub_group2.FirstOrDefaultAsync(s => s.Code == record.ItemSubSubGroup & s.IsActive);
                                if (subgroup2 == null)
                                {
                                    subgroup2 = new a_item_sub_group2
                                    {
                                        CompanyId = CompanyId,
                                        ItemSubGroupId = subgroup?.ItemSubGroupId,
                                        Code = record.ItemSubSubGroup,
                                        Description = String.IsNullOrEmpty(record.ItemSubSubGroupDesc) ? record.ItemSubSubGroup : record.ItemSubSubGroupDesc,
                                        IsActive = true,
                                        CreatedBy = UserId,
                                        CreatedDate = DateTime.Now
                                    };
                                    db.a_item_sub_group2.Add(subgroup2);
                                    db.SaveChanges();
                                }
                            }

                            #endregion

                            #region Item Size

                            // SizeCode is not validated, so whatever value arrives is the code
                            // searched for and, if no active size matches, the code of a newly
                            // created size.
                            a_item_size size = await db.a_item_size.FirstOrDefaultAsync(s => s.Code == record.SizeCode & s.IsActive);
                            if (size == null)
                            {
                                size = new a_item_size
                                {
                                    CompanyId = CompanyId,
                                    Code = record.SizeCode,
                                    Description = String.IsNullOrEmpty(record.SizeDesc) ? record.SizeCode : record.SizeDesc,
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_item_size.Add(size);
                                db.SaveChanges();
                            }

                            #endregion

                            #region Item Color

                            // Same find-or-create as size; after this block a colour row always
                            // exists, so the item always gets a colour id.
                            a_item_color color = await db.a_item_color.FirstOrDefaultAsync(s => s.Code == record.ColorCode & s.IsActive);
                            if (color == null)
                            {
                                color = new a_item_color
                                {
                                    CompanyId = CompanyId,
                                    Code = record.ColorCode,
                                    Description = String.IsNullOrEmpty(record.ColorDesc) ? record.ColorCode : record.ColorDesc,
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now                                    
                                };
                                db.a_item_color.Add(color);
                                db.SaveChanges();
                            }

                            #endregion

                            #region Item Master

                            // The item key is ItemCode among active rows; an inactive item with
                            // the same code is not matched, and a new active row is created beside
                            // it.
                            a_item_master sku = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == record.ItemCode && s.IsActive);
                            if (sku == null)
                            {
                                // New items start with RFID tracking off, and the update path
                                // below never changes that flag.
                                sku = new a_item_master
                                {
                                    Code = record.ItemCode,
                                    Description = record.ItemDescription,
                                    LongDesription = record.LongDesc,
                                    ItemBrandId = brand.ItemBrandId,
                                    ItemGroupId = group.ItemGroupId,
                                    ItemSubGroupId = subgroup?.ItemSubGroupId,
                                    ItemSubGroup2Id = subgroup2?.ItemSubGroup2Id,
                                    GrossWeight = record.GrossWeight,
                                    NettWeight= record.NettWeight,
                                    ItemSizeId = size.ItemSizeId,
                                    ItemColorId = color.ItemColorId,
                                    TrackByRFID = false,
                                    isFA = record.ItemFlagVSFA,
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_item_master.Add(sku);
                                // Saved before the UOM and barcode rows because both need the
                                // generated ItemMasterId.
                                await db.SaveChangesAsync();

                                // Each new item gets a base unit PCS with multiplier 1.
                                // PriceMaster prices against an active UOM of the item, and for an
                                // item created here this is its only one until others exist.
                                a_item_uom default_uom = await db.a_item_uom.FirstOrDefaultAsync(s => s.Code == "PCS" && s.ItemMasterId == sku.ItemMasterId && s.IsActive);
                                if (default_uom == null)
                                {
                                    default_uom = new a_item_uom
                                    {
                                        CompanyId = CompanyId,
                                        ItemMasterId = sku.ItemMasterId,
                                        Code = "PCS",
                                        Description = "PCS",
                                        IsBase = true,
                                        Multiplier = 1M,
                                        IsActive = true,
                                        CreatedBy = UserId,
                                        CreatedDate = DateTime.Now
                                    };
                                    db.a_item_uom.Add(default_uom);
                                    db.SaveChanges();
                                }

                                if (!String.IsNullOrEmpty(record.UPC))
                                {
                                    // Barcodes are matched across all items; a UPC already mapped
                                    // to another item keeps that mapping, and no error is raised.
                                    a_sku_barcode_map barCodeMap = await db.a_sku_barcode_map.FirstOrDefaultAsync(s => s.Barcode == record.UPC);
                                    if(barCodeMap == null)
                                    {
                                        barCodeMap = new a_sku_barcode_map
                                        {
                                            ItemMasterId = sku.ItemMasterId,
                                            Barcode = record.UPC,
                                            CreatedBy = UserId,
                                            CreatedDate = DateTime.Now
                                        };
                                        db.a_sku_barcode_map.Add(barCodeMap);
                                        db.SaveChanges();
                                    }
                                }

                                Logger.Log(_userService.GetUserCompanyId(), "Create", $"Pelvilix Item Master Created Successfully [{record.ItemCode}]", null);

                                new_response.Success = true;
                                // The doubled braces print literal braces: item code ABC gives the
                                // localized label followed by {ABC} created successfully!
                                new_response.Message = $"{Resources.Localization.a_item_master_Code} {{{record.ItemCode}}} created successfully!";
                            }
                            else
                            {
                                // An update overwrites every descriptive field from the record, so
                                // optional values left out, such as LongDesc or the sub group
                                // codes, clear what was stored; the code, RFID flag, active flag
                                // and UOMs stay as they are.
                                sku.Description = record.ItemDescription;
                                sku.LongDesription = record.LongDesc;
                                sku.ItemBrandId = brand.ItemBrandId;
                                sku.ItemGroupId = group.ItemGroupId;
                                sku.ItemSubGroupId = subgroup?.ItemSubGroupId;
                                sku.ItemSubGroup2Id = subgroup2?.ItemSubGroup2Id;
                                sku.GrossWeight = record.GrossWeight;
                                sku.NettWeight = record.NettWeight;
                                sku.ItemSizeId = size.ItemSizeId;
                                sku.ItemColorId = color.ItemColorId;
                                sku.isFA= record.ItemFlagVSFA;
                                sku.UpdatedBy = UserId;
                                sku.UpdatedDate= DateTime.Now;

                                // Forces all columns to be written even though the entity is
                                // already tracked from the query above.
                                db.Entry(sku).State = System.Data.Entity.EntityState.Modified;
                                await db.SaveChangesAsync();

                                // Same barcode step as for a new item; a changed UPC on an
                                // existing item is added as a further mapping, and the old mapping
                                // stays.
                                if (!String.IsNullOrEmpty(record.UPC))
                                {
                                    a_sku_barcode_map barCodeMap = await db.a_sku_barcode_map.FirstOrDefaultAsync(s => s.Barcode == record.UPC);
                                    if (barCodeMap == null)
                                    {
                                        barCodeMap = new a_sku_barcode_map
                                        {
                                            ItemMasterId = sku.ItemMasterId,
                                            Barcode = record.UPC,
                                            CreatedBy = UserId,
                                            CreatedDate = DateTime.Now
                                        };
                                        db.a_sku_barcode_map.Add(barCodeMap);
                                        db.SaveChanges();
                                    }
                                }

                                // Logged under the Create category even on the update path.
                                Logger.Log(_userService.GetUserCompanyId(), "Create", $"Pelvilix Item Master Updated Successfully [{record.ItemCode}]", null);

                                new_response.Success = true;
                                new_response.Message = $"{Resources.Localization.a_item_master_Code} {{{record.ItemCode}}} updated successfully!";
                            }

                            #endregion
                        }

                        #endregion

                        #region Return Detail

                        // The single entry is added only after all saves; if any step throws, the
                        // catch adds an error entry instead of this one.
                        resp.responseDetail.Add(new_response);
                        // Logged regardless of debug mode, after validation failures as well as
                        // successes.
                        Logger.Log(_userService.GetUserCompanyId(), "Outgoing", $"Pelvilix Outgoing ItemMaster Response{JsonConvert.SerializeObject(resp)}", null);

                        #endregion
                    }
                    else
                    {
                        // A null record is answered with No data! and logged without touching the
                        // database.
                        new_response = new DetailedResponseFormat();
                        new_response.Success = false;
                        new_response.Message = "No data!";
                        resp.responseDetail.Add(new_response);
                        Logger.Log(_userService.GetUserCompanyId(), "Create", $"{new_response.Message}", null);
                    }
                }
                else
                {
                    new_response = new DetailedResponseFormat();
                    new_response.Success = false;
                    new_response.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(new_response);
                    Logger.Log(_userService.GetUserCompanyId(), "Create", $"{new_response.Message}", null);
                }

            }
            catch (Exception ex)
            {
                // Starts a fresh entry, dropping any message set before the failure; rows saved
                // before the exception stay in the database because each SaveChanges commits on
                // its own.
                new_response = new DetailedResponseFormat();
                new_response.Success = false;
                new_response.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(new_response);
                Logger.Log(_userService.GetUserCompanyId(), "Create", $"{new_response.Message}", null);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Adds a price row for an existing active item, resolving currency and price type by code
        /// and pricing against an active unit of measure of the item. The price row is matched on
        /// all of its values, so posting an identical price again writes nothing, while a different
        /// price or date adds another row.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Price Master Creation")]
        [Route("PriceMaster")]
        [HttpPost]
        public async Task<JsonResult> PriceMaster(PelvilixJsonPriceMaster record)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat new_response = new DetailedResponseFormat();

            LogHelper Logger = new LogHelper
            {
                Controller = "VPriceMaster API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = ActionType.Create.ToString()
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Incoming", $"Pelvilix Incoming PriceMaster {JsonConvert.SerializeObject(record)}", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Quarovo_Item_Master.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (record != null)
                    {
                        #region Validation

                        // The item is looked up before the field checks, so an unknown ItemCode is
                        // the first error reported, ahead of price or currency problems.
                        a_item_master sku_record = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == record.ItemCode && s.IsActive);
                        CultureInfo provider = CultureInfo.InvariantCulture;
                        // Placeholder only: every path that reaches the insert has replaced it
                        // with the parsed EffectiveDate.
                        DateTime effective_date = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);

                        if (sku_record == null)
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! Invalid ItemCode!";
                        }
                        else if (record.Price < 0)
                        {
                            // A price of 0 passes; only negative values are rejected.
                            new_response.Success = false;
                            new_response.Message = "Error! Price must be larger or equal to 0!";
                        }
                        else if (String.IsNullOrEmpty(record.Currency))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! Currency cannot be empty!";
                        }
                        else if (String.IsNullOrEmpty(record.EffectiveDate))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! EffectiveDate cannot be empty!";
                        }
                        else if (String.IsNullOrEmpty(record.PriceType))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! PriceType cannot be empty!";
                        }
                        else
                        {
                            try
                            {
                                // Needs exactly four year digits followed by two month and two day
                                // digits, read with the invariant culture and giving midnight of
                                // that day; separators or a time part fail here and become the
                                // Invalid EffectiveDate error, not an outer-catch error.
                                effective_date = DateTime.ParseExact(record.EffectiveDate, "yyyyMMdd", provider);
                            }
                            catch (Exception)
                            {
                                new_response.Success = false;
                                new_response.Message = "Error! Invalid EffectiveDate!";
                            }
                        }
                        #endregion

                        // An empty message means every check above passed, since each failure sets
                        // one; the branch below writes its own message later.
                        if (String.IsNullOrEmpty(new_response.Message))
                        {
                            int CompanyId = _userService.GetUserCompanyId();
                            int UserId = _userService.GetUserId();

                            #region Currency

                            // A new currency takes its code as description. It is created before
                            // the UOM check, so a request rejected for lacking a UOM can still
                            // leave a new currency behind.
                            a_currency currency = await db.a_currency.FirstOrDefaultAsync(s => s.Code == record.Currency & s.IsActive);
                            if (currency == null)
                            {
                                currency = new a_currency
                                {
                                    CompanyId = CompanyId,
                                    Code = record.Currency,
                                    Description = record.Currency,
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_currency.Add(currency);
                                db.SaveChanges();
                            }

                            #endregion

                            // Takes an active UOM of the item without any ordering; for an item
                            // created by ItemMaster this is its PCS base unit. With no active UOM,
                            // no price can be stored.
                            a_item_uom default_uom = await db.a_item_uom.FirstOrDefaultAsync(s => s.ItemMasterId == sku_record.ItemMasterId && s.IsActive);
                            if (default_uom != null)
                            {
                                #region Price Type

                                // Price types are per currency: the same PriceType code under two
                                // currencies resolves to two separate rows.
                                a_price_type price_type = await db.a_price_type.FirstOrDefaultAsync(s => s.Code == record.PriceType & s.CurrencyId == currency.CurrencyId & s.IsActive);
                                if (price_type == null)
                                {
                                    price_type = new a_price_type
                                    {
                                        CompanyId = CompanyId,
                                        Code = record.PriceType,
                                        Description = record.PriceType,
                                        CurrencyId = currency.CurrencyId,
                                        IsActive = true,
                                        CreatedBy = UserId,
                                        CreatedDate = DateTime.Now
                                    };
                                    db.a_price_type.Add(price_type);
                                    // Saved now so PriceTypeId is set before the price lookup and
                                    // the new row below use it.
                                    await db.SaveChangesAsync();
                                }

                                #endregion

                                #region Item Unit Price

                                // Matches on item, UOM, currency, price type, effective date and
                                // the price itself. Example: with a row at 10.00 from some date,
                                // posting 10.00 for that date again finds it and changes nothing,
                                // while posting 12.00 for the same date finds no match and adds a
                                // second row.
                                a_unit_price unit_price = await db.a_unit_price.FirstOrDefaultAsync(s => s.ItemMasterId == sku_record.ItemMasterId && s.ItemUomId == default_uom.ItemUomId && s.CurrencyId == currency.CurrencyId && s.UnitPrice == record.Price && s.PriceTypeId == price_type.PriceTypeId && s.EffectiveDateFrom == effective_date);
                                if (unit_price == null)
                                {
                                    unit_price = new a_unit_price
                                    {
                                        ItemMasterId = sku_record.ItemMasterId,
                                        ItemUomId = default_uom.ItemUomId,
                                        UnitPrice = record.Price,
                                        CurrencyId = currency.CurrencyId,
                                        PriceTypeId = price_type.PriceTypeId,
                                        EffectiveDateFrom = effective_date,
                                        IsActive = true,
                                        CreatedBy = UserId,
                                        CreatedDate = DateTime.Now 
                                    };
                                    db.a_unit_price.Add(unit_price);
                                    await db.SaveChangesAsync();

                                    Logger.Log(_userService.GetUserCompanyId(), "Create", $"Pelvilix Price Master Created Successfully [{record.ItemCode}]", null);

                                    new_response.Success = true;
                                    new_response.Message = $"Price for {{{record.ItemCode}}} created successfully!";
                                }
                                else
                                {
                                    // Reached only when an identical row already exists; nothing
                                    // is written despite the updated message.
                                    Logger.Log(_userService.GetUserCompanyId(), "Create", $"Pelvilix Price Master Updated Successfully [{record.ItemCode}]", null);

                                    new_response.Success = true;
                                    new_response.Message = $"Price for {{{record.ItemCode}}} updated successfully!";
                                }

                                #endregion
                            }
                            else
                            {
                                // Logged as an error but still under the Create category.
                                Logger.Log(_userService.GetUserCompanyId(), "Create", $"Error! No valid UOM found during Pelvilix price master creation for [{record.ItemCode}]", null);

                                new_response.Success = false;
                                new_response.Message = "Error! No valid unit of measurement found!";
                            }

                        }

                        #region Return Detail

                        resp.responseDetail.Add(new_response);
                        Logger.Log(_userService.GetUserCompanyId(), "Outgoing", $"Pelvilix Outgoing PriceMaster Response{JsonConvert.SerializeObject(resp)}", null);

                        #endregion
                    }
                    else
                    {
                        new_response = new DetailedResponseFormat();
                        new_response.Success = false;
                        new_response.Message = "No data!";
                        resp.responseDetail.Add(new_response);
                        Logger.Log(_userService.GetUserCompanyId(), "Create", $"{new_response.Message}", null);
                    }
                }
                else
                {
                    new_response = new DetailedResponseFormat();
                    new_response.Success = false;
                    new_response.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(new_response);
                    Logger.Log(_userService.GetUserCompanyId(), "Create", $"{new_response.Message}", null);
                }
            }
            catch (Exception ex)
            {
                new_response = new DetailedResponseFormat();
                new_response.Success = false;
                new_response.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(new_response);
                Logger.Log(_userService.GetUserCompanyId(), "Create", $"{new_response.Message}", null);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Upserts one store as a warehouse keyed by LocationId. It first resolves or creates the
        /// currency, price type, entity group, entity and brand, plus a fixed country and region. A
        /// new warehouse also gets one zone and two staging bins. In both paths the warehouse is
        /// then linked to a matching price type if one is found.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Store Master Creation")]
        [Route("StoreMaster")]
        [HttpPost]
        public async Task<JsonResult> StoreMaster(PelvilixJsonStoreMaster record)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat new_response = new DetailedResponseFormat();

            LogHelper Logger = new LogHelper
            {
                Controller = "VStoreMaster API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = ActionType.Create.ToString()
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Incoming", $"Pelvilix Incoming StoreMaster {JsonConvert.SerializeObject(record)}", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Quarovo_Item_Master.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (record != null)
                    {
                        #region Validation

                        // Every field in this chain is required, but unlike the other endpoints it
                        // has no closing else; success is detected afterwards by the empty
                        // message.
                        if (String.IsNullOrEmpty(record.CompanyId))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! CompanyId cannot be empty!";
                        }
                        else if (String.IsNullOrEmpty(record.EntityID))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! EntityID cannot be empty!";
                        }
                        else if (String.IsNullOrEmpty(record.FacilityId))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! FacilityId cannot be empty!";
                        }
                        else if (String.IsNullOrEmpty(record.LocTypeId))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! LocTypeId cannot be empty!";
                        }
                        else if (String.IsNullOrEmpty(record.LocationId))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! LocationId cannot be empty!";
                        }
                        else if (String.IsNullOrEmpty(record.PriceType))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! PriceType cannot be empty!";
                        }
                        else if (String.IsNullOrEmpty(record.Currency))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! Currency cannot be empty!";
                        }
                        else if (String.IsNullOrEmpty(record.BrandId))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! BrandId cannot be empty!";
                        }
                        #endregion

                        if (String.IsNullOrEmpty(new_response.Message))
                        {
                            // The record's CompanyId only has to be non-empty; company ids on new
                            // rows come from the signed-in user.
                            int CompanyId = _userService.GetUserCompanyId();
                            int UserId = _userService.GetUserId();

                            #region Currency

                            // The first company row in the table, unfiltered; only its Apk2Version
                            // is used, for new warehouses, and without any company row that
                            // version is null.
                            a_company company = db.a_company.FirstOrDefault();
                            a_currency currency = await db.a_currency.FirstOrDefaultAsync(s => s.Code == record.Currency & s.IsActive);
                            if (currency == null)
                            {
                                currency = new a_currency
                                {
                                    CompanyId = CompanyId,
                                    Code = record.Currency,
                                    Description = record.Currency,
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_currency.Add(currency);

                                await db.SaveChangesAsync();
                            }

                            #endregion

                            #region Price Type

                            // Resolved by code within the currency just found, as in PriceMaster.
                            a_price_type price_type = await db.a_price_type.FirstOrDefaultAsync(s => s.Code == record.PriceType & s.CurrencyId == currency.CurrencyId & s.IsActive);
                            if (price_type == null)
                            {
                                price_type = new a_price_type
                                {
                                    CompanyId = CompanyId,
                                    Code = record.PriceType,
                                    Description = record.PriceType,
                                    CurrencyId = currency.CurrencyId,
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_price_type.Add(price_type);

                                await db.SaveChangesAsync();
                            }

                            #endregion

                            #region Country

                            // Country and region use fixed codes instead of request fields and are
                            // matched by code alone, inactive rows included, so every store
                            // created here lands in the same region.
                            a_country country = await db.a_country.FirstOrDefaultAsync(s => s.Code == "MY");
                            if (country == null)
                            {
                                country = new a_country
                                {
                                    Code = "MY",
                                    Description = "Malaysia",
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_country.Add(country);
                                db.SaveChanges();
                            }

                            #endregion

                            #region Entity Group

                            // EntityID names the entity group and FacilityId the entity inside it.
                            a_entity_group entity_group = await db.a_entity_group.FirstOrDefaultAsync(s => s.Code == record.EntityID & s.IsActive);
                            if (entity_group == null)
                            {
                                entity_group = new a_entity_group
                                {
                                    CompanyId = CompanyId,
                                    Code = record.EntityID,
                                    Description = record.EntityID,
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_entity_group.Add(entity_group);
                                db.SaveChanges();
                            }

                            #endregion

                            #region Entity

                            // An entity found by FacilityId keeps its existing group even when the
                            // record's EntityID resolves to a different group; only a newly
                            // created entity is placed under the group above.
                            a_entity entity = await db.a_entity.FirstOrDefaultAsync(s => s.Code == record.FacilityId & s.IsActive);
                            if (entity == null)
                            {
                                entity = new a_entity
                                {
                                    EntityGroupId = entity_group.EntityGroupId,
                                    Code = record.FacilityId,
                                    Description = record.FacilityId,
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_entity.Add(entity);
                                db.SaveChanges();
                            }

                            #endregion

                            #region Region

                            a_region region = await db.a_region.FirstOrDefaultAsync(s => s.Code == "SEA");
                            if (region == null)
                            {
                                region = new a_region
                                {
                                    CompanyId = CompanyId,                                    
                                    CountryId = country.CountryId,
                                    Code = "SEA",
                                    Description = "South East Asia",
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_region.Add(region);
                                db.SaveChanges();
                            }

                            #endregion

                            #region Item Brand

                            // Uses the same brand table as ItemMaster, so a brand code already
                            // created for items is reused for the store.
                            a_item_brand brand = await db.a_item_brand.FirstOrDefaultAsync(s => s.Code == record.BrandId & s.IsActive);
                            if (brand == null)
                            {
                                brand = new a_item_brand
                                {
                                    CompanyId = CompanyId,
                                    Code = record.BrandId,
                                    Description = record.BrandId,
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_item_brand.Add(brand);
                                db.SaveChanges();
                            }

                            #endregion

                            #region Warehouse

                            // The warehouse key is LocationId among active rows; the zone, bins
                            // and price type link all hang off its WarehouseId.
                            a_warehouse warehouse = await db.a_warehouse.FirstOrDefaultAsync(s => s.Code == record.LocationId & s.IsActive);
                            if (warehouse == null)
                            {
                                // LocationTypeId takes the raw LocTypeId string. Inventory
                                // tracking is off only for the one brand code compared here and on
                                // for every other brand. ApkVersion is copied only at creation;
                                // the update path never refreshes it.
                                warehouse = new a_warehouse
                                {
                                    EntityId = entity.EntityId,
                                    RegionId = region.RegionId,
                                    Code = record.LocationId,
                                    Description = record.LocationDesc,
                                    LocationTypeId = record.LocTypeId,
                                    ItemBrandId = brand.ItemBrandId,
                                    AddressLine1 = record.DeliveryAddress1,
                                    AddressLine2 = record.DeliveryAddress2,
                                    AddressLine3 = record.DeliveryAddress3,
                                    Email = record.EmailAddress,
                                    Phone = record.PhoneNumber,
                                    IsHQ = false,
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now,
                                    IsTrackInventory = brand.Code == "VCS" ? false : true,
                                    ApkVersion = company?.Apk2Version
                                };
                                db.a_warehouse.Add(warehouse);
                                // Saved first so the zone can refer to WarehouseId.
                                await db.SaveChangesAsync();

                                // Any active bin type is reused, in no set order; a DEFAULT bin
                                // type is created only when no active one exists.
                                a_bin_type default_type = await db.a_bin_type.FirstOrDefaultAsync(s => s.IsActive);
                                if (default_type == null)
                                {
                                    default_type = new a_bin_type
                                    {
                                        Code = "DEFAULT",
                                        IsActive = true,
                                        CreatedBy = UserId,
                                        CreatedDate = DateTime.Now
                                    };
                                    db.a_bin_type.Add(default_type);
                                    await db.SaveChangesAsync();
                                }

                                // Each new warehouse gets one zone named after its code, saved on
                                // its own so the bins can refer to ZoneId.
                                a_zone zone = new a_zone
                                {
                                    WarehouseId = warehouse.WarehouseId,
                                    Code = warehouse.Code,
                                    Description = warehouse.Code,
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_zone.Add(zone);
                                await db.SaveChangesAsync();

                                // Two staging bins per zone, named by suffix: LocationId S01 gives
                                // zone S01 with bins S01_Rcv_Staging for receiving and
                                // S01_Iss_Staging for issuance. Neither is marked for picking.
                                a_bin rcv_staging = new a_bin
                                {
                                    ZoneId = zone.ZoneId,
                                    BinTypeId = default_type.BinTypeId,
                                    Code = zone.Code + "_Rcv_Staging",
                                    Description = zone.Code,
                                    CapacityMethod = "SERIAL",
                                    CapacityActivated = false,
                                    IsReceivingStaging = true,
                                    IsIssuanceStaging = false,
                                    IsPickingStaging = false,
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_bin.Add(rcv_staging);

                                a_bin iss_staging = new a_bin
                                {
                                    ZoneId = zone.ZoneId,
                                    BinTypeId = default_type.BinTypeId,
                                    Code = zone.Code + "_Iss_Staging",
                                    Description = zone.Code,
                                    CapacityMethod = "SERIAL",
                                    CapacityActivated = false,
                                    IsReceivingStaging = false,
                                    IsIssuanceStaging = true,
                                    IsPickingStaging = false,
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_bin.Add(iss_staging);

                                // One save inserts both bins.
                                await db.SaveChangesAsync();

                                Logger.Log(_userService.GetUserCompanyId(), "Create", $"Pelvilix Store Master Created Successfully [{record.LocationId}]", null);

                                new_response.Success = true;
                                new_response.Message = $"{Resources.Localization.a_warehouse_Code} {{{record.LocationId}}} created successfully!";
                            }
                            else
                            {
                                // The update rewrites the descriptive fields and links but leaves
                                // the code, zone, bins and ApkVersion alone; an address, email or
                                // phone left out of the record becomes null.
                                warehouse.EntityId = entity.EntityId;
                                warehouse.RegionId = region.RegionId;
                                warehouse.Description = record.LocationDesc;
                                warehouse.LocationTypeId = record.LocTypeId;
                                warehouse.ItemBrandId = brand.ItemBrandId;
                                warehouse.AddressLine1 = record.DeliveryAddress1;
                                warehouse.AddressLine2 = record.DeliveryAddress2;
                                warehouse.AddressLine3 = record.DeliveryAddress3;
                                warehouse.Email = record.EmailAddress;
                                warehouse.Phone = record.PhoneNumber;
                                warehouse.IsHQ = false;
                                warehouse.IsActive = true;                               
                                warehouse.UpdatedBy = UserId;
                                warehouse.UpdatedDate= DateTime.Now;
                                // Recomputed on every update, so changing a store's brand can
                                // switch inventory tracking on or off.
                                warehouse.IsTrackInventory = brand.Code == "VCS" ? false : true;

                                db.Entry(warehouse).State = System.Data.Entity.EntityState.Modified;
                                await db.SaveChangesAsync();

                                Logger.Log(_userService.GetUserCompanyId(), "Create", $"Pelvilix Store Master Updated Successfully [{record.LocationId}]", null);

                                new_response.Success = true;
                                new_response.Message = $"{Resources.Localization.a_warehouse_Code} {{{record.LocationId}}} updated successfully!";
                            }

                            #endregion

                            #region Warehouse Price Type
                            // Found again by price type code and the currency's code through the
                            // navigation. This runs for new and updated warehouses alike, so an
                            // existing store gains a link to a newly named price type while its
                            // earlier links stay.
                            a_price_type price_type2 = await db.a_price_type.FirstOrDefaultAsync(s => s.Code == record.PriceType && s.a_currency.Code == record.Currency && s.IsActive);
                            if(price_type2 != null)
                            {
                                // A link is added only when this warehouse and price type are not
                                // linked yet, so repeating the request adds no duplicate.
                                a_warehouse_price_type_map warehouse_pricr_type_map = await db.a_warehouse_price_type_map.FirstOrDefaultAsync(s => s.WarehouseId == warehouse.WarehouseId && s.PriceTypeId == price_type2.PriceTypeId);
                                if(warehouse_pricr_type_map == null)
                                {
                                    warehouse_pricr_type_map = new a_warehouse_price_type_map
                                    {
                                        WarehouseId = warehouse.WarehouseId,
                                        PriceTypeId = price_type2.PriceTypeId,
                                        CreatedBy = UserId,
                                        CreatedDate = DateTime.Now,
                                    };

                                    db.a_warehouse_price_type_map.Add(warehouse_pricr_type_map);
                                    await db.SaveChangesAsync();
                                }
                            }
                            #endregion
                        }

                        #region Return Detail

                        // Added after the price type link step, so an exception there replaces the
                        // success message with the catch's error even though the warehouse was
                        // already saved.
                        resp.responseDetail.Add(new_response);
                        Logger.Log(_userService.GetUserCompanyId(), "Outgoing", $"Pelvilix Outgoing StoreMaster Response{JsonConvert.SerializeObject(resp)}", null);

                        #endregion
                    }
                    else
                    {
                        new_response = new DetailedResponseFormat();
                        new_response.Success = false;
                        new_response.Message = "No data!";
                        resp.responseDetail.Add(new_response);
                        Logger.Log(_userService.GetUserCompanyId(), "Create", $"{new_response.Message}", null);
                    }
                }
                else
                {
                    new_response = new DetailedResponseFormat();
                    new_response.Success = false;
                    new_response.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(new_response);
                    Logger.Log(_userService.GetUserCompanyId(), "Create", $"{new_response.Message}", null);
                }

            }
            catch (Exception ex)
            {
                new_response = new DetailedResponseFormat();
                new_response.Success = false;
                new_response.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(new_response);
                Logger.Log(_userService.GetUserCompanyId(), "Create", $"{new_response.Message}", null);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Upserts a sub location keyed by its code within an existing active store; a repeat post
        /// only updates its description. The store is never created here, and an unknown StoreCode
        /// is an error.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Sub Location Master Creation")]
        [Route("SubLocationMaster")]
        [HttpPost]
        public async Task<JsonResult> SubLocationMaster(PelvilixJsonSubLocationMaster record)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat new_response = new DetailedResponseFormat();

            LogHelper Logger = new LogHelper
            {
                Controller = "VSubLocationMaster API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = ActionType.Create.ToString()
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Incoming", $"Pelvilix Incoming SubLocationMaster {JsonConvert.SerializeObject(record)}", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Quarovo_Item_Master.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (record != null)
                    {
                        #region Validation

                        // The store is looked up first, so an unknown StoreCode is reported before
                        // a missing SubLocationCode.
                        a_warehouse warehouse = await db.a_warehouse.FirstOrDefaultAsync(s => s.Code == record.StoreCode && s.IsActive);
                        if(warehouse == null)
                        {
                            new_response.Success = false;
                            new_response.Message = $"Error! Invalid StoreCode!";
                        }
                        else if (String.IsNullOrEmpty(record.SubLocationCode))
                        {
                            new_response.Success = false;
                            new_response.Message = $"Error! SubLocationCode cannot be empty!";
                        }
                        #endregion

                        else
                        {
                            // The region directive above is a preprocessor line and does not break
                            // the else-if chain; this branch runs only when both checks passed.
                            int CompanyId = _userService.GetUserCompanyId();
                            int UserId = _userService.GetUserId();

                            #region Sub Warehouse

                            // The match includes WarehouseId, so the same sub location code can
                            // exist under different stores; an inactive row with this code is
                            // ignored, and a new one is added.
                            a_sub_warehouse sub_warehouse = await db.a_sub_warehouse.FirstOrDefaultAsync(s => s.WarehouseId == warehouse.WarehouseId && s.Code == record.SubLocationCode && s.IsActive);
                            if (sub_warehouse == null)
                            {
                                sub_warehouse = new a_sub_warehouse
                                {
                                    WarehouseId = warehouse.WarehouseId,
                                    Code = record.SubLocationCode,
                                    Description = record.SubLocationDesc,
                                    IsActive = true,
                                    CreatedBy = UserId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_sub_warehouse.Add(sub_warehouse);
                                await db.SaveChangesAsync();

                                Logger.Log(_userService.GetUserCompanyId(), "Create", $"Pelvilix Sub Location Master Created Successfully [{record.SubLocationCode}]", null);

                                new_response.Success = true;
                                new_response.Message = $"Sub Location Master {{{record.SubLocationCode}}} created successfully!";
                            }
                            else
                            {
                                // A missing SubLocationDesc clears the stored description.
                                sub_warehouse.Description = record.SubLocationDesc;
                                sub_warehouse.UpdatedBy = UserId;
                                sub_warehouse.UpdatedDate = DateTime.Now;

                                db.Entry(sub_warehouse).State = System.Data.Entity.EntityState.Modified;
                                await db.SaveChangesAsync();

                                Logger.Log(_userService.GetUserCompanyId(), "Create", $"Pelvilix Sub Location Master Updated Successfully [{record.SubLocationCode}]", null);

                                new_response.Success = true;
                                new_response.Message = $"Sub Location Master {{{record.SubLocationCode}}} updated successfully!";
                            }

                            #endregion
                        }

                        #region Return Detail

                        resp.responseDetail.Add(new_response);
                        Logger.Log(_userService.GetUserCompanyId(), "Outgoing", $"Pelvilix Outgoing SubLocationMaster Response{JsonConvert.SerializeObject(resp)}", null);

                        #endregion
                    }
                    else
                    {
                        new_response = new DetailedResponseFormat();
                        new_response.Success = false;
                        new_response.Message = "No data!";
                        resp.responseDetail.Add(new_response);
                        Logger.Log(_userService.GetUserCompanyId(), "Create", $"{new_response.Message}", null);
                    }
                }
                else
                {
                    new_response = new DetailedResponseFormat();
                    new_response.Success = false;
                    new_response.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(new_response);
                    Logger.Log(_userService.GetUserCompanyId(), "Create", $"{new_response.Message}", null);
                }

            }
            catch (Exception ex)
            {
                new_response = new DetailedResponseFormat();
                new_response.Success = false;
                new_response.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(new_response);
                Logger.Log(_userService.GetUserCompanyId(), "Create", $"{new_response.Message}", null);
            }

            return new JsonResult(resp);
        }
    }
}
