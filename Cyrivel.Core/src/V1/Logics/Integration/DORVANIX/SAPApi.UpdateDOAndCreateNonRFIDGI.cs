/*
 * Handles SAP-facing work for outbound and inbound documents. Each validator collects every
 * problem into a list of messages instead of stopping at the first one, and an empty list means
 * the payload may proceed. UpdateDO finds a delivery order by its current reference and refuses
 * one that is missing or issued. It then swaps in the SAP DO number (except for RPO) and passes
 * the same database context and tracked entity to CloseDO. CreateNonRFIDGI stores a new receiving
 * header and its lines in one save, then starts a background refresh of item master data, while
 * UpdateOutboundOrderItemMasterDetails pulls each SKU from the SAP item master endpoint into the
 * local item, price and barcode rows. Both public methods catch exceptions, log them and turn them
 * into a failed response detail instead of rethrowing.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Dorvanix.SAP;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class SAPApi
    {
        /// <summary>
        /// Returns true when an active picking serial has not reached the order's destination
        /// warehouse, or is not yet picked (or received, for RDO ASN). For an RDO ASN the receipt
        /// checks run first; if neither of them matches, the pick checks that apply to every call
        /// still run. Example: a valid, received, non-missing RDO serial whose bin's zone is in
        /// warehouse 5, while the order's destination is 7, returns true at the first check. The
        /// checks read a_item_serial.a_bin.a_zone, so those navigation properties must be loadable
        /// for picked or received serials.
        /// </summary>
        private static bool IsSerialProcessedElsewhere(a_delivery_order existDO, a_picking_serial pickingSerial, bool IsRDOASN = false)
        {
            if (IsRDOASN)
            {
                if (pickingSerial.IsActive && pickingSerial.IsReceivedInvalid == false && pickingSerial.a_item_serial.IsReceived && pickingSerial.a_item_serial.IsMissing == false)
                {
                    if (pickingSerial.a_item_serial.a_bin.a_zone.WarehouseId != existDO.a_order.DestinationWarehouseId)
                    {
                        return true;
                    }
                }
                // A valid serial that is neither received nor flagged missing still counts. This
                // is the mirror of IsMissingSerial, which needs IsMissing true, so an unreceived
                // active serial matches exactly one of the two.
                if (pickingSerial.IsActive && pickingSerial.IsReceivedInvalid == false && pickingSerial.a_item_serial.IsReceived == false && pickingSerial.a_item_serial.IsMissing == false)
                {
                    return true;
                }
            }

            // Pick-based checks apply to every serial, including an RDO ASN serial that passed
            // neither receipt check above.
            if (pickingSerial.IsActive && pickingSerial.IsPickedInvalid == false && pickingSerial.a_item_serial.IsPicked)
            {
                if (pickingSerial.a_item_serial.a_bin.a_zone.WarehouseId != existDO.a_order.DestinationWarehouseId)
                {
                    return true;
                }
            }
            if (pickingSerial.IsActive && pickingSerial.IsPickedInvalid == false && pickingSerial.a_item_serial.IsPicked == false)
            {
                return true;
            }


            return false;
        }

        /// <summary>
        /// True only for an active, validly received-tracked serial whose item is flagged missing
        /// and not received. The rest of its rules match the second RDO check in
        /// IsSerialProcessedElsewhere, so the two can be used to split unreceived serials by their
        /// missing flag.
        /// </summary>
        private static bool IsMissingSerial(a_picking_serial pickingSerial)
        {
            if (pickingSerial.IsActive && pickingSerial.IsReceivedInvalid == false && pickingSerial.a_item_serial.IsReceived == false && pickingSerial.a_item_serial.IsMissing)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gathers every problem with an order-status payload into one list, so the caller can
        /// report all of them at once. An empty list means the payload passed.
        /// </summary>
        private static List<string> ValidateOrderStatusData(DorvanixOrderStatusJson data)
        {
            List<string> response = new List<string>();

            if (string.IsNullOrWhiteSpace(data.DocType))
            {
                response.Add("DocType is empty");
            }
            else
            {
                switch (data.DocType)
                {
                    case "PO": case "ASN": case "STO": case "RPO": case "ECOM": case "RDO": case "GI": case "EXPT":
                        break;

                    default:
                        response.Add("Invalid DocType");
                        break;
                }
            }

            // ASNType is checked only when DocType is ASN. A null or blank ASNType falls to the
            // default branch and is reported as invalid rather than empty.
            if (data.DocType == "ASN")
            {
                switch (data.ASNType)
                {
                    case "PO": case "RDO":
                        break;

                    default:
                        response.Add("Invalid ASNType");
                        break;
                }
            }

            if (string.IsNullOrWhiteSpace(data.OrderNumber))
            {
                response.Add("OrderNumber is empty");
            }

            if (string.IsNullOrWhiteSpace(data.DeletionFlag))
            {
                response.Add("DeletionFlag is empty");
            }
            else
            {
                switch (data.DeletionFlag)
                {
                    case "0": case "1":
                        break;

                    default:
                        response.Add("DeletionFlag must be 0 or 1");
                        break;
                }

                // Cancelling ("1") and closing (Status "CL", compared case-insensitively) in one
                // message is rejected. This is only reachable when DeletionFlag is not blank;
                // Status is not checked anywhere else.
                if (data.DeletionFlag == "1" && string.Equals(data.Status, "CL", StringComparison.OrdinalIgnoreCase))
                {
                    response.Add("Order are not allow to Closed and Cancelled at the same time");
                }
            }

            return response;
        }

        /// <summary>
        /// Validates an outbound order payload and returns every problem found, with an empty list
        /// meaning valid. Line-level messages carry the zero-based index of the offending detail,
        /// for example "Details[2] Qty must greater than 0".
        /// </summary>
        private static List<string> ValidateOutboundOrderData(DorvanixOutboundOrderJson data)
        {
            List<string> response = new List<string>();
            HashSet<string> skuSet = new HashSet<string>();

            if (string.IsNullOrWhiteSpace(data.OrderNumber))
            {
                response.Add("OrderNumber is empty");
            }

            if (string.IsNullOrWhiteSpace(data.OrderType))
            {
                response.Add("OrderType is empty");
            }
            else
            {
                switch (data.OrderType)
                {
                    case "STO": case "RPO": case "ECOM": case "EXPT":
                        break;

                    default:
                        response.Add("Invalid OrderType");
                        break;
                }
            }

            if (string.IsNullOrWhiteSpace(data.DocumentDate))
            {
                response.Add("DocumentDate is empty");
            }
            else
            {
                DateTime date;
                // The date must be exactly eight digits in year, month, day order with no
                // separators, and parsing uses the invariant culture. A value with dashes or a
                // two-digit year fails.
                if (!DateTime.TryParseExact(data.DocumentDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    response.Add("DocumentDate wrong date format");
                }
            }

            // DeliveryDate is optional: a blank value is accepted, and only a non-blank value must
            // match the same eight-digit format.
            if (!string.IsNullOrWhiteSpace(data.DeliveryDate))
            {
                DateTime date;
                if (!DateTime.TryParseExact(data.DeliveryDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    response.Add("DeliveryDate wrong date format");
                }
            }

            if (string.IsNullOrWhiteSpace(data.SupplyingSite))
            {
                response.Add("SupplyingSite is empty");
            }

            if (string.IsNullOrWhiteSpace(data.ReceivingSite))
            {
                response.Add("ReceivingSite is empty");
            }

            if (data.Details == null || data.Details.Count == 0)
            {
                response.Add("Details is empty");
            }
            else
            {
                // Each line is checked independently, so one detail can add up to three messages:
                // line number, SKU and quantity.
                for (int i = 0; i < data.Details.Count; i++)
                {
                    if (string.IsNullOrWhiteSpace(data.Details[i].OrderLineNumber))
                    {
                        response.Add($"Details[{i}] OrderLineNumber is empty");
                    }
                    else
                    {
                        int lineNo;
                        if (!int.TryParse(data.Details[i].OrderLineNumber, out lineNo))
                        {
                            response.Add($"Details[{i}] OrderLineNumber wrong int format");
                        }
                    }

                    if (string.IsNullOrWhiteSpace(data.Details[i].Sku))
                    {
                        response.Add($"Details[{i}] Sku is empty");
                    }
                    else if (!skuSet.Add(data.Details[i].Sku))
                    {
                        response.Add($"Details[{i}] Duplicate Sku found in one order");
                    }

                    // Zero and negative quantities are both rejected.
                    if (data.Details[i].Qty <= 0)
                    {
                        response.Add($"Details[{i}] Qty must greater than 0");
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Fills in local item master data for each line of an order from the SAP item master
        /// service, one HTTP call per line, awaited in turn. A failed call is logged and that line
        /// is skipped. Any item found is changed and saved before moving to the next line, so the
        /// work already done stays stored if a later line throws.
        /// </summary>
        private async Task UpdateOutboundOrderItemMasterDetails(int compId, int userId, long orderId)
        {
            string username = AclHelper.GetUserName(userId);
            LogHelper logger = new LogHelper()
            {
                Controller = "SAPApi",
                Username = username,
                Action = "UpdateOutboundOrderItemMasterDetails"
            };

            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                a_order order = db.a_order.FirstOrDefault(s => s.OrderId == orderId);
                // The order is only used for its DocType and RefNo in log messages; an unknown
                // order id ends the method without doing anything.
                if (order == null) return;

                // Eager-loads the item master of each line so its fields and child collections can
                // be read inside the loop without separate queries.
                List<a_order_detail> details = db.a_order_detail.Where(s => s.OrderId == orderId).Include(s => s.a_item_master).ToList();
                foreach (a_order_detail detail in details)
                {
                    a_item_master itemMaster = detail.a_item_master;
                    // Items that already have both classification ids are treated as complete and
                    // skipped. An item with ItemInfoId 3 but ItemInfo2Id 0 is still fetched.
                    if (itemMaster.ItemInfoId > 0 && itemMaster.ItemInfo2Id > 0) continue;

                    // An empty parsed query collection gives a name/value set whose ToString
                    // URL-encodes the SKU, so codes with spaces or symbols reach the service
                    // intact.
                    var queryParams = HttpUtility.ParseQueryString(string.Empty);
                    queryParams["sku"] = itemMaster.Code;

                    // Setting Path replaces any path on the client's base address with the item
                    // master endpoint, and only the scheme, host and port of the base address are
                    // kept.
                    UriBuilder uri = new UriBuilder(_httpClient.BaseAddress)
                    {
                        Path = GetItemMasterEndpoint,
                        Query = queryParams.ToString()
                    };

                    HttpResponseMessage response = await _httpClient.GetAsync(uri.Uri);
                    // A non-success status is written to both Serilog and the company log with the
                    // response body, and the item is left unchanged.
                    if (!response.IsSuccessStatusCode)
                    {
                        Log.ForContext("RequestType", "Outgoing")
                                         .ForContext("RequestBy", "Cyrivel")
                                         .ForContext("RequestUser", username)
                                         .ForContext("RequestMessage", response.RequestMessage, destructureObjects: true)
                                         .ForContext("ResponseBody", response.Content.ReadAsStringAsync().Result)
                                         .Error("[Outgoing] GET Item Master details from SAP, Status Code: {StatusCode}", response.StatusCode);
                        await logger.LogAsync(compId, "ResponseError", string.Format("{0} Order ({1}) Item: {2} ,Status Code: {3}, Response: {4}",
                            order.DocType, order.RefNo, detail.a_item_master.Code, response.StatusCode, response.Content.ReadAsStringAsync().Result));
                    }
                    else
                    {
                        DorvanixResponseJson<DorvanixItemMasterListJson> json = JsonConvert.DeserializeObject<DorvanixResponseJson<DorvanixItemMasterListJson>>(await response.Content.ReadAsStringAsync());
                        Log.ForContext("RequestType", "Outgoing")
                            .ForContext("RequestBy", "Cyrivel")
                            .ForContext("RequestUser", username)
                            .ForContext("RequestMessage", response.RequestMessage, destructureObjects: true)
                            .ForContext("ResponseBody", json, destructureObjects: true)
                            .Information("[Outgoing] GET Item Master details from SAP, Status Code: {StatusCode}", response.StatusCode);

                        // Only the first entry of Sku_List is used. A null body, a null Response
                        // or an empty list leaves the item untouched and skips the save.
                        if (json != null && json.Response != null && json.Response.Sku_List != null)
                        {
                            DorvanixItemMasterListJson.DorvanixItemMasterJson dorvanixItemMaster = json.Response.Sku_List.FirstOrDefault();
                            if (dorvanixItemMaster != null)
                            {
                                // SAP fields are copied into differently named local columns:
                                // Status into Type, Season into LongDesription, SeasonYear into
                                // LongRemark and TaxCode into LongRemark2. These text fields are
                                // overwritten even when SAP sends them empty.
                                itemMaster.Description = dorvanixItemMaster.ItemDescription;
                                itemMaster.Type = dorvanixItemMaster.Status;
                                itemMaster.LongDesription = dorvanixItemMaster.Season;
                                itemMaster.LongRemark = dorvanixItemMaster.SeasonYear;
                                itemMaster.LongRemark2 = dorvanixItemMaster.TaxCode;
                                itemMaster.Remark = dorvanixItemMaster.Remark;

                                // RetailPrice is parsed with the current culture. A blank or
                                // unparsable price leaves the price rows as they are, while the
                                // rest of the item still updates.
                                if (!string.IsNullOrWhiteSpace(dorvanixItemMaster.RetailPrice))
                                {
                                    Decimal price = 0;
                                    if (Decimal.TryParse(dorvanixItemMaster.RetailPrice, out price))
                                    {
                                        // If a price row for this unit already holds the same
                                        // price, nothing changes. Otherwise the active price row
                                        // for this unit is overwritten, and a new row is added only
                                        // when this unit has no active row.
                                        var unitPrice = itemMaster.a_unit_price.FirstOrDefault(s => s.ItemMasterId == detail.ItemMasterId && s.ItemUomId == detail.ItemUomId && s.UnitPrice == price);
                                        if (unitPrice == null)
                                        {
                                            // The fallback looks only at active rows for the
                                            // line's unit, whatever their price. A row with the
                                            // same price but inactive was already matched by the
                                            // lookup above, so it is left as is.
                                            unitPrice = itemMaster.a_unit_price.FirstOrDefault(x => x.IsActive && x.ItemUomId == detail.ItemUomId);
                                            if (unitPrice != null)
                                            {
                                                unitPrice.UnitPrice = price;
                                                unitPrice.UpdatedBy = userId;
                                                unitPrice.UpdatedDate = DateTime.Now;
                                            }
                                            else
                                            {
                                                unitPrice = new a_unit_price();
                                                unitPrice.ItemMasterId = detail.ItemMasterId;
                                                unitPrice.ItemUomId = detail.ItemUomId;
                                                unitPrice.UnitPrice = price;
                                                unitPrice.CreatedBy = userId;
                                                unitPrice.CreatedDate = DateTime.Now;
                                                itemMaster.a_unit_price.Add(unitPrice);
                                            }
                                        }
                                    }
                                }

                                // A UPC already mapped to the item changes nothing. Otherwise the
                                // first existing mapping is overwritten rather than a new one
                                // added. Example: mappings [A, B] with UPC C become [C, B]. A new
                                // mapping is created only when the item has none.
                                if (!string.IsNullOrWhiteSpace(dorvanixItemMaster.UPC))
                                {
                                    var barcodeMap = itemMaster.a_sku_barcode_map.FirstOrDefault(s => s.Barcode == dorvanixItemMaster.UPC);
                                    if (barcodeMap == null)
                                    {
                                        barcodeMap = itemMaster.a_sku_barcode_map.FirstOrDefault();
                                        if (barcodeMap != null)
                                        {
                                            barcodeMap.Barcode = dorvanixItemMaster.UPC;
                                        }
                                        else
                                        {
                                            barcodeMap = new a_sku_barcode_map();
                                            barcodeMap.ItemMasterId = itemMaster.ItemMasterId;
                                            barcodeMap.Barcode = dorvanixItemMaster.UPC;
                                            barcodeMap.CreatedBy = userId;
                                            barcodeMap.CreatedDate = DateTime.Now;
                                            itemMaster.a_sku_barcode_map.Add(barcodeMap);
                                        }
                                    }
                                }

                                // The brand is resolved from the first two characters and the info
                                // id from the full value. Example: "AB123" looks up brand "AB" and
                                // info "AB123". A one-character value makes Substring throw, and
                                // that exception is not caught in this method.
                                if (!string.IsNullOrWhiteSpace(dorvanixItemMaster.MerchandiseCategory))
                                {
                                    itemMaster.ItemBrandId = await GetItemBrandId(compId, userId, dorvanixItemMaster.MerchandiseCategory.Substring(0, 2));
                                    itemMaster.ItemInfoId = await GetItemInfoId(userId, dorvanixItemMaster.MerchandiseCategory);
                                }

                                if (!string.IsNullOrWhiteSpace(dorvanixItemMaster.ArticleHierarchy))
                                {
                                    itemMaster.ItemInfo2Id = await GetItemInfo2Id(userId, dorvanixItemMaster.ArticleHierarchy);
                                }

                                // Size and colour ids are replaced only when SAP sends a non-blank
                                // code; a blank code keeps the current id.
                                if (!string.IsNullOrWhiteSpace(dorvanixItemMaster.SizeCode))
                                {
                                    itemMaster.ItemSizeId = await GetItemSizeId(compId, userId, dorvanixItemMaster.SizeCode);
                                }

                                if (!string.IsNullOrWhiteSpace(dorvanixItemMaster.ColorCode))
                                {
                                    itemMaster.ItemColorId = await GetItemColorId(compId, userId, dorvanixItemMaster.ColorCode);
                                }

                                // The item is marked modified and saved per line, so each
                                // successful lookup is persisted on its own.
                                db.Entry(itemMaster).State = EntityState.Modified;
                                _ = await db.SaveChangesAsync();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the id of the customer with this code in the company, creating it when absent.
        /// The new customer goes under the first active customer group found, a lookup not filtered
        /// by company. When no active group exists, a "Default" group is added in the same save as
        /// the customer.
        /// </summary>
        private static async Task<int> GetCustomerId(int compId, int userId, string code, string name)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                a_customer customer = db.a_customer.FirstOrDefault(s => s.CompanyId == compId && s.Code == code);
                if (customer != null)
                {
                    return customer.CustomerId;
                }
                else
                {
                    a_customer_group group = db.a_customer_group.FirstOrDefault(s => s.IsActive);
                    if (group == null)
                    {
                        group = new a_customer_group() { Code = "Default", Description = "Default", IsActive = true, CreatedBy = userId, CreatedDate = DateTime.Now };
                        db.a_customer_group.Add(group);
                    }

                    a_customer newRec = new a_customer()
                    {
                        CustomerGroupId = group.CustomerGroupId,
                        CompanyId = compId,
                        Code = code,
                        Description = name,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    db.a_customer.Add(newRec);
                    await db.SaveChangesAsync();

                    // The generated key is read after SaveChangesAsync, which is when the store
                    // has assigned it.
                    return newRec.CustomerId;
                }
            }
        }

        /// <summary>
        /// Rebinds a delivery order to the DO number sent by SAP and then closes it through
        /// CloseDO. Validation errors, an unknown order, an issued order and any exception each
        /// produce a failed detail for the order number instead of an exception to the caller.
        /// </summary>
        public async Task<JsonDetailedResponse> UpdateDO(int compId, int userId, DorvanixDOUpdateJson data)
        {
            string username = AclHelper.GetUserName(userId);
            V2.Helpers.LogHelper logger = new V2.Helpers.LogHelper()
            {
                Controller = "SAPApi",
                Username = username,
                Action = "UpdateDO"
            };

            JsonDetailedResponse resp = new JsonDetailedResponse();

            List<string> validation_error = ValidateDOData(data);
            if (validation_error.Count > 0)
            {
                resp.responseDetail.Add(new DetailedResponseFormat()
                {
                    Identifier = data.OrderNumber,
                    Success = false,
                    Message = string.Join(", ", validation_error)
                });
                return resp;
            }

            try
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // The lookup matches DeliveryRefNo against the incoming order number without a
                    // company filter, and takes the first match.
                    a_delivery_order existDO = await db.a_delivery_order.FirstOrDefaultAsync(s => s.DeliveryRefNo == data.OrderNumber);
                    if (existDO == null)
                    {
                        resp.responseDetail.Add(new DetailedResponseFormat()
                        {
                            Identifier = data.OrderNumber,
                            Success = false,
                            Message = data.OrderType + " Order (" + data.OrderNumber + ") not found in system"
                        });
                        return resp;
                    }

                    // An issued order is refused before anything is changed, so its reference
                    // number stays as it was.
                    if (existDO.IsIssued)
                    {
                        resp.responseDetail.Add(new DetailedResponseFormat()
                        {
                            Identifier = data.OrderNumber,
                            Success = false,
                            Message = data.OrderType + " Order (" + data.OrderNumber + ") already issued"
                        });
                        return resp;
                    }

                    // Only DocType and OrderNumber are set, and OrderNumber is the reference the
                    // order was found by, not the new DO number, which is passed separately.
                    DorvanixOrderStatusJson CloseOrder = new DorvanixOrderStatusJson() { DocType = data.OrderType, OrderNumber = data.OrderNumber };
                    // For RPO the stored reference is kept; for STO it is replaced in memory by
                    // the SAP DO number. This method calls no SaveChanges itself, so the new
                    // reference is written only if the shared context is saved during CloseDO.
                    if (data.OrderType != "RPO")
                    {
                        existDO.DeliveryRefNo = data.DONumber;
                    }

                    // The same context and tracked entity are passed on, so CloseDO sees the
                    // changed reference; its result becomes the only entry in the response.
                    DetailedResponseFormat response = await CloseDO(compId, userId, CloseOrder, logger, db, existDO, data.DONumber);
                    resp.responseDetail.Add(response);
                    return resp;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from lookup or from CloseDO are logged to the company log and to
                // Serilog, and then reported as a failure without rethrowing.
                logger.ExceptionLog(compId, "UpdateDO", ex);
                Log.ForContext("ExceptionMessage", LogHelper.GetExceptionMessage(ex))
                    .ForContext("ExceptionMessage2", ex, destructureObjects: true)
                    .Error(ex, "Order Number: {RefNo1}, Order Type: {RefNo2} hit an exception error", data.OrderNumber, data.OrderType);
                resp.responseDetail.Add(new DetailedResponseFormat()
                {
                    Identifier = data.OrderNumber,
                    Success = false,
                    Message = data.OrderType + " Order (" + data.OrderNumber + ") hit an exception error! Please contact the administrator"
                });

                return resp;
            }
        }

        /// <summary>
        /// Checks the DO update payload and returns all problems at once. Only STO and RPO order
        /// types pass, and a blank DONumber is rejected because it would replace the stored
        /// reference.
        /// </summary>
        private static List<string> ValidateDOData(DorvanixDOUpdateJson data)
        {
            List<string> response = new List<string>();

            if (string.IsNullOrWhiteSpace(data.OrderNumber))
            {
                response.Add("OrderNumber is empty");
            }

            if (string.IsNullOrWhiteSpace(data.OrderType))
            {
                response.Add("OrderType is empty");
            }
            else
            {
                switch (data.OrderType)
                {
                    case "STO": case "RPO":
                        break;

                    default:
                        response.Add("Invalid OrderType");
                        break;
                }
            }

            if (string.IsNullOrWhiteSpace(data.DONumber))
            {
                response.Add("DONumber is empty");
            }

            return response;
        }

        /// <summary>
        /// Creates a manual goods-issue receiving record from SAP data. The header and all lines
        /// are stored in one save, and the destination warehouse is created first when it is not
        /// yet known. After the save it logs the creation, starts an item master refresh in the
        /// background and reports success without waiting for that refresh.
        /// </summary>
        public async Task<JsonDetailedResponse> CreateNonRFIDGI(int compId, int userId, DorvanixNonRFIDGIJson data)
        {
            string username = AclHelper.GetUserName(userId);
            LogHelper logger = new LogHelper()
            {
                Controller = "SAPApi",
                Username = username,
                Action = "CreateNonRFIDGI"
            };

            JsonDetailedResponse resp = new JsonDetailedResponse();

            List<string> validation_error = ValidateNonRFIDGIData(data);
            if (validation_error.Count > 0)
            {
                resp.responseDetail.Add(new DetailedResponseFormat()
                {
                    Identifier = data.SAPGINumber,
                    Success = false,
                    Message = string.Join(", ", validation_error)
                });
                return resp;
            }

            try
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // A receiving with the same reference number, in any company, blocks the
                    // request, so SAP resending the same GI number creates no second record.
                    a_receiving existRec = db.a_receiving.FirstOrDefault(s => s.ReceivingRefNo == data.SAPGINumber);
                    if (existRec != null)
                    {
                        resp.responseDetail.Add(new DetailedResponseFormat()
                        {
                            Identifier = data.SAPGINumber,
                            Success = false,
                            Message = "Existing GI (" + data.SAPGINumber + ") found in system"
                        });
                        return resp;
                    }

                    // Only an active warehouse matches the receiving site code. When none matches,
                    // creation is attempted, and its own response is returned unchanged if it
                    // fails.
                    a_warehouse destWh = await db.a_warehouse.FirstOrDefaultAsync(s => s.IsActive && s.Code == data.ReceivingSite);

                    if (destWh == null)
                    {
                        SAPApi.WarehouseCreationResult whResult = await CreateDorvanixWarehouse(compId, userId, data.SAPGINumber, data.ReceivingSite, username, db);
                        if (!whResult.Success) return whResult.JsonDetailedResponse;
                        destWh = whResult.Warehouse;
                    }

                    a_receiving newReceiving = new a_receiving()
                    {
                        CompanyId = compId,
                        WarehouseId = destWh.WarehouseId,
                        ReceivingRefNo = data.SAPGINumber,
                        SupplierRefNo = data.SupplyingSite,
                        DocType = "MANUAL-GI",
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    // The parse results are not checked here because ValidateNonRFIDGIData has
                    // already required both dates in the eight-digit format. A failed parse would
                    // leave DateTime.MinValue.
                    DateTime docDate;
                    DateTime.TryParseExact(data.DocumentDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out docDate);

                    DateTime postingDate;
                    DateTime.TryParseExact(data.PostingDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out postingDate);

                    newReceiving.DocDate = docDate;
                    // The posting date is stored in the ETD column of the receiving.
                    newReceiving.ETD = postingDate;

                    db.a_receiving.Add(newReceiving);

                    // Details is known to be non-empty here because validation rejected a null or
                    // empty list.
                    foreach (var detail in data.Details)
                    {
                        // The SKU is resolved to an item master id, and that id, with an empty
                        // string as the last argument, is resolved to a unit id for the line.
                        int itemMasterId = await GetItemMasterId(compId, userId, detail.Sku);
                        int itemUomId = await GetItemUomId(compId, userId, itemMasterId, "");

                        int lineno;
                        // The parse result is ignored because validation already required every
                        // line number to be a valid int.
                        int.TryParse(detail.OrderLineNumber, out lineno);

                        a_receiving_detail newDetail = new a_receiving_detail()
                        {
                            ReceivingId = newReceiving.ReceivingId,
                            LineNo = lineno,
                            ItemMasterId = itemMasterId,
                            ItemUomId = itemUomId,
                            Qty = detail.Qty,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        db.a_receiving_detail.Add(newDetail);
                    }

                    // One save writes the header and every line. If it throws, none of them is
                    // stored and the catch block reports the failure.
                    _ = await db.SaveChangesAsync();

                    await logger.LogAsync(compId, "CreateNonRFIDGI", "Non-RFID GI (" + data.SAPGINumber + ") is created.");

                    // Runs after the save so the receiving id has been assigned. The task is not
                    // awaited, so the response returns first and any exception inside the task is
                    // not seen by this method.
                    _ = Task.Run(async () =>
                    {
                        await UpdateInboundOrderItemMasterDetails(compId, userId, newReceiving.ReceivingId);
                    });

                    resp.responseDetail.Add(new DetailedResponseFormat()
                    {
                        Identifier = data.SAPGINumber,
                        Success = true,
                        Message = "Non-RFID GI (" + data.SAPGINumber + ") is created"
                    });
                }

                return resp;
            }
            catch (Exception ex)
            {
                logger.ExceptionLog(compId, "CreateNonRFIDGI", ex);
                Log.ForContext("ExceptionMessage", LogHelper.GetExceptionMessage(ex))
                    .ForContext("ExceptionMessage2", ex, destructureObjects: true)
                    .Error(ex, "Non-RFID GI Number: {RefNo1}, Receiving Site: {RefNo2} hit an exception error", data.SAPGINumber, data.ReceivingSite);

                DetailedResponseFormat response = new DetailedResponseFormat()
                {
                    Identifier = data.SAPGINumber,
                    Success = false,
                    Message = "Non-RFID GI (" + data.SAPGINumber + ") hit an exception error! Please contact the administrator"
                };
                resp.responseDetail.Add(response);

                return resp;
            }
        }

        /// <summary>
        /// Validates a non-RFID GI payload and returns every problem found. Unlike the outbound
        /// check, PostingDate is required and there is no order type or delivery date. Line
        /// messages carry the zero-based detail index.
        /// </summary>
        private static List<string> ValidateNonRFIDGIData(DorvanixNonRFIDGIJson data)
        {
            List<string> response = new List<string>();
            HashSet<string> skuSet = new HashSet<string>();

            if (string.IsNullOrWhiteSpace(data.SAPGINumber))
            {
                response.Add("SAPGINumber is empty");
            }

            if (string.IsNullOrWhiteSpace(data.DocumentDate))
            {
                response.Add("DocumentDate is empty");
            }
            else
            {
                DateTime date;
                if (!DateTime.TryParseExact(data.DocumentDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    response.Add("DocumentDate wrong date format");
                }
            }

            if (string.IsNullOrWhiteSpace(data.PostingDate))
            {
                response.Add("PostingDate is empty");
            }
            else
            {
                DateTime date;
                if (!DateTime.TryParseExact(data.PostingDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    response.Add("PostingDate wrong date format");
                }
            }

            if (string.IsNullOrWhiteSpace(data.SupplyingSite))
            {
                response.Add("SupplyingSite is empty");
            }

            if (string.IsNullOrWhiteSpace(data.ReceivingSite))
            {
                response.Add("ReceivingSite is empty");
            }

            // This null check is what allows CreateNonRFIDGI to loop over Details without checking
            // it again.
            if (data.Details == null || data.Details.Count == 0)
            {
                response.Add("Details is empty");
            }
            else
            {
                for (int i = 0; i < data.Details.Count; i++)
                {
                    if (string.IsNullOrWhiteSpace(data.Details[i].OrderLineNumber))
                    {
                        response.Add($"Details[{i}] OrderLineNumber is empty");
                    }
                    else
                    {
                        int lineNo;
                        if (!int.TryParse(data.Details[i].OrderLineNumber, out lineNo))
                        {
                            response.Add($"Details[{i}] OrderLineNumber wrong int format");
                        }
                    }

                    if (string.IsNullOrWhiteSpace(data.Details[i].Sku))
                    {
                        response.Add($"Details[{i}] Sku is empty");
                    }
                    else if (!skuSet.Add(data.Details[i].Sku))
                    {
                        response.Add($"Details[{i}] Duplicate Sku found in one order");
                    }

                    // Quantities of zero or below are rejected for each line.
                    if (data.Details[i].Qty <= 0)
                    {
                        response.Add($"Details[{i}] Qty must greater than 0");
                    }
                }
            }

            return response;
        }
    }
}
