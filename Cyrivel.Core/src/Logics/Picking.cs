/*
 * Validates a reservation or pick request against the caller's company data and, when every check
 * passes, writes an order with its lines in one database transaction. Reservations also get a
 * picking document. Header codes are resolved in a fixed order (entity, warehouse, customer), and
 * any failure returns an unsuccessful response before anything is written. The reference number is
 * either the caller's or built from system parameters and a monthly count. Lines are validated
 * while rows are being added, so a bad line aborts after the header saves and depends on the
 * transaction never being committed. Exceptions are reported through the response rather than
 * thrown.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using System;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Logics
{
    public partial class Picking
    {
        /// <summary>
        /// Every path returns a JsonDefaultResponse. Success is true only after the commit, and
        /// RefNo then holds the number actually stored. userid is stamped on every created row, and
        /// compid scopes the entity lookup and becomes the order's CompanyId.
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(ReservationOrderFormat data, int userid, int compid)
        {
            var db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            // Stays null until the first write, so validation exits before that point have nothing
            // to roll back, and the finally block must allow for null.
            DbContextTransaction transaction = null;
            try
            {
                int customerId = 0;
                int warehouseId = 0;
                int compId = 0;

                //check if warehouse code is provided
                if (string.IsNullOrEmpty(data.Warehouse))
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse code not found";
                    return response;
                }
                //check if entity code is provided
                if (string.IsNullOrEmpty(data.Entity))
                {
                    response.Success = false;
                    response.Message = "Error! Entity code not found";
                    return response;
                }
                //check if entity exist
                var entity = await db.a_entity.Where(x => x.Code == data.Entity && x.IsActive && x.a_entity_group.CompanyId == compid).FirstOrDefaultAsync();
                if (entity == null)
                {
                    response.Success = false;
                    response.Message = "Error! Entity [" + data.Entity + "] not found or inactive";
                    return response;
                }
                // Because EntityId is matched as well as Code, the same warehouse code under
                // another entity is not accepted.
                var warehouse = await db.a_warehouse.Where(x => x.Code == data.Warehouse && x.EntityId == entity.EntityId && x.IsActive).FirstOrDefaultAsync();
                if (warehouse == null)
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse [" + data.Warehouse + "] not found or inactive";
                    return response;
                }
                warehouseId = warehouse.WarehouseId;
                // The entity was filtered by compid and the warehouse belongs to that entity, so
                // this equals compid; it scopes the customer lookup and the order number
                // parameters.
                compId = warehouse.a_entity.a_entity_group.CompanyId;

                //check if customer code is provided
                if (string.IsNullOrEmpty(data.Customer))
                {
                    response.Success = false;
                    response.Message = "Error! Customer code not found";
                    return response;
                }
                var customer = await db.a_customer.Where(x => x.Code == data.Customer && x.IsActive && x.CompanyId == compId).FirstOrDefaultAsync();
                if (customer == null)
                {
                    response.Success = false;
                    response.Message = "Error! Customer [" + data.Customer + "] not found";
                    return response;
                }
                customerId = customer.CustomerId;
                // Only these two types are accepted; the choice later decides whether a picking
                // header and picking lines are written.
                if (data.DocType != ReservationOrderType.reserve && data.DocType != ReservationOrderType.pick)
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_order_DocType + " not found!";
                    return response;
                }
                // An empty RefNo passes and causes a number to be generated below; the length
                // limit is checked before the value is trimmed.
                if (!string.IsNullOrEmpty(data.RefNo) && data.RefNo.Length > 50)
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_order_RefNo + " cannot be more than 50 characters!";
                    return response;
                }
                // A null list throws here and is reported through the catch block, not by this
                // message.
                if (data.ReservationDetails.Count == 0)
                {
                    response.Success = false;
                    response.Message = "Error! Reservation details cannot be empty!";
                    return response;
                }
                //check if ref no provided, and check if existing
                var order = await db.a_order.Where(s => s.RefNo == data.RefNo && s.IsActive).FirstOrDefaultAsync();
                if (order == null)
                {
                    string order_number;
                    if (!string.IsNullOrEmpty(data.RefNo))
                    {
                        // The value is trimmed before it is stored, although the duplicate check
                        // above compared the untrimmed value.
                        order_number = data.RefNo.Trim();
                    }
                    else
                    {
                        
                        //retrieve order number settings
                        var prefix = StandardHelper.GetSystemParameter<string>(compId, JsonDataClass.SystemParameter.OrderNumPrefix);
                        var mask = StandardHelper.GetSystemParameter<string>(compId, JsonDataClass.SystemParameter.OrderNumMask);
                        DateTime current_date = DateTime.Now;
                        // The counter width is the number of 'c' characters in the mask, in either
                        // case; other mask characters are ignored.
                        int mask_count = mask.ToLower().Count(s => s == 'c');
                        var order_num_date_combine = current_date.ToString("yyyyMM");
                        // Counts every order row created in the current year and month, with no
                        // company or IsActive filter, and adds one. With a mask width of 4 and 11
                        // such rows this gives "0012". PadLeft never truncates, so a width of 2
                        // with 120 rows gives "121".
                        var order_counter = (db.a_order.Where(s => s.CreatedDate.Year == current_date.Year && s.CreatedDate.Month == current_date.Month).Count() + 1).ToString().PadLeft(mask_count, '0');
                        // The number is the prefix, then the year and month as six digits, then
                        // the padded counter.
                        order_number = prefix + order_num_date_combine + order_counter;
                    }
                    //create header 
                    order = new a_order();
                    // Uses compid rather than compId; as noted above, they hold the same value.
                    order.CompanyId = compid;
                    order.WarehouseId = warehouseId;
                    order.RefNo = order_number;
                    order.DocType = data.DocType.ToString();
                    order.CustomerId = customerId;
                    order.Remark = data.Remarks;
                    order.IsActive = true;
                    order.CreatedBy = userid;
                    order.CreatedDate = DateTime.Now;
                    order.ShipRemark = data.ShipRemark;
                    // The transaction starts just before the first insert, so the validation and
                    // number-generation queries above run outside it.
                    transaction = db.Database.BeginTransaction();
                    db.a_order.Add(order);
                    // This save assigns order.OrderId from the database, and the picking header
                    // and every line copy that value.
                    await db.SaveChangesAsync();

                    //create picking header 
                    a_picking picking_order = new a_picking();
                    // Pick documents get only order lines. Reservations also get a picking header,
                    // saved here so its PickingId is available to the picking lines.
                    if(data.DocType == ReservationOrderType.reserve)
                    {
                        picking_order.WarehouseId = warehouseId;
                        picking_order.OrderId = order.OrderId;
                        picking_order.RefNo = order_number;
                        picking_order.DocType = data.DocType.ToString();
                        picking_order.Remark = data.Remarks;
                        picking_order.IsActive = true;
                        picking_order.CreatedBy = userid;
                        picking_order.CreatedDate = DateTime.Now;
                        db.a_picking.Add(picking_order);
                        await db.SaveChangesAsync();
                    }

                    //insert details
                    int counter = 1;
                    if (data.ReservationDetails.Count > 0 && data.ReservationDetails != null)
                    {
                        // Both tables are loaded whole, with no company filter, and then searched
                        // in memory for each request line, so the loop issues no per-line queries.
                        var itemMasterList = await db.a_item_master.ToListAsync();
                        var itemuomList = await db.a_item_uom.ToListAsync();
                        foreach (var detail in data.ReservationDetails)
                        {
                            int itemMasterId = 0;
                            int itemUomId = 0;

                            //check if SKU code is provided
                            if (string.IsNullOrEmpty(detail.ItemMaster))
                            {
                                response.Success = false;
                                response.Message = "Error! SKU is empty!";
                                return response;
                            }
                            // Only active items match, and the first active item with the code is
                            // used.
                            var itemmaster = itemMasterList.FirstOrDefault(x => x.Code == detail.ItemMaster && x.IsActive);
                            if (itemmaster == null)
                            {
                                response.Success = false;
                                response.Message = "SKU [" + detail.ItemMaster + "] not found or inactive";
                                return response;
                            }
                            itemMasterId = itemmaster.ItemMasterId;

                            //check if uom code is provided
                            if (string.IsNullOrEmpty(detail.ItemUOM))
                            {
                                response.Success = false;
                                response.Message = "Error! UOM code not found";
                                return response;
                            }
                            // The unit of measure must belong to the matched item, so a valid code
                            // under a different item is rejected.
                            var itemUOM = itemuomList.FirstOrDefault(x => x.Code == detail.ItemUOM && x.ItemMasterId == itemMasterId && x.IsActive);
                            if (itemUOM == null)
                            {
                                response.Success = false;
                                response.Message = "UOM [" + detail.ItemUOM + "] not found or inactive";
                                return response;
                            }
                            itemUomId = itemUOM.ItemUomId;

                            // A zero or negative quantity rejects the whole request, including
                            // lines already added in this pass.
                            if (detail.Quantity <= 0)
                            {
                                response.Success = false;
                                response.Message = "SKU [" + detail.ItemMaster + "] UOM [" + detail.ItemUOM + "] quantity is lesser or equal to 0!";
                                return response;
                            }

                            //insert details

                            var order_exist_detail = order.a_order_detail.FirstOrDefault(x => x.ItemMasterId == itemMasterId && x.ItemUomId == itemUomId);
                            a_order_detail order_detail = new a_order_detail();
                            if (order_exist_detail == null)
                            {

                                order_detail.OrderId = order.OrderId;
                                // ReservedQty starts equal to the requested quantity.
                                order_detail.LineNo = counter;
                                order_detail.ItemMasterId = itemMasterId;
                                order_detail.ItemUomId = itemUomId;
                                order_detail.Qty = detail.Quantity;
                                order_detail.ReservedQty = detail.Quantity;
                                order_detail.IsActive = true;
                                order_detail.CreatedBy = userid;
                                order_detail.CreatedDate = DateTime.Now;
                                db.a_order_detail.Add(order_detail);
                                counter += 1;
                            }
                            else
                            {
                                //existing, add the quantity           
                                order_detail.Qty += detail.Quantity;
                                order_detail.UpdatedBy = userid;
                                order_detail.UpdatedDate = DateTime.Now;
                                db.Entry(order_detail).State = EntityState.Modified;
                            }

                          
                            //insert picking details
                            if(data.DocType == ReservationOrderType.reserve && picking_order != null)
                            {
                                var pick_exist_detail = picking_order.a_picking_detail.FirstOrDefault(x => x.a_order_detail == order_detail);
                                a_picking_detail pick_order_detail = new a_picking_detail();
                                if (pick_exist_detail == null)
                                {

                                    pick_order_detail.PickingId = picking_order.PickingId;
                                    // The link is set through the navigation property rather than
                                    // an id, so the final save inserts the order line first and
                                    // fills in the foreign key.
                                    pick_order_detail.a_order_detail = order_detail;
                                    pick_order_detail.Qty = detail.Quantity;
                                    pick_order_detail.IsActive = true;
                                    pick_order_detail.CreatedBy = userid;
                                    pick_order_detail.CreatedDate = DateTime.Now;
                                    db.a_picking_detail.Add(pick_order_detail);
                                }
                                else
                                {
                                    //existing, add the quantity           
                                    pick_order_detail.Qty += detail.Quantity;
                                    pick_order_detail.UpdatedBy = userid;
                                    pick_order_detail.UpdatedDate = DateTime.Now;
                                    db.Entry(pick_order_detail).State = EntityState.Modified;
                                }
                            }

                           
                        }
                     

                    }
                    // Lines are written by this single save. If a line fails validation, the
                    // method returns before here, and the transaction is rolled back, so the
                    // header and picking header saved above are not kept.
                    await db.SaveChangesAsync();
                    transaction.Commit();
                    // On success the response carries the stored number, which may be a generated
                    // one rather than the one sent.
                    response.RefNo = order_number;
                    response.Success = true;
                    response.Message = Resources.Localization.a_order_RefNo+ " {" + order_number + "} created successfully!";
                }
                else
                {
                    // The caller's RefNo is echoed back so the duplicate can be identified.
                    response.RefNo = data.RefNo;
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_order_RefNo + " code {" + data.RefNo + "} already exist!";
                }
            }
            catch(Exception ex)
            {
                // Any exception, including one from the final save, leaves the transaction
                // uncommitted; the message adds the text returned by LogHelper.
                response.RefNo = data.RefNo;
                response.Success = false;
                response.Message = Resources.Localization.a_order_RefNo + " code {" + data.RefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            finally
            {
                // Runs on every exit path, including early returns from the line loop; transaction
                // is still null when no write was attempted.
                transaction?.Dispose();
            }
            return response;
        }
    }
}
