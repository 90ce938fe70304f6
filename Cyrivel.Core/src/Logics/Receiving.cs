/*
 * Manages receiving orders and the stock records tied to them. Single requests create or change
 * one order, or its lines, through an Entity Framework context and write everything with one
 * SaveChangesAsync at the end. Batch integration calls load their lookups with Dapper, build a
 * list of headers with their lines in memory, and write the list with a Dapper Plus bulk merge
 * inside a TransactionScope. The batch create and cancel methods share a matching rule:
 * IntegrationKey is the request Remark parsed as an integer, and SupplierRefNo is the request
 * Type. ReservedFlag on item serials is set by the serial update method, and the listing reads it
 * to decide which serials count as unposted. Most methods report problems through the response's
 * Success and Message, but several batch and putaway methods have no catch, so their exceptions
 * reach the caller.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Standard;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.Logics
{
    /// <summary>
    /// The class keeps no state. Each method builds its own context or connection, so two calls
    /// never share tracked entities or a transaction.
    /// </summary>
    public static class Receiving
    {
        /// <summary>
        /// Validates the header and then takes one of two paths, chosen by whether an active order
        /// already has this RefNo. With no match it creates a header and lines. With a match it
        /// edits the existing lines. Both paths return at the first failing check, and both write
        /// only at their final SaveChangesAsync, so a failure leaves the database unchanged.
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(ReceivingCreateOrderFormat data, int userId)
        {
            // Every lookup and the final save go through this one context. The header and lines it
            // creates or loads are therefore tracked together and written by the same
            // SaveChangesAsync.
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // These ids are filled in as each lookup succeeds. A zero value is never used
                // later, because every failed lookup returns first.
                int vendorId = 0;
                int warehouseId = 0;
                int compId = 0;

                #region 1. Header info check
                // Checks run in a fixed order: warehouse code, entity code, entity, warehouse,
                // vendor code, vendor, document type. Only the first failure is reported, so a
                // request missing both codes gets only the warehouse message.
                if (string.IsNullOrEmpty(data.WarehouseCode))
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse code not found";
                    return response;
                }
                if (string.IsNullOrEmpty(data.EntityCode))
                {
                    response.Success = false;
                    response.Message = "Error! Entity code not found";
                    return response;
                }

                // The entity is matched by code and active flag, with no company filter. If
                // several active entities share a code, the first row returned is used.
                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.EntityCode && x.IsActive);
                if (entity == null)
                {
                    response.Success = false;
                    response.Message = $"Error! Entity [{data.EntityCode}] not found or inactive";
                    return response;
                }
                // The warehouse must be active and must belong to the entity just found. A
                // warehouse code that exists only under another entity fails here.
                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.WarehouseCode && x.EntityId == entity.EntityId && x.IsActive);
                if (warehouse == null)
                {
                    response.Success = false;
                    response.Message = $"Error! Warehouse [{data.WarehouseCode}] not found or inactive";
                    return response;
                }
                warehouseId = warehouse.WarehouseId;
                // The company comes from the warehouse's entity group. It scopes the vendor
                // lookup, selects the system parameter for the ref prefix, and is stored on a new
                // header.
                compId = warehouse.a_entity.a_entity_group.CompanyId;

                if (string.IsNullOrEmpty(data.VendorCode))
                {
                    response.Success = false;
                    response.Message = "Error! Vendor code not found";
                    return response;
                }
                // Vendors are matched within the warehouse's company and must be active. The same
                // vendor code under another company is not found.
                var vendor = await db.a_vendor.FirstOrDefaultAsync(x => x.Code == data.VendorCode && x.IsActive && x.CompanyId == compId);
                if (vendor == null)
                {
                    response.Success = false;
                    response.Message = $"Error! Vendor [{data.VendorCode}] not found or inactive";
                    return response;
                }
                vendorId = vendor.VendorId;

                // Only DN and PO are accepted. The enum name is what a new header stores as
                // DocType.
                if (data.DocType != ReceivingDocType.DN && data.DocType != ReceivingDocType.PO)
                {
                    response.Success = false;
                    response.Message = $"Document type: {data.DocType} not found";
                    return response;
                }

                #endregion

                #region 3. Check order exist

                // Existing active orders are matched by RefNo alone. An empty RefNo matches
                // nothing, so it always takes the create path with a generated number.
                var receiving = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == data.RefNo && x.IsActive);
                // A null result sends the request down the create path. Otherwise the matched
                // order is edited in place, and no second header is made.
                if (receiving == null)
                {
                    #region Create Transfer Order

                    // Holds either the trimmed caller ref or a generated one. It is also used in
                    // the error messages on the create path.
                    string orderNo;

                    //// Generate receiving no
                    if (string.IsNullOrEmpty(data.RefNo))
                    {
                        // Gett prefix from system parameter
                        string prefix = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.OrderReceivingPrefix);

                        // Get datetime
                        string datetime = DateTime.Now.ToString("yyyyMM");

                        // Get last running no from current month
                        int id = db.a_receiving.Count(x => x.ReceivingRefNo.Contains(datetime));
                        // Both branches give count+1; a count of 0 gives running number 1.
                        if (id == 0)
                        {
                            id = 1;
                        }
                        else
                        {
                            id++;
                        }

                        // The ref is the prefix, or "RCV" when the parameter is null, then the
                        // yyyyMM string, then count+1 padded to four digits. For example, with 4
                        // refs already containing the month string, the suffix is 0005.
                        orderNo = prefix != null ? $"{prefix}{datetime}{id.ToString().PadLeft(4, '0')}" : $"RCV{datetime}{id.ToString().PadLeft(4, '0')}";
                    }
                    else
                    {
                        // The lookup above compared the untrimmed RefNo, while the stored ref is
                        // the trimmed value.
                        orderNo = data.RefNo.Trim();
                    }

                    // ReceivingId is still zero here. The database assigns it at the save below,
                    // and the lines pick it up through their link to this header. IsAutoGenerated
                    // is set to true whether the ref was generated or supplied.
                    var receivingOrder = new a_receiving
                    {
                        ReceivingRefNo = orderNo,
                        CompanyId = compId,
                        WarehouseId = warehouseId,
                        DocType = data.DocType.ToString(),
                        IsActive = true,
                        CreatedDate = DateTime.Now,
                        CreatedBy = userId,
                        VendorId = vendorId,
                        Remark = data.Remark,
                        IsAutoGenerated = true
                    };

                    // Add only marks the header for insert; nothing is written yet. Any early
                    // return below leaves the context unsaved.
                    db.a_receiving.Add(receivingOrder);

                    #region 3.2 Account order detail
                    // An order with no lines is refused before anything is saved, because saving
                    // only happens below the detail loop.
                    if (data.Details != null && data.Details.Count > 0)
                    {
                        // The whole item and UOM tables are loaded once, and each line is matched
                        // in memory rather than with one query per line.
                        var itemMasterList = await db.a_item_master.ToListAsync();
                        // The UOM table is loaded whole, just as the item table is. Each UOM match
                        // below then filters on both code and item id in memory.
                        var uomMasterList = await db.a_item_uom.ToListAsync();

                        // Each request line is checked in order: SKU code, active item, UOM code,
                        // active UOM of that item, then quantity above zero. The first failing
                        // line ends the whole request.
                        foreach (var detail in data.Details)
                        {
                            int itemMasterId = 0;
                            int itemUomId = 0;

                            // 3.2.1 SKU code check
                            if (string.IsNullOrEmpty(detail.ItemMasterCode))
                            {
                                response.Success = false;
                                response.Message = "Error! SKU is empty!";
                                return response;
                            }
                            else
                            {
                                // Items are matched by code and active flag only, with no company
                                // filter. The first active item with that code is used.
                                var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == detail.ItemMasterCode && x.IsActive);
                                if (itemMaster == null)
                                {
                                    response.Success = false;
                                    response.Message = $"SKU [{detail.ItemMasterCode}] not found or inactive";
                                    return response;
                                }
                                else
                                {
                                    itemMasterId = itemMaster.ItemMasterId;
                                }
                            }

                            // 3.2.2 UOM code check
                            if (string.IsNullOrEmpty(detail.ItemUomCode))
                            {
                                response.Success = false;
                                response.Message = "Error! UOM code not found";
                                return response;
                            }
                            else
                            {
                                // The UOM must belong to the matched item. A UOM code that exists
                                // only on other items fails with this line's message.
                                var itemUOM = uomMasterList.FirstOrDefault(x => x.Code == detail.ItemUomCode && x.ItemMasterId == itemMasterId && x.IsActive);
                                if (itemUOM == null)
                                {
                                    response.Success = false;
                                    response.Message = $"Receiving order [{orderNo}] SKU [{detail.ItemMasterCode}] UOM [{detail.ItemUomCode}] not found or inactive";
                                    return response;
                                }
                                else
                                {
                                    itemUomId = itemUOM.ItemUomId;
                                }
                            }

                            // 3.2.3 Quantity check
                            if (detail.Quantity <= 0)
                            {
                                response.Success = false;
                                response.Message = $"Receiving order [{orderNo}] SKU [{detail.ItemMasterCode}] UOM [{detail.ItemUomCode}] quantity is lesser or equal to 0!";
                                return response;
                            }

                            // 3.2.4 Verify if details exist
                            var receivingOrderDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMasterId && x.ItemUomId == itemUomId);

                            // 3.2.5 Add new order detail
                            if (receivingOrderDetail == null)
                            {
                                receivingOrderDetail = new a_receiving_detail
                                {
                                    ReceivingId = receivingOrder.ReceivingId,
                                    ItemMasterId = itemMasterId,
                                    ItemUomId = itemUomId,
                                    Qty = detail.Quantity,
                                    LineNo = receivingOrder.a_receiving_detail.Where(x => x.IsActive).ToList().Count + 1,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now,
                                    CreatedBy = userId,
                                    CtnNumber = detail.Batch
                                };

                                // The line is attached to the header, not added through its own
                                // set, so EF inserts it with the header and sets its foreign key
                                // from the generated ReceivingId.
                                receivingOrder.a_receiving_detail.Add(receivingOrderDetail);
                            }
                            else
                            {
                                // In the create path a repeated SKU and UOM pair is summed into
                                // one line. For example, two request lines of 5 become a single
                                // line of 10.
                                receivingOrderDetail.Qty += detail.Quantity;
                                receivingOrderDetail.UpdatedBy = userId;
                                receivingOrderDetail.UpdatedDate = DateTime.Now;
                            }

                            // Lines are kept on the header and written with it by the single save
                            // below the loop, so a line failing validation leaves nothing stored.
                        }
                    }
                    else
                    {
                        response.Success = false;
                        response.Message = $"Receiving order [{receivingOrder.ReceivingRefNo}] no order details to create!";
                        return response;
                    }
                    #endregion

                    // One save writes the header and all its lines. If it throws, the catch
                    // reports the error, and nothing saved on this path remains.
                    await db.SaveChangesAsync();

                    // The response carries the ref actually stored, which may be the generated
                    // number when none was sent.
                    response.RefNo = receivingOrder.ReceivingRefNo;
                    response.Success = true;
                    response.Message = $"Receiving order [{receivingOrder.ReceivingRefNo}] created successfully!";
                    return response;

                    #endregion
                }
                else
                {
                    #region Update Transfer Order

                    // The order was found by this same RefNo, so the ref itself stays the same.
                    // The update only reactivates the order and resets its vendor.
                    receiving.ReceivingRefNo = data.RefNo;
                    receiving.IsActive = true;
                    receiving.VendorId = !string.IsNullOrEmpty(data.VendorCode) ? vendorId : null;

                    #region 3.2 Account order detail
                    // The update path also refuses an empty or null line list, before any change
                    // is written.
                    if (data.Details != null && data.Details.Count > 0)
                    {
                        // As on the create path, the whole item and UOM tables are loaded once,
                        // and each line is matched in memory.
                        var itemMasterList = await db.a_item_master.ToListAsync();
                        var uomMasterList = await db.a_item_uom.ToListAsync();

                        // Lines go through the same checks as on the create path. Here they are
                        // matched against the lines already stored on the existing order.
                        foreach (var detail in data.Details)
                        {
                            int itemMasterId = 0;
                            int itemUomId = 0;

                            // 3.2.1 SKU code check
                            if (string.IsNullOrEmpty(detail.ItemMasterCode))
                            {
                                response.Success = false;
                                response.Message = "Error! SKU is empty!";
                                return response;
                            }
                            else
                            {
                                // Items are matched by code and active flag, with no company
                                // filter.
                                var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == detail.ItemMasterCode && x.IsActive);
                                if (itemMaster == null)
                                {
                                    response.Success = false;
                                    response.Message = $"Receiving order [{receiving.ReceivingRefNo}] SKU [{detail.ItemMasterCode}] not found or inactive";
                                    return response;
                                }
                                else
                                {
                                    itemMasterId = itemMaster.ItemMasterId;
                                }
                            }

                            // 3.2.2 UOM code check
                            if (string.IsNullOrEmpty(detail.ItemUomCode))
                            {
                                response.Success = false;
                                response.Message = "Error! UOM code not found";
                                return response;
                            }
                            else
                            {
                                // The UOM must belong to the matched item and be active.
                                var itemUOM = uomMasterList.FirstOrDefault(x => x.Code == detail.ItemUomCode && x.ItemMasterId == itemMasterId && x.IsActive);
                                if (itemUOM == null)
                                {
                                    response.Success = false;
                                    response.Message = $"Receiving order [{receiving.ReceivingRefNo}] UOM [{detail.ItemUomCode}] not found or inactive";
                                    return response;
                                }
                                else
                                {
                                    itemUomId = itemUOM.ItemUomId;
                                }
                            }

                            // 3.2.3 Quantity check
                            if (detail.Quantity <= 0)
                            {
                                response.Success = false;
                                response.Message = $"Receiving order [{receiving.ReceivingRefNo}] SKU [{detail.ItemMasterCode}] UOM [{detail.ItemUomCode}] quantity lesser or equal to 0!";
                                return response;
                            }

                            // 3.2.4 Verify if details exist
                            var receivingDetail = receiving.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMasterId && x.ItemUomId == itemUomId);

                            // 3.2.5 Add new order detail
                            if (receivingDetail == null)
                            {
                                // A pair not yet on the order becomes a new line. LineNo is the
                                // number of active lines on the order plus one; for example, three
                                // active lines and one inactive line give LineNo 4. Here
                                // ReceivingId is the existing order's id.
                                receivingDetail = new a_receiving_detail
                                {
                                    ReceivingId = receiving.ReceivingId,
                                    ItemMasterId = itemMasterId,
                                    ItemUomId = itemUomId,
                                    Qty = detail.Quantity,
                                    LineNo = receiving.a_receiving_detail.Where(x => x.IsActive).ToList().Count + 1,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now,
                                    CreatedBy = userId,
                                    CtnNumber = detail.Batch
                                };

                                // New lines on this path are added through the detail set, not the
                                // header's collection, and are written by the save after the loop.
                                db.a_receiving_detail.Add(receivingDetail);
                            }
                            else
                            {
                                // On update the quantity is replaced, not added, and may not go
                                // below the quantity already received. For example, a line with 8
                                // received rejects a new quantity of 6.
                                if (detail.Quantity >= receivingDetail.ReceivedQty)
                                {
                                    receivingDetail.Qty = detail.Quantity;
                                    receivingDetail.UpdatedBy = userId;
                                    receivingDetail.UpdatedDate = DateTime.Now;
                                    // The line is marked Modified, so all its columns are written
                                    // even if only Qty changed.
                                    db.Entry(receivingDetail).State = EntityState.Modified;
                                }
                                else
                                {
                                    response.Success = false;
                                    response.Message = $"Receiving order [{receiving.ReceivingRefNo}] SKU [{detail.ItemMasterCode}] updated total quantity is less than received quantity.";
                                    return response;
                                }                                
                            }
                        }
                    }
                    else
                    {
                        response.Success = false;
                        response.Message = $"Receiving order [{receiving.ReceivingRefNo}] no order details to update!";
                        return response;
                    }
                    #endregion

                    // One save writes both new and changed lines. Any line that failed a check
                    // returned before this point, so a partly valid request changes nothing.
                    await db.SaveChangesAsync();

                    response.RefNo = receiving.ReceivingRefNo;
                    response.Success = true;
                    response.Message = $"Receiving order [{receiving.ReceivingRefNo}] updated successfully!";
                    return response;

                    #endregion
                }

                #endregion
            }
            catch (Exception ex)
            {
                // Exceptions, including those from either save, are turned into a failed response
                // that names the request RefNo.
                response.Success = false;
                response.Message = $"Receiving order [{data.RefNo}] hit an exception error - {LogHelper.GetExceptionMessage(ex)}";
                return response;
            }
        }

        /// <summary>
        /// Creates or updates a batch of integration orders in one transaction. Each order is
        /// identified by its Remark, parsed as IntegrationKey, together with its Type, stored as
        /// SupplierRefNo. Entities, warehouses, vendors, existing orders, items and UOMs are each
        /// loaded with one query for the whole batch and then matched in memory. Orders or lines
        /// that fail a check are dropped without a message. There is no catch, so any exception
        /// reaches the caller and the scope rolls back.
        /// </summary>
        public static async Task<JsonDefaultResponse> CreateWELVELIA(List<ReceivingCreateOrderFormat> data, int userId, int compId)
        {
            // Only Success is set on this response, and only after the merge succeeds. Message is
            // never filled in.
            JsonDefaultResponse response = new JsonDefaultResponse();

            // The connection is opened inside the TransactionScope, so the lookups and the bulk
            // merge enlist in the same transaction. Without scope.Complete everything is rolled
            // back when the scope is disposed.
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                using (TransactionScope scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {
                    // The Dapper Plus mappings below are registered on this local context, so they
                    // apply only to the bulk merge in this call.
                    using (var context = new Z.Dapper.Plus.DapperPlusContext(connection))
                    {
                        // Identity mappings let generated keys come back from the insert. The
                        // AfterAction copies each new ReceivingId onto its child lines before
                        // ThenBulkMerge writes them; without it the lines would be written without
                        // a valid ReceivingId.
                        context.Entity<a_receiving_detail>().Identity(orderDetail => orderDetail.ReceivingDetailId);

                        // Ignoring the detail collection keeps it from being mapped as a column of
                        // the header table. The lines are written separately through
                        // ThenBulkMerge.
                        context.Entity<a_receiving>()
                        .Identity(order => order.ReceivingId)
                        .Ignore(order => order.a_receiving_detail)
                        .AfterAction((ActionType, order) =>
                        {
                            // The bulk merge reports each header as Insert or Merge, so both kinds
                            // copy the key to their lines.
                            if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert ||
                            ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                            {
                                // ToList copies the collection so ForEach can run over it. Every
                                // line's ReceivingId is overwritten with the header's key,
                                // including lines loaded from the database that already held it.
                                order.a_receiving_detail.ToList().ForEach(orderDetail => orderDetail.ReceivingId = order.ReceivingId);
                            }
                        });

                        #region Validate active entity

                        // Dapper expands the list parameter into an IN list. Only EntityId and
                        // Code are selected, so other properties of the mapped entities stay at
                        // their defaults. There is no company filter.
                        string entityQueryString = @"SELECT EntityId, Code FROM a_entity WHERE Code IN @entity AND IsActive";

                        var existingEntity = await connection.QueryAsync<a_entity>(entityQueryString, new
                        {
                            entity = data.Select(x => x.EntityCode).Distinct().ToList()
                        });

                        #endregion

                        #region Validate active warehouse

                        // The two IN lists are independent. A warehouse is kept if its code is any
                        // requested code and its entity is any entity found, not only the entity
                        // named on the same order.
                        string warehouseQueryString = @"SELECT WarehouseId, Code FROM a_warehouse WHERE Code IN @warehouse AND EntityId IN @entityId AND IsActive";

                        var existingWarehouse = await connection.QueryAsync<a_warehouse>(warehouseQueryString, new
                        {
                            warehouse = data.Select(x => x.WarehouseCode).Distinct().ToList(),
                            entityId = existingEntity.Select(x => x.EntityId).Distinct().ToList()
                        });

                        #endregion

                        #region Vaidate active vendor

                        // Vendors are loaded by code and active flag alone. The company passed to
                        // this method is not applied here.
                        string vendorQueryString = @"SELECT VendorId, Code FROM a_vendor WHERE Code IN @vendor AND IsActive";

                        var existingVendor = await connection.QueryAsync<a_vendor>(vendorQueryString, new
                        {
                            vendor = data.Select(x => x.VendorCode).Distinct().ToList()
                        });

                        #endregion

                        #region Order details

                        // SELECT * returns the header columns followed by the detail columns. The
                        // split on ReceivingDetailId below depends on that being the first detail
                        // column in the result.
                        string orderQueryString = @"SELECT * FROM a_receiving A INNER JOIN a_receiving_detail B ";
                        orderQueryString += "ON A.ReceivingId = B.ReceivingId ";
                        // Existing orders are matched on IntegrationKey, which comes from the
                        // request's Remark, and on SupplierRefNo, which holds the request Type.
                        // The inner join means an existing header with no detail rows is not found
                        // and would be inserted again as new.
                        orderQueryString += "WHERE A.IntegrationKey IN @integrationKey AND A.SupplierRefNo IN @orderType";

                        // The lookup uses every Remark and Type in the batch, so an order can
                        // match a key and a type that came from two different requests. The loop
                        // below then matches each request by IntegrationKey only.
                        var ordersQuery = await connection.QueryAsync<a_receiving, a_receiving_detail, a_receiving>(orderQueryString,
                            (order, orderDetail) =>
                            {
                                // Each joined row produces a header carrying exactly one detail.
                                // The grouping below relies on this to rebuild each order's full
                                // line list with Single().
                                order.a_receiving_detail = new List<a_receiving_detail>();
                                order.a_receiving_detail.Add(orderDetail);
                                return order;
                            }, new
                            {
                                integrationKey = data.Select(x => x.Remark).Distinct().ToList(),
                                orderType = data.Select(x => x.Type.ToString()).Distinct().ToList()
                            }, splitOn: "ReceivingDetailId");

                        // Rows are grouped by ReceivingId, and each header is rebuilt with all of
                        // its lines. For example, a header with three lines comes back as three
                        // rows and becomes one header holding those three lines.
                        var existingOrder = ordersQuery.GroupBy(order => order.ReceivingId)
                        .Select(x =>
                        {
                            a_receiving orderFiltered = x.First();
                            orderFiltered.a_receiving_detail = x.Select(order => order.a_receiving_detail.Single()).ToList();
                            return orderFiltered;
                        }).ToList();

                        #endregion

                        #region Validate item

                        // Items are loaded by code and active flag across all requested lines,
                        // with no company filter.
                        string itemQueryString = @"SELECT * FROM a_item_master WHERE Code IN @itemCode AND IsActive";

                        var existingItem = await connection.QueryAsync<a_item_master>(itemQueryString, new
                        {
                            itemCode = data.SelectMany(x => x.Details).Select(x => x.ItemMasterCode).Distinct().ToList()
                        });

                        // Both IN lists are independent. The in-memory lookups later match each
                        // UOM on both item id and code.
                        string itemUOMQueryString = @"SELECT * FROM a_item_uom WHERE ItemMasterId IN @itemMasterId AND Code IN @itemUOM AND IsActive";

                        var existingItemUOM = await connection.QueryAsync<a_item_uom>(itemUOMQueryString, new
                        {
                            itemMasterId = existingItem.Select(x => x.ItemMasterId).Distinct().ToList(),
                            itemUOM = data.SelectMany(x => x.Details).Select(x => x.ItemUomCode).Distinct().ToList()
                        });

                        #endregion

                        #region Upsert transfer
                        // Collects new headers and changed existing headers. Their lines travel on
                        // each header's collection and are written by ThenBulkMerge.
                        List<a_receiving> merge = new List<a_receiving>();
                        // Each request is handled on its own. A request that fails any check is
                        // left out of the merge list, and the rest of the batch still goes ahead.
                        foreach (ReceivingCreateOrderFormat order in data)
                        {
                            int fromWarehouseId = 0;
                            int tovendorId = 0;

                            bool emptyFromWarehouse = string.IsNullOrEmpty(order.WarehouseCode);
                            bool emptyEntity = string.IsNullOrEmpty(order.EntityCode);
                            // An empty vendor code falls back to the vendor coded "DEFAULT".
                            bool emptyVendor = string.IsNullOrEmpty(order.VendorCode);

                            // int.Parse throws if Remark is not numeric. The exception is not
                            // caught in this method, so the scope is disposed uncompleted and no
                            // order in the batch is written.
                            a_receiving OrderExisting = existingOrder.FirstOrDefault(x => x.IntegrationKey == int.Parse(order.Remark));

                            // Both the warehouse code and the entity code must be present.
                            // Otherwise the request is skipped without any message.
                            if (!emptyFromWarehouse && !emptyEntity)
                            {
                                // Validate from warehouse
                                var resultFromWarehouse = existingWarehouse.FirstOrDefault(x => x.Code == order.WarehouseCode);
                                if (resultFromWarehouse != null)
                                {
                                    fromWarehouseId = resultFromWarehouse.WarehouseId;
                                    if (emptyVendor)
                                    {
                                        // This changes the caller's request object, so the caller
                                        // sees the substituted vendor code afterwards.
                                        order.VendorCode = "DEFAULT";
                                    }

                                    // Validate vendor
                                    var resultVendor = existingVendor.FirstOrDefault(x => x.Code == order.VendorCode);
                                    // Orders whose warehouse or vendor cannot be resolved are
                                    // skipped without any message. The batch still reports
                                    // success.
                                    if (resultVendor != null)
                                    {
                                        tovendorId = resultVendor.VendorId;

                                        #region Create
                                        // With no existing order for this IntegrationKey, a new
                                        // header is built. It is only added to the merge list if
                                        // it ends up with at least one valid line.
                                        if (OrderExisting == null)
                                        {
                                            // The ref is stored as sent, not generated.
                                            // IntegrationKey comes from parsing Remark, and Remark
                                            // itself is not stored. SupplierRefNo holds the
                                            // request Type, and Remark2 is trimmed and
                                            // upper-cased. ReceivingId stays unset until the bulk
                                            // insert fills it.
                                            a_receiving receivingOrder = new a_receiving()
                                            {
                                                ReceivingRefNo = order.RefNo,
                                                CompanyId = compId,
                                                WarehouseId = fromWarehouseId,
                                                DocType = order.DocType.ToString(),
                                                IsActive = true,
                                                CreatedDate = DateTime.Now,
                                                CreatedBy = userId,
                                                VendorId = tovendorId,
                                                IntegrationKey = int.Parse(order.Remark),
                                                IsAutoGenerated = true,
                                                SupplierRefNo = order.Type.ToString(),
                                                Remark2 = order.Remark2?.Trim().ToUpper()
                                            };

                                            // Count is read before the null check, so a null
                                            // Details list throws here rather than being skipped.
                                            if (order.Details.Count > 0 && order.Details != null)
                                            {
                                                // Lines that fail any check are dropped one by one.
                                                // The order itself is not rejected unless none of
                                                // its lines pass.
                                                foreach (var detail in order.Details)
                                                {
                                                    int itemMasterId = 0;
                                                    int itemUomId = 0;

                                                    bool emptySKU = string.IsNullOrEmpty(detail.ItemMasterCode);
                                                    bool emptyUOM = string.IsNullOrEmpty(detail.ItemUomCode);
                                                    bool emptyQty = detail.Quantity <= 0;

                                                    // A line needs a SKU code, a UOM code and a quantity
                                                    // above zero before any lookup is made.
                                                    if (!emptySKU && !emptyUOM && !emptyQty)
                                                    {
                                                        // The SKU must be among the active items loaded for
                                                        // the batch.
                                                        a_item_master existingSKU = existingItem.FirstOrDefault(x => x.Code == detail.ItemMasterCode);

                                                        if (existingSKU != null)
                                                        {
                                                            itemMasterId = existingSKU.ItemMasterId;

                                                            // Validate UOM
                                                            a_item_uom searchUOM = existingItemUOM.FirstOrDefault(x => x.Code == detail.ItemUomCode && x.ItemMasterId == itemMasterId);
                                                            // Quantities are stored in base units by multiplying
                                                            // by the UOM multiplier. For example, 3 of a UOM
                                                            // with Multiplier 12 is stored as Qty 36.
                                                            decimal uomMulti = 1;
                                                            // A line whose UOM is not found for this item is
                                                            // dropped.
                                                            if (searchUOM != null)
                                                            {
                                                                itemUomId = searchUOM.ItemUomId;
                                                                uomMulti = searchUOM.Multiplier;

                                                                a_receiving_detail receivinDetail = new a_receiving_detail
                                                                {
                                                                    ItemMasterId = itemMasterId,
                                                                    ItemUomId = itemUomId,
                                                                    Qty = detail.Quantity * uomMulti,
                                                                    LineNo = (detail.IntegrationKey != 0) ? detail.IntegrationKey : 1,
                                                                    IsActive = true,
                                                                    CreatedDate = DateTime.Now,
                                                                    CreatedBy = userId,
                                                                    Batch = detail.Batch
                                                                };

                                                                // Valid lines are kept on the header, so
                                                                // ThenBulkMerge writes them after the header has its
                                                                // key.
                                                                receivingOrder.a_receiving_detail.Add(receivinDetail);
                                                            }
                                                        }
                                                    }
                                                }

                                                // New orders are only merged if at least one line
                                                // passed the SKU, UOM and quantity checks. Invalid
                                                // lines are dropped without any report.
                                                if (receivingOrder.a_receiving_detail.Count > 0)
                                                {
                                                    merge.Add(receivingOrder);
                                                }
                                            }
                                        }
                                        #endregion

                                        #region Update
                                        else if (!OrderExisting.IsReceived && !OrderExisting.IsPutaway && !OrderExisting.IsClosed)
                                        {
                                            // This flag only decides whether the header's audit
                                            // fields are stamped. An existing order with lines is
                                            // merged whether or not anything changed.
                                            bool modified = false;

                                            // Check Document ref
                                            if (OrderExisting.ReceivingRefNo != order.RefNo)
                                            {
                                                // The ref on an existing order follows the latest
                                                // request.
                                                OrderExisting.ReceivingRefNo = order.RefNo;
                                                modified = true;
                                            }

                                            // Check vendor
                                            if (OrderExisting.VendorId != tovendorId)
                                            {
                                                // The vendor is replaced by the one just resolved,
                                                // which is the DEFAULT vendor when the request had
                                                // no code.
                                                OrderExisting.VendorId = tovendorId;
                                                modified = true;
                                            }

                                            // Check if status inactive
                                            if (OrderExisting.IsCancelled || !OrderExisting.IsActive)
                                            {
                                                // A cancelled or inactive order that is not
                                                // received, put away or closed is brought back by a
                                                // new request with the same key.
                                                OrderExisting.IsActive = true;
                                                OrderExisting.IsCancelled = false;
                                                modified = true;
                                            }

                                            // Check DN ID
                                            if (OrderExisting.Remark2 != order.Remark2)
                                            {
                                                // Remark2 is compared and stored as sent here,
                                                // without trimming or upper-casing.
                                                OrderExisting.Remark2 = order.Remark2;
                                                modified = true;
                                            }

                                            if (modified)
                                            {
                                                // These stamps cover header changes only. Line
                                                // changes are stamped on the lines themselves.
                                                OrderExisting.UpdatedBy = userId;
                                                OrderExisting.UpdatedDate = DateTime.Now;
                                            }

                                            // ToList copies the list but keeps the same line
                                            // objects. Lookups and the deactivation pass below see
                                            // only the lines loaded from the database, not the
                                            // ones added during this loop, and edits to the copies
                                            // reach the header's lines.
                                            List<a_receiving_detail> existDetailsList = OrderExisting.a_receiving_detail.ToList();

                                            // DN orders are synced line by line using LineNo. PO
                                            // orders are synced only when the request has at most
                                            // one line. Any other case skips the order at the
                                            // continue below.
                                            if (order.Type == DocType.DN)
                                            {
                                                // Each request line is matched to a stored line by
                                                // LineNo, which equals the request line's
                                                // IntegrationKey.
                                                foreach (var detail in order.Details)
                                                {
                                                    // If the SKU is unknown, the else branch below
                                                    // deactivates the stored line with the same LineNo.
                                                    a_item_master detailItem = existingItem.FirstOrDefault(x => x.Code == detail.ItemMasterCode);
                                                    if (detailItem != null)
                                                    {
                                                        // If the UOM is unknown for a known SKU, the request
                                                        // line is ignored and any stored line with that
                                                        // number is left as it is.
                                                        a_item_uom detailUOM = existingItemUOM.FirstOrDefault(x => x.ItemMasterId == detailItem.ItemMasterId && x.Code == detail.ItemUomCode);

                                                        // Find existing detail
                                                        a_receiving_detail existingDetail = existDetailsList.FirstOrDefault(x => x.LineNo == detail.IntegrationKey);
                                                        if (detailUOM != null)
                                                        {
                                                            // A line number not yet on the order adds a new
                                                            // line. The header's IsGenerated and IsReceived
                                                            // flags are cleared, since the order now has
                                                            // quantity with nothing generated or received
                                                            // against it.
                                                            if (existingDetail == null)
                                                            {
                                                                int dnItemMasterId = detailItem.ItemMasterId;
                                                                int dnItemUomId = detailUOM.ItemUomId;
                                                                decimal dnUomMulti = detailUOM.Multiplier;

                                                                a_receiving_detail dnNewDetail = new a_receiving_detail
                                                                {
                                                                    ItemMasterId = dnItemMasterId,
                                                                    ItemUomId = dnItemUomId,
                                                                    Qty = detail.Quantity * dnUomMulti,
                                                                    LineNo = (detail.IntegrationKey != 0) ? detail.IntegrationKey : 1,
                                                                    IsActive = true,
                                                                    CreatedDate = DateTime.Now,
                                                                    CreatedBy = userId,
                                                                    Batch = detail.Batch
                                                                };

                                                                // These flags are cleared only on this new-line
                                                                // path. A line changed on the no-generated path
                                                                // below leaves them as they were.
                                                                OrderExisting.IsGenerated = false;
                                                                OrderExisting.IsReceived = false;

                                                                // The new line has no ReceivingId yet. The
                                                                // AfterAction copies it from the header after the
                                                                // header is merged.
                                                                OrderExisting.a_receiving_detail.Add(dnNewDetail);
                                                            }
                                                            else if (existingDetail.GeneratedQty > 0)
                                                            {
                                                                // Sync data
                                                                int syncItemMasterId = detailItem.ItemMasterId;
                                                                int syncItemUomId = detailUOM.ItemUomId;
                                                                string syncBatch = detail.Batch;
                                                                bool modifiedDetail = false;
                                                                decimal dnUomMulti = detailUOM.Multiplier;

                                                                // Lines with generated quantity still take the new
                                                                // SKU, UOM and batch. Only the quantity is held back
                                                                // by the check below.
                                                                if (existingDetail.ItemMasterId != syncItemMasterId)
                                                                {
                                                                    existingDetail.ItemMasterId = syncItemMasterId;
                                                                    modifiedDetail = true;
                                                                }

                                                                // Sync UOM
                                                                if (existingDetail.ItemUomId != syncItemUomId)
                                                                {
                                                                    existingDetail.ItemUomId = syncItemUomId;
                                                                    modifiedDetail = true;
                                                                }

                                                                // Sync batch
                                                                if (existingDetail.Batch != syncBatch)
                                                                {
                                                                    existingDetail.Batch = syncBatch;
                                                                    modifiedDetail = true;
                                                                }

                                                                // Sync quantity
                                                                if (existingDetail.Qty != detail.Quantity * dnUomMulti && detail.Quantity * dnUomMulti >= existingDetail.GeneratedQty)
                                                                {
                                                                    // The stored quantity is the request quantity times
                                                                    // the UOM multiplier. It is accepted only if it is
                                                                    // not below GeneratedQty. For example, with 20
                                                                    // generated, 3 of a multiplier-12 UOM gives 36 and
                                                                    // is accepted, while 1 gives 12 and the old quantity
                                                                    // stays.
                                                                    existingDetail.Qty = detail.Quantity * dnUomMulti;
                                                                    // The order's generated and received flags are
                                                                    // recomputed from this single line alone.
                                                                    OrderExisting.IsGenerated = existingDetail.GeneratedQty == existingDetail.Qty;
                                                                    OrderExisting.IsReceived = existingDetail.ReceivedQty == existingDetail.Qty;
                                                                    modifiedDetail = true;
                                                                }

                                                                if (modifiedDetail)
                                                                {
                                                                    existingDetail.UpdatedBy = userId;
                                                                    existingDetail.UpdatedDate = DateTime.Now;
                                                                    // The line already belongs to this header's
                                                                    // collection through the snapshot, so it is merged
                                                                    // either way.
                                                                    OrderExisting.a_receiving_detail.Add(existingDetail);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Sync data
                                                                int syncItemMasterId = detailItem.ItemMasterId;
                                                                // With nothing generated, every field follows the
                                                                // request, including the quantity, and an inactive
                                                                // line is reactivated.
                                                                int syncItemUomId = detailUOM.ItemUomId;
                                                                string syncBatch = detail.Batch;
                                                                bool modifiedDetail = false;
                                                                decimal dnUomMulti = detailUOM.Multiplier;

                                                                if (existingDetail.ItemMasterId != syncItemMasterId)
                                                                {
                                                                    existingDetail.ItemMasterId = syncItemMasterId;
                                                                    modifiedDetail = true;
                                                                }

                                                                // Sync UOM
                                                                if (existingDetail.ItemUomId != syncItemUomId)
                                                                {
                                                                    existingDetail.ItemUomId = syncItemUomId;
                                                                    modifiedDetail = true;
                                                                }

                                                                // Sync batch
                                                                if (existingDetail.Batch != syncBatch)
                                                                {
                                                                    existingDetail.Batch = syncBatch;
                                                                    modifiedDetail = true;
                                                                }

                                                                // Sync quantity
                                                                if (existingDetail.Qty != detail.Quantity * dnUomMulti)
                                                                {
                                                                    // No lower limit applies on this path. For example,
                                                                    // 2 of a multiplier-6 UOM sets Qty to 12 whatever it
                                                                    // was before.
                                                                    existingDetail.Qty = detail.Quantity * dnUomMulti;
                                                                    modifiedDetail = true;
                                                                }

                                                                // Reactivate detail
                                                                if (!existingDetail.IsActive)
                                                                {
                                                                    // A line deactivated earlier, for example by a
                                                                    // missing SKU or by the pass that deactivates absent
                                                                    // lines, comes back when a valid request line with
                                                                    // its LineNo arrives.
                                                                    existingDetail.IsActive = true;
                                                                    modifiedDetail = true;
                                                                }

                                                                if (modifiedDetail)
                                                                {
                                                                    existingDetail.UpdatedBy = userId;
                                                                    existingDetail.UpdatedDate = DateTime.Now;
                                                                    OrderExisting.a_receiving_detail.Add(existingDetail);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // SKU not found so disable the detail
                                                        a_receiving_detail existingDetail = existDetailsList.FirstOrDefault(x => x.LineNo == detail.IntegrationKey);
                                                        // Only IsActive changes here, with no deactivation
                                                        // or update stamps. The line is already in the
                                                        // header's collection, so the merge writes the
                                                        // change.
                                                        if (existingDetail != null)
                                                        {
                                                            existingDetail.IsActive = false;
                                                        }
                                                    }
                                                }

                                                // Existing lines whose LineNo is missing from the
                                                // request are deactivated, but only if nothing has
                                                // been generated on them. Lines with generated
                                                // quantity stay active.
                                                foreach (a_receiving_detail existDetail in existDetailsList)
                                                {
                                                    // A stored line is kept when some request line's
                                                    // IntegrationKey equals its LineNo. A stored line
                                                    // with LineNo 1 that came from key 0 is not matched
                                                    // by a request key of 0.
                                                    ReceivingCreateOrderDetailFormat existingDetail = order.Details.FirstOrDefault(x => x.IntegrationKey == existDetail.LineNo);
                                                    if (existingDetail == null)
                                                    {
                                                        // Lines that are already inactive are not stamped
                                                        // again.
                                                        if (existDetail.GeneratedQty <= 0 && existDetail.IsActive)
                                                        {
                                                            existDetail.IsActive = false;
                                                            existDetail.DeactivatedBy = userId;
                                                            existDetail.DeactivatedDate = DateTime.Now;
                                                            
                                                            existDetail.UpdatedBy = userId;
                                                            existDetail.UpdatedDate = DateTime.Now;
                                                            // Deactivated lines are written by the same merge as
                                                            // the header.
                                                            OrderExisting.a_receiving_detail.Add(existDetail);
                                                        }
                                                    }
                                                }
                                            }
                                            else if(order.Type == DocType.PO && order.Details.Count <= 1)
                                            {
                                                // With at most one request line, every stored line
                                                // of a PO is rewritten from that single line.
                                                foreach (var detail in order.Details)
                                                {
                                                    a_item_master detailItem = existingItem.FirstOrDefault(x => x.Code == detail.ItemMasterCode);
                                                    if (detailItem != null)
                                                    {
                                                        a_item_uom detailUOM = existingItemUOM.FirstOrDefault(x => x.ItemMasterId == detailItem.ItemMasterId && x.Code == detail.ItemUomCode);

                                                        // Find existing detail
                                                        a_receiving_detail existingDetail = existDetailsList.FirstOrDefault(x => x.ItemMasterId == detailItem.ItemMasterId
                                                        && detailUOM != null && x.ItemUomId == detailUOM.ItemUomId && x.Qty == detail.Quantity && x.Batch == detail.Batch);

                                                        // Sync data
                                                        if (detailUOM != null && existingDetail == null)
                                                        {
                                                            // The total generated quantity across every stored
                                                            // line decides whether quantities are held back.
                                                            decimal soGeneratedTotal = existDetailsList.Sum(x => x.GeneratedQty);
                                                            decimal syncUomMulti = detailUOM.Multiplier;

                                                            // Every stored line, active or not, takes the same
                                                            // item, UOM and batch from the single request line.
                                                            // For example, an order holding two different SKUs
                                                            // ends up with both lines on the requested SKU.
                                                            foreach (var foundDetail in existDetailsList)
                                                            {
                                                                foundDetail.ItemMasterId = detailItem.ItemMasterId;
                                                                foundDetail.ItemUomId = detailUOM.ItemUomId;

                                                                // When any line has generated quantity, each line
                                                                // keeps its old quantity unless the new one is at
                                                                // least its GeneratedQty. The flags are then
                                                                // recomputed from the last line processed.
                                                                if (soGeneratedTotal > 0)
                                                                {
                                                                    // With quantity generated somewhere on the order, a
                                                                    // line keeps its old Qty when the new base quantity
                                                                    // is below its own GeneratedQty. For example, 2 of a
                                                                    // multiplier-12 UOM gives 24, so a line with 30
                                                                    // generated keeps its old quantity.
                                                                    foundDetail.Qty = (detail.Quantity * syncUomMulti >= foundDetail.GeneratedQty) ? (detail.Quantity * syncUomMulti) : foundDetail.Qty;

                                                                    OrderExisting.IsGenerated = foundDetail.GeneratedQty == foundDetail.Qty;
                                                                    OrderExisting.IsReceived = foundDetail.ReceivedQty == foundDetail.Qty;
                                                                }
                                                                else
                                                                {
                                                                    // With nothing generated yet, the quantity is taken
                                                                    // as sent, in base units by the UOM multiplier.
                                                                    foundDetail.Qty = detail.Quantity * syncUomMulti;
                                                                }

                                                                // The batch is overwritten on every stored line,
                                                                // even when a quantity was held back.
                                                                foundDetail.Batch = detail.Batch;
                                                                foundDetail.UpdatedBy = userId;
                                                                foundDetail.UpdatedDate = DateTime.Now;
                                                                // The line is already in the header's collection, so
                                                                // the merge writes these changes.
                                                                OrderExisting.a_receiving_detail.Add(foundDetail);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // The skipped order is left out of the merge, and
                                                // none of its in-memory changes are written.
                                                continue;
                                            }

                                            // Disable order if all detail SKUs are inactive
                                            if (!OrderExisting.a_receiving_detail.Select(x => x.IsActive).Contains(true))
                                            {
                                                OrderExisting.IsActive = false;
                                            }

                                            if (OrderExisting.a_receiving_detail.Count > 0)
                                            {
                                                // Orders loaded through the inner join always carry
                                                // at least one line, so an updated existing order is
                                                // always merged here.
                                                merge.Add(OrderExisting);
                                            }
                                        }
                                        #endregion
                                    }
                                }
                            }
                        }

                        // Headers are merged first so that new ReceivingIds exist before the lines
                        // are merged.
                        context.BulkMerge(merge).ThenBulkMerge(receiving => receiving.a_receiving_detail);
                        // Complete only marks the scope. The commit happens when the scope is
                        // disposed at the end of its using block, and if the merge throws,
                        // Complete is never reached and everything rolls back.
                        scope.Complete();
                        response.Success = true;
                        #endregion
                    }
                }
            }

            return response;
        }

        #region Create detail
        /// <summary>
        /// Adds lines to an existing order, or raises the quantity of its existing lines. The order
        /// must be active, in the named warehouse, and neither received nor cancelled. Unlike the
        /// create method, each line's item and UOM are looked up with their own query. Nothing is
        /// written until every line has passed its checks.
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(CreateReceivingDetailFormat order, int userId)
        {
            // The order and its lines are loaded and tracked in this context, so quantity changes
            // on existing lines are saved by change tracking without marking them Modified.
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                int warehouseId = 0;

                #region 1. Header info check

                if (string.IsNullOrEmpty(order.WarehouseCode))
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse code not found";
                    return response;
                }

                if (string.IsNullOrEmpty(order.EntityCode))
                {
                    response.Success = false;
                    response.Message = "Error! Entity code not found";
                    return response;
                }

                // The entity is matched by code and active flag, with no company filter.
                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == order.EntityCode && x.IsActive);
                if (entity == null)
                {
                    response.Success = false;
                    response.Message = $"Error! Entity [{order.EntityCode}] not found";
                    return response;
                }

                // The warehouse must be active and belong to the entity found above. The order
                // lookup below uses its id.
                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == order.WarehouseCode && x.EntityId == entity.EntityId && x.IsActive);
                if (warehouse == null)
                {
                    response.Success = false;
                    response.Message = $"Error! Warehouse [{order.WarehouseCode}] not found";
                    return response;
                }
                warehouseId = warehouse.WarehouseId;
                int compId = warehouse.a_entity.a_entity_group.CompanyId;

                #endregion

                #region 3. Check order exist

                // The order must be active and in the requested warehouse. Received or cancelled
                // orders cannot take new lines.
                var receiving = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.RefNo && x.IsActive && x.WarehouseId == warehouseId);
                // A ref that exists only in another warehouse, or only on an inactive order, gives
                // the "not exist" failure.
                if (receiving != null)
                {
                    // Received is checked before cancelled, so an order that is both reports
                    // "received".
                    if (receiving.IsReceived)
                    {
                        response.Success = false;
                        response.Message = $"Receiving order [{order.RefNo}] has been received!";
                        return response;
                    }
                    else if (receiving.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = $"Receiving order [{order.RefNo}] has been cancelled!";
                        return response;
                    }
                    else if (order.Details != null && order.Details.Count > 0)
                    {
                        #region 3.2 Account order detail
                        // Each line is checked for SKU code, active item, UOM code and active UOM
                        // of that item. The first failure ends the request with nothing saved.
                        foreach (var detail in order.Details)
                        {
                            int itemMasterId = 0;
                            int itemUomId = 0;

                            // 3.2.1 SKU code check
                            if (string.IsNullOrEmpty(detail.ItemMasterCode))
                            {
                                response.Success = false;
                                response.Message = "Error! SKU is empty!";
                                return response;
                            }
                            else
                            {
                                // Items are matched by code and active flag, with no company
                                // filter.
                                var itemMaster = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == detail.ItemMasterCode && x.IsActive);
                                if (itemMaster == null)
                                {
                                    response.Success = false;
                                    response.Message = $"SKU [{detail.ItemMasterCode}] not found";
                                    return response;
                                }
                                else
                                {
                                    itemMasterId = itemMaster.ItemMasterId;
                                }
                            }

                            // 3.2.2 UOM code check
                            if (string.IsNullOrEmpty(detail.ItemUomCode))
                            {
                                response.Success = false;
                                response.Message = "Error! Warehouse code not found";
                                return response;
                            }
                            else
                            {
                                // The UOM must belong to the matched item.
                                var itemUOM = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == detail.ItemUomCode && x.ItemMasterId == itemMasterId && x.IsActive);
                                if (itemUOM == null)
                                {
                                    response.Success = false;
                                    response.Message = $"UOM [{detail.ItemUomCode}] not found";
                                    return response;
                                }
                                else
                                {
                                    itemUomId = itemUOM.ItemUomId;
                                }
                            }

                            // 3.2.3 Quantity check
                            if (detail.Quantity < 0)
                            {
                                // Unlike the other create path, a quantity of zero is accepted
                                // here; only negative values are rejected.
                                response.Success = false;
                                response.Message = $"SKU [{detail.ItemMasterCode}] UOM [{detail.ItemUomCode}] quantity is 0!";
                                return response;
                            }

                            // 3.2.4 Verify if details exist
                            var receivingOrderDetail = receiving.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMasterId && x.ItemUomId == itemUomId);

                            // 3.2.5 Add new order detail
                            if (receivingOrderDetail == null)
                            {
                                // A new line's LineNo is the number of active lines on the order
                                // plus one. No batch or carton value is set on this path, and
                                // ReceivingId is the existing order's id.
                                receivingOrderDetail = new a_receiving_detail
                                {
                                    ReceivingId = receiving.ReceivingId,
                                    ItemMasterId = itemMasterId,
                                    ItemUomId = itemUomId,
                                    Qty = detail.Quantity,
                                    LineNo = receiving.a_receiving_detail.Where(x => x.IsActive).ToList().Count + 1,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now,
                                    CreatedBy = userId
                                };

                                // The line is added through the detail set, not the order's
                                // collection.
                                db.a_receiving_detail.Add(receivingOrderDetail);
                                // New lines are written by the single save after the loop.
                            }
                            else
                            {
                                // Quantities are added, not replaced: a line of 10 with 4 sent
                                // becomes 14. No update stamps are set on this path.
                                receivingOrderDetail.Qty += detail.Quantity;
                            }
                        }

                        // One save writes new lines and the raised quantities together.
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = $"Receiving order [{order.RefNo}] details has been updated!";

                        #endregion
                    }
                    else
                    {
                        // An order with no lines in the request fails without saving anything.
                        response.Success = false;
                        response.Message = $"Error! Receiving order [{order.RefNo}] details field is empty";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Error! Receiving order [{order.RefNo}] not exist!";
                }

                #endregion
            }
            catch (Exception ex)
            {
                response.Success = false;
                // Any exception, including one from the save, is reported with the request ref.
                response.Message = $"Receiving order [{order.RefNo}] hit an exception error - {LogHelper.GetExceptionMessage(ex)}";
            }

            return response;
        }
        #endregion

        #region Get
        /// <summary>
        /// Lists receiving orders with optional filters and paging. Each non-null flag filter keeps
        /// only orders whose flag equals it. Headers are loaded whole from the database and
        /// filtered in memory. User ids are turned into usernames from a user list loaded once.
        /// Line details are built only when includedetail is true.
        /// </summary>
        public static async Task<JsonReceivingListing> Read(string orderno, bool? serialReceived, DateTime? CreatedDate, bool? isactive, bool? isreceived, bool? isprinted, bool? iscancelled, bool? isclosed, bool? isgenerated, bool? isputaway, bool? isposted, bool includedetail, int offset = 0, int limit = 0)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonReceivingListing response = new JsonReceivingListing();

            try
            {
                // All users are loaded up front, so each username is a list lookup instead of a
                // query.
                List<a_user> userListing = await db.a_user.ToListAsync();

                #region 1. Check filter

                List<a_receiving> receivingdataList = new List<a_receiving>();
                // The CreatedDate filter runs in the database. All other filters run in memory on
                // the loaded list.
                if (CreatedDate.HasValue || CreatedDate.HasValue)
                {
                    // Keeps orders created at or after the given moment.
                    receivingdataList = await db.a_receiving.Where(x => x.CreatedDate >= CreatedDate).ToListAsync();
                }
                else
                {
                    receivingdataList = await db.a_receiving.ToListAsync();
                }

                // Only orders with at least one active, received serial whose ReservedFlag has no
                // value are kept. UpdateWELVELIA sets that flag, which removes serials from this
                // filter.
                if (serialReceived.HasValue && serialReceived == true)
                {
                    receivingdataList = receivingdataList.Where(order =>
                        order.a_receiving_detail.SelectMany(detail => detail.a_receiving_serial).Select(serial => serial.a_item_serial).Where(serial => serial.IsActive && serial.IsReceived).Select(x => x.ReservedFlag).Where(x => !x.HasValue).Count() > 0).ToList();
                }

                if (!string.IsNullOrEmpty(orderno))
                {
                    // The ref must match exactly; there is no partial or case-insensitive match
                    // here.
                    receivingdataList = receivingdataList.Where(x => x.ReceivingRefNo == orderno).ToList();
                }

                if (isactive.HasValue)
                {
                    // Each flag filter compares a nullable bool with the header's flag, and it
                    // only runs when the parameter has a value.
                    receivingdataList = receivingdataList.Where(x => x.IsActive == isactive).ToList();
                }

                if (isreceived.HasValue)
                {
                    receivingdataList = receivingdataList.Where(x => x.IsReceived == isreceived).ToList();
                }

                if (isputaway.HasValue)
                {
                    receivingdataList = receivingdataList.Where(x => x.IsPutaway == isputaway).ToList();
                }

                if (isclosed.HasValue)
                {
                    // The closed filter also keeps orders whose IsCancelled equals iscancelled.
                    // When iscancelled is null, that side never matches and the filter works on
                    // IsClosed alone.
                    receivingdataList = receivingdataList.Where(x => x.IsClosed == isclosed || x.IsCancelled == iscancelled).ToList();
                }

                if (isgenerated.HasValue)
                {
                    receivingdataList = receivingdataList.Where(x => x.IsGenerated == isgenerated).ToList();
                }

                if (isprinted.HasValue)
                {
                    receivingdataList = receivingdataList.Where(x => x.IsPrinted == isprinted).ToList();
                }

                if (isposted.HasValue)
                {
                    receivingdataList = receivingdataList.Where(x => x.IsPosted == isposted).ToList();
                }

                #endregion

                #region 2. Return list

                // Offset and limit are applied in memory after filtering, and no ordering is
                // applied first.
                if (offset > 0)
                {
                    // Skip and Take apply to the filtered list in whatever order it was loaded, so
                    // pages are only stable if that order is.
                    receivingdataList = receivingdataList.Skip(offset).ToList();
                }

                if (limit > 0)
                {
                    // A limit of 0 or below means no limit.
                    receivingdataList = receivingdataList.Take(limit).ToList();
                }

                // VendorCode is empty when the order has no vendor. Find returns null for an
                // unknown user id, and reading Username then throws, which the catch reports as a
                // failure of the whole listing. UnpostedQty sums the Qty of active, received
                // serials with no ReservedFlag and divides by the UOM multiplier; for example,
                // serials of 12 and 24 under a multiplier-12 UOM give 3. The serial lists use the
                // same test.
                response.Orders = receivingdataList.Select(x => new ReceivingViewFormat
                {
                    RefNo = x.ReceivingRefNo,
                    DocType = x.DocType,
                    IsActive = x.IsActive,
                    Remark = x.Remark,
                    VendorCode = x.VendorId.HasValue ? x.a_vendor.Code : string.Empty,
                    EntityCode = x.a_warehouse.a_entity.Code,
                    WarehouseCode = x.a_warehouse.Code,
                    CreatedBy = userListing.Find(y => y.UserId == x.CreatedBy).Username,
                    CreatedDate = x.CreatedDate,
                    UpdatedBy = (x.UpdatedBy.HasValue) ? userListing.Find(y => y.UserId == x.UpdatedBy).Username : null,
                    UpdatedDate = x.UpdatedDate,
                    CancelledBy = (x.CancelledBy.HasValue) ? userListing.Find(y => y.UserId == x.CancelledBy).Username : null,
                    CancelledDate = x.CancelledDate,
                    IsClosed = x.IsClosed,
                    ClosedBy = (x.ClosedBy.HasValue) ? userListing.Find(y => y.UserId == x.ClosedBy).Username : null,
                    ClosedDate = x.ClosedDate,
                    IsGenerated = x.IsGenerated,
                    GeneratedBy = (x.GeneratedBy.HasValue) ? userListing.Find(y => y.UserId == x.GeneratedBy).Username : null,
                    GeneratedDate = x.GeneratedDate,
                    IsPutaway = x.IsPutaway,
                    PutawayBy = (x.PutawayBy.HasValue) ? userListing.Find(y => y.UserId == x.PutawayBy).Username : null,
                    PutawayDate = x.PutawayDate,
                    IsReceived = x.IsReceived,
                    ReceivedBy = (x.ReceivedBy.HasValue) ? userListing.Find(y => y.UserId == x.ReceivedBy).Username : null,
                    ReceivedDate = x.ReceivedDate,
                    IsPrinted = x.IsPrinted,
                    PrintedBy = (x.PrintedBy.HasValue) ? userListing.Find(y => y.UserId == x.PrintedBy).Username : null,
                    PrintedDate = x.PrintedDate,
                    Details = (!includedetail) ? null : (x.a_receiving_detail.Count > 0 && x.a_receiving_detail.ToList() != null) ?
                    x.a_receiving_detail.Select(y => new ReceivingDetailViewFormat
                    {
                        ItemMasterCode = y.a_item_master.Code,
                        LineNo = y.LineNo,
                        Quantity = y.Qty,
                        UnpostedQty = y.ReceivedQty > 0 ? Convert.ToDecimal(y.a_receiving_serial.Select(m => m.a_item_serial).Where(n => !n.ReservedFlag.HasValue && n.IsActive && n.IsReceived).Sum(o => o.Qty)) / y.a_item_uom.Multiplier : 0,
                        GeneratedQty = y.GeneratedQty,
                        ReceivedQty = y.ReceivedQty,
                        PutawayQty = y.PutawayQty,
                        DiscrepancyQty = y.DiscrepancyQty,
                        Remark = y.Remark,
                        ItemUomCode = y.a_item_uom.Code,
                        IsActive = y.IsActive,
                        CreatedBy = userListing.Find(z => z.UserId == y.CreatedBy).Username,
                        CreatedDate = y.CreatedDate,
                        UpdatedBy = (y.UpdatedBy.HasValue) ? userListing.Find(z => z.UserId == y.UpdatedBy).Username : null,
                        UpdatedDate = y.UpdatedDate,
                        DeactivatedBy = (y.DeactivatedBy.HasValue) ? userListing.Find(z => z.UserId == y.DeactivatedBy).Username : null,
                        DeactivatedDate = y.DeactivatedDate,
                        SupplierSerial = y.ReceivedQty > 0 ? (y.a_receiving_serial.Select(x => x.a_item_serial).Where(serial => serial.SupplierSerial != null && !serial.ReservedFlag.HasValue && serial.IsActive && serial.IsReceived) != null ? y.a_receiving_serial.Select(x => x.a_item_serial).Where(serial => serial.SupplierSerial != null && !serial.ReservedFlag.HasValue && serial.IsActive && serial.IsReceived).Select(x => x.SupplierSerial).ToList() : null) : null,
                        UnpostedSerial = y.ReceivedQty > 0 ? (y.a_receiving_serial.Select(x => x.a_item_serial).Where(serial => serial.IsActive && !serial.ReservedFlag.HasValue && serial.IsReceived) != null ? y.a_receiving_serial.Select(x => x.a_item_serial).Where(serial => serial.IsActive && !serial.ReservedFlag.HasValue && serial.IsReceived).Select(x => x.Serial).ToList() : null) : null
                    }).ToList() : null
                }).ToList();

                #endregion

                // Success is set only after every order has been projected. An exception in the
                // projection returns no orders and reports the error.
                response.Success = true;
                response.Message = "Successfully retrieved!";
            }
            catch (Exception ex)
            {
                response.Success = false;
                // Any exception, from loading or projecting, becomes a failed response.
                response.Message = $"Exception error encountered during data retrieval - {LogHelper.GetExceptionMessage(ex)}";
            }

            return response;
        }
        #endregion

        #region Get details
        /// <summary>
        /// Returns the lines of one order, chosen by ref, with an optional active filter and paging
        /// on the lines. The detail fields match the listing's, minus the serial-based ones.
        /// </summary>
        public static async Task<JsonReceivingListing> Read(string orderno, bool? isactive, int offset = 0, int limit = 0)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonReceivingListing response = new JsonReceivingListing();

            try
            {
                if (!string.IsNullOrEmpty(orderno))
                {
                    // Users are loaded only after the ref is known to be present.
                    List<a_user> userListing = await db.a_user.ToListAsync();

                    #region 1. Check filter

                    // This lookup ignores the active flag, so the details of inactive or cancelled
                    // orders can still be read.
                    a_receiving receivingData = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderno);

                    if (receivingData != null)
                    {
                        // An order with no lines at all reports failure, not an empty success.
                        if (receivingData.a_receiving_detail.ToList() != null && receivingData.a_receiving_detail.Count > 0)
                        {
                            List<a_receiving_detail> receivingDetaildataList = receivingData.a_receiving_detail.ToList();

                            if (isactive.HasValue)
                            {
                                // The isactive filter applies to lines; null returns all lines.
                                receivingDetaildataList = receivingDetaildataList.Where(x => x.IsActive == isactive).ToList();
                            }

                            #endregion

                            #region 2. Return list

                            // Paging works on the filtered lines in their loaded order.
                            if (offset > 0)
                            {
                                receivingDetaildataList = receivingDetaildataList.Skip(offset).ToList();
                            }

                            if (limit > 0)
                            {
                                receivingDetaildataList = receivingDetaildataList.Take(limit).ToList();
                            }

                            // Unlike the listing, this view has no unposted quantity or serial
                            // lists. Find on an unknown user id throws, and the catch reports it.
                            response.Details = receivingDetaildataList.Select(x => new ReceivingDetailViewFormat
                            {
                                ItemMasterCode = x.a_item_master.Code,
                                LineNo = x.LineNo,
                                Quantity = x.Qty,
                                GeneratedQty = x.GeneratedQty,
                                ReceivedQty = x.ReceivedQty,
                                PutawayQty = x.PutawayQty,
                                DiscrepancyQty = x.DiscrepancyQty,
                                Remark = x.Remark,
                                ItemUomCode = x.a_item_uom.Code,
                                IsActive = x.IsActive,
                                CreatedBy = userListing.Find(y => y.UserId == x.CreatedBy).Username,
                                CreatedDate = x.CreatedDate,
                                UpdatedBy = (x.UpdatedBy.HasValue) ? userListing.Find(y => y.UserId == x.UpdatedBy).Username : null,
                                UpdatedDate = x.UpdatedDate,
                                DeactivatedBy = (x.DeactivatedBy.HasValue) ? userListing.Find(y => y.UserId == x.DeactivatedBy).Username : null,
                                DeactivatedDate = x.DeactivatedDate
                            }).ToList();

                            #endregion

                            response.Success = true;
                            response.Message = "Successfully retrieved!";
                        }
                        else
                        {
                            response.Success = false;
                            response.Message = $"Receiving order [{receivingData.ReceivingRefNo}] no details found!";
                        }
                    }
                    else
                    {
                        response.Success = false;
                        response.Message = $"Receiving order [{orderno}] not found!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Order number parameter is empty!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = $"Exception error encountered during data retrieval - {LogHelper.GetExceptionMessage(ex)}";
            }

            return response;
        }
        #endregion

        #region Update
        /// <summary>
        /// Changes an order header in one of three ways: a field edit, a cancel, or a close. The
        /// order must be active and neither received nor cancelled. Field edits are refused when
        /// they change nothing visible. Cancelling also deactivates lines and serials and reverses
        /// stock for received serials, and closing needs some received stock. All changes are
        /// written by one SaveChangesAsync.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(ReceivingUpdateOrderFormat order, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                int compId = 0;
                // One timestamp is shared by every audit field this call sets, on the header,
                // lines and serials alike.
                DateTime updateTime = DateTime.Now;

                #region 1. Header info check

                if (string.IsNullOrEmpty(order.WarehouseCode))
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse code not found";
                    return response;
                }

                if (string.IsNullOrEmpty(order.EntityCode))
                {
                    response.Success = false;
                    response.Message = "Error! Entity code not found";
                    return response;
                }

                // The entity is matched by code and active flag, with no company filter.
                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == order.EntityCode && x.IsActive);
                if (entity == null)
                {
                    response.Success = false;
                    response.Message = $"Error! Entity [{order.EntityCode}] not found";
                    return response;
                }

                // The warehouse must belong to the entity found above. It is used only to find the
                // company for the vendor lookup.
                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == order.WarehouseCode && x.EntityId == entity.EntityId && x.IsActive);
                if (warehouse == null)
                {
                    response.Success = false;
                    response.Message = $"Error! Warehouse [{order.WarehouseCode}] not found";
                    return response;
                }
                int warehouseId = warehouse.WarehouseId;
                compId = warehouse.a_entity.a_entity_group.CompanyId;

                #endregion

                #region 3. Update order
                // An empty order number fails without any order lookup.
                if (!string.IsNullOrEmpty(order.OrderNo))
                {
                    // Only active orders can be edited, cancelled or closed.
                    var receiving = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo && x.IsActive);
                    if (receiving != null)
                    {
                        // Received is checked before cancelled, so an order with both flags
                        // reports "received".
                        if (receiving.IsReceived)
                        {
                            response.Success = false;
                            response.Message = $"Receiving order [{order.OrderNo}] has been received!";
                            return response;
                        }
                        else if (receiving.IsCancelled)
                        {
                            response.Success = false;
                            response.Message = $"Receiving order [{order.OrderNo}] has been cancelled!";
                            return response;
                        }
                        else
                        {
                            // Field update
                            if (order.UpdateType == UpdateType.Field)
                            {
                                // Snapshot of the four editable fields before the edits, projected
                                // the same way as the snapshot taken after them.
                                ReceivingViewFormat initOrder = new ReceivingViewFormat
                                {
                                    RefNo = receiving.ReceivingRefNo,
                                    DocType = receiving.DocType,
                                    Remark = receiving.Remark,
                                    VendorCode = (receiving.VendorId.HasValue) ? receiving.a_vendor.Code : null,
                                };

                                string initTag = HashFactory.GetHash(initOrder);

                                // The change check works by hashing the four editable header
                                // fields before and after the edits. The vendor is projected as
                                // its code, so choosing a different vendor row with the same code
                                // counts as no change.
                                if (!string.IsNullOrEmpty(order.RefNo))
                                {
                                    // Empty or missing fields in the request mean "leave as is",
                                    // so this path cannot clear a field.
                                    receiving.ReceivingRefNo = order.RefNo;
                                }

                                if (order.DocType.HasValue)
                                {
                                    // DocType is any value of the nullable enum, stored as its
                                    // name. This path does not limit it to DN and PO.
                                    receiving.DocType = order.DocType.ToString();
                                }

                                if (!string.IsNullOrEmpty(order.Remark))
                                {
                                    receiving.Remark = order.Remark;
                                }

                                // The vendor must belong to the order's company; an unknown code
                                // fails the whole update before anything is saved.
                                if (!string.IsNullOrEmpty(order.VendorCode))
                                {
                                    var vendor = await db.a_vendor.FirstOrDefaultAsync(x => x.Code == order.VendorCode && x.IsActive && x.CompanyId == compId);
                                    if (vendor == null)
                                    {
                                        response.Success = false;
                                        response.Message = $"Error! Vendor [{order.VendorCode}] not found";
                                        return response;
                                    }
                                    // Both the id and the navigation property are set, so the
                                    // snapshot after the edits reads the new vendor's code.
                                    receiving.VendorId = vendor.VendorId;
                                    receiving.a_vendor = vendor;
                                }

                                ReceivingViewFormat tagOrder = new ReceivingViewFormat
                                {
                                    RefNo = receiving.ReceivingRefNo,
                                    DocType = receiving.DocType,
                                    Remark = receiving.Remark,
                                    VendorCode = (receiving.VendorId.HasValue) ? receiving.a_vendor.Code : null,
                                };

                                string tempTag = HashFactory.GetHash(tagOrder);

                                // Equal hashes mean the request changed nothing visible. The
                                // method then fails with "No values has been changed!" and saves
                                // nothing, so UpdatedBy and UpdatedDate only move on a real
                                // change.
                                if (initTag != tempTag)
                                {
                                    // Success is set to true further down, after the branch,
                                    // together with the save.
                                    receiving.UpdatedBy = userid;
                                    receiving.UpdatedDate = updateTime;
                                    response.Message = $"Receiving order [{order.OrderNo}] updated sucessfully!";
                                }
                                else
                                {
                                    response.Success = false;
                                    response.Message = "No values has been changed!";
                                    return response;
                                }
                            }

                            // Cancel order
                            else if (order.UpdateType == UpdateType.Cancel)
                            {
                                // Cancelling marks the header IsCancelled but leaves IsActive
                                // true. The header can still be found by the IsActive lookups, and
                                // the IsCancelled checks reject it on later calls.
                                receiving.IsCancelled = true;
                                // Cancel stamps always use the shared update time.
                                receiving.CancelledBy = userid;
                                receiving.CancelledDate = updateTime;

                                if (receiving.a_receiving_detail.ToList() != null && receiving.a_receiving_detail.Count > 0)
                                {
                                    // Disable receiving details
                                    receiving.a_receiving_detail.Where(x => x.IsActive).ToList().ForEach(y =>
                                    {
                                        // Only active lines are stamped as deactivated, so lines
                                        // deactivated earlier keep their original stamps.
                                        y.IsActive = false;
                                        y.DeactivatedBy = userid;
                                        y.DeactivatedDate = updateTime;
                                    });

                                    // Disable receiving serials
                                    foreach (a_receiving_detail detail in receiving.a_receiving_detail.ToList())
                                    {
                                        // Serials are visited line by line, including lines that
                                        // were already inactive before this cancel.
                                        if (detail.a_receiving_serial.ToList() != null && detail.a_receiving_serial.Count > 0)
                                        {
                                            detail.a_receiving_serial.Where(x => x.IsActive).ToList().ForEach(y =>
                                            {
                                                y.IsActive = false;
                                                y.DeactivatedBy = userid;
                                                y.DeactivatedDate = updateTime;
                                                // The item serial itself is deactivated whether or
                                                // not it was received.
                                                y.a_item_serial.IsActive = false;

                                                // Only serials already received have added stock, so
                                                // only those are reversed. Each one subtracts its
                                                // own Qty from the warehouse, bin, zone and company
                                                // item summaries. For example, a received serial
                                                // with Qty 36 takes 36 off all four totals.
                                                if (y.IsReceived)
                                                {
                                                    // Update warehouse summary
                                                    InventoryHelper.UpdateWarehouseSummary(y.a_item_serial.a_bin.a_zone.WarehouseId, y.a_item_serial.ItemMasterId.Value, y.a_item_serial.ItemUomId.Value, -y.a_item_serial.Qty);

                                                    // Update bin summary
                                                    InventoryHelper.UpdateBinSummary(y.a_item_serial.BinId, y.a_item_serial.ItemMasterId.Value, y.a_item_serial.ItemUomId.Value, -y.a_item_serial.Qty);

                                                    // Update zone summary
                                                    InventoryHelper.UpdateZoneSummary(y.a_item_serial.a_bin.ZoneId, y.a_item_serial.ItemMasterId.Value, y.a_item_serial.ItemUomId.Value, -y.a_item_serial.Qty);

                                                    // Update summary
                                                    InventoryHelper.UpdateItemMasterSummary(y.a_item_serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, y.a_item_serial.ItemMasterId.Value, y.a_item_serial.ItemUomId.Value, -y.a_item_serial.Qty);
                                                }
                                            });
                                        }
                                    }
                                }

                                // Cancelling with no lines still succeeds and only sets the header
                                // flags.
                                response.Message = $"Receiving order [{order.OrderNo}] cancelled successfully!";
                            }

                            // Close order
                            else if (order.UpdateType == UpdateType.Close)
                            {
                                // An order with no lines cannot be closed and gets the "no
                                // serials" message.
                                if (receiving.a_receiving_detail.ToList() != null && receiving.a_receiving_detail.Count > 0)
                                {
                                    // An order can only be closed once at least one active line
                                    // has received stock. Closing marks it received as well as
                                    // closed.
                                    if (receiving.a_receiving_detail.Any(x => x.ReceivedQty > 0 && x.IsActive))
                                    {
                                        // Closing stamps closed and received together with the
                                        // same user and time.
                                        receiving.IsClosed = true;
                                        receiving.ClosedBy = userid;
                                        receiving.ClosedDate = updateTime;
                                        receiving.IsReceived = true;
                                        receiving.ReceivedBy = userid;
                                        receiving.ReceivedDate = updateTime;

                                        // Update putaway info
                                        if (!receiving.a_receiving_detail.Any(x => x.PutawayQty < x.ReceivedQty))
                                        {
                                            // Put away is set only when no line, active or not,
                                            // has PutawayQty below ReceivedQty. For example, lines
                                            // with 10 received and 10 put away, and 0 received and
                                            // 0 put away, qualify.
                                            receiving.IsPutaway = true;
                                            receiving.PutawayBy = userid;
                                            receiving.PutawayDate = updateTime;
                                        }

                                        response.Message = $"Receiving order [{order.OrderNo}] closed successfully!";
                                    }
                                    else
                                    {
                                        response.Success = false;
                                        response.Message = $"Receiving order [{order.OrderNo}] no serials has been received!";
                                        return response;
                                    }
                                }
                                else
                                {
                                    response.Success = false;
                                    response.Message = $"Receiving order [{order.OrderNo}] no serials has been received!";
                                    return response;
                                }
                            }
                            else
                            {
                                // An unknown update type fails before anything is saved.
                                response.Success = false;
                                response.Message = $"Update type not found!";
                                return response;
                            }

                            // Success is set before the save. If the save throws, the catch sets
                            // it back to false.
                            response.Success = true;
                            // The header is forced to Modified so its flag and audit changes are
                            // written. Detail and serial edits are saved through change tracking
                            // in the same SaveChanges call.
                            db.Entry(receiving).State = EntityState.Modified;
                            // Line and serial changes, and any changes the inventory helpers make
                            // through their own code, are not part of this context's transaction
                            // unless those helpers use it.
                            await db.SaveChangesAsync();
                        }
                    }
                    else
                    {
                        response.Success = false;
                        response.Message = $"Receiving order [{order.OrderNo}] not found!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Order number parameter is empty!";
                }
                #endregion
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = $"Exception error encountered during data retrieval - {LogHelper.GetExceptionMessage(ex)}";
            }

            return response;
        }
        #endregion

        #region Update detail
        /// <summary>
        /// Changes or cancels individual lines of an active order that is neither received nor
        /// cancelled. Lines are found by their SKU and UOM pair. A Quantity update adds to the
        /// line's quantity. A Cancel deactivates the line and its serials and reverses stock for
        /// received serials. Any failing line stops the request before the single save.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(UpdateReceivingDetailFormat order, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // One timestamp is used for the serial stamps. The line stamps read DateTime.Now
                // again.
                DateTime updateTime = DateTime.Now;

                #region 1. Header info check

                if (string.IsNullOrEmpty(order.WarehouseCode))
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse code not found";
                    return response;
                }

                if (string.IsNullOrEmpty(order.EntityCode))
                {
                    response.Success = false;
                    response.Message = "Error! Entity code not found";
                    return response;
                }

                // The entity is matched by code and active flag, with no company filter.
                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == order.EntityCode && x.IsActive);
                if (entity == null)
                {
                    response.Success = false;
                    response.Message = $"Error! Entity [{order.EntityCode}] not found";
                    return response;
                }

                // The warehouse is matched by code and active flag only, not by the entity looked
                // up above.
                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == order.WarehouseCode && x.IsActive);
                if (warehouse == null)
                {
                    response.Success = false;
                    response.Message = $"Error! Warehouse [{order.WarehouseCode}] not found";
                    return response;
                }
                int warehouseId = warehouse.WarehouseId;
                int compId = warehouse.a_entity.a_entity_group.CompanyId;

                #endregion

                #region 3. Update order
                // An empty ref fails without any order lookup.
                if (!string.IsNullOrEmpty(order.RefNo))
                {
                    // The order is found by ref and active flag only; the warehouse is not used to
                    // narrow it.
                    var receiving = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.RefNo && x.IsActive);
                    if (receiving != null)
                    {
                        if (receiving.IsReceived)
                        {
                            response.Success = false;
                            response.Message = $"Receiving order [{order.RefNo}] has been received!";
                            return response;
                        }
                        else if (receiving.IsCancelled)
                        {
                            response.Success = false;
                            response.Message = $"Receiving order [{order.RefNo}] has been cancelled!";
                            return response;
                        }
                        else if (order.Details != null && order.Details.Count > 0)
                        {
                            // Each request detail must name a SKU and UOM pair that is already on
                            // the order. This path never adds lines.
                            foreach (ReceivingUpdateDetailFormat detail in order.Details)
                            {
                                int itemMasterId = 0;
                                int itemUomId = 0;

                                #region 3.1 Account order detail

                                // 3.1.1 SKU code check
                                if (string.IsNullOrEmpty(detail.ItemMasterCode))
                                {
                                    response.Success = false;
                                    response.Message = "Error! SKU is empty!";
                                    return response;
                                }
                                else
                                {
                                    // Items are matched by code and active flag, with no company
                                    // filter.
                                    var itemMaster = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == detail.ItemMasterCode && x.IsActive);
                                    if (itemMaster == null)
                                    {
                                        response.Success = false;
                                        response.Message = $"SKU [{detail.ItemMasterCode}] not found";
                                        return response;
                                    }
                                    else
                                    {
                                        itemMasterId = itemMaster.ItemMasterId;
                                    }
                                }

                                // 3.1.2 UOM code check
                                if (string.IsNullOrEmpty(detail.ItemUomCode))
                                {
                                    response.Success = false;
                                    response.Message = "Error! Warehouse code not found";
                                    return response;
                                }
                                else
                                {
                                    // The UOM must belong to the matched item.
                                    var itemUOM = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == detail.ItemUomCode && x.ItemMasterId == itemMasterId && x.IsActive);
                                    if (itemUOM == null)
                                    {
                                        response.Success = false;
                                        response.Message = $"UOM [{detail.ItemUomCode}] not found";
                                        return response;
                                    }
                                    else
                                    {
                                        itemUomId = itemUOM.ItemUomId;
                                    }
                                }

                                // 3.1.3 Verify if details exist
                                a_receiving_detail receivingDetail = receiving.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMasterId && x.ItemUomId == itemUomId);
                                #endregion

                                #region 3.3 Update order detail
                                // The stored line is found by item and UOM, whether it is active
                                // or not.
                                if (receivingDetail != null)
                                {
                                    // Update quantity
                                    if (detail.UpdateType == UpdateType.Quantity)
                                    {
                                        // Zero and negative quantities are both rejected.
                                        if (detail.Quantity > 0)
                                        {
                                            // This update type adds to the existing quantity; it
                                            // does not replace it. For example, a line of 10
                                            // updated with 5 becomes 15.
                                            receivingDetail.Qty += detail.Quantity;
                                            receivingDetail.UpdatedBy = userid;
                                            receivingDetail.UpdatedDate = DateTime.Now;
                                        }
                                        else
                                        {
                                            response.Success = false;
                                            response.Message = $"SKU [{detail.ItemMasterCode}] UOM [{detail.ItemUomCode}] quantity is 0!";
                                            return response;
                                        }
                                    }
                                    // Cancel details
                                    else if (detail.UpdateType == UpdateType.Cancel)
                                    {
                                        // The line is deactivated even when it has no serials.
                                        receivingDetail.IsActive = false;
                                        receivingDetail.DeactivatedBy = userid;
                                        receivingDetail.DeactivatedDate = DateTime.Now;

                                        if (receivingDetail.a_receiving_serial.ToList() != null && receivingDetail.a_receiving_serial.Count > 0)
                                        {
                                            // Cancelling one line reverses stock for its received
                                            // serials in the same way as cancelling a whole order.
                                            // Other lines and the header stay as they are.
                                            receivingDetail.a_receiving_serial.Where(x => x.IsActive).ToList().ForEach(y =>
                                            {
                                                y.IsActive = false;
                                                y.DeactivatedBy = userid;
                                                y.DeactivatedDate = updateTime;
                                                y.a_item_serial.IsActive = false;

                                                // As with the whole-order cancel, only received
                                                // serials change the stock summaries, each by minus
                                                // its own Qty.
                                                if (y.IsReceived)
                                                {
                                                    // Update warehouse summary
                                                    InventoryHelper.UpdateWarehouseSummary(y.a_item_serial.a_bin.a_zone.WarehouseId, y.a_item_serial.ItemMasterId.Value, y.a_item_serial.ItemUomId.Value, -y.a_item_serial.Qty);

                                                    // Update bin summary
                                                    InventoryHelper.UpdateBinSummary(y.a_item_serial.BinId, y.a_item_serial.ItemMasterId.Value, y.a_item_serial.ItemUomId.Value, -y.a_item_serial.Qty);

                                                    // Update zone summary
                                                    InventoryHelper.UpdateZoneSummary(y.a_item_serial.a_bin.ZoneId, y.a_item_serial.ItemMasterId.Value, y.a_item_serial.ItemUomId.Value, -y.a_item_serial.Qty);

                                                    // Update summary
                                                    InventoryHelper.UpdateItemMasterSummary(y.a_item_serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, y.a_item_serial.ItemMasterId.Value, y.a_item_serial.ItemUomId.Value, -y.a_item_serial.Qty);
                                                }
                                            });
                                        }
                                    }
                                    else
                                    {
                                        // An unknown update type on any detail fails the whole
                                        // request.
                                        response.Success = false;
                                        response.Message = $"Update type not found!";
                                        return response;
                                    }
                                }
                                else
                                {
                                    // A pair that is not on the order fails the whole request with
                                    // nothing saved.
                                    response.Success = false;
                                    response.Message = $"Receiving order [{order.RefNo}] SKU [{detail.ItemMasterCode}] UOM [{detail.ItemUomCode}] not found!";
                                    return response;
                                }
                                #endregion
                            }

                            response.Success = true;
                            response.Message = $"Receiving order [{order.RefNo}] details has been updated!";

                            // Nothing is written until every detail in the request has passed its
                            // checks. A failure on any detail returns before this SaveChanges, so
                            // none of the changes are stored.
                            db.Entry(receiving).State = EntityState.Modified;
                            // Marking the header Modified writes all its columns; changes to lines
                            // and serials go through change tracking in the same save.
                            await db.SaveChangesAsync();
                        }
                        else
                        {
                            response.Success = false;
                            response.Message = $"Error! Receiving order [{order.RefNo}] details is empty";
                        }
                    }
                    else
                    {
                        response.Success = false;
                        response.Message = $"Receiving order [{order.RefNo}] not found!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Order number parameter is empty!";
                }
                #endregion
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = $"Exception error encountered during data retrieval - {LogHelper.GetExceptionMessage(ex)}";
            }

            return response;
        }
        #endregion

        #region Putaway transfer order
        /// <summary>
        /// Reads pending PUTAWAY misc documents, read-only, with one query and a three-way
        /// multi-map. The rows are then regrouped into one order per MiscId, whose lines merge by
        /// SKU, UOM and from-bin type and collect their supplier serials. There is no catch, so
        /// query errors reach the caller.
        /// </summary>
        public static async Task<JsonReceivingListing> GetPutawayTransferOrders()
        {
            JsonReceivingListing resp = new JsonReceivingListing();

            // Dapper opens the closed connection for the query and closes it again, and the using
            // block disposes it at the end.
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // The query returns one row per serial on each active, unposted PUTAWAY document.
                // Only serials that are received and not issued, sold, disposed or written off are
                // included. Remark carries the from-bin type code and Remark2 the to-bin type
                // code.
                string orderQueryString = @"
                                SELECT
                                    misc.MiscId AS OrderId,
	                                misc.RefNo AS RefNo,
	                                sku.Code AS ItemMasterCode,
	                                uom.Code AS ItemUomCode,
                                    mdtl.Qty AS Quantity,
	                                fbin.Code AS Remark,
	                                tbin.Code AS Remark2,
	                                iserial.SupplierSerial AS SupplierSerial
                                FROM a_misc misc
                                INNER JOIN a_misc_detail mdtl
	                                ON misc.MiscId = mdtl.MiscId
                                INNER JOIN a_item_master sku
	                                ON mdtl.ItemMasterId = sku.ItemMasterId
                                INNER JOIN a_item_uom uom
	                                ON mdtl.ItemUomId = uom.ItemUomId
                                INNER JOIN a_misc_serial mserial
	                                ON mdtl.MiscDetailId = mserial.MiscDetailId
                                INNER JOIN a_item_serial iserial
	                                ON mserial.ItemSerialId = iserial.ItemSerialId
                                INNER JOIN a_bin_type fbin
	                                ON mserial.Remark = fbin.BinTypeId
                                INNER JOIN a_bin_type tbin
	                                ON misc.Remark = tbin.BinTypeId
                                WHERE misc.Type = 'PUTAWAY' AND misc.IsActive AND NOT misc.IsPosted AND mdtl.IsActive
	                                AND mserial.IsActive AND NOT mserial.IsPosted
	                                AND iserial.IsActive AND iserial.IsReceived AND NOT iserial.IsIssued 
	                                AND NOT iserial.IsSold AND NOT iserial.IsDisposed AND NOT iserial.IsWriteOff
                ";

                // Each row becomes one header holding one line, and that line holds one serial.
                // The grouping below rebuilds full orders from these.
                Func<ReceivingViewFormat, ReceivingDetailViewFormat, string, ReceivingViewFormat> action = (header, detail, serial) =>
                {
                    detail.SupplierSerial = new List<string>();
                    detail.SupplierSerial.Add(serial);

                    header.Details = new List<ReceivingDetailViewFormat>();
                    header.Details.Add(detail);
                    return header;
                };

                // splitOn cuts each row into a header, a detail starting at ItemMasterCode, and a
                // serial string starting at SupplierSerial. Column order in the SELECT must keep
                // these boundaries.
                var orderQuery = await connection.QueryAsync(orderQueryString, action, splitOn: "ItemMasterCode, SupplierSerial").ConfigureAwait(continueOnCapturedContext: false);

                // Rows are grouped by OrderId and the first row's header is kept. Within an order,
                // lines are merged when item, UOM and from-bin all match, and their non-empty
                // supplier serials are collected on that one line.
                var data = orderQuery.GroupBy(order => order.OrderId)
                .Select(orderGroup =>
                {
                    // Header fields such as RefNo and the to-bin code in Remark2 come from the
                    // first row of each group.
                    ReceivingViewFormat OrderResult = orderGroup.First();

                    List<ReceivingDetailViewFormat> merged = new List<ReceivingDetailViewFormat>();

                    foreach (ReceivingViewFormat order in orderGroup)
                    {
                        // Each row's single line supplies the merge key: SKU, UOM, and the
                        // from-bin type code held in Remark.
                        string selectedItemMasterCode = order.Details.FirstOrDefault().ItemMasterCode;
                        string selectedItemUomCode = order.Details.FirstOrDefault().ItemUomCode;
                        string selectedFromBinCode = order.Details.FirstOrDefault().Remark;

                        // The first row for a key becomes the merged line, with its Quantity.
                        // Later rows only add serials. For example, three rows of the same SKU,
                        // UOM and from-bin, with serials A, B and C, give one line with serials A,
                        // B and C and the first row's quantity.
                        if (merged.FirstOrDefault(x => x.ItemMasterCode == selectedItemMasterCode && x.ItemUomCode == selectedItemUomCode && x.Remark == selectedFromBinCode) == null)
                        {
                            merged.Add(order.Details.FirstOrDefault());
                        }
                        else
                        {
                            // Empty supplier serials from later rows are not added.
                            string serialCheck = order.Details.FirstOrDefault().SupplierSerial.FirstOrDefault();

                            if (!string.IsNullOrEmpty(serialCheck))
                            {
                                merged.FirstOrDefault(x => x.ItemMasterCode == selectedItemMasterCode && x.ItemUomCode == selectedItemUomCode && x.Remark == selectedFromBinCode).SupplierSerial.Add(serialCheck);
                            }
                        }                        
                    }

                    // The merged lines replace the single line taken over from the first row.
                    OrderResult.Details = merged;

                    return OrderResult;
                });

                // The projection is deferred, so the grouping runs here as the orders are added.
                resp.Orders.AddRange(data);
            }

            // Success is reported whenever the query ran, even if it returned no rows.
            resp.Success = true;
            return resp;
        }

        /// <summary>
        /// Marks the given PUTAWAY documents as posted in one UPDATE statement, with the posting
        /// user and time. The ids are not checked first, so unknown ids simply match no rows. There
        /// is no catch, so database errors reach the caller.
        /// </summary>
        public static async Task<JsonDefaultResponse> UpdatePutawayTransferOrder(List<long> orderIdList, int userId)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();

            // An empty id list skips the database entirely and still reports success.
            if (orderIdList.Any())
            {
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Posting stamps the PUTAWAY documents only. Their serials are not posted
                    // here, so a serial row still reads as unposted in the read query until it is
                    // posted elsewhere.
                    string sql = "UPDATE a_misc SET IsPosted = true, PostedBy = @UserId, PostedDate = @UpdatedDate WHERE MiscId IN @OrderIdList";

                    // Dapper expands the id list into an IN clause, and the row count it returns
                    // is not checked.
                    await connection.ExecuteAsync(sql, new
                    {
                        UserId = userId,
                        UpdatedDate = DateTime.Now,
                        OrderIdList = orderIdList
                    }).ConfigureAwait(false);
                }
            }           

            // Success is reported even when no row matched.
            resp.Success = true;

            return resp;
        }

        /// <summary>
        /// Sets ReservedFlag on the active item serials named in the list, and writes all of them
        /// in one bulk merge inside a single transaction. Serials that are not found are ignored.
        /// Errors from the merge are returned as the message after a rollback. Errors elsewhere are
        /// returned with their stack trace.
        /// </summary>
        public static async Task<JsonDefaultResponse> UpdateWELVELIA(List<string> serialData, int userid)
        {
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    // This mapping is registered on the global DapperPlusManager, not on a local
                    // context. It therefore applies to every later bulk action on a_item_serial in
                    // the process.
                    Z.Dapper.Plus.DapperPlusManager.Entity<a_item_serial>()
                    .Identity(itemSerial => itemSerial.ItemSerialId);

                    #region Existing serials

                    // Only active serials are loaded, so an inactive serial is treated the same as
                    // a missing one.
                    string itemSerialQueryString = @"SELECT * FROM a_item_serial WHERE Serial IN @serial AND IsActive";

                    var existingItemSerial = await connection.QueryAsync<a_item_serial>(itemSerialQueryString, new
                    {
                        serial = serialData
                    });

                    #endregion

                    #region Upsert transfer
                    List<a_item_serial> serialList = new List<a_item_serial>();
                    // A serial listed twice in the request is added to the merge list twice, as
                    // the same object.
                    foreach (string serial in serialData)
                    {
                        // Serials that are not found or are inactive are skipped without being
                        // reported. A request where none match still returns success.
                        a_item_serial existingSerial = existingItemSerial.FirstOrDefault(x => x.Serial == serial);
                        if (existingSerial != null)
                        {
                            // Setting ReservedFlag takes the serial out of the unposted quantity,
                            // the unposted serial lists and the serialReceived filter in the order
                            // listing. All of those only count serials whose ReservedFlag has no
                            // value.
                            existingSerial.ReservedFlag = true;
                            existingSerial.UpdatedDate = DateTime.Now;
                            serialList.Add(existingSerial);
                        }
                    }

                    if (serialList.Count > 0)
                    {
                        // The connection is opened explicitly because BeginTransaction needs an
                        // open connection. The bulk merge runs inside that transaction, so either
                        // all serials are flagged or none are.
                        await connection.OpenAsync();
                        // The transaction belongs to this connection, and the bulk action runs on
                        // it.
                        var transaction = connection.BeginTransaction();
                        try
                        {
                            // The merge writes every mapped column of each loaded serial, not only
                            // the two changed here.
                            await transaction.BulkActionAsync(Action => Action.BulkMerge(serialList));
                            transaction.Commit();
                            response.Success = true;
                        }
                        catch (Exception e)
                        {
                            // After a rollback none of the serials are flagged, and the message
                            // holds only the exception text.
                            transaction.Rollback();
                            response.Success = false;
                            response.Message = e.Message;
                        }
                    }
                    else
                    {
                        // A request with no matching serials skips the transaction and still
                        // reports success.
                        response.Success = true;
                    }

                    #endregion
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                // Errors outside the merge, such as in the lookup query, carry the stack trace
                // followed by the message.
                response.Message = e.StackTrace + " :" + e.Message;
            }

            return response;
        }
        #endregion

        /// <summary>
        /// Cancels a batch of integration orders in one transaction. Orders are found by the Remark
        /// parsed as IntegrationKey and by Type stored as SupplierRefNo. An order is cancelled only
        /// when none of its active lines has received anything. Orders that cannot be cancelled are
        /// skipped without a message, and there is no catch, so exceptions reach the caller and the
        /// scope rolls back.
        /// </summary>
        public static async Task<JsonDefaultResponse> CancelWELVELIA(List<ReceivingCreateOrderFormat> data, int userid)
        {
            JsonDefaultResponse response = new JsonDefaultResponse();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                using (TransactionScope scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {
                    using (var context = new Z.Dapper.Plus.DapperPlusContext(connection))
                    {
                        // Only the header is mapped. Lines are not merged by this method.
                        context.Entity<a_receiving>().Identity(order => order.ReceivingId);

                        #region Order details

                        // The header and line columns come back in one row per line, split at
                        // ReceivingDetailId as in the batch create.
                        string orderQueryString = @"SELECT * FROM a_receiving A INNER JOIN a_receiving_detail B ";
                        orderQueryString += "ON A.ReceivingId = B.ReceivingId ";
                        // Both the header and the detail must be active. An order whose lines are
                        // all inactive is not returned and so is never cancelled here.
                        orderQueryString += "WHERE A.IntegrationKey IN @integrationKey AND A.SupplierRefNo IN @orderType AND A.IsActive AND B.IsActive";

                        // The lookup takes every Remark and Type in the batch together, and each
                        // request is then matched by IntegrationKey alone.
                        var ordersQuery = await connection.QueryAsync<a_receiving, a_receiving_detail, a_receiving>(orderQueryString,
                            (order, orderDetail) =>
                            {
                                order.a_receiving_detail = new List<a_receiving_detail>();
                                order.a_receiving_detail.Add(orderDetail);
                                return order;
                            }, new
                            {
                                integrationKey = data.Select(x => x.Remark).Distinct().ToList(),
                                orderType = data.Select(x => x.Type.ToString()).Distinct().ToList()
                            }, splitOn: "ReceivingDetailId");

                        // Each header is rebuilt with all of its active lines, one per joined row.
                        var existingOrder = ordersQuery.GroupBy(order => order.ReceivingId)
                        .Select(x =>
                        {
                            a_receiving orderFiltered = x.First();
                            orderFiltered.a_receiving_detail = x.Select(order => order.a_receiving_detail.Single()).ToList();
                            return orderFiltered;
                        }).ToList();

                        #endregion

                        #region Upsert transfer
                        // Holds only the headers being cancelled. Their lines are not changed.
                        List<a_receiving> merge = new List<a_receiving>();

                        // Each request is checked on its own, and requests with no matching order
                        // are ignored.
                        foreach (ReceivingCreateOrderFormat order in data)
                        {
                            // Remark must parse as an integer. A FormatException leaves this
                            // method before scope.Complete, so the whole batch is rolled back.
                            a_receiving OrderExisting = existingOrder.FirstOrDefault(x => x.IntegrationKey == int.Parse(order.Remark));

                            if (OrderExisting != null)
                            {
                                // An order is cancelled only if none of its active lines has
                                // received anything, and only if it is active and not already
                                // cancelled. Orders that fail these tests are left unchanged
                                // without any report.
                                decimal processed = OrderExisting.a_receiving_detail.Sum(x => x.ReceivedQty);

                                // The sum covers only active lines, because of the join filter.
                                // For example, active lines with 0 and 0 received are cancelled,
                                // while a line with 5 received stops the cancel.
                                if (processed <= 0 && OrderExisting.IsActive && !OrderExisting.IsCancelled)
                                {
                                    // This path clears IsActive as well as setting IsCancelled,
                                    // whereas cancelling through Update leaves IsActive true.
                                    OrderExisting.IsActive = false;
                                    OrderExisting.IsCancelled = true;
                                    OrderExisting.CancelledBy = userid;
                                    OrderExisting.CancelledDate = DateTime.Now;

                                    merge.Add(OrderExisting);
                                }
                            }
                        }

                        // Nothing is written until every order has been checked. The merge and
                        // scope.Complete make the batch all-or-nothing.
                        context.BulkMerge(merge);
                        // Complete only marks the scope. The commit happens when the scope is
                        // disposed, and an exception before this point rolls the batch back.
                        scope.Complete();
                        response.Success = true;
                        #endregion
                    }
                }
            }

            // The response carries only Success; no message is set, even when no order was
            // cancelled.
            return response;
        }
    }
}
