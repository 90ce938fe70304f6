/*
 * Resolves external ERP records to local master-data rows, creating any missing row and its
 * defaults on the way, and fetches purchase orders with their rows from the ERP's HTTP API. Each
 * lookup first searches the local database by integration key, code or unit code; on a miss it
 * pulls the record through a GetMonitor* call and inserts a new row whose IntegrationKey holds the
 * remote id. Fallback groups, brands, templates, bin types, regions and entities are found as the
 * first active row, or created when none exists, each helper opening its own CyrivelDataEntities
 * context and saving at once. The ERP fetchers add the MonitorSessionId header, refresh the
 * session and retry once on 401, and log every outcome through Serilog. Failures are logged and
 * turned into null, or into an empty list for purchase-order rows, so callers must check results
 * rather than catch exceptions.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Serilog;

namespace Cyrivel.Core.V1.Logics.Integration.Lannedor
{
    public partial class LannedorMonitorErpApi
    {
        /// <summary>
        /// Returns the local warehouse whose IntegrationKey equals the ERP warehouse id, building a
        /// complete warehouse on a miss. A new warehouse comes with a default region and entity,
        /// one zone and three staging bins. Any exception is logged and null is returned, but
        /// defaults that were already saved, such as a new country or region, stay committed
        /// because each is saved before the next step runs.
        /// </summary>
        private async Task<a_warehouse> GetWarehouseByIntegrationKey(long id)
        {
            try
            {
                using (var db = new CyrivelDataEntities())
                {
                    // A match here returns at once with no ERP call and no default lookups.
                    var whs = await db.a_warehouse.FirstOrDefaultAsync(s => s.IntegrationKey == id);

                    if (whs == null)
                    {
                        // The remote record supplies Code, Name and Id for the new warehouse. Its
                        // result is used without a null check below.
                        var warehouse = await GetMonitorWarehouse(id);

                        // The default region is the first active region of any company, since this
                        // query has no CompanyId filter.
                        var defaultRegion = await db.a_region.FirstOrDefaultAsync(s => s.IsActive);
                        if (defaultRegion == null)
                        {
                            // A region needs a CountryId, so a country is resolved first and
                            // created only when no active country exists.
                            var defaultCountry = await db.a_country.FirstOrDefaultAsync(s => s.IsActive);
                            if (defaultCountry == null)
                            {
                                defaultCountry = new a_country()
                                {
                                    Code = "Default Country",
                                    Description = "Default Country",
                                    IsActive = true,
                                    CreatedBy = _userId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_country.Add(defaultCountry);
                                // Saving here assigns CountryId, which the region built below
                                // needs.
                                await db.SaveChangesAsync();
                            }

                            defaultRegion = new a_region()
                            {
                                CountryId = defaultCountry.CountryId,
                                CompanyId = _compId,
                                Code = "Default Region",
                                Description = "Default Region",
                                IsActive = true,
                                CreatedBy = _userId,
                                CreatedDate = DateTime.Now
                            };
                            db.a_region.Add(defaultRegion);
                            // Saved before the warehouse is built so that defaultRegion.RegionId
                            // holds a real key.
                            await db.SaveChangesAsync();
                        }

                        // The same two-level pattern as region and country: an entity needs an
                        // entity group, which is created only when no active one exists.
                        var defaultEntity = await db.a_entity.FirstOrDefaultAsync(s => s.IsActive);
                        if (defaultEntity == null)
                        {
                            var defaultEntityGroup = await db.a_entity_group.FirstOrDefaultAsync(s => s.IsActive);
                            if (defaultEntityGroup == null)
                            {
                                defaultEntityGroup = new a_entity_group()
                                {
                                    CompanyId = _compId,
                                    Code = "Default Entity Group",
                                    Description = "Default Entity Group",
                                    IsActive = true,
                                    CreatedBy = _userId,
                                    CreatedDate = DateTime.Now
                                };
                                db.a_entity_group.Add(defaultEntityGroup);
                                // Saved first so that EntityGroupId is assigned before the entity
                                // references it.
                                await db.SaveChangesAsync();
                            }

                            defaultEntity = new a_entity()
                            {
                                EntityGroupId = defaultEntityGroup.EntityGroupId,
                                Code = "Default Entity",
                                Description = "Default Entity",
                                IsActive = true,
                                CreatedBy = _userId,
                                CreatedDate = DateTime.Now
                            };
                            db.a_entity.Add(defaultEntity);
                            await db.SaveChangesAsync();
                        }

                        // IntegrationKey takes warehouse.Id from the ERP record, so the next call
                        // with the same id finds this row through the query above.
                        whs = new a_warehouse()
                        {
                            RegionId = defaultRegion.RegionId,
                            EntityId = defaultEntity.EntityId,
                            Code = warehouse.Code,
                            Description = warehouse.Name,
                            IsActive = true,
                            CreatedBy = _userId,
                            CreatedDate = DateTime.Now,
                            IntegrationKey = warehouse.Id
                        };

                        // Runs in its own context and may insert and save a new bin type before
                        // the warehouse is saved.
                        var defaultBinTypeId = await GetDefaultBinTypeId();
                        // The zone is attached through the warehouse's a_zone navigation
                        // collection, and its bins through a_bin, so Entity Framework inserts all
                        // of them with the warehouse and fills in the foreign keys then.
                        // WarehouseId is still 0 when it is read here.
                        whs.a_zone.Add(new a_zone()
                        {
                            WarehouseId = whs.WarehouseId,
                            Code = warehouse.Code + " Zone",
                            Description = warehouse.Code + " Zone",
                            IsActive = true,
                            CreatedBy = _userId,
                            CreatedDate = DateTime.Now,
                            a_bin = new List<a_bin>()
                            {
                                new a_bin()
                                {
                                    // The three bins differ only in their Code and Description
                                    // suffix and in which staging flag they set: receiving,
                                    // picking or issuance. All three start empty, with capacity
                                    // checks off and CapacityMethod "SERIAL".
                                    BinTypeId = defaultBinTypeId,
                                    Code = warehouse.Code + " Receiving Staging Bin",
                                    Description = warehouse.Code + " Receiving Staging Bin",
                                    IsReceivingStaging = true,
                                    CurrentQty = 0,
                                    CapacityMethod = "SERIAL",
                                    OccupiedPercentage = 0,
                                    CapacityActivated = false,
                                    IsRack = false,
                                    IsActive = true,
                                    CreatedBy = _userId,
                                    CreatedDate = DateTime.Now
                                },
                                new a_bin()
                                {
                                    BinTypeId = defaultBinTypeId,
                                    Code = warehouse.Code + " Picking Staging Bin",
                                    Description = warehouse.Code + " Picking Staging Bin",
                                    IsPickingStaging = true,
                                    CurrentQty = 0,
                                    CapacityMethod = "SERIAL",
                                    OccupiedPercentage = 0,
                                    CapacityActivated = false,
                                    IsRack = false,
                                    IsActive = true,
                                    CreatedBy = _userId,
                                    CreatedDate = DateTime.Now
                                },
                                new a_bin()
                                {
                                    BinTypeId = defaultBinTypeId,
                                    Code = warehouse.Code + " Issuance Staging Bin",
                                    Description = warehouse.Code + " Issuance Staging Bin",
                                    IsIssuanceStaging = true,
                                    CurrentQty = 0,
                                    CapacityMethod = "SERIAL",
                                    OccupiedPercentage = 0,
                                    CapacityActivated = false,
                                    IsRack = false,
                                    IsActive = true,
                                    CreatedBy = _userId,
                                    CreatedDate = DateTime.Now
                                }
                            }
                        });

                        db.a_warehouse.Add(whs);
                        // A single save inserts the warehouse, its zone and the three bins
                        // together.
                        await db.SaveChangesAsync();
                    }

                    return whs;
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere, including in the remote fetch, is logged under this method's
                // name and reported to the caller as null.
                _logger.ExceptionLog(_compId, "GetWarehouseByIntegrationKey", ex);
                return null;
            }
        }

        /// <summary>
        /// Finds the vendor by IntegrationKey, or creates one from the ERP supplier. When the
        /// supplier fetch returns null nothing is inserted and null is returned, the same result as
        /// a caught exception.
        /// </summary>
        private async Task<a_vendor> GetVendorByIntegrationKey(long id)
        {
            try
            {
                using (var db = new CyrivelDataEntities())
                {
                    var vendor = await db.a_vendor.FirstOrDefaultAsync(s => s.IntegrationKey == id);
                    if (vendor == null)
                    {
                        // The supplier's SupplierCode and Name become the vendor's Code and
                        // Description, and the new row is scoped to _compId.
                        var supplier = await GetMonitorSupplier(id);
                        if (supplier != null)
                        {
                            vendor = new a_vendor()
                            {
                                CompanyId = _compId,
                                Code = supplier.SupplierCode,
                                Description = supplier.Name,
                                IsActive = true,
                                CreatedBy = _userId,
                                CreatedDate = DateTime.Now,
                                IntegrationKey = supplier.Id
                            };
                            db.a_vendor.Add(vendor);
                            // After this save the next lookup with the same id finds the row by
                            // IntegrationKey.
                            await db.SaveChangesAsync();
                        }
                    }

                    return vendor;
                }
            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, "GetVendorByIntegrationKey", ex);
                return null;
            }
        }

        /// <summary>
        /// Same find-or-create pattern as the vendor lookup. A new customer is placed in the
        /// default customer group, which is resolved or created in a separate context before this
        /// insert.
        /// </summary>
        private async Task<a_customer> GetCustomerByIntegrationKey(long id)
        {
            try
            {
                using (var db = new CyrivelDataEntities())
                {
                    // Matched only by IntegrationKey, not by company.
                    var customer = await db.a_customer.FirstOrDefaultAsync(s => s.IntegrationKey == id);
                    if (customer == null)
                    {
                        var monitorCustomer = await GetMonitorCustomer(id);
                        if (monitorCustomer != null)
                        {
                            customer = new a_customer()
                            {
                                CustomerGroupId = await GetDefaultCustomerGroupId(),
                                CompanyId = _compId,
                                Code = monitorCustomer.Code,
                                Description = monitorCustomer.Name,
                                IsActive = true,
                                CreatedBy = _userId,
                                CreatedDate = DateTime.Now,
                                IntegrationKey = monitorCustomer.Id
                            };
                            db.a_customer.Add(customer);
                            await db.SaveChangesAsync();
                        }
                    }

                    return customer;
                }
            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, "GetCustomerByIntegrationKey", ex);
                return null;
            }
        }

        /// <summary>
        /// Matches the item master by Code against the part number rather than by IntegrationKey,
        /// so an existing item with that code is taken over and linked to this part's id.
        /// </summary>
        private async Task<a_item_master> GetItemMaster(Part part)
        {
            try
            {
                using (var db = new CyrivelDataEntities())
                {
                    var itemMaster = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == part.PartNumber);
                    if (itemMaster == null)
                    {
                        // The description falls back to the part number when ExtraDescription is
                        // null, empty or whitespace. Group, brand and printing template come from
                        // the default helpers, each of which may insert its own default row first.
                        itemMaster = new a_item_master()
                        {
                            Code = part.PartNumber,
                            Description = string.IsNullOrWhiteSpace(part.ExtraDescription) ? part.PartNumber : part.ExtraDescription,
                            ItemGroupId = await GetDefaultItemGroupId(),
                            ItemBrandId = await GetDefaultItemBrandId(),
                            IsActive = true,
                            CreatedBy = _userId,
                            CreatedDate = DateTime.Now,
                            PrintingTemplateId = await GetDefaultPrintingTemplateId(),
                            IntegrationKey = part.Id
                        };

                        db.a_item_master.Add(itemMaster);
                        await db.SaveChangesAsync();
                    }
                    else if (itemMaster.Description != part.ExtraDescription ||
                             itemMaster.IntegrationKey != part.Id)
                    {
                        itemMaster.Description = string.IsNullOrWhiteSpace(part.ExtraDescription) ? part.PartNumber : part.ExtraDescription;
                        itemMaster.IntegrationKey = part.Id;
                        itemMaster.UpdatedBy = _userId;
                        itemMaster.UpdatedDate = DateTime.Now;
                        // Marking the whole entry Modified makes the save update every column, not
                        // only the ones changed above.
                        db.Entry(itemMaster).State = EntityState.Modified;
                        await db.SaveChangesAsync();
                    }

                    return itemMaster;
                }
            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, "GetItemMaster", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the id of the first active item group for _compId, or creates one with Code
        /// "DEFAULT" for that company when there is none. Unlike the other lookups it has no
        /// try/catch, so errors reach the calling method's handler.
        /// </summary>
        private async Task<int> GetDefaultItemGroupId()
        {
            using (var db = new CyrivelDataEntities())
            {
                var rec = db.a_item_group.FirstOrDefault(s => s.CompanyId == _compId && s.IsActive);
                if (rec != null)
                    return rec.ItemGroupId;
                else
                {
                    var newRec = new a_item_group()
                    {
                        CompanyId = _compId,
                        Code = "DEFAULT",
                        Description = "Default Item Group",
                        IsActive = true,
                        CreatedBy = _userId,
                        CreatedDate = DateTime.Now
                    };

                    db.a_item_group.Add(newRec);
                    await db.SaveChangesAsync();
                    // Entity Framework fills the identity key during SaveChangesAsync, so the id
                    // of the new row can be returned.
                    return newRec.ItemGroupId;
                }
            }
        }

        /// <summary>
        /// Same pattern as the item group lookup, scoped to _compId: the first active brand, or a
        /// new "DEFAULT" brand.
        /// </summary>
        private async Task<int> GetDefaultItemBrandId()
        {
            using (var db = new CyrivelDataEntities())
            {
                var rec = db.a_item_brand.FirstOrDefault(s => s.CompanyId == _compId && s.IsActive);
                if (rec != null)
                    return rec.ItemBrandId;
                else
                {
                    var newRec = new a_item_brand()
                    {
                        CompanyId = _compId,
                        Code = "DEFAULT",
                        Description = "Default Item Brand",
                        IsActive = true,
                        CreatedBy = _userId,
                        CreatedDate = DateTime.Now
                    };

                    db.a_item_brand.Add(newRec);
                    await db.SaveChangesAsync();
                    return newRec.ItemBrandId;
                }
            }
        }

        /// <summary>
        /// Unlike the item group and brand lookups there is no CompanyId filter, so the first
        /// active customer group of any company is used, and a new "DEFAULT" group is created
        /// without a CompanyId.
        /// </summary>
        private async Task<int> GetDefaultCustomerGroupId()
        {
            using (var db = new CyrivelDataEntities())
            {
                var rec = db.a_customer_group.FirstOrDefault(s => s.IsActive);
                if (rec != null)
                    return rec.CustomerGroupId;
                else
                {
                    var newRec = new a_customer_group()
                    {
                        Code = "DEFAULT",
                        Description = "Default Customer Group",
                        IsActive = true,
                        CreatedBy = _userId,
                        CreatedDate = DateTime.Now
                    };

                    db.a_customer_group.Add(newRec);
                    await db.SaveChangesAsync();
                    return newRec.CustomerGroupId;
                }
            }
        }

        /// <summary>
        /// Returns the first active printing template for _compId, or creates a "Serial" template
        /// for that company.
        /// </summary>
        private async Task<int> GetDefaultPrintingTemplateId()
        {
            using (var db = new CyrivelDataEntities())
            {
                var rec = db.a_printing_template.FirstOrDefault(s => s.CompanyId == _compId && s.IsActive);
                if (rec != null)
                    return rec.PrintingTemplateId;
                else
                {
                    // The template text and the EPC prefix, reference and digit values are stored
                    // exactly as written here.
                    var newRec = new a_printing_template()
                    {
                        CompanyId = _compId,
                        Code = "Serial",
                        Template = "^XA\r\n~TA-038\r\n~JSN\r\n^LT0\r\n^MNW\r\n^MTT\r\n^PON\r\n^PMN\r\n^LH0,60\r\n^JMA\r\n^PR6,6\r\n~SD25\r\n^JUS\r\n^LRN\r\n^CI0\r\n^RR6\r\n^RS8,,,3\r\n^XZ\r\n^XA\r\n^MD30\r\n^MMT\r\n^PW583\r\n^LL0689\r\n^LS50\r\n^LT0\r\n^FT50,25^A0N,20,20^FH\\^CI28^FDSerial : {0}^FS\r\n^FT50,50^A0N,20,20^FH\\^CI28^FDDesc : {1}^FS\r\n^FT50,75^A0N,20,20^FH\\^CI28^FD{2}^FS\r\n^FT50,100^A0N,20,20^FH\\^CI28^FDUom : {3}^FS\r\n^FT50,125^A0N,20,20^FH\\^CI28^FDBatch : {4}^FS\r\n^FT420,135^BQN,2,5^FH\\^FDLA,{5}^FS\r\n^RFW,H^FD{5}^FS\r\n^PQ1,0,1,Y^XZ",
                        EPCPrefix = "3999000",
                        EPCRef = "000001",
                        EPCDigit = 10,
                        IsActive = true,
                        CreatedBy = _userId,
                        CreatedDate = DateTime.Now
                    };

                    db.a_printing_template.Add(newRec);
                    await db.SaveChangesAsync();
                    return newRec.PrintingTemplateId;
                }
            }
        }

        /// <summary>
        /// Public, unlike the other default lookups. It returns the first active bin type with no
        /// company filter, or creates a "DEFAULT" one.
        /// </summary>
        public async Task<int> GetDefaultBinTypeId()
        {
            using (var db = new CyrivelDataEntities())
            {
                var rec = db.a_bin_type.FirstOrDefault(s => s.IsActive);
                if (rec != null)
                    return rec.BinTypeId;
                else
                {
                    var newRec = new a_bin_type()
                    {
                        Code = "DEFAULT",
                        Description = "Default Bin Type",
                        IsActive = true,
                        CreatedBy = _userId,
                        CreatedDate = DateTime.Now
                    };

                    db.a_bin_type.Add(newRec);
                    await db.SaveChangesAsync();
                    return newRec.BinTypeId;
                }
            }
        }

        /// <summary>
        /// Finds the unit of measure for one item by the pair (itemMasterId, unit.Code), creates it
        /// if missing, and resyncs it when the ERP data differs. convertionFactor becomes the
        /// Multiplier, and a factor of exactly 1 marks the base unit. For example a factor of 12
        /// gives IsBase false and Multiplier 12, while a factor of 1 gives IsBase true.
        /// </summary>
        private async Task<a_item_uom> GetItemUom(int itemMasterId, Unit unit, decimal convertionFactor)
        {
            try
            {
                using (var db = new CyrivelDataEntities())
                {
                    // Because the key is item plus code, the same unit code under two different
                    // items gives two separate rows.
                    var itemUom = await db.a_item_uom.FirstOrDefaultAsync(s => s.ItemMasterId == itemMasterId && s.Code == unit.Code);
                    if (itemUom == null)
                    {
                        itemUom = new a_item_uom()
                        {
                            CompanyId = _compId,
                            ItemMasterId = itemMasterId,
                            Code = unit.Code,
                            Description = unit.Description,
                            IsBase = convertionFactor == 1,
                            Multiplier = convertionFactor,
                            IsActive = true,
                            CreatedBy = _userId,
                            CreatedDate = DateTime.Now,
                            IntegrationKey = unit.Id
                        };
                        db.a_item_uom.Add(itemUom);
                        await db.SaveChangesAsync();
                    }
                    else if (itemUom.Description != unit.Description ||
                             itemUom.IntegrationKey != unit.Id ||
                             itemUom.Multiplier != convertionFactor)
                    {
                        itemUom.Description = unit.Description;
                        itemUom.IsBase = convertionFactor == 1;
                        itemUom.Multiplier = convertionFactor;
                        itemUom.IntegrationKey = unit.Id;
                        itemUom.UpdatedBy = _userId;
                        itemUom.UpdatedDate = DateTime.Now;
                        db.Entry(itemUom).State = EntityState.Modified;
                        await db.SaveChangesAsync();
                    }

                    return itemUom;
                }
            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, "GetItemUom", ex);
                return null;
            }
        }

        /// <summary>
        /// Fetches one purchase order header from the ERP by id, then attaches its rows from a
        /// second call. Returns null on 404, on any other failed status, on an Id of 0 or on an
        /// exception. Only the 404 case also cancels the optional receiving passed in.
        /// </summary>
        private async Task<PurchaseOrder> GetMonitorPurchaseOrder(long id, a_receiving receiving = null)
        {
            try
            {
                // The named client comes from the factory, so this method does not dispose it.
                var client = _httpClientFactory.CreateClient(HttpClientName);

                var uriBuilder = new UriBuilder
                {
                    Scheme = Scheme,
                    Host = Host,
                    Port = int.Parse(Port),
                    Path = $"{LanguageCode}/{CompanyNumber}/{GetPurchaseOrdersEndpoint}/{id}"
                };

                // First, fetch the purchase order without rows to avoid the filtering issue
                string selectProperties = string.Join(",", new[]
                {
                    "Id", "OrderNumber", "OrderDate", "BusinessContactId", "OurReferenceName", "Status", "WarehouseId"
                });

                // Prepare query parameters set
                var queryParams = new Dictionary<string, string>
                {
                    { "$select", selectProperties },
                    { "$expand", "OrderType" }
                };

                // Encode them
                using (var encodedQueryParams = new FormUrlEncodedContent(queryParams))
                {
                    // FormUrlEncodedContent escapes the OData options, for example "$select"
                    // becomes "%24select" and the commas become "%2C", and UriBuilder takes the
                    // joined string as the query.
                    uriBuilder.Query = await encodedQueryParams.ReadAsStringAsync();
                }

                var request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                // The session id travels in a custom header whose name is held in _authKeyName.
                request.Headers.Add(_authKeyName, MonitorSessionId);

                var responseMessage = await client.SendAsync(request);

                // A 401 gets exactly one session refresh and retry. If the retry is also refused,
                // the non-success branch below handles it.
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await RefreshMonitorSessionIdAsync();

                    // A new HttpRequestMessage is built because HttpClient does not allow one
                    // message instance to be sent twice, and the new header picks up the refreshed
                    // session id.
                    request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                    request.Headers.Add(_authKeyName, MonitorSessionId);
                    responseMessage = await client.SendAsync(request);
                }

                // 404 is handled before the general failure check so that only a missing order
                // cancels the pending receiving. Other errors leave the receiving untouched.
                if (responseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    // The third ForContext argument true destructures the anonymous method-and-URI
                    // object into structured properties, while the other properties are logged as
                    // plain values. The response body is read synchronously to include it in the
                    // log.
                    Serilog.Log.ForContext("RequestType", "Outgoing", false)
                        .ForContext("RequestBy", "Cyrivel", false)
                        .ForContext("RequestUser", _logger.Username, false)
                        .ForContext("RequestMessage", new { responseMessage.RequestMessage.Method, responseMessage.RequestMessage.RequestUri }, true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result, false)
                        .Error("[Outgoing] Get Purchase Order From Monitor ERP, Status Code: {StatusCode}, PurchaseOrderId: {RefNo1}",
                            responseMessage.StatusCode, id);

                    if (receiving != null)
                    {
                        await CancelReceiving(receiving);
                    }

                    return null;
                }

                if (!responseMessage.IsSuccessStatusCode)
                {
                    Serilog.Log.ForContext("RequestType", "Outgoing", false)
                        .ForContext("RequestBy", "Cyrivel", false)
                        .ForContext("RequestUser", _logger.Username, false)
                        .ForContext("RequestMessage", new { responseMessage.RequestMessage.Method, responseMessage.RequestMessage.RequestUri }, true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result, false)
                        .Error("[Outgoing] Get Purchase Order From Monitor ERP, Status Code: {StatusCode}, PurchaseOrderId: {RefNo1}",
                            responseMessage.StatusCode, id);

                    return null;
                }

                var content = await responseMessage.Content.ReadAsStringAsync();
                var purchaseOrder = JsonConvert.DeserializeObject<PurchaseOrder>(content);

                // Successful calls are logged at Information level with the full response body,
                // which gives the same trail as the error branches.
                Serilog.Log.ForContext("RequestType", "Outgoing", false)
                    .ForContext("RequestBy", "Cyrivel", false)
                    .ForContext("RequestUser", _logger.Username, false)
                    .ForContext("RequestMessage", new { responseMessage.RequestMessage.Method, responseMessage.RequestMessage.RequestUri }, true)
                    .ForContext("ResponseBody", content, false)
                    .Information("[Outgoing] Get Purchase Order From Monitor ERP, Status Code: {StatusCode}, PurchaseOrderId: {RefNo1}",
                        responseMessage.StatusCode, id);

                // An Id of 0 is treated as no order, which covers a body that deserializes without
                // an Id.
                if (purchaseOrder.Id == 0)
                {
                    return null;
                }

                // Now fetch the purchase order rows separately to avoid the OData filtering restriction
                var rows = await GetMonitorPurchaseOrderRows(purchaseOrder.Id);
                // Rows is set only when at least one row came back. Otherwise it keeps whatever
                // the header deserialization produced.
                if (rows.Count > 0)
                {
                    purchaseOrder.Rows = rows;
                }

                return purchaseOrder;
            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, "GetMonitorPurchaseOrder", ex);
                return null;
            }
        }

        /// <summary>
        /// Fetches the rows of one purchase order with an OData filter on the parent id and on row
        /// type 1. It never returns null: a failed status, a null or empty result, or any exception
        /// all produce an empty list, so callers can rely on Count.
        /// </summary>
        private async Task<List<PurchaseOrderRow>> GetMonitorPurchaseOrderRows(long id)
        {
            try
            {
                var client = _httpClientFactory.CreateClient(HttpClientName);

                var uriBuilder = new UriBuilder
                {
                    Scheme = Scheme,
                    Host = Host,
                    Port = int.Parse(Port),
                    Path = $"{LanguageCode}/{CompanyNumber}/{GetPurchaseOrderRowsEndpoint}",
                };

                // Only these columns are requested, and the expand below brings the related Part
                // and Unit objects inline, which GetItemMaster and GetItemUom consume.
                string selectRowProperties = string.Join(",", new[]
                {
                    "ParentOrderId", "Id", "OrderRowType", "PartId", "OrderedQuantity", "UnitId", "RowStatus", "RowIndex", "ConversionFactor"
                });
                string expandRowProperties = string.Join(",", new[]
                {
                    "Part", "Unit"
                });

                // Prepare query parameters set
                var queryParams = new Dictionary<string, string>
                {
                    { "$filter", $"{nameof(PurchaseOrderRow.ParentOrderId)} eq {id} AND {nameof(PurchaseOrderRow.OrderRowType)} eq 1" },
                    { "$select", selectRowProperties },
                    { "$expand", expandRowProperties }
                };

                // Encode them
                using (var encodedQueryParams = new FormUrlEncodedContent(queryParams))
                {
                    uriBuilder.Query = await encodedQueryParams.ReadAsStringAsync();
                }

                var request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                request.Headers.Add(_authKeyName, MonitorSessionId);

                var responseMessage = await client.SendAsync(request);

                // Same single refresh-and-retry on 401 as in the header fetch, again with a
                // freshly built request message.
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await RefreshMonitorSessionIdAsync();

                    request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                    request.Headers.Add(_authKeyName, MonitorSessionId);
                    responseMessage = await client.SendAsync(request);
                }

                // Unlike the header fetch there is no separate 404 case here. Every failure is
                // logged and answered with an empty list.
                if (!responseMessage.IsSuccessStatusCode)
                {
                    Serilog.Log.ForContext("RequestType", "Outgoing", false)
                        .ForContext("RequestBy", "Cyrivel", false)
                        .ForContext("RequestUser", _logger.Username, false)
                        .ForContext("RequestMessage", new { responseMessage.RequestMessage.Method, responseMessage.RequestMessage.RequestUri }, true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result, false)
                        .Error("[Outgoing] Get Purchase Order Rows From Monitor ERP, Status Code: {StatusCode}, PurchaseOrderId: {RefNo1}",
                            responseMessage.StatusCode, id);

                    return new List<PurchaseOrderRow>();
                }

                var content = await responseMessage.Content.ReadAsStringAsync();
                var rows = JsonConvert.DeserializeObject<List<PurchaseOrderRow>>(content);

                Serilog.Log.ForContext("RequestType", "Outgoing", false)
                    .ForContext("RequestBy", "Cyrivel", false)
                    .ForContext("RequestUser", _logger.Username, false)
                    .ForContext("RequestMessage", new { responseMessage.RequestMessage.Method, responseMessage.RequestMessage.RequestUri }, true)
                    .ForContext("ResponseBody", content, false)
                    .Information("[Outgoing] Get Purchase Order Rows From Monitor ERP, Status Code: {StatusCode}, PurchaseOrderId: {RefNo1}",
                        responseMessage.StatusCode, id);

                // Deserializing a JSON null gives a null list, which is normalized here to an
                // empty one.
                if (rows == null || rows.Count == 0)
                {
                    return new List<PurchaseOrderRow>();
                }

                return rows;
            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, "GetMonitorPurchaseOrderRows", ex);
                return new List<PurchaseOrderRow>();
            }
        }

    }
}
