/*
 * Receives batches of master data from an external system (customers, vendors, stock groups, item
 * masters and item units of measure) and inserts or updates the matching rows for the caller's
 * company. Every action follows the same path. It builds a logger from the request, reads the
 * company and user ids from the injected user service, and checks API access for an update on
 * master data. It then loops over the posted list, looking up each record by its code and
 * modifying the row if found or adding it if not, and saves. All actions share one data context
 * held in a field, so entities added or modified earlier in a request stay tracked until a save.
 * Each action answers with a JSON response whose Success flag and Message describe the outcome,
 * and caught exceptions are returned as that message rather than rethrown.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;


namespace Cyrivel.Api.Controllers.V1.Integration
{
    /// <summary>
    /// The [controller] token resolves to MasterDataIntegration, so the actions sit under
    /// api/v1/integration/MasterDataIntegration/. The ApiExplorerSettings attribute keeps them out
    /// of generated API descriptions such as Swagger.
    /// </summary>
    [Route("api/v1/integration/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class MasterDataIntegrationController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's username, ids and company settings. Every action dereferences it
        /// with the null-forgiving operator, so a null injection fails at the logger setup, before
        /// the try block, and is not turned into a JSON response.
        /// </summary>
        private readonly IUserService? _userService;
        /// <summary>
        /// ASP.NET Core creates a controller per request, so each request starts with an empty
        /// change tracker. Within an action, every query and save goes through this one context.
        /// </summary>
        CyrivelDataEntities db = new CyrivelDataEntities();
        public MasterDataIntegrationController(IUserService? userService)
        {
            _userService = userService;

        }


        /// <summary>
        /// Upserts customers by account number within the caller's company and links each one to a
        /// customer group found by group code, creating the group first when no row has that code.
        /// Returns Success false with a fixed message when the list is null, and an access-denied
        /// message when the ACL check fails.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UploadCustomers")]
        [HttpPost]
        public async Task<JsonResult> UploadCustomers(JsonCustomerList customerList)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            // The logger carries the action name, client IP and username for later Log calls. It
            // is built outside the try, so a null remote address throws out of the action rather
            // than into the catch.
            LogHelper Logger = new LogHelper
            {
                Controller = "UploadCustomers",
                ClientIP = HttpContext.Connection.RemoteIpAddress!.ToString(),
                Username = _userService!.GetUsername(),
                Action = "UploadCustomers"
            };
            try
            {
                // The company id filters every customer lookup and is stamped on each new
                // customer. The user id fills CreatedBy on new rows.
                int companyId = _userService!.GetUserCompanyId();
                int userId = _userService!.GetUserId();
                // Asks for Update rights on MasterData for this user, company and client IP. When
                // the check fails, nothing is read or written.
                if (AclHelper.hasApiAccess(this._userService!.GetUsername(), this._userService!.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress!.ToString()))
                {
                    if (customerList!=null)
                    {
                        // A null Customers collection inside a non-null list makes the foreach
                        // throw, which the catch reports as a failure with the exception message.
                        foreach (var cus in customerList.Customers)
                        {
                            //check customer
                            a_customer? cust =  await db.a_customer.FirstOrDefaultAsync(x => x.Code == cus.AccNo&&x.CompanyId==companyId);
                            //check customer Group

                            a_customer_group? group = await db.a_customer_group.FirstOrDefaultAsync(x => x.Code == cus.Group);
                            // A new group is saved at once so the database assigns CustomerGroupId
                            // before the customer references it. That save also flushes customers
                            // added or modified earlier in the loop. A later entry with the same
                            // group code then finds the saved row.
                            if(group==null)
                            {
                                group = new a_customer_group
                                {
                                    Code = cus.Group,
                                    CreatedBy = _userService.GetUserId(),
                                    CreatedDate = DateTime.Now,
                                    Description = cus.Group,
                                    IsActive = true
                                };
                                db.a_customer_group.Add(group);
                                await db.SaveChangesAsync();
                            }
                            // The customer query reads the database, not pending additions. If the
                            // same AccNo appears twice in one upload with no group save between
                            // them, both entries are added as new rows.
                            if (cust != null)
                            {
                                // Only description, group and audit fields change on update; Code,
                                // CompanyId and IsActive keep their stored values.
                                cust.Description = cus.CompanyName;
                                cust.UpdatedBy = _userService!.GetUserId();
                                cust.UpdatedDate = DateTime.Now;
                                cust.CustomerGroupId = group.CustomerGroupId;
                                // Setting the state to Modified marks every property of the entity
                                // for update, not only the ones assigned above.
                                db.Entry(cust).State = EntityState.Modified;
                            }
                            else
                            {
                                cust = new a_customer
                                {
                                    Code = cus.AccNo,
                                    CompanyId = companyId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    IsActive = true,
                                    Description = cus.CompanyName,
                                    CustomerGroupId = group.CustomerGroupId,
                                };
                                db.a_customer.Add(cust);
                            }
                        }
                       // Commits all remaining customer inserts and updates in one transaction, so
                       // a failure here writes none of them. Groups saved earlier in the loop stay
                       // written.
                       await  db.SaveChangesAsync();
                        resp.Message = $"Data uploaded successfully";
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Failed to submit Customer Master data";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = $"Unauthenticated Access!";
                   // Logging happens only when the caller's company has EnableDebugMode on.
                   if(this._userService.GetUserCompany().EnableDebugMode) Logger.Log(this._userService.GetUserCompanyId(), "Customer Data", $"Error: [{resp.Message}]");

                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                // The exception text goes back to the client as the message with Success false,
                // inside an ordinary JSON result rather than an error status.
                resp.Message = ex.Message;
                if (this._userService.GetUserCompany().EnableDebugMode) Logger.Log(this._userService.GetUserCompanyId(), "Customer Data", $"Error: [{resp.Message}]");
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Upserts vendors by account number within the caller's company, with the same access
        /// check, messages and logging as the customer upload but no group handling.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UploadVendors")]
        [HttpPost]
        public async Task<JsonResult> UploadVendors(JsonVendorList vendorList)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "UploadVendors",
                ClientIP = HttpContext.Connection.RemoteIpAddress!.ToString(),
                Username = _userService!.GetUsername(),
                Action = "UploadVendors"
            };
            try
            {
                int companyId = _userService!.GetUserCompanyId();
                int userId = _userService!.GetUserId();
                if (AclHelper.hasApiAccess(this._userService!.GetUsername(), this._userService!.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress!.ToString()))
                {
                    if (vendorList != null)
                    {
                        foreach (var cus in vendorList.Vendors)
                        {
                            //check vendor
                            a_vendor? cust = await db.a_vendor.FirstOrDefaultAsync(x => x.Code == cus.AccNo && x.CompanyId==companyId);
                            // The lookup reads only the database, so duplicate AccNo values within
                            // one upload are each added as a new vendor when no stored row exists.
                            if (cust != null)
                            {
                                cust.Description = cus.CompanyName;
                                cust.UpdatedBy = _userService!.GetUserId();
                                cust.UpdatedDate = DateTime.Now;                               
                                db.Entry(cust).State = EntityState.Modified;
                            }
                            else
                            {
                                cust = new a_vendor
                                {
                                    Code = cus.AccNo,
                                    CompanyId = companyId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    IsActive = true,
                                    Description = cus.CompanyName,
                                };
                                db.a_vendor.Add(cust);
                            }
                        }
                        // Nothing in the loop saves, so this single save writes the whole batch
                        // or, on failure, none of it; the error then reaches the client through
                        // the catch.
                        await db.SaveChangesAsync();
                        resp.Message = $"Data uploaded successfully";
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Failed to submit Vendor Master data";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = $"Unauthenticated Access!";
                    if (this._userService.GetUserCompany().EnableDebugMode) Logger.Log(this._userService.GetUserCompanyId(), "Vendor Data", $"Error: [{resp.Message}]");

                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                if (this._userService.GetUserCompany().EnableDebugMode) Logger.Log(this._userService.GetUserCompanyId(), "Vendor Data", $"Error: [{resp.Message}]");

            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Upserts item groups keyed by the StockGroup code within the caller's company.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UploadStockGroups")]
        [HttpPost]
        public async Task<JsonResult> UploadStockGroups(JsonStockGroupList stockGroupList)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "UploadStockGroups",
                ClientIP = HttpContext.Connection.RemoteIpAddress!.ToString(),
                Username = _userService!.GetUsername(),
                Action = "UploadStockGroups"
            };
            try
            {
                int companyId = _userService!.GetUserCompanyId();
                int userId = _userService!.GetUserId();
                if (AclHelper.hasApiAccess(this._userService!.GetUsername(), this._userService!.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress!.ToString()))
                {
                    if (stockGroupList != null)
                    {
                        foreach (var g in stockGroupList.StockGroupList)
                        {
                            //check stock ledger group
                            a_item_group? group = await db.a_item_group.FirstOrDefaultAsync(x => x.Code == g.StockGroup&&x.CompanyId==companyId);
                            if (group != null)
                            {
                                // A missing Description becomes an empty string, here and on
                                // insert, so the stored description is never null from this path.
                                group.Description = g.Description?? "";
                                group.UpdatedBy = _userService!.GetUserId();
                                group.UpdatedDate = DateTime.Now;
                                db.Entry(group).State = EntityState.Modified;
                            }
                            else
                            {
                                group = new a_item_group
                                {
                                    Code = g.StockGroup!,
                                    CompanyId = companyId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    IsActive = true,
                                    Description = g.Description ?? ""
                                };
                                db.a_item_group.Add(group);
                            }
                        }
                        // As with vendors, the whole batch of groups is written by this one save.
                        await db.SaveChangesAsync();
                        resp.Message = $"Data uploaded successfully";
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Failed to submit Stock Group Master data";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = $"Unauthenticated Access!";
                    if (this._userService.GetUserCompany().EnableDebugMode) Logger.Log(this._userService.GetUserCompanyId(), "Stock Group Data", $"Error: [{resp.Message}]");

                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                if (this._userService.GetUserCompany().EnableDebugMode) Logger.Log(this._userService.GetUserCompanyId(), "Stock Group Data", $"Error: [{resp.Message}]");

            }
            return new JsonResult(resp);
        }



        /// <summary>
        /// Upserts item masters by code, then makes sure each item has an active unit of measure
        /// matching the posted UOM. Unlike the other uploads it saves after each step, so items
        /// before a failing entry remain written when a later entry throws.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UploadItemMasters")]
        [HttpPost]
        public async Task<JsonResult> UploadItemMasters(JsonItemList itemMasterList)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "UploadItemMasters",
                ClientIP = HttpContext.Connection.RemoteIpAddress!.ToString(),
                Username = _userService!.GetUsername(),
                Action = "UploadItemMasters"
            };
            try
            {
                int companyId = _userService!.GetUserCompanyId();
                int userId = _userService!.GetUserId();
                if (AclHelper.hasApiAccess(this._userService!.GetUsername(), this._userService!.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress!.ToString()))
                {
                    if (itemMasterList != null)
                    {
                    
                        // The company's first active printing template, or null when there is
                        // none, is attached to every newly created item; existing items keep their
                        // template.
                        var printTemplate = db.a_printing_template.Where(x => x.CompanyId == companyId && x.IsActive).FirstOrDefault();
                        foreach (var m in itemMasterList.ItemLists)
                        {
                            // Entries with a null or empty ItemCode are skipped and do not change
                            // the response.
                            if(m.ItemCode!=null && m.ItemCode!=string.Empty)
                            {
                                // group is dereferenced with ! below, so an ItemGroup code with no
                                // group in this company throws there, ending the loop with earlier
                                // items already saved. If the brand table is empty, creating a new
                                // item throws in the same way.
                                a_item_group? group = db.a_item_group.FirstOrDefault(x => x.Code == m.ItemGroup && x.CompanyId==companyId);
                                a_item_brand? brand = db.a_item_brand.FirstOrDefault();
                                // check whether master exists
                                a_item_master? master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == m.ItemCode
                                                                        && db.a_item_group.Any(ig => ig.ItemGroupId == x.ItemGroupId && ig.CompanyId == companyId));
                                // The master query has no company filter of its own and ties a
                                // code to the company through the item's group, so a master
                                // matches only when its group belongs to the caller's company. On
                                // update, only description, group and audit fields change;
                                // ReOrderQty is used only for new items.
                                if (master != null)
                                {
                                    master.Description = m.Description;
                                    master.ItemGroupId = group!.ItemGroupId;
                                    master.UpdatedBy = _userService!.GetUserId();
                                    master.UpdatedDate = DateTime.Now;
                                    db.Entry(master).State = EntityState.Modified;
                                    // This save, and the one after the insert below, gives a new
                                    // master its generated ItemMasterId, which the unit check and
                                    // the new unit row both need.
                                    await db.SaveChangesAsync();
                                }
                                else
                                {
                                    master = new a_item_master
                                    {
                                        PrintingTemplateId = printTemplate == null ? null : printTemplate.PrintingTemplateId,
                                        Code = m.ItemCode,
                                        IsStockItem = true,
                                        ItemGroupId = group!.ItemGroupId,
                                        ItemBrandId = brand!.ItemBrandId,
                                        MinStockLevel = m.ReOrderQty,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        IsActive = true,
                                        Description = m.Description ?? ""
                                    };
                                    db.a_item_master.Add(master);
                                    await db.SaveChangesAsync();
                                }
                                
                                // Looks for an active unit of this item whose code equals UOM,
                                // ignoring case. If one exists, no unit is added.
                                bool uomExists = db.a_item_uom.Any(x => x.ItemMasterId == master.ItemMasterId && x.Code.Equals(m.UOM, StringComparison.CurrentCultureIgnoreCase)
                                                                        && x.IsActive == true);

                                if (!uomExists)
                                {
                                    // The new unit becomes the base unit only when the item has no
                                    // base unit yet. Example: the first upload of item A with UOM
                                    // PCS finds no units, so PCS gets IsBase true and Multiplier
                                    // 1. A later upload of A with BOX finds PCS as the base, so
                                    // BOX gets IsBase false, also with Multiplier 1.
                                    var uom = new a_item_uom
                                    {
                                        CompanyId = companyId,
                                        ItemMasterId = master.ItemMasterId,
                                        Code = m.UOM,
                                        Description = m.UOM,
                                        IsBase = !db.a_item_uom.Any(x => x.ItemMasterId == master.ItemMasterId && x.IsBase),
                                        Multiplier = 1,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now
                                    };
                                    db.a_item_uom.Add(uom);

                                }
                                // Saving per entry lets the next entry's unit and base checks see
                                // this unit, for example when the same item appears twice in one
                                // batch.
                                await db.SaveChangesAsync();

                            }
                      

                        }
                        await db.SaveChangesAsync();
                        resp.Message = $"Data uploaded successfully";
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Failed to submit Item Master data";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = $"Unauthenticated Access!";
                    if (this._userService.GetUserCompany().EnableDebugMode) Logger.Log(this._userService.GetUserCompanyId(), "Item Master Data", $"Error: [{resp.Message}]");

                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                if (this._userService.GetUserCompany().EnableDebugMode) Logger.Log(this._userService.GetUserCompanyId(), "Item Master Data", $"Error: [{resp.Message}]");

            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Upserts units of measure for existing items: each entry names an item code and a unit
        /// code. Entries whose item is not found through the company's groups are skipped without
        /// error. New units get Multiplier 1 and leave IsBase unset.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UploadItemUom")]
        [HttpPost]
        public async Task<JsonResult> UploadItemUom(JsonUomList uomList)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "UploadItemUom",
                ClientIP = HttpContext.Connection.RemoteIpAddress!.ToString(),
                Username = _userService!.GetUsername(),
                Action = "UploadItemUom"
            };
            try
            {
                int companyId = _userService!.GetUserCompanyId();
                int userId = _userService!.GetUserId();
                if (AclHelper.hasApiAccess(this._userService!.GetUsername(), this._userService!.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress!.ToString()))
                {
                    if (uomList != null)
                    {
                        foreach (var m in uomList.UomLists)
                        {
                            {
                                // Uses the same item lookup as the item master upload: the code
                                // must match and the item's group must belong to the caller's
                                // company.
                                a_item_master? master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == m.ItemCode
                                                                        && db.a_item_group.Any(ig => ig.ItemGroupId == x.ItemGroupId && ig.CompanyId == companyId));
                                if (master != null)
                                {
                                    // check for the Uom
                                    a_item_uom? uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == m.UOM && x.ItemMasterId == master.ItemMasterId && x.CompanyId == companyId);
                                    // Units match by exact code, item and company. An update
                                    // changes only description and audit fields, so Multiplier and
                                    // IsBase stay as stored.
                                    if (uom != null)
                                    {
                                        uom.Description = m.Description;
                                        uom.UpdatedBy = userId;
                                        uom.UpdatedDate = DateTime.Now;
                                        db.Entry(uom).State = EntityState.Modified;
                                    }
                                    else
                                    {
                                        uom = new a_item_uom
                                        {
                                            IsActive = true,
                                            Code = m.UOM,
                                            CompanyId = companyId,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            Description = m.Description,
                                            Multiplier = 1,
                                            ItemMasterId = master.ItemMasterId
                                        };
                                        db.a_item_uom.Add(uom);
                                    }
                                }
                            }
                        }
                        // All unit changes are written in this one save. Because lookups read the
                        // database, two entries with the same item and unit in one upload both
                        // become new rows when none exists yet.
                        await db.SaveChangesAsync();
                        resp.Message = $"Data uploaded successfully";
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Failed to submit Item Uom data";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = $"Unauthenticated Access!";
                    if (this._userService.GetUserCompany().EnableDebugMode) Logger.Log(this._userService.GetUserCompanyId(), "Item Uom Data", $"Error: [{resp.Message}]");

                }
            }
            catch (Exception ex)
            {
                // Exceptions from the lookups or the save end up here, for example from a null
                // UomLists collection. No unit from the batch is saved in that case, because the
                // single save either has not run or has rolled back.
                resp.Success = false;
                resp.Message = ex.Message;
                if (this._userService.GetUserCompany().EnableDebugMode) Logger.Log(this._userService.GetUserCompanyId(), "Item Uom Data", $"Error: [{resp.Message}]");

            }
            return new JsonResult(resp);
        }

    }
}
