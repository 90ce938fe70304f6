/*
 * Turns an inbound ASN message into warehouse records, choosing a path by ASNType. "PO" creates an
 * ASN receiving document linked to an existing PO receiving record. "RDO" either creates a
 * MANUAL-ASN receiving document at the receiving-site warehouse, or issues or updates a delivery
 * order tied to an earlier order. After ValidateASNData passes, one CyrivelDataEntities context
 * serves every lookup and insert; item and UOM ids come from GetItemMasterId and GetItemUomId, and
 * a missing warehouse is made by CreateDorvanixWarehouse on that same context. Outcomes, failures
 * included, are returned as DetailedResponseFormat entries rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Transactions;
using System.Threading.Tasks;
using System.Data.Entity;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Dorvanix.SAP;
using Serilog;
using Dapper;
using System.Web;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class SAPApi
    {
        /// <summary>
        /// Returns a JsonDetailedResponse whose responseDetail carries at most one entry per call.
        /// Every early return and every branch ends after adding exactly one entry, except an
        /// ASNType other than "PO" or "RDO", which adds none. compId stamps new documents and is
        /// passed to logging, notifications and the id lookups. userId fills CreatedBy and IssuedBy
        /// and is used to resolve the user name.
        /// </summary>
        public async Task<JsonDetailedResponse> CreateASN(DorvanixASNJson data, int compId, int userId)
        {
            // The user name is resolved once up front because both the log helper and
            // CreateDorvanixWarehouse need it.
            string userName = AclHelper.GetUserName(userId);
            // One LogHelper instance, tagged with controller, user and action, is reused by every
            // success log and by the exception log in the catch block.
            var log = new LogHelper()
            {
                Controller = "SAPApi",
                Username = userName,
                Action = "CreateASN"
            };

            // Created before validation so that the validation failure, every early return and the
            // catch block all report through the same response object.
            var jsonDetailedResponse = new JsonDetailedResponse();
            // ValidateASNData returns a list of messages, and an empty list means the input may
            // proceed. Validation runs outside the try block, so anything it throws is not turned
            // into a failure entry here.
            List<string> checkResult = ValidateASNData(data);
            if (checkResult.Count > 0)
            {
                // All validation messages are folded into one entry, joined with ", ", and keyed
                // by ASNNumber. For example, two messages "A" and "B" become the single message
                // "A, B".
                jsonDetailedResponse.responseDetail.Add(new DetailedResponseFormat()
                {
                    Identifier = data.ASNNumber,
                    Success = false,
                    Message = string.Join(", ", checkResult)
                });
                return jsonDetailedResponse;
            }

            // Everything that touches the database sits inside this try, so a failed query or save
            // becomes a failure entry rather than an exception for the caller.
            try
            {
                // The context is disposed when the block ends. Within a path, entities are only
                // added or marked modified until that path's single SaveChangesAsync writes them
                // together.
                using (var context = new CyrivelDataEntities())
                {
                    // ASNType is compared exactly and case-sensitively. Any other value, including
                    // null, skips both branches and reaches the final return with an empty
                    // responseDetail.
                    if (data.ASNType == "PO")
                    {
                        // check existing ASN
                        var existASN = await context.a_receiving.FirstOrDefaultAsync(s => s.ReceivingRefNo == data.ASNNumber);
                        // ASNNumber doubles as the receiving document's ReceivingRefNo. Any
                        // receiving row already using it, whatever its DocType, blocks creation.
                        if (existASN != null)
                        {
                            jsonDetailedResponse.responseDetail.Add(new DetailedResponseFormat()
                            {
                                Identifier = data.ASNNumber,
                                Success = false,
                                Message = "Existing ASN (" +data.ASNNumber + ") found in system"
                            });
                            return jsonDetailedResponse;
                        }
                        // The purchase order is looked up in a_receiving, not in a separate PO
                        // table: the PO is expected to be a receiving record whose ReceivingRefNo
                        // equals PONumber.
                        var poNumber = await context.a_receiving.FirstOrDefaultAsync(s => s.ReceivingRefNo == data.PONumber);
                        if(poNumber == null)
                        {
                            jsonDetailedResponse.responseDetail.Add(new DetailedResponseFormat()
                            {
                                Identifier = data.ASNNumber,
                                Success = false,
                                Message = "PO (" + data.PONumber + ") not found"
                            });
                            return jsonDetailedResponse;
                        }
                        // The new ASN inherits warehouse and vendor from the PO record.
                        // RefReceivingId points back at the PO, and Remark keeps the PO number as
                        // text.
                        var newReceiving = new a_receiving()
                        {
                            CompanyId = compId,
                            WarehouseId = poNumber.WarehouseId,
                            ReceivingRefNo = data.ASNNumber,
                            DocType = "ASN",
                            VendorId = poNumber.VendorId,
                            Remark = data.PONumber,
                            RefReceivingId = poNumber.ReceivingId,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                        };
                        // When ASNDate does not match yyyyMMdd exactly, TryParseExact leaves the
                        // out value at DateTime.MinValue, and that value is stored as DocDate.
                        DateTime.TryParseExact(data.ASNDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime newASNDate);
                        newReceiving.DocDate = newASNDate;
                        // Adding the header here and the details inside the loop lets the single
                        // SaveChangesAsync below insert both together.
                        context.a_receiving.Add(newReceiving);

                        // Line numbers follow the sender where numeric and count on from the last
                        // one otherwise. For AsnLineNumber values "10", "x", "20", "y" the lines
                        // become 10, 11, 20 and 21. Repeated numbers such as "5", "5" are kept as
                        // given, so both lines get 5.
                        int lineNo = 0;
                        foreach (var details in data.Details)
                        {
                            if (int.TryParse(details.AsnLineNumber, out int lineNumber))
                            {
                                lineNo = lineNumber;
                            }
                            else
                            {
                                lineNo++;
                            }

                            // Each detail awaits GetItemMasterId for its Sku inside the
                            // initializer, so lookups run one after another, in the order of
                            // data.Details.
                            var newReceivingDetail = new a_receiving_detail()
                            {
                                ReceivingId = newReceiving.ReceivingId,
                                LineNo = lineNo,
                                ItemMasterId = await GetItemMasterId(compId, userId, details.Sku),
                                Qty = details.Qty,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            };

                            // The UOM is taken from the first PO line carrying the same item, so
                            // the ASN line matches the unit the PO was raised in. GetItemUomId is
                            // used only when the PO has no line for that item.
                            var poLine = poNumber.a_receiving_detail.FirstOrDefault(s =>
                                s.ItemMasterId == newReceivingDetail.ItemMasterId);
                            if (poLine == null)
                            {
                                newReceivingDetail.ItemUomId = await GetItemUomId(compId, userId,
                                    newReceivingDetail.ItemMasterId);
                            }
                            else
                            {
                                newReceivingDetail.ItemUomId = poLine.ItemUomId;
                            }

                            // Quantity is copied from the ASN line as sent. It is not checked
                            // against, or capped by, the PO line quantity.
                            context.a_receiving_detail.Add(newReceivingDetail);
                        }

                        // The header and all detail rows are written by this one call. If it
                        // throws, the catch block reports the failure and no log or notification
                        // is sent.
                        await context.SaveChangesAsync();

                        // The success log is written only after the save has completed.
                        await log.LogAsync(compId, "CreateASN", "ASN ("+ data.ASNNumber + ") is created.");

                        // The notification is started with Task.Run and not awaited, so the
                        // response returns without waiting for it. It reads ReceivingId after the
                        // save.
                        Task.Run(() => Cyrivel.Core.Helpers.SignalRHelper.ActionNotification(1, "Create", compId, 0, "ASN (" + data.ASNNumber + ") is created", typeof(Cyrivel.Data.Model.a_receiving), newReceiving.ReceivingId, userId, "a_receiving", false));

                        // Unlike the RDO paths, a PO success entry is keyed by PONumber, while the
                        // message still names the ASN.
                        jsonDetailedResponse.responseDetail.Add(new DetailedResponseFormat()
                        {
                            Identifier = data.PONumber,
                            Success = true,
                            Message = "ASN (" + data.ASNNumber + ") is created"
                        });
                    }
                    else if (data.ASNType == "RDO")
                    {
                        // For an RDO, PONumber is matched against delivery order references.
                        // Whether a delivery order is found decides between the two large branches
                        // below.
                        var existRDO = await context.a_delivery_order.FirstOrDefaultAsync(s => s.DeliveryRefNo == data.PONumber);
						// No delivery order matches PONumber. CyrivelReferenceNumber then chooses
						// between a fresh receiving document and an update of the delivery order
						// it names.
						if(existRDO == null)
						{
                            // With no Cyrivel reference and no matching delivery order the return
                            // is treated as a fresh inbound and becomes a receiving document.
                            if (string.IsNullOrWhiteSpace(data.CyrivelReferenceNumber))
                            {
                                // The same duplicate guard as the PO path: ASNNumber must not
                                // already exist as a receiving reference.
                                var existASN = await context.a_receiving.FirstOrDefaultAsync(s => s.ReceivingRefNo == data.ASNNumber);
                                if (existASN != null)
                                {
                                    jsonDetailedResponse.responseDetail.Add(new DetailedResponseFormat()
                                    {
                                        Identifier = data.ASNNumber,
                                        Success = false,
                                        Message = "Existing ASN (" + data.ASNNumber + ") found in system"
                                    });
                                    return jsonDetailedResponse;
                                }

                                // The receiving site code must match an active warehouse. When
                                // none does, a warehouse is created with the same context so it
                                // can be used straight away.
                                var warehouse = await context.a_warehouse.FirstOrDefaultAsync(s => s.IsActive && s.Code == data.ReceivingSite);
                                if(warehouse == null)
                                {
                                    // A failed creation returns CreateDorvanixWarehouse's own
                                    // response unchanged, so this method's jsonDetailedResponse is
                                    // discarded on that path.
                                    var creationResult = await CreateDorvanixWarehouse(compId, userId, data.PONumber, data.ReceivingSite, userName, context);
                                    if(!creationResult.Success)
                                    {
                                        return creationResult.JsonDetailedResponse; 
                                    }

                                    warehouse = creationResult.Warehouse;
                                }

                                // MANUAL-ASN documents have no vendor or source document link.
                                // SupplyingSite is kept in SupplierRefNo, and PONumber in Remark.
                                var newReceiving = new a_receiving()
                                {
                                    CompanyId = compId,
                                    WarehouseId = warehouse.WarehouseId,
                                    ReceivingRefNo = data.ASNNumber,
                                    DocType = "MANUAL-ASN",
                                    SupplierRefNo = data.SupplyingSite,
                                    Remark = data.PONumber,
                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                };
                                DateTime.TryParseExact(data.ASNDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime newASNDate);
                                newReceiving.DocDate = newASNDate;
                                context.a_receiving.Add(newReceiving);

                                int lineNo = 0;
                                foreach (var details in data.Details)
                                {
                                    if (int.TryParse(details.AsnLineNumber, out int lineNumber))
                                    {
                                        lineNo = lineNumber;
                                    }
                                    else
                                    {
                                        lineNo++;
                                    }

                                    var newReceivingDetail = new a_receiving_detail()
                                    {
                                        ReceivingId = newReceiving.ReceivingId,
                                        LineNo = lineNo,
                                        ItemMasterId = await GetItemMasterId(compId, userId, details.Sku),
                                        Qty = details.Qty,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now
                                    };

                                    // The UOM is the first active a_item_uom row for the item,
                                    // found with no ordering. GetItemUomId is the fallback only
                                    // when the item has no active UOM row at all.
                                    var itemUom = await context.a_item_uom.FirstOrDefaultAsync(s =>
                                        s.IsActive && s.ItemMasterId == newReceivingDetail.ItemMasterId);
                                    if (itemUom != null)
                                    {
                                        newReceivingDetail.ItemUomId = itemUom.ItemUomId;
                                    }
                                    else
                                    {
                                        newReceivingDetail.ItemUomId = await GetItemUomId(compId, userId,
                                        newReceivingDetail.ItemMasterId);
                                    }

                                    context.a_receiving_detail.Add(newReceivingDetail);
                                }

                                await context.SaveChangesAsync();

                                await log.LogAsync(compId, "CreateASN", "ASN (" + data.ASNNumber + ") is created.");

                                // As in the PO path, the notification is started without being
                                // awaited and carries the saved receiving id.
                                Task.Run(() => Cyrivel.Core.Helpers.SignalRHelper.ActionNotification(1, "Create", compId, 0, "ASN (" + data.ASNNumber + ") is created", typeof(Cyrivel.Data.Model.a_receiving), newReceiving.ReceivingId, userId, "a_receiving", false));

                                jsonDetailedResponse.responseDetail.Add(new DetailedResponseFormat()
                                {
                                    Identifier = data.ASNNumber,
                                    Success = true,
                                    Message = "RDO ASN (" + data.ASNNumber + ") is created"
                                });
                                // This path returns here. The delivery order paths below fall
                                // through to the method's final return.
                                return jsonDetailedResponse;
                            }

                            // Match and update origin issue record
                            var existDO = await context.a_delivery_order.FirstOrDefaultAsync(s => s.DeliveryRefNo == data.CyrivelReferenceNumber);
                            
                            // issued doc must exist
                            if(existDO == null)
                            {
                                // A non-empty reference that names no delivery order is a failure
                                // keyed by the reference itself, not by ASNNumber.
                                jsonDetailedResponse.responseDetail.Add(new DetailedResponseFormat()
                                {
                                    Identifier = data.CyrivelReferenceNumber,
                                    Success = false,
                                    Message = "Cyrivel RDO (" + data.CyrivelReferenceNumber + ") not found in system"
                                });
                                return jsonDetailedResponse;
                            }

                            // A cancelled delivery order is left as it is. A new, already issued
                            // delivery order is built on the same OrderId, with ASNNumber as its
                            // reference, and its contents are rebuilt from the active picking
                            // serials of that order.
                            if(existDO.IsCancelled)
                            {
                                // The serial query follows picking serial → picking detail →
                                // picking to reach the order. Only active serials take part.
                                var existPickingSerial = context.a_picking_serial.Where(s =>
                                    s.a_picking_detail.a_picking.OrderId == existDO.OrderId && s.IsActive);

                                // The projection is materialized before grouping, so the GroupBy
                                // in the new delivery order runs in memory rather than in SQL.
                                var pickingSerial = await existPickingSerial.Select(s => new
                                {
                                    s.PickingSerialId,
                                    s.a_item_serial.ItemMasterId,
                                    s.a_item_serial.ItemUomId,
                                    s.Qty
                                }).ToListAsync();

                                // Header fields such as transfer, oversea, vehicle, container and
                                // seal are copied from the cancelled delivery order. Details are
                                // grouped by item. For serials (item 10, qty 1), (item 10, qty 2)
                                // and (item 20, qty 5), this gives item 10 with qty 3 and two
                                // serial links, and item 20 with qty 5 and one link. Each group's
                                // UOM comes from its first serial.
                                var newRDO = new a_delivery_order()
                                {
                                    OrderId = existDO.OrderId,
                                    DeliveryRefNo = data.ASNNumber,
                                    IsTransfer = existDO.IsTransfer,
                                    IsOverseaShipment = existDO.IsOverseaShipment,
                                    VehicleId = existDO.VehicleId,
                                    ContainerNo = existDO.ContainerNo,
                                    SealNo = existDO.SealNo,
                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    IsIssued = true,
                                    IssuedBy = userId,
                                    IssuedDate = DateTime.Now,
                                    a_delivery_order_detail = pickingSerial.GroupBy(s => s.ItemMasterId).Select(s =>
                                        new a_delivery_order_detail
                                        {
                                            ItemMasterId = s.Key.Value,
                                            ItemUomId = s.First().ItemUomId,
                                            Qty = s.Sum(d => d.Qty),
                                            a_delivery_order_serial = s.Select(d =>
                                                new a_delivery_order_serial
                                                {
                                                    PickingSerialId = d.PickingSerialId
                                                }).ToList()
                                        }).ToList()
                                };

                                // The ASN date goes into LoanDate. A date that does not parse
                                // stores DateTime.MinValue, as in the receiving paths.
                                DateTime.TryParseExact(data.ASNDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime deliveryDate);
                                newRDO.LoanDate = deliveryDate;

                                // Adding the header also attaches the nested detail and serial
                                // collections, so the save below inserts all three levels.
                                context.a_delivery_order.Add(newRDO);

                                // Only ASN lines whose AsnLineNumber parses as an integer are
                                // used. Each one stamps its line number into IntegrationKey on the
                                // matching active order detail of the origin order. Lines with no
                                // matching item are skipped silently.
                                foreach (var details in data.Details)
                                {
                                    if (int.TryParse(details.AsnLineNumber, out int lineNumber))
                                    {
                                        int itemMasterId = await GetItemMasterId(compId, userId, details.Sku);

                                        // The context hands back the tracked instance of a row it
                                        // already holds. If two ASN lines share a Sku, both reach
                                        // the same order detail, and the later line's number is
                                        // the one saved.
                                        var originOrderDetail = await context.a_order_detail.FirstOrDefaultAsync(
                                            s => s.IsActive && s.OrderId == existDO.OrderId &&
                                            s.ItemMasterId == itemMasterId);
                                        if (originOrderDetail != null)
                                        {
                                            originOrderDetail.IntegrationKey = lineNumber;
                                            context.Entry(originOrderDetail).State = EntityState.Modified;
                                        }
                                    }
                                }

                                // The new delivery order, its details and serials, and the
                                // IntegrationKey updates are saved together.
                                await context.SaveChangesAsync();

                                // The log names CyrivelReferenceNumber while the response names
                                // ASNNumber.
                                await log.LogAsync(compId, "CreateASN", "RDO ASN (" + data.CyrivelReferenceNumber + ") is created.");

                                // Although this branch issues a delivery order rather than
                                // creating a receiving document, the response uses the same "RDO
                                // ASN ... is created" wording.
                                jsonDetailedResponse.responseDetail.Add(new DetailedResponseFormat()
                                {
                                    Identifier = data.ASNNumber,
                                    Success = true,
                                    Message = "RDO ASN (" + data.ASNNumber + ") is created"
                                });

                            }
                            else
                            {
                                // A delivery order that is not cancelled is reused in place. Its
                                // active picking record gets the old reference, and the delivery
                                // order itself takes ASNNumber.
                                var existPicking = await context.a_picking.FirstOrDefaultAsync(s =>
                                    s.OrderId == existDO.OrderId && s.IsActive);
                                // This copy must come before the reference is overwritten two
                                // lines down; otherwise the old delivery reference would be lost.
                                existPicking.Remark = existDO.DeliveryRefNo;
                                context.Entry(existPicking).State = EntityState.Modified;

                                // After this, the delivery order is found by ASNNumber, and
                                // IsActive is set back to true even if it had been deactivated.
                                existDO.DeliveryRefNo = data.ASNNumber;
                                existDO.IsActive = true;
                                DateTime.TryParseExact(data.ASNDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime deliveryDate);
                                existDO.LoanDate = deliveryDate;
                                context.Entry(existDO).State = EntityState.Modified;

                                // The same IntegrationKey stamping as the cancelled path, run here
                                // against the reused delivery order's order.
                                foreach (var details in data.Details)
                                {
                                    if (int.TryParse(details.AsnLineNumber, out int lineNumber))
                                    {
                                        int itemMasterId = await GetItemMasterId(compId, userId, details.Sku);

                                        var originOrderDetail = await context.a_order_detail.FirstOrDefaultAsync(
                                            s => s.IsActive && s.OrderId == existDO.OrderId &&
                                            s.ItemMasterId == itemMasterId);
                                        if (originOrderDetail != null)
                                        {
                                            originOrderDetail.IntegrationKey = lineNumber;
                                            context.Entry(originOrderDetail).State = EntityState.Modified;
                                        }
                                    }
                                }

                                // The picking remark, the delivery order changes and the order
                                // detail keys are saved in one call. This path writes no log entry
                                // and sends no notification.
                                await context.SaveChangesAsync();

                                jsonDetailedResponse.responseDetail.Add(new DetailedResponseFormat()
                                {
                                    Identifier = data.ASNNumber,
                                    Success = true,
                                    Message = "RDO ASN (" + data.ASNNumber + ") is created"
                                });
                            }
                        }
                        else
                        {
                            // Cancelled, create new DO
                            if(existRDO.IsCancelled)
                            {
                                // A delivery order was found by PONumber and is cancelled. It is
                                // handled the same way as a cancelled reference above: a new
                                // issued delivery order is built from the order's active picking
                                // serials.
                                var existPickingSerial = context.a_picking_serial.Where(s =>
                                    s.a_picking_detail.a_picking.OrderId == existRDO.OrderId && s.IsActive);

                                var pickingSerial = await existPickingSerial.Select(s => new
                                {
                                    s.PickingSerialId,
                                    s.a_item_serial.ItemMasterId,
                                    s.a_item_serial.ItemUomId,
                                    s.Qty
                                }).ToListAsync();

                                // Header copying and item grouping work as in the earlier
                                // cancelled branch. The grouped quantity is the sum of serial
                                // quantities per item.
                                var newRDO = new a_delivery_order()
                                {
                                    OrderId = existRDO.OrderId,
                                    DeliveryRefNo = data.ASNNumber,
                                    IsTransfer = existRDO.IsTransfer,
                                    IsOverseaShipment = existRDO.IsOverseaShipment,
                                    VehicleId = existRDO.VehicleId,
                                    ContainerNo = existRDO.ContainerNo,
                                    SealNo = existRDO.SealNo,
                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    IsIssued = true,
                                    IssuedBy = userId,
                                    IssuedDate = DateTime.Now,
                                    a_delivery_order_detail = pickingSerial.GroupBy(s => s.ItemMasterId).Select(s =>
                                        new a_delivery_order_detail
                                        {
                                            ItemMasterId = s.Key.Value,
                                            ItemUomId = s.First().ItemUomId,
                                            Qty = s.Sum(d => d.Qty),
                                            a_delivery_order_serial = s.Select(d =>
                                                new a_delivery_order_serial
                                                {
                                                    PickingSerialId = d.PickingSerialId
                                                }).ToList()
                                        }).ToList()
                                };

                                DateTime.TryParseExact(data.ASNDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime deliveryDate);
                                newRDO.LoanDate = deliveryDate;

                                context.a_delivery_order.Add(newRDO);

                                // Line numbers are stored in IntegrationKey only for numeric
                                // AsnLineNumber values with a matching active order detail.
                                foreach (var details in data.Details)
                                {
                                    if (int.TryParse(details.AsnLineNumber, out int lineNumber))
                                    {
                                        int itemMasterId = await GetItemMasterId(compId, userId, details.Sku);

                                        var originOrderDetail = await context.a_order_detail.FirstOrDefaultAsync(
                                            s => s.IsActive && s.OrderId == existRDO.OrderId &&
                                            s.ItemMasterId == itemMasterId);
                                        if (originOrderDetail != null)
                                        {
                                            originOrderDetail.IntegrationKey = lineNumber;
                                            context.Entry(originOrderDetail).State = EntityState.Modified;
                                        }
                                    }
                                }

                                // The new delivery order graph and the order detail updates are
                                // committed together.
                                await context.SaveChangesAsync();

                                await log.LogAsync(compId, "CreateASN", "RDO ASN (" + data.CyrivelReferenceNumber + ") is created.");

                                // The success entry is keyed by ASNNumber, like every other RDO
                                // outcome.
                                jsonDetailedResponse.responseDetail.Add(new DetailedResponseFormat()
                                {
                                    Identifier = data.ASNNumber,
                                    Success = true,
                                    Message = "RDO ASN (" + data.ASNNumber + ") is created"
                                });
                            }
                            // supply location, asn already created
                            else if(existRDO.IsReceived && string.IsNullOrWhiteSpace(data.CyrivelReferenceNumber))
                            {   
                                // A received delivery order combined with no Cyrivel reference
                                // means the goods now arrive at the receiving site. A MANUAL-ASN
                                // receiving document is created instead of touching the delivery
                                // order, and ASNNumber must not already exist as a receiving
                                // reference.
                                var existASN = await context.a_receiving.FirstOrDefaultAsync(s => s.ReceivingRefNo == data.ASNNumber);
                                if (existASN != null)
                                {
                                    jsonDetailedResponse.responseDetail.Add(new DetailedResponseFormat()
                                    {
                                        Identifier = data.ASNNumber,
                                        Success = false,
                                        Message = "Existing ASN (" + data.ASNNumber + ") found in system"
                                    });
                                    return jsonDetailedResponse;
                                }

                                // The warehouse is resolved or created exactly as in the no-match
                                // branch. A creation failure returns that helper's response.
                                var warehouse = await context.a_warehouse.FirstOrDefaultAsync(s => s.IsActive && s.Code == data.ReceivingSite);
                                if (warehouse == null)
                                {
                                    var creationResult = await CreateDorvanixWarehouse(compId, userId, data.PONumber, data.ReceivingSite, userName, context);
                                    if (!creationResult.Success)
                                    {
                                        return creationResult.JsonDetailedResponse;
                                    }

                                    warehouse = creationResult.Warehouse;
                                }

                                // Built the same way as the earlier MANUAL-ASN header:
                                // SupplyingSite goes to SupplierRefNo, PONumber to Remark, and
                                // there is no vendor link.
                                var newReceiving = new a_receiving()
                                {
                                    CompanyId = compId,
                                    WarehouseId = warehouse.WarehouseId,
                                    ReceivingRefNo = data.ASNNumber,
                                    DocType = "MANUAL-ASN",
                                    SupplierRefNo = data.SupplyingSite,
                                    Remark = data.PONumber,
                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                };
                                DateTime.TryParseExact(data.ASNDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime newASNDate);
                                newReceiving.DocDate = newASNDate;
                                context.a_receiving.Add(newReceiving);

                                // Line numbering follows the same rule: a numeric AsnLineNumber is
                                // used as is, otherwise the count goes one past the previous line.
                                int lineNo = 0;
                                foreach (var details in data.Details)
                                {
                                    if (int.TryParse(details.AsnLineNumber, out int lineNumber))
                                    {
                                        lineNo = lineNumber;
                                    }
                                    else
                                    {
                                        lineNo++;
                                    }

                                    var newReceivingDetail = new a_receiving_detail()
                                    {
                                        ReceivingId = newReceiving.ReceivingId,
                                        LineNo = lineNo,
                                        ItemMasterId = await GetItemMasterId(compId, userId, details.Sku),
                                        Qty = details.Qty,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now
                                    };

                                    // The first active UOM row for the item is used, with
                                    // GetItemUomId as the fallback when the item has none.
                                    var itemUom = await context.a_item_uom.FirstOrDefaultAsync(s =>
                                        s.IsActive && s.ItemMasterId == newReceivingDetail.ItemMasterId);
                                    if (itemUom != null)
                                    {
                                        newReceivingDetail.ItemUomId = itemUom.ItemUomId;
                                    }
                                    else
                                    {
                                        newReceivingDetail.ItemUomId = await GetItemUomId(compId, userId,
                                        newReceivingDetail.ItemMasterId);
                                    }

                                    context.a_receiving_detail.Add(newReceivingDetail);
                                }

                                // The receiving header and details are saved before the log and
                                // notification so both refer to stored data.
                                await context.SaveChangesAsync();

                                await log.LogAsync(compId, "CreateASN", "ASN (" + data.ASNNumber + ") is created.");

                                Task.Run(() => Cyrivel.Core.Helpers.SignalRHelper.ActionNotification(1, "Create", compId, 0, "ASN (" + data.ASNNumber + ") is created", typeof(Cyrivel.Data.Model.a_receiving), newReceiving.ReceivingId, userId, "a_receiving", false));


                                // The message says "RDO ASN" even though a receiving document was
                                // created, matching the no-match MANUAL-ASN path.
                                jsonDetailedResponse.responseDetail.Add(new DetailedResponseFormat()
                                {
                                    Identifier = data.ASNNumber,
                                    Success = true,
                                    Message = "RDO ASN (" + data.ASNNumber + ") is created"
                                });
                                return jsonDetailedResponse;
                            }
                            else
                            {
                                // Match and update origin issue record
                                var existPicking = await context.a_picking.FirstOrDefaultAsync(s =>
                                    s.OrderId == existRDO.OrderId && s.IsActive);
                                // This branch covers a delivery order that is neither cancelled
                                // nor in the received-without-reference case. Before the reference
                                // is replaced, the old one is kept in the active picking record's
                                // Remark.
                                existPicking.Remark = existRDO.DeliveryRefNo;
                                context.Entry(existPicking).State = EntityState.Modified;

                                // The delivery order found by PONumber is renamed to ASNNumber and
                                // reactivated. A later message with the same PONumber no longer
                                // finds it by that reference.
                                existRDO.DeliveryRefNo = data.ASNNumber;
                                existRDO.IsActive = true;
                                DateTime.TryParseExact(data.ASNDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime deliveryDate);
                                existRDO.LoanDate = deliveryDate;
                                context.Entry(existRDO).State = EntityState.Modified;

                                // Numeric ASN line numbers are stamped onto matching active order
                                // details of the same order. When a Sku repeats, the last line
                                // wins.
                                foreach (var details in data.Details)
                                {
                                    if (int.TryParse(details.AsnLineNumber, out int lineNumber))
                                    {
                                        int itemMasterId = await GetItemMasterId(compId, userId, details.Sku);

                                        var originOrderDetail = await context.a_order_detail.FirstOrDefaultAsync(
                                            s => s.IsActive && s.OrderId == existRDO.OrderId &&
                                            s.ItemMasterId == itemMasterId);
                                        if (originOrderDetail != null)
                                        {
                                            originOrderDetail.IntegrationKey = lineNumber;
                                            context.Entry(originOrderDetail).State = EntityState.Modified;
                                        }
                                    }
                                }

                                // The picking, delivery order and order detail changes are written
                                // in one save. No log entry or notification follows on this path.
                                await context.SaveChangesAsync();

                                jsonDetailedResponse.responseDetail.Add(new DetailedResponseFormat()
                                {
                                    Identifier = data.ASNNumber,
                                    Success = true,
                                    Message = "RDO ASN (" + data.ASNNumber + ") is created"
                                });
                            }
						}
                    }
                }
            }
            catch (Exception ex)
            {
                // ASNNumber is copied to a local before logging, and both log calls and the
                // failure message use that local.
                var asnNumber = data.ASNNumber;
                // The exception goes both to the application's own exception log through LogHelper
                // and to Serilog below.
                log.ExceptionLog(compId, "CreateASN", ex);
                // The structured Serilog event carries the ASN and PO numbers as named properties,
                // plus the flattened message from LogHelper.GetExceptionMessage.
                Log.ForContext("ExceptionMessage", LogHelper.GetExceptionMessage(ex))
                    .ForContext("ExceptionMessage2", ex, true)
                    .Error(ex, "ASN Number: {RefNo1}, PO Number: {RefNo2} hit an exception error", asnNumber, data.PONumber);

                // Failures caught here are keyed by PONumber and carry a generic message.
                // Exception details go only to the logs, not to the caller.
                jsonDetailedResponse.responseDetail.Add(new DetailedResponseFormat()
                {
                    Identifier = data.PONumber,
                    Success = false,
                    Message = "ASN (" + asnNumber + ") hit an exception error! Please contact the administrator"
                });
                return jsonDetailedResponse;
            }

            // Reached by the PO path, the two delivery-order update or issue paths in each RDO
            // branch, and any unrecognized ASNType, which returns an empty responseDetail.
            return jsonDetailedResponse;
        }
    }
}
