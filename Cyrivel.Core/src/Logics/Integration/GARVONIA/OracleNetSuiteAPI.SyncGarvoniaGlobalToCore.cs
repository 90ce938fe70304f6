/*
 * Copies one Garvonia purchase order into the core receiving tables and returns a success or error
 * response. It finds or creates the receiving header by order key and company/store text, links a
 * vendor and a warehouse through the queue helpers, saves, and logs a document tracker entry. If
 * the header is active, each order line is matched or created as a receiving detail, linked to an
 * item master and, when still missing, a unit of measure. Each entity is saved before its idx is
 * used by the next step.
 */
using System;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Security.Principal;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Garvonia;
using NPOI.HPSF;
using static NPOI.HSSF.Util.HSSFColor;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {
        /// <summary>
        /// Any exception from the lookups, helpers or saves is caught and returned as an ERROR
        /// response, so callers must check the response status rather than catch.
        /// </summary>
        public static async Task<JsonDefaultResponse> SyncGarvoniaGlobalToCore( int compId, int userId, OrderFormat data )
        {
            try
            {
                using( CyrivelDataEntities A = new CyrivelDataEntities() )
                {
                    var po_key = data.orderKey.ToString();
                    // The sub key joins company and store, e.g. compId 5 and storeId 12 give "5 -
                    // 12"; the same text must be built again to match an existing header.
                    var po_detail = compId + " - " + data.storeId;




                    // A null result means no header exists for this key pair, so a new one is
                    // built and its identifying fields are set only at creation.
                    var receiving_ent = await CoreGarvoniaQueue.GetReceivingByKey( A, compId, po_key, data.storeId, po_detail );
                    if ( receiving_ent == null ) { 
                        receiving_ent = new a_receiving();
                        receiving_ent.description_key = po_key;
                        receiving_ent.description_sub_key = po_detail;
                        receiving_ent.a_comp_idx = compId;
                        receiving_ent.is_sync = false;
                        receiving_ent.external_description_key = data.storeId;
                    }

                    // These fields are overwritten on every sync for both new and existing
                    // headers, with status reset to 0.
                    receiving_ent.doc_no = data.orderCode;
                    receiving_ent.doc_date = data.orderDate;
                    receiving_ent.status = 0;
                    var supplier_ent = await CoreGarvoniaQueue.GetVendorAddOrUpdate(A, compId, data.syncGuid, data.supplier.id,  data.supplier.code, data.supplier.name);
                    receiving_ent.a_vendor_idx = supplier_ent.idx;
                    receiving_ent.ext_doc_no = data.@ref;
                    // A missing default delivery date falls back to today's date on the server
                    // clock.
                    receiving_ent.expected_last_eta = data.defaultExpectedDeliveryDate ?? DateTime.Now.Date;

                    var warehouse_ent = await CoreGarvoniaQueue.GetWarehouseAddOrUpdate(A, compId,data.syncGuid,  data.storeId, data.code , data.name);
                    receiving_ent.a_warehouse_idx = warehouse_ent.idx;

                    // Null original quantities count as 0, e.g. 3, null and 2 give 5; an order
                    // with no items gives 0.
                    receiving_ent.unit_count = data.items.Sum(x => x.quantity.originalQty??0);
                    receiving_ent.unit_length = data.unitLengthPrice;

                    if ( receiving_ent.isAdded )
                    {
                        A.a_receiving.Add( receiving_ent );
                    }
                    // Saving here assigns receiving_ent.idx, which the tracker entry and every
                    // detail row below depend on.
                    await A.SaveChangesAsync();

                    await GarvoniaCore.AddDocTracker(A, compId, userId, GarvoniaCore.receiving_entity, receiving_ent.idx, 0, EntityStatus.Active );

                    #region PO Items

                    
                    // Line items are matched and updated only when the saved header is active;
                    // otherwise the method returns success with the header alone.
                    if ( receiving_ent.is_active  )
                    {
                        var po_items = await CoreGarvoniaQueue.GetReceivingDetailByParent( A, compId, receiving_ent.idx, data.supplier.id,data.storeId);
                        foreach ( var item in data.items )
                        {
                            var item_key = item.id.ToString();

                            // This sub key is the same for every line of the order, e.g. "5 - 12 -
                            // 7", so lines are told apart only by item_key.
                            var item_detail = compId + " - " + data.storeId + " - " + data.supplier.id;

                            // A null result means this line is new; its keys and creation flags
                            // are set once, while the fields below are refreshed on every sync.
                            var detail_ent = await CoreGarvoniaQueue.GetReceivingDetail(A, compId, item_key, item_detail);
                            if ( detail_ent == null ) {
                                detail_ent = new a_receiving_detail();
                                detail_ent.description_key = item_key;
                                detail_ent.description_sub_key = item_detail;
                                detail_ent.a_comp_idx = compId;
                                detail_ent.description_naming = data.supplier.id;
                                detail_ent.related_idx = data.supplier.id;
                                detail_ent.external_description_naming = data.storeId;
                                detail_ent.is_sync = false;

                            }

                            detail_ent.doc_no = item.code;
                            detail_ent.doc_date = data.orderDate;
                            detail_ent.status = 0;
                            detail_ent.a_receiving_idx = receiving_ent.idx;
                            // The item master is found or created from the product name, store and
                            // supplier, and its warehouse link then replaces the supplier id
                            // stored in related_idx.
                            var item_master = await CoreGarvoniaQueue.GetItemMasterAddOrUpdate(A, compId, userId, data.syncGuid, item.productLineItem.productName, data.storeId, data.supplier.id);
                            detail_ent.a_item_master_idx = item_master.idx;
                            detail_ent.related_idx = item_master.a_warehouse_link_idx;
                            detail_ent.ext_doc_no = item.code;
                            detail_ent.name_1 = item.name;
                            detail_ent.order_qty =  item.quantity.originalQty;
                            detail_ent.unit_length = item.amount.conversionRate;
                            detail_ent.receive_qty = item.quantity.receivingQty;
                            detail_ent.unit_count = item.amount.conversionRate;
                            // The order date, or today when it is null, is used as the line's
                            // expected delivery.
                            detail_ent.expected_delivery = data.orderDate ?? DateTime.Now.Date;


                            if ( detail_ent.isAdded )
                            {
                                A.a_receiving_detail.Add(detail_ent);
                            }
                            // Each line is saved on its own so detail_ent.idx exists before its
                            // tracker entry is written.
                            await A.SaveChangesAsync();

                            await GarvoniaCore.AddDocTracker(A,  compId, userId, GarvoniaCore.receiving_detail_entity, receiving_ent.idx, detail_ent.idx , EntityStatus.Active );

                            // A unit of measure is linked only once: when none is set yet and the
                            // line carries unit text, so later syncs keep the first link.
                            if ( detail_ent.is_active
                                && detail_ent.a_item_uom_idx == 0
                                && ! string.IsNullOrEmpty( item.quantity.unit ) )
                            {
                                
                                var item_uom = await CoreGarvoniaQueue.GetItemUOMAddOrUpdate(A, compId, userId, data.syncGuid, item.quantity.unit, item.code ,item_master.idx, warehouse_ent.idx);
                                detail_ent.a_item_uom_idx = item_uom.idx;
                                // The conversion rate is copied from the unit record rather than
                                // taken from the order line.
                                detail_ent.conversion_rate = item_uom.conversion_rate;
                                await A.SaveChangesAsync();

                            }
                        }
                    }
                    #endregion PO Items 

                    return new JsonDefaultResponse(enumResponse.SUCCESSFUL, "success");

                }

            }
            catch ( Exception e )
            {
                // The response text carries both the exception message and its stack trace.
                return new JsonDefaultResponse( enumResponse.ERROR, "Internal Error ( COE ) : " + e.Message + " : " + e.StackTrace );
            }

        }


    }
}
