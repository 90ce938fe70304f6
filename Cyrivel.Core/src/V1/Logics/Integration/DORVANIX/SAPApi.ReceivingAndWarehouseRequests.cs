/*
 * Turns an inbound shipment notice into warehouse records and maintains warehouse master rows for
 * an external integration. receiving saves an a_receiving header and one a_receiving_detail per
 * item line. It then either matches them against the active a_delivery_order already linked to
 * that receiving, or has inboundTask create one. Next it splits the order's pickings, applies each
 * picking and stocks them in, and posts failures to the request's callback URL. The three creation
 * methods share one pattern: they return early when whId already names a warehouse, reject a name
 * or code already in a_warehouse, and otherwise insert under the company's first warehouse group.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Dorvanix.SAP;
using JsonDataClass.Dorvanix.SAP.Functions.ASN;
using Newtonsoft.Json;
using NPOI.SS.Formula.Functions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using System.Transactions;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class SAPApi
    {
        /// <summary>
        /// Returns OK with the payload echoed back once every step finishes. Header and detail rows
        /// are written with status 15 and the given user as creator and modifier, and item lines
        /// are stored one per row without merging repeated SKUs.
        /// </summary>
        public async Task<JsonDetailedResponse> receiving(V1.Base.JsonRequest request, int compId, int userId, int whId, DorvanixASNJson data)
        {
            JsonDetailedResponse jResp = new JsonDetailedResponse();
            // Only failures post to the callback URL: the missing-warehouse return and the catch
            // block send the error response there, while the success path just returns.
            string url = request.callbackurl;
            // Each SaveChangesAsync below commits on its own, so an exception part way through
            // leaves the header, details and any delivery order rows already written; the catch
            // only reports the error.
            try
            {
                // add new inbound order/inbound
                #region Setup
                a_receiving newReceiving = new a_receiving
                {
                    comp_id = compId,
                    StatusId = 15,
                    InboundCarrierCode = data.CarrierName,
                    InboundDocNo = data.DeliveryNo,
                    ExpectedArrivalDate = Convert.ToDateTime(data.PODate),
                    SupplierCode = data.Supplier,
                    SupplierName = data.Supplier,
                    Remarks = data.HeaderText,
                    ref_docno = data.HUDocNo,
                    ref_no = date.gen6Char(),
                    IsActive = true,
                    created_by_user_id = userId,
                    modified_by_user_id = userId,
                    created_date_time = CurrentDateTime,
                    modified_date_time = CurrentDateTime,
                };

                // One context serves the whole method, so the receiving and its details stay
                // tracked and their generated keys are usable by the later queries and loops.
                var entity = new CyrivelDataEntities();
                entity.a_receiving.Add(newReceiving);

                // This save assigns newReceiving.ReceivingId, which every detail row and every
                // later lookup keys on, so it has to run before the item loop.
                int result = await entity.SaveChangesAsync();

                // item details
                foreach (var details in data.ItemDetails)
                {
                    // Each item line is resolved to the company's item master id separately, so a
                    // repeated SKU is looked up again and gets its own detail row.
                    int itemMasterId = await core.v1.itemTask.getItemMasterFromSku(details.Sku, compId);
                    a_receiving_detail newReceivingDetail = new a_receiving_detail
                    {
                        warehouse_id = whId,
                        ReceivingId = newReceiving.ReceivingId,
                        ItemMasterId = itemMasterId,
                        Quantity = (decimal)details.Qty,
                        StatusId = 15,
                        ref_no = date.gen6Char(),
                        IsActive = true,
                        created_by_user_id = userId,
                        modified_by_user_id = userId,
                        created_date_time = CurrentDateTime,
                        modified_date_time = CurrentDateTime,
                    };

                    entity.a_receiving_detail.Add(newReceivingDetail);
                    // Saving per line means a failure on a later line still leaves the earlier
                    // lines stored.
                    int result2 = await entity.SaveChangesAsync();
                }

                #endregion Setup

                #region Matching

                #region ExistingRecords

                // Looks for an active a_delivery_order already linked to this receiving; its
                // presence decides between the matching path and the auto-create path further
                // down.
                a_delivery_order existRDO = entity.a_delivery_order.Where(s => s.InboundReceivingId == newReceiving.ReceivingId && s.IsActive == true).FirstOrDefault();

                // update inbound_order_Detail2 item_master_id field
                await core.v1.inboundTask.UpdateInboundOrderItemMasterDetails(compId, userId, newReceiving.ReceivingId);

                // With an order present, each active receiving detail is matched by item master id
                // against that order's active lines, and items the order lacks are added with the
                // received quantity.
                if (existRDO != null)
                {
                    #region Old Setup

                    // Re-reads the details from the database, limited to active rows of this
                    // receiving.
                    List<a_receiving_detail> receivingDetails = entity.a_receiving_detail.Where(x => x.ReceivingId == newReceiving.ReceivingId && x.IsActive == true).ToList();

                    foreach (var newReceivingDetail in receivingDetails)
                    {
                        // Takes the first active line of this order for the item; if the order
                        // holds several lines for one item, only that first one is checked.
                        var existDO = entity.a_delivery_order_detail.Where(s => s.item_master_id == newReceivingDetail.ItemMasterId && s.IsActive == true && s.DeliveryOrderId == existRDO.DeliveryOrderId).FirstOrDefault();

                        if (existDO != null)
                        {
                            // An item already on the order keeps its quantity; only the
                            // receiving's item master details are refreshed.
                            await core.v1.inboundTask.UpdateInboundOrderItemMasterDetails(compId, userId, newReceiving.ReceivingId);
                        }
                        else
                        {
                            // The new order line copies the received item and quantity, uses whId
                            // as its warehouse and takes status 15 like the receiving.
                            a_delivery_order_detail newDeliveryOrderDetail = new a_delivery_order_detail
                            {
                                DeliveryOrderId = Convert.ToInt32(existRDO.DeliveryOrderId),
                                item_master_id = Convert.ToInt32(newReceivingDetail.ItemMasterId),
                                Quantity = Convert.ToDecimal(newReceivingDetail.Quantity),
                                modified_by_user_id = userId,
                                created_by_user_id = userId,
                                created_date_time = CurrentDateTime,
                                modified_date_time = CurrentDateTime,
                                StatusId = 15,
                                IsActive = true,
                                ref_no = date.gen6Char(),
                                warehouse_id = whId,
                            };
                            entity.a_delivery_order_detail.Add(newDeliveryOrderDetail);
                            // Saved at once so the next iteration's lookup sees it, and a second
                            // receiving detail for the same item finds this line instead of adding
                            // another.
                            await entity.SaveChangesAsync();
                        }
                    }

                    // The cast to int? lets Sum return null over zero rows instead of throwing;
                    // with no active rows on either side both totals are null and compare equal.
                    var DODItemCount = entity.a_delivery_order_detail.Where(s => s.DeliveryOrderId == existRDO.DeliveryOrderId && s.IsActive == true).Sum(x => (int?)x.Quantity);
                    var RDItemCount = entity.a_receiving_detail.Where(s => s.ReceivingId == newReceiving.ReceivingId && s.IsActive == true).Sum(x => (int?)x.Quantity);
                    if (RDItemCount != DODItemCount)
                    {
                        core.v1.inboundTask.CloneRDForUnknow(compId, userId, existRDO.DeliveryOrderId.GetValueOrDefault(), newReceiving.ReceivingId);
                    }
                }

                #endregion Old Setup

                #region Missing RDO

                // Without a linked order the receiving is stocked in automatically, which needs
                // the warehouse named by the payload's storage location code.
                if (existRDO == null)
                {
                    // perform auto stock in
                    a_warehouse wh;

                    // hasWarehouse is true whenever execution gets past the lookup, because the
                    // not-found branch returns; that return is also what lets wh be read below.
                    bool hasWarehouse = false;

                    // Matches on WarehouseCode alone across all a_warehouse rows, without
                    // filtering by company or by whId.
                    var warehouseFromDO = await entity.a_warehouse.Where(x => x.WarehouseCode == data.StorageLocationCode).FirstOrDefaultAsync();
                    if (warehouseFromDO != null)
                    {
                        wh = warehouseFromDO;
                        hasWarehouse = true;
                    }
                    else
                    {
                        // The error text echoes the request key and the storage location code that
                        // were sent; the response is posted to the callback before returning.
                        jResp = HttpErrorHandler.returnErrorWithData(request, "Kindly Check Warehouse as well as with Owner key are exist or not in Antzworld." + "Parameter Send: Owner-key: " + request.key + " , StorageLocationCode: " + data.StorageLocationCode, jResp, null, false, 1000, "200", "Antzworld_ProcessFail");
                        JsonDataClass.JsonStatusResponse we = await core.v1.HelperTask.sendpostrequestasync(jResp, url);

                        // Returning here skips all delivery order work, but the receiving header
                        // and details saved above stay stored.
                        return jResp;
                    }

                    if (hasWarehouse)
                    {
                        #region From 3PL DO Items

                        // Groups item lines by SKU so each SKU appears once; e.g. lines A:3, B:1,
                        // A:2 give groups A and B in that order.
                        var skuGroups = data.ItemDetails
                            .GroupBy(x => new { x.Sku })
                            .ToList();
                        var skuItemMasterIds = new List<int>();
                        // Item master ids are awaited one group at a time into a list because the
                        // Select below is synchronous; its index i relies on the list keeping the
                        // same group order.
                        foreach (var g in skuGroups)
                        {
                            skuItemMasterIds.Add(await core.v1.itemTask.getItemMasterFromSku(g.Key.Sku, compId));
                        }

                        // OrderedQty adds up the lines of a group, so for the example above A gets
                        // 3 + 2 = 5 and B gets 1.
                        var doItemsFrom3pl = skuGroups
                            .Select((x, i) => new
                            {
                                Sku = x.Key.Sku,
                                itemMasterId = skuItemMasterIds[i],
                                OrderedQty = x.Sum(d => Convert.ToInt32(d.Qty)),
                            })
                            .ToList();

                        #endregion From 3PL DO Items

                        #region New DO

                        // Creates the delivery order and its pickings for this receiving in the
                        // storage-location warehouse; the method then finds the new order by
                        // query.
                        await core.v1.inboundTask.CreateDoAndPickingWithDetailsAsync(compId, userId, wh.warehouse_id, newReceiving);
                        // Takes the highest DeliveryOrderId linked to the receiving, the latest
                        // one if several exist; unlike the earlier lookup this does not filter on
                        // IsActive.
                        var newDO = await entity.a_delivery_order.Where(x => x.InboundReceivingId == newReceiving.ReceivingId).OrderByDescending(x => x.DeliveryOrderId).FirstOrDefaultAsync();

                        // automatically split pickings based on whether choices
                        a_order_detail picking = await entity.a_order_detail.Where(a => a.DeliveryOrderId.GetValueOrDefault() == newDO.DeliveryOrderId && a.IsActive).FirstOrDefaultAsync();

                        // Only the first active picking of the new order is split; if none exists,
                        // picking is null and reading order_detail_id throws into the catch.
                        await core.v2.outboundTask.SplitPicking(userId, compId, picking.order_detail_id);

                        #endregion New DO

                        //perform stock in
                        bool pickedAndStockedIn = false;
                        // Walks the receiving's navigation collection, which the shared context
                        // links to the detail rows saved earlier.
                        foreach (var newReceivingDetail in newReceiving.a_receiving_detail)
                        {
                            var matchingItems = doItemsFrom3pl.Where(s => s.itemMasterId == newReceivingDetail.ItemMasterId).FirstOrDefault();

                            // update inbound_order_Detail2 item_master_id field
                            await core.v1.inboundTask.UpdateInboundOrderItemMasterDetails(compId, userId, newReceiving.ReceivingId);

                            // The flag makes picking and stock-in run once, at the first detail,
                            // while later iterations only refresh item master details; with no
                            // details, no stock-in happens.
                            if (pickedAndStockedIn)
                            {
                                continue;
                            }

                            #region DO Pick And Stock In

                            // Pickings are fetched for the whole order, so the single pass covers
                            // every item, not just the current detail.
                            var pickIn = await core.v1.utilitiesTask.getOrderPickingsInDOAsync(compId, (int)newDO.DeliveryOrderId);

                            // Every picking is applied before autoStockIn receives the same list.
                            foreach (var picks in pickIn)
                            {
                                //apply pick
                                await core.v1.pickingTask.applyPicking(compId, userId, picks.OrderDetailId);
                            }

                            await core.v1.inboundTask.autoStockIn(compId: compId, userId: userId, pickings: pickIn);
                            pickedAndStockedIn = true;

                            #endregion DO Pick And Stock In
                        }
                    }

                    // Refreshes item master details once more after stock-in.
                    await core.v1.inboundTask.UpdateInboundOrderItemMasterDetails(compId, userId, newReceiving.ReceivingId);
                }

                #endregion Missing RDO

                #region Missing RDOD

                else
                {
                    // perform auto stock in
                    foreach (var newReceivingDetail in newReceiving.a_receiving_detail)
                    {
                        // This branch runs after the Old Setup block for the same order, so lines
                        // it added are already present and this lookup normally only leads to a
                        // refresh.
                        var existDO = entity.a_delivery_order_detail.Where(s => s.item_master_id == newReceivingDetail.ItemMasterId && s.IsActive == true && s.DeliveryOrderId == existRDO.DeliveryOrderId).FirstOrDefault();

                        if (existDO != null)
                        {
                            await core.v1.inboundTask.UpdateInboundOrderItemMasterDetails(compId, userId, newReceiving.ReceivingId);
                        }
                        else
                        {
                            a_delivery_order_detail newDeliveryOrderDetail = new a_delivery_order_detail
                            {
                                DeliveryOrderId = Convert.ToInt32(existRDO.DeliveryOrderId),
                                item_master_id = Convert.ToInt32(newReceivingDetail.ItemMasterId),
                                Quantity = Convert.ToDecimal(newReceivingDetail.Quantity),
                                modified_by_user_id = userId,
                                created_by_user_id = userId,
                                created_date_time = CurrentDateTime,
                                modified_date_time = CurrentDateTime,
                                StatusId = 15,
                                IsActive = true,
                                ref_no = date.gen6Char(),
                                warehouse_id = whId,
                            };
                            entity.a_delivery_order_detail.Add(newDeliveryOrderDetail);
                            await entity.SaveChangesAsync();
                        }
                    }

                    // automatically split pickings based on whether choices
                    List<a_order_detail> picking = await entity.a_order_detail.Where(a => a.DeliveryOrderId.GetValueOrDefault() == existRDO.DeliveryOrderId && a.IsActive && a.ItemLocationId == null).ToListAsync();
                    // Splits every active picking of the order that has no ItemLocationId yet;
                    // pickings already tied to a location are left unchanged.
                    foreach (var x in picking)
                    {
                        await core.v2.outboundTask.SplitPicking(userId, compId, x.order_detail_id);
                    }

                    // perform stock in
                    bool pickedAndStockedIn = false;
                    foreach (var newReceivingDetail in newReceiving.a_receiving_detail)
                    {
                        // update inbound_order_Detail2 item_master_id field
                        await core.v1.inboundTask.UpdateInboundOrderItemMasterDetails(compId, userId, newReceiving.ReceivingId);

                        // Totals the order's active quantity for this detail's item; the result
                        // decides whether this detail starts the stock-in.
                        decimal rdodQtySelected = entity.a_delivery_order_detail.Where(s => s.DeliveryOrderId == existRDO.DeliveryOrderId && s.item_master_id == newReceivingDetail.ItemMasterId && s.IsActive == true).Sum(x => x.Quantity);

                        // Stock-in starts at the first detail whose item has a positive quantity
                        // on the order; e.g. details A (0 on the order) then B (4) skip A and run
                        // the whole-order pick and stock-in at B.
                        if (rdodQtySelected > 0 && !pickedAndStockedIn)
                        {
                            #region DO Pick And Stock In

                            int DeliveryOrderId = Convert.ToInt32(existRDO.DeliveryOrderId);

                            // As in the other branch, this fetches all pickings of the order, not
                            // only those for the current item.
                            var pickIn = await core.v1.utilitiesTask.getOrderPickingsInDOAsync(compId, (int)DeliveryOrderId);

                            foreach (var picks in pickIn)
                            {
                                //apply pick
                                await core.v1.pickingTask.applyPicking(compId, userId, picks.OrderDetailId);
                            }

                            await core.v1.inboundTask.autoStockIn(compId: compId, userId: userId, pickings: pickIn);
                            pickedAndStockedIn = true;

                            #endregion DO Pick And Stock In
                        }
                    }

                    await core.v1.inboundTask.UpdateInboundOrderItemMasterDetails(compId, userId, newReceiving.ReceivingId);

                    // The Old Setup block ran this comparison before stock-in; here it is
                    // evaluated again on the current rows.
                    var DODItemCount = entity.a_delivery_order_detail.Where(s => s.DeliveryOrderId == existRDO.DeliveryOrderId && s.IsActive == true).Sum(x => (int?)x.Quantity);
                    var RDItemCount = entity.a_receiving_detail.Where(s => s.ReceivingId == newReceiving.ReceivingId && s.IsActive == true).Sum(x => (int?)x.Quantity);
                    if (RDItemCount != DODItemCount)
                    {
                        core.v1.inboundTask.CloneRDForUnknow(compId, userId, existRDO.DeliveryOrderId.GetValueOrDefault(), newReceiving.ReceivingId);
                    }
                }

                #endregion Missing RDOD

                #endregion ExistingRecords

                #endregion Matching

                // The success response clears both messages, sets OK and echoes the payload with a
                // fixed result text.
                jResp.developer_message = null;
                jResp.user_message = null;
                jResp.status = new JsonDataClass.ApiStatus.OK();
                jResp.result = new { ASNJson = data, Result = "Data saved to WMS" };
                return jResp;
            }
            catch (Exception ex)
            {
                // Any exception becomes an error response carrying its message, which is posted to
                // the callback URL and returned instead of being rethrown.
                jResp = HttpErrorHandler.returnErrorWithData(request, ex.Message, jResp);
                JsonDataClass.JsonStatusResponse we = await core.v1.HelperTask.sendpostrequestasync(jResp, url);
                return jResp;
            }
        }

        /// <summary>
        /// Creates one warehouse from the payload. It returns NoContent with the payload both when
        /// whId already names a warehouse and after a successful insert; an error response comes
        /// only from a name or code clash or an exception.
        /// </summary>
        public async Task<JsonDetailedResponse> WarehouseCreation(V1.Base.JsonRequest request, int? compId, int? whId, WarehousePostJson data)
        {
            var entity = new CyrivelDataEntities();
            JsonDetailedResponse jResp = new JsonDetailedResponse();
            try
            {
                // The success path returns this NoContent response, because it is not changed
                // after the save.
                jResp = new JsonDetailedResponse
                {
                    developer_message = null,
                    user_message = null,
                    status = new JsonDataClass.ApiStatus.NoContent(),
                    result = data,
                };

                string whParam = Convert.ToString(whId).Null() ? "0" : Convert.ToString(whId);

                // Existence is checked by primary key only, and a match ends the call without
                // comparing names or codes.
                var warehouseCheck = await entity.a_warehouse.Where(x => x.warehouse_id == whId).FirstOrDefaultAsync();
                if (warehouseCheck != null)
                { // no need to create wh if same wh id
                    JsonDetailedResponse RSPS = new JsonDetailedResponse
                    {
                        developer_message = null,
                        user_message = null,
                        status = new JsonDataClass.ApiStatus.NoContent(),
                        result = data,
                    };

                    return RSPS;
                }

                // The duplicate check spans all companies and matches name or code, so either one
                // equal to an existing row rejects the request.
                var warehouse = await entity.a_warehouse.Where(x => x.WarehouseName == data.WarehouseName || x.WarehouseCode == data.WarehouseCode).FirstOrDefaultAsync();
                if (warehouse == null)
                {
                    // The new warehouse joins the first warehouse group found for the company and
                    // takes its hub; if the company has none, whGrp is null and reading it throws
                    // into the catch.
                    var whGrp = await entity.a_warehouse_group.Where(x => x.comp_id == compId).FirstOrDefaultAsync();
                    // Node repeats WarehouseName, while business type 8 and creator and modifier
                    // id 1 are fixed values rather than taken from the request.
                    var newWarehouse = new a_warehouse()
                    {
                        comp_id = compId,
                        address = data.Address,
                        Node = data.WarehouseName,
                        Abbreviation = data.WarehouseAbbr,
                        area = data.Area,
                        business_type_id = 8,
                        city = data.City,
                        country = data.Country,
                        area_code = data.PostalCode,
                        IsActive = true,
                        modified_date_time = CurrentDateTime,
                        modified_by_user_id = 1,
                        created_date_time = CurrentDateTime,
                        created_by_user_id = 1,
                        warehouse_group_id = whGrp.warehouse_group_id,
                        hub_id = whGrp.hub_id,
                        WarehouseCode = data.WarehouseCode,
                        WarehouseName = data.WarehouseName,
                    };

                    entity.a_warehouse.Add(newWarehouse);
                    int result = await entity.SaveChangesAsync();
                    return jResp;
                }
                else
                {
                    jResp = HttpErrorHandler.returnErrorWithData(request, "Warehouse already exists!", jResp);

                    return jResp;
                }
            }
            catch (Exception ex)
            {
                jResp = HttpErrorHandler.returnErrorWithData(request, ex.Message, jResp);
                return jResp;
            }
        }

        /// <summary>
        /// Inserts each entry of MessageList in order, saving per entry, and folds the outcomes
        /// into one response: created codes are joined into user_message with ", ", rejected codes
        /// into developer_message, and status and result follow the latest entry.
        /// </summary>
        public async Task<JsonDetailedResponse> WarehouseBulkCreation(V1.Base.JsonRequest request, int? compId, int? whId, BulkWarehouseJson data)
        {
            var entity = new CyrivelDataEntities();
            JsonDetailedResponse jResp = new JsonDetailedResponse();
            try
            {
                jResp = new JsonDetailedResponse
                {
                    developer_message = null,
                    user_message = null,
                    status = new JsonDataClass.ApiStatus.NoContent(),
                    result = data,
                };

                string whParam = Convert.ToString(whId).Null() ? "0" : Convert.ToString(whId);

                // A single whId check covers the whole batch: when it matches, no entry is
                // processed.
                var warehouseCheck = await entity.a_warehouse.Where(x => x.warehouse_id == whId).FirstOrDefaultAsync();

                if (warehouseCheck != null)
                { // no need to create wh if same wh id
                    JsonDetailedResponse RSPS = new JsonDetailedResponse
                    {
                        developer_message = null,
                        user_message = null,
                        status = new JsonDataClass.ApiStatus.NoContent(),
                        result = data,
                    };

                    return RSPS;
                }

                // Each new row is saved before the next query, so a later entry repeating an
                // earlier entry's name or code in the same batch is rejected as a duplicate.
                foreach (var list in data.MessageList)
                {
                    var warehouse = await entity.a_warehouse.Where(x => x.WarehouseName == list.WarehouseName || x.WarehouseCode == list.WarehouseCode).FirstOrDefaultAsync();
                    if (warehouse == null)
                    {
                        var whGrp = await entity.a_warehouse_group.Where(x => x.comp_id == compId).FirstOrDefaultAsync();
                        var newWarehouse = new a_warehouse()
                        {
                            comp_id = compId,
                            address = list.Address,
                            Node = list.WarehouseName,
                            Abbreviation = list.WarehouseAbbr,
                            area = list.Area,
                            business_type_id = 8,
                            city = list.City,
                            country = list.Country,
                            area_code = list.PostalCode,
                            IsActive = true,
                            modified_date_time = CurrentDateTime,
                            modified_by_user_id = 1,
                            created_date_time = CurrentDateTime,
                            created_by_user_id = 1,
                            warehouse_group_id = whGrp.warehouse_group_id,
                            hub_id = whGrp.hub_id,
                            WarehouseCode = list.WarehouseCode,
                            WarehouseName = list.WarehouseName,
                        };

                        entity.a_warehouse.Add(newWarehouse);
                        int result = await entity.SaveChangesAsync();
                        // Example: entries X (new), Y (existing), Z (new) end with user_message
                        // "X, Z", developer_message "Warehouse already exists! For Y", status OK
                        // from Z and result Z.
                        jResp.user_message = jResp.user_message == null ? list.WarehouseCode : jResp.user_message + ", " + list.WarehouseCode;
                        jResp.status = new JsonDataClass.ApiStatus.OK();
                        // Both branches store the entry just created, so result ends as the last
                        // created entry, or stays the whole payload if none was created.
                        if (jResp.result != null)
                        {
                            jResp.result = list;
                        }
                        else
                        {
                            jResp.result = list;
                        }
                    }
                    else
                    {
                        jResp.developer_message = jResp.developer_message == null ? "Warehouse already exists! For " + list.WarehouseCode : jResp.developer_message + ", " + list.WarehouseCode;

                        // BadRequest remains the final status only when no later entry is created.
                        jResp.status = new JsonDataClass.ApiStatus.BadRequest();
                    }
                }

                // An empty MessageList returns the initial NoContent response carrying the
                // payload.
                return jResp;
            }
            catch (Exception ex)
            {
                // An exception mid-batch keeps the warehouses already saved and replaces the
                // accumulated response with the error response.
                jResp = HttpErrorHandler.returnErrorWithData(request, ex.Message, jResp);
                return jResp;
            }
        }

        /// <summary>
        /// Same creation steps as WarehouseCreation, run only when request.tokenuser is "1";
        /// success returns OK with the new warehouse id in user_message.
        /// </summary>
        public async Task<JsonDetailedResponse> WarehouseCreationNew(V1.Base.JsonRequest request, int? compId, int? whId, WarehousePostJson data)
        {
            var entity = new CyrivelDataEntities();
            JsonDetailedResponse jResp = new JsonDetailedResponse();
            // Any other tokenuser value skips all database work and returns the error response,
            // with the verification message also set as user_message.
            if (request.tokenuser == "1")
            {
                try
                {
                    jResp = new JsonDetailedResponse
                    {
                        developer_message = null,
                        user_message = null,
                        status = new JsonDataClass.ApiStatus.NoContent(),
                        result = data,
                    };

                    string whParam = Convert.ToString(whId).Null() ? "0" : Convert.ToString(whId);

                    var warehouseCheck = await entity.a_warehouse.Where(x => x.warehouse_id == whId).FirstOrDefaultAsync();

                    if (warehouseCheck != null)
                    { // no need to create wh if same wh id
                        JsonDetailedResponse RSPS = new JsonDetailedResponse
                        {
                            developer_message = null,
                            user_message = null,
                            status = new JsonDataClass.ApiStatus.NoContent(),
                            result = data,
                        };

                        return RSPS;
                    }

                    var warehouse = await entity.a_warehouse.Where(x => x.WarehouseName == data.WarehouseName || x.WarehouseCode == data.WarehouseCode).FirstOrDefaultAsync();
                    if (warehouse == null)
                    {
                        var whGrp = await entity.a_warehouse_group.Where(x => x.comp_id == compId).FirstOrDefaultAsync();
                        var newWarehouse = new a_warehouse()
                        {
                            comp_id = compId,
                            address = data.Address,
                            Node = data.WarehouseName,
                            Abbreviation = data.WarehouseAbbr,
                            area = data.Area,
                            business_type_id = 8,
                            city = data.City,
                            country = data.Country,
                            area_code = data.PostalCode,
                            IsActive = true,
                            modified_date_time = CurrentDateTime,
                            modified_by_user_id = 1,
                            created_date_time = CurrentDateTime,
                            created_by_user_id = 1,
                            warehouse_group_id = whGrp.warehouse_group_id,
                            hub_id = whGrp.hub_id,
                            WarehouseCode = data.WarehouseCode,
                            WarehouseName = data.WarehouseName,
                        };

                        entity.a_warehouse.Add(newWarehouse);
                        int result = await entity.SaveChangesAsync();
                        // warehouse_id is read after SaveChangesAsync, which fills the generated
                        // key on the tracked entity.
                        jResp.user_message = newWarehouse.warehouse_id.ToString();
                        jResp.status = new JsonDataClass.ApiStatus.OK();
                        jResp.result = data;

                        return jResp;
                    }
                    else
                    {
                        // A clash returns BadRequest with a fixed developer message while result
                        // still holds the payload.
                        jResp.developer_message = "Warehouse already exists!";
                        jResp.status = new JsonDataClass.ApiStatus.BadRequest();

                        return jResp;
                    }
                }
                catch (Exception ex)
                {
                    jResp = HttpErrorHandler.returnErrorWithData(request, ex.Message, jResp);
                    return jResp;
                }
            }
            else
            {
                jResp = HttpErrorHandler.returnErrorWithData(request, "Kindly Key-in Verification Code!.", jResp);
                jResp.user_message = "Kindly Key-in Verification Code!.";
                return jResp;
            }
        }

        /// <summary>
        /// Deletes a warehouse under the same tokenuser condition. There is no try/catch here, so
        /// exceptions from the query or the save reach the caller instead of becoming an error
        /// response.
        /// </summary>
        public async Task<JsonDetailedResponse> WarehouseDeletionNew(V1.Base.JsonRequest request, int? compId, int? whId, WarehouseJson data)
        {
            var entity = new CyrivelDataEntities();
            JsonDetailedResponse jResp = new JsonDetailedResponse();
            if (request.tokenuser == "1")
            {
                jResp = new JsonDetailedResponse
                {
                    developer_message = null,
                    user_message = null,
                    status = new JsonDataClass.ApiStatus.NoContent(),
                    result = data,
                };

                string whParam = Convert.ToString(whId).Null() ? "0" : Convert.ToString(whId);

                // The row must belong to compId and carry data.WarehouseId, and the check below
                // also requires data.WarehouseCode to match it.
                var warehouse = await entity.a_warehouse.Where(x => x.comp_id == compId && x.warehouse_id == data.WarehouseId).FirstOrDefaultAsync();
                // A wrong code is answered the same way as a missing row, with "Warehouse does not
                // exist!".
                if (warehouse != null && (warehouse.WarehouseCode == data.WarehouseCode))
                {
                    // Remove deletes the row itself rather than clearing IsActive.
                    entity.a_warehouse.Remove(warehouse);
                    await entity.SaveChangesAsync();

                    jResp.developer_message = "Warehouse Deleted!";
                    jResp.status = new JsonDataClass.ApiStatus.OK();

                    return jResp;
                }
                else
                {
                    jResp.developer_message = "Warehouse does not exist!";
                    jResp.status = new JsonDataClass.ApiStatus.BadRequest();

                    return jResp;
                }
            }
            else
            {
                jResp = HttpErrorHandler.returnErrorWithData(request, "Kindly Key-in Verification Code!.", jResp);
                jResp.user_message = "Kindly Key-in Verification Code!.";
                return jResp;
            }
        }
    }
}
