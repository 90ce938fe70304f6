/*
 * Creates, cancels, closes and updates vendor returns, which are stored as a_misc header rows of
 * type "VR" with line rows in a_misc_detail and are keyed by the payload's ns_vraid reference
 * number. Each public method opens its own database context, runs its checks, and reports the
 * outcome through a JsonDefaultResponse. Exceptions inside the main try block become a failed
 * response rather than being thrown to the caller. Create and update first validate the payload.
 * They then save any missing vendor, and for create any missing item, through the private helpers,
 * which share the caller's context, response and error count. Only after that do they write the
 * header and lines inside a database transaction. Cancel and close check the stored return's flags
 * and line quantities, then set a flag.
 */
using System;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Garvonia;
using NPOI.Util;
using Resources;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {

        /// <summary>
        /// Header checks form one else-if chain, so only the first failing one is reported. Line
        /// checks then run over every item. Any failure returns before the transaction starts.
        /// Otherwise the header and all lines are written together.
        /// </summary>
        public static async Task<JsonDefaultResponse> CreateVendorReturn(OrderFormat data, int compId, int userId)
        {
            // The same context is handed to CreateVendor and CreateItemMaster, so rows they save
            // are visible to the lookups later in this call.
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse resp = new JsonDefaultResponse();

            try
            {
                // Only zero versus non-zero matters at the end. Each failing check also overwrites
                // resp.Message, so the response carries the message of the last failure found.
                var error = 0;

                if (string.IsNullOrEmpty(data.location))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Location cannot be empty!";
                    error += 1;
                }
                else if (string.IsNullOrEmpty(data.vendor))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Vendor cannot be empty!";
                    error += 1;
                }
                else if (data.ns_vraid.Length > 50)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Vendor Return Ref No cannot be more than 50 characters!";
                    error += 1;
                }
                else if (await db.a_misc.AnyAsync(x => x.Type == "VR" && x.RefNo == data.ns_vraid && x.IsActive))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Vendor Return {" + data.ns_vraid + "} already exists in system!";
                    error += 1;
                }
                else if (data.items.Count == 0)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Vendor Return details cannot be empty!";
                    error += 1;
                }
                else
                {
                    // Whether the vendor exists is read here but only acted on after the location
                    // and subsidiary checks pass. A missing vendor is created rather than
                    // rejected.
                    var any_vendor = await db.a_vendor.AnyAsync(x => x.Code == data.vendor && x.IsActive);

                    var subsidary = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.subsidiary && x.IsActive);
                    // The warehouse must be active and belong to an entity whose code equals
                    // data.subsidiary, but this filter ignores the entity's own IsActive. An
                    // unknown subsidiary code therefore fails here as "Location not found". The
                    // subsidiary branch below is reached only when the matched entity is inactive.
                    if (await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.location && x.IsActive && x.a_entity.Code == data.subsidiary) == null) // make sure location exists
                    {
                        resp.Success = false;
                        resp.Message = "Error!  Location not found in system!";
                        error += 1;
                    }
                    else if (subsidary == null) // make sure subsidary exists
                    {
                        resp.Success = false;
                        resp.Message = "Error!  Subsidary not found in system!";
                        error += 1;
                    }
                    else if (any_vendor == false)
                    {
                        // CreateVendor saves the vendor at once, outside the later transaction.
                        // The vendor stays even if a line check or the transaction fails. The
                        // returned count is the one passed in, plus one if the re-read finds
                        // nothing.
                        var result = await CreateVendor(data, compId, userId, db, resp, error);
                        error = result;
                    }

                    if (error == 0)
                    {
                        // The loop does not stop at the first bad line. Example: items {name "",
                        // qty 1} then {name "A", qty 0} leave error at 2 and the qty message in
                        // resp.
                        foreach (var details in data.items)
                        {
                            // The SKU is tested before the quantity, so a line with both problems
                            // reports only the SKU message.
                            if (string.IsNullOrEmpty(details.name))
                            {
                                resp.Success = false;
                                resp.Message = "Error!  Item SKU cannot be empty!";
                                error += 1;
                            }
                            else if (details.qty <= 0)
                            {
                                resp.Success = false;
                                resp.Message = "Error!  Item Qty cannot be less than 0!";
                                error += 1;
                                continue;
                            }
                            else if (await db.a_item_master.AnyAsync(x => x.Code == details.name && x.IsActive) == false)
                            {
                                error = (await CreateItemMaster(compId, userId, db, resp, error, details.name)).Item2;
                            }
                        }
                    }

                }

                // On failure nothing of the return itself is written, although vendors and items
                // saved during validation remain.
                if (error != 0)
                {
                    resp.Success = false;
                    resp.Message = resp.Message;
                    return resp;
                }
                else // if pass validation
                {
                    // These are re-read with the same filters the validation used. The vendor may
                    // have been saved moments ago through this context.
                    var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.location && x.IsActive && x.a_entity.Code == data.subsidiary);
                    var vendor = await db.a_vendor.FirstOrDefaultAsync(x => x.Code == data.vendor && x.IsActive);

                    var order_number = data.ns_vraid;
                    // The transaction spans the header insert and every line insert. It is
                    // committed after the last line, or rolled back in the inner catch.
                    var transaction = db.Database.BeginTransaction();

                    try
                    {

                        // New returns start neither issued nor picked. IsClosed and IsCancelled
                        // are not set here.
                        a_misc order = new a_misc();

                        order.WarehouseId = warehouse.WarehouseId;
                        order.RefNo = order_number;
                        order.VendorId = vendor.VendorId;
                        order.Type = "VR";
                        order.Remark = data.memo;
                        order.IsActive = true;
                        order.IsIssued = false;
                        order.IsPicked = false;
                        order.CreatedBy = userId;
                        order.CreatedDate = DateTime.Now;
                        db.a_misc.Add(order);

                        // The header is saved first so the database assigns MiscId, which each
                        // line below uses to point at its header.
                        await db.SaveChangesAsync();

                        // Lines are numbered in payload order from 1, so three items get LineNo 1,
                        // 2 and 3.
                        var counter = 1;

                        foreach (var details in data.items)
                        {


                            // Validation has already ensured an active item master for each SKU.
                            // If one is missing anyway, the dereference below throws and the inner
                            // catch rolls everything back.
                            var item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == details.name && x.IsActive);

                            // This takes the first active UOM with no ordering. Items made by
                            // CreateItemMaster have a single "Package" base UOM, so that one is
                            // chosen.
                            var item_uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive);

                            // Lines start with zero picked and zero issued. The cancel and close
                            // checks later read these two counts.
                            a_misc_detail item_details = new a_misc_detail
                            {
                                MiscId = order.MiscId,
                                LineNo = counter,
                                ItemMasterId = item_master.ItemMasterId,
                                ItemUomId = item_uom.ItemUomId,
                                Qty = details.qty,
                                PickedQty = 0,
                                IssuedQty = 0,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            };

                            db.a_misc_detail.Add(item_details);
                            // Each line is saved on its own inside the transaction. If a later line
                            // throws, the inner catch rolls back the header and the earlier lines
                            // and reports the exception message.
                            await db.SaveChangesAsync();

                            counter++;
                        }

                        // The commit runs only after every line has saved without an exception.
                        transaction.Commit();
                        resp.Success = true;
                        resp.Message = "Vendor Return {" + order_number + "} created successfully!";
                        return resp;


                    }
                    catch (Exception ex)
                    {
                        // The rollback undoes the header and the lines saved so far. Vendors and
                        // items created during validation were saved outside this transaction and
                        // are not undone.
                        transaction.Rollback();
                        resp.Success = false;
                        resp.Message = "Vendor Return {" + order_number + "} hit an exception error - " + ex.GetExceptionMessage();
                        return resp;
                    }
                }
            }

            catch (Exception ex)
            {
                // This catches exceptions raised before the transaction, such as those from the
                // validation queries or the helper saves. Control then falls through to the final
                // return.
                resp.Success = false;
                resp.Message = "Vendor Return Ref No {" + data.ns_vraid + "} hit an exception error - " + ex.GetExceptionMessage();
            }

            return resp;
        }

        /// <summary>
        /// Looks up the active return by reference number. It refuses when the return is closed,
        /// cancelled, picked or issued, or has a picked line. Otherwise it flags the return as
        /// cancelled. Only ns_vraid is read from the payload.
        /// </summary>
        public static async Task<JsonDefaultResponse> CancelVendorReturn(OrderFormat data, int compId, int userId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse resp = new JsonDefaultResponse();

            try
            {
                var error = 0;

                // Matching is by type "VR", reference number and IsActive. Create refuses a second
                // active return with the same reference number.
                var order = await db.a_misc.FirstOrDefaultAsync(s => s.Type == "VR" && s.RefNo == data.ns_vraid && s.IsActive);

                if (order != null)
                {

                    // Checks run in order and only the first match is reported. Because closed and
                    // cancelled both block, a return cannot be cancelled twice, nor cancelled
                    // after it is closed.
                    if (order.IsClosed)
                    {
                        error++;

                        resp.Success = false;
                        resp.Message = "Error! Vendor Return {" + data.ns_vraid + "} has been closed!";
                    }
                    else if (order.IsCancelled)
                    {
                        error++;

                        resp.Success = false;
                        resp.Message = "Error! Vendor Return {" + data.ns_vraid + "} has been cancelled!";
                    }
                    else if (order.IsPicked == true)
                    {
                        error++;

                        resp.Success = false;
                        resp.Message = "Error! Vendor Return {" + data.ns_vraid + "} has been picked!";
                    }
                    else if (order.IsIssued == true)
                    {
                        error++;

                        resp.Success = false;
                        resp.Message = "Error! Vendor Return {" + data.ns_vraid + "} has been issued!";
                    }
                    else if (order.a_misc_detail.Any(x => x.IsActive && x.PickedQty > 0))
                    {
                        error++;

                        resp.Success = false;
                        resp.Message = "Error! Vendor Return {" + data.ns_vraid + "} has been picked!";
                    }

                    if (error != 0)
                    {
                        resp.Success = false;
                        resp.Message = resp.Message;
                        return resp;
                    }
                    else
                    {

                        // IsActive stays true, so the row still matches lookups by reference
                        // number and still blocks create from reusing that number.
                        order.IsCancelled = true;
                        order.CancelledBy = userId;
                        order.CancelledDate = DateTime.Now;
                        // Setting the state to Modified makes Entity Framework write every column
                        // of the row, not only the three changed here.
                        db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                        await db.SaveChangesAsync();

                        resp.Success = true;
                        resp.Message = "Vendor Return {" + order.RefNo + "} cancelled successfully!";
                        return resp;
                    }

                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Error! Vendor Return {" + data.ns_vraid + "} is not found!";
                    return resp;
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Vendor Return Ref No {" + data.ns_vraid + "} hit an exception error - " + ex.GetExceptionMessage();
            }

            return resp;
        }

        /// <summary>
        /// Uses the same lookup and header checks as CancelVendorReturn. It differs only in the
        /// line rule and in the flag it sets.
        /// </summary>
        public static async Task<JsonDefaultResponse> CloseVendorReturn(OrderFormat data, int compId, int userId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse resp = new JsonDefaultResponse();

            try
            {
                var error = 0;

                var order = await db.a_misc.FirstOrDefaultAsync(s => s.Type == "VR" && s.RefNo == data.ns_vraid && s.IsActive);

                if (order != null)
                {

                    if (order.IsClosed)
                    {
                        error++;
                        resp.Success = false;
                        resp.Message = "Error! Vendor Return {" + data.ns_vraid + "} has been closed!";
                    }
                    else if (order.IsCancelled)
                    {
                        error++;
                        resp.Success = false;
                        resp.Message = "Error! Vendor Return {" + data.ns_vraid + "} has been cancelled!";
                    }
                    else if (order.IsPicked == true)
                    {
                        error++;

                        resp.Success = false;
                        resp.Message = "Error! Vendor Return {" + data.ns_vraid + "} has been picked!";
                    }
                    else if (order.IsIssued == true)
                    {
                        error++;

                        resp.Success = false;
                        resp.Message = "Error! Vendor Return {" + data.ns_vraid + "} has been issued!";
                    }
                    else if (order.a_misc_detail.Any(s => s.IsActive && s.PickedQty > s.IssuedQty))
                    {
                        error++;

                        resp.Success = false;
                        resp.Message = "Error! Vendor Return {" + data.ns_vraid + "} has been picked!";
                    }

                    if (error != 0)
                    {
                        resp.Success = false;
                        resp.Message = resp.Message;
                        return resp;
                    }
                    else
                    {

                        // UpdateVendorReturn sets IsClosed back to false, so updating a closed
                        // return reopens it.
                        order.IsClosed = true;
                        order.ClosedBy = userId;
                        order.ClosedDate = DateTime.Now;
                        db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                        await db.SaveChangesAsync();

                        resp.Success = true;
                        resp.Message = "Vendor Return {" + order.RefNo + "} closed successfully!";
                        return resp;
                    }

                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Error! Vendor Return {" + data.ns_vraid + "} is not found!";
                    return resp;
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Vendor Return Ref No {" + data.ns_vraid + "} hit an exception error - " + ex.GetExceptionMessage();
            }

            return resp;
        }

        /// <summary>
        /// Overwrites the header and replaces all lines of an existing active return. Unlike
        /// create, the lines are neither validated nor auto-created, and quantities are copied as
        /// given. Every SKU therefore needs an active item master and UOM, or the line loop throws
        /// and the whole update rolls back.
        /// </summary>
        public static async Task<JsonDefaultResponse> UpdateVendorReturn(OrderFormat data, int compId, int userId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse resp = new JsonDefaultResponse();

            try
            {
                var error = 0;

                // This lookup matches RefNo and Type "VR". The load below matches the same way.
                var order_exists = await db.a_misc.AnyAsync(x => x.Type == "VR" && x.RefNo == data.ns_vraid && x.IsActive);

                if (order_exists == false)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Vendor Return {" + data.ns_vraid + "} not found in system!";
                    error += 1;
                }
                else if (string.IsNullOrEmpty(data.procurement_id))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Procurement ID cannot be empty!";
                    error += 1;
                }
                else if (data.procurement_id.Length > 50)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Procurement ID cannot be more than 50 characters!";
                    error += 1;
                }
                else if (string.IsNullOrEmpty(data.location))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Location cannot be empty!";
                    error += 1;
                }
                else if (string.IsNullOrEmpty(data.vendor))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Vendor cannot be empty!";
                    error += 1;
                }
                else if (data.items.Count == 0)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Vendor Return details cannot be empty!";
                    error += 1;
                }
                else
                {
                    // Here the vendor is created before the location and subsidiary checks. A
                    // missing vendor is saved even when the location check below then fails.
                    if (await db.a_vendor.AnyAsync(x => x.Code == data.vendor && x.IsActive) == false)
                    {
                        // If the re-read fails, error becomes 1, but the location checks still run
                        // and may overwrite the message.
                        var result = await CreateVendor(data, compId, userId, db, resp, error);
                        error = result;
                    }

                    var subsidary = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.subsidiary && x.IsActive);
                    // This applies the same warehouse-under-subsidiary filter as create, and the
                    // location message again takes priority over the subsidiary one.
                    if (await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.location && x.IsActive && x.a_entity.Code == data.subsidiary) == null) // make sure location exists
                    {
                        resp.Success = false;
                        resp.Message = "Error!  Location not found in system!";
                        error += 1;
                    }
                    else
                    {
                        if (subsidary == null) // make sure subsidary exists
                        {
                            resp.Success = false;
                            resp.Message = "Error!  Subsidary not found in system!";
                            error += 1;
                        }
                    }
                }

                if (error != 0)
                {
                    resp.Success = false;
                    resp.Message = resp.Message;
                    return resp;
                }
                else // if pass validation
                {
                    var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.location && x.IsActive && x.a_entity.Code == data.subsidiary);
                    var vendor = await db.a_vendor.FirstOrDefaultAsync(x => x.Code == data.vendor && x.IsActive);

                    var order_number = data.ns_vraid;
                    var transaction = db.Database.BeginTransaction();

                    try
                    {

                        // IsIssued, IsPicked and IsClosed are reset to false whatever the current
                        // state. IsCancelled is not touched, so a cancelled return stays cancelled
                        // after an update.
                        a_misc order = await db.a_misc.FirstOrDefaultAsync(x => x.Type == "VR" && x.RefNo == data.ns_vraid && x.IsActive);
                        order.WarehouseId = warehouse.WarehouseId;
                        order.ExternPoNo = data.procurement_id;
                        order.VendorId = vendor.VendorId;
                        order.Remark = data.memo;
                        order.IsActive = true;
                        order.IsIssued = false;
                        order.IsPicked = false;
                        order.IsClosed = false;
                        order.UpdatedBy = userId;
                        order.UpdatedDate = DateTime.Now;
                        db.Entry(order).State = System.Data.Entity.EntityState.Modified;

                        // The old line rows are deleted rather than deactivated, and their picked
                        // and issued counts go with them. The new lines below start again from
                        // zero.
                        db.a_misc_detail.RemoveRange(order.a_misc_detail);

                        // One save writes the header changes and the removal of the lines before
                        // the new lines are added.
                        await db.SaveChangesAsync();

                        // Numbering restarts at 1 for the replacement lines.
                        var counter = 1;

                        foreach (var details in data.items)
                        {


                            // There is no auto-create on this path; a SKU without an active item
                            // master makes the next line throw.
                            var item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == details.name && x.IsActive);

                            var item_uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive);

                            a_misc_detail item_details = new a_misc_detail
                            {
                                MiscId = order.MiscId,
                                LineNo = counter,
                                ItemMasterId = item_master.ItemMasterId,
                                ItemUomId = item_uom.ItemUomId,
                                Qty = details.qty,
                                PickedQty = 0,
                                IssuedQty = 0,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            };

                            // Same per-line save as in create; a failure partway rolls back the
                            // whole update.
                            db.a_misc_detail.Add(item_details);
                            await db.SaveChangesAsync();

                            counter++;
                        }

                        // The header change, the line removal and all new lines become permanent
                        // together here.
                        transaction.Commit();
                        resp.Success = true;
                        resp.Message = "Vendor Return {" + order_number + "} updated successfully!";
                        return resp;


                    }
                    catch (Exception ex)
                    {
                        // The rollback restores the old header values and lines. A vendor created
                        // during validation stays saved.
                        transaction.Rollback();
                        resp.Success = false;
                        resp.Message = "Vendor Return {" + order_number + "} hit an exception error - " + ex.GetExceptionMessage();
                        return resp;
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Vendor Return Ref No {" + data.ns_vraid + "} hit an exception error - " + ex.GetExceptionMessage();
            }

            return resp;
        }

        /// <summary>
        /// Inserts a vendor whose code and description are both the payload's vendor code, saves it
        /// at once, then reads it back. The caller's count comes back unchanged on success, so 0
        /// stays 0, or plus one with a message in resp if the re-read fails. A save exception
        /// propagates to the caller's outer catch.
        /// </summary>
        private static async Task<int> CreateVendor(OrderFormat data, int compId, int userId, CyrivelDataEntities db, JsonDefaultResponse resp, int error)
        {
            var vendor = new a_vendor
            {
                CompanyId = compId,
                Code = data.vendor,
                Description = data.vendor,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now,
            };

            db.a_vendor.Add(vendor);
            await db.SaveChangesAsync();

            // The re-read uses the same code and IsActive filter the callers use for their own
            // lookups.
            vendor = await db.a_vendor.FirstOrDefaultAsync(x => x.Code == data.vendor && x.IsActive);

            if (vendor == null)
            {
                resp.Success = false;
                resp.Message = "Error!  Vendor not found in system!";
                error += 1;
            }

            return error;
        }

        /// <summary>
        /// Follows the same pattern as CreateVendor for a customer named by data.customer. It uses
        /// the first active customer group, or group id 1 when none is active.
        /// </summary>
        private static async Task<int> CreateCustomer(OrderFormat data, int compId, int userId, CyrivelDataEntities db, JsonDefaultResponse resp, int error)
        {
            var customer_group_id = await db.a_customer_group.FirstOrDefaultAsync(x => x.IsActive == true);

            var customer = new a_customer
            {
                Code = data.customer,
                Description = data.customer,
                CompanyId = compId,
                CustomerGroupId = customer_group_id != null ? customer_group_id.CustomerGroupId : 1,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now,
            };

            db.a_customer.Add(customer);
            await db.SaveChangesAsync();

            customer = await db.a_customer.FirstOrDefaultAsync(x => x.Code == data.customer && x.IsActive);

            if (customer == null)
            {
                resp.Success = false;
                resp.Message = "Error!  Customer not found in system!";
                error += 1;
            }

            return error;
        }

        /// <summary>
        /// Needs an active item group and brand, taking the first of each with no ordering. It
        /// saves an item master named by the SKU, then a base "Package" UOM. Returns resp and the
        /// updated count. The two saves are separate, so if the second throws, the item master
        /// stays without a UOM and the exception reaches the caller.
        /// </summary>
        private static async Task<(JsonDefaultResponse, int)> CreateItemMaster(int compId, int userId, CyrivelDataEntities db, JsonDefaultResponse resp, int error, string skuName)
        {
            var item_group = await db.a_item_group.FirstOrDefaultAsync(x => x.IsActive == true);
            var item_brand = await db.a_item_brand.FirstOrDefaultAsync(x => x.IsActive == true);


            // The group is checked before the brand, so when both are missing only the group
            // message is reported. The label comes from the localized resources.
            if (item_group == null)
            {
                resp.Success = false;
                resp.Message = "Error! " + Localization.a_item_group_Code + " not found!";
                error += 1;
            }
            else if (item_brand == null)
            {
                resp.Success = false;
                resp.Message = "Error! " + Localization.a_item_brand_Code + " not found!";
                error += 1;
            }
            else
            {
                a_item_master item_master = new a_item_master
                {
                    Code = skuName,
                    Description = skuName,
                    ItemGroupId = item_group.ItemGroupId,
                    ItemBrandId = item_brand.ItemBrandId,
                    PrintingTemplateId = 1,
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now,
                };

                db.a_item_master.Add(item_master);
                // This save fills in ItemMasterId, which the UOM below needs.
                await db.SaveChangesAsync();

                a_item_uom item_uom = new a_item_uom();
                item_uom.CompanyId = compId;
                item_uom.Code = "Package";
                item_uom.Description = "Package";
                item_uom.ItemMasterId = item_master.ItemMasterId;
                item_uom.IsActive = true;
                item_uom.CreatedBy = userId;
                item_uom.CreatedDate = DateTime.Now;
                // A base unit with multiplier 1 is the item's only UOM, so the vendor return line
                // lookup picks it up.
                item_uom.IsBase = true;
                item_uom.Multiplier = 1;

                db.a_item_uom.Add(item_uom);
                await db.SaveChangesAsync();


                // The count rises by one only if the saved SKU cannot be read back as active.
                item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == skuName && x.IsActive);

                if (item_master == null)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Item SKU not found!";
                    error += 1;
                }
            }

            return (resp, error);
        }

    }

}
