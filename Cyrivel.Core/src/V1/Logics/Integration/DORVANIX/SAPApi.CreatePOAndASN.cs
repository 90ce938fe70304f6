using Cyrivel.Core.Helpers;
using Cyrivel.Data;
using JsonDataClass.Dorvanix.SAP;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class SAPApi
    {
        /// <summary>
        /// Makes sure an entity with this code exists, creating an entity group of the same code
        /// first when needed. Both lookups ignore compId, and the group is saved first so that its
        /// generated EntityGroupId can be used.
        /// </summary>
        private static async Task CheckVendorDescription(int compId, int userId, string entityCode)
        {
            using ( var db = new Data.Model.CyrivelDataEntities() )
            {
                var entity = db.a_entity.FirstOrDefault(s => s.Code == entityCode);
                if ( entity == null )
                {
                    var ent_group = db.a_entity_group.FirstOrDefault(s => s.Code == entityCode);
                    if ( ent_group == null )
                    {
                        ent_group = new Data.Model.a_entity_group()
                        {
                            CompanyId = compId,
                            Code = entityCode,
                            Description = entityCode,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        db.a_entity_group.Add(ent_group);
                        await db.SaveChangesAsync();
                    }

                    entity = new Data.Model.a_entity()
                    {
                        EntityGroupId = ent_group.EntityGroupId,
                        Code = entityCode,
                        Description = entityCode,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };
                    db.a_entity.Add(entity);
                    await db.SaveChangesAsync();
                }
            }
        }

        public async Task<JsonDataClass.JsonDetailedResponse> CreatePO(int compId, int userId, DorvanixPOJson data)
        {
            var username = AclHelper.GetUserName(userId);

            LogHelper logger = new LogHelper()
            {
                Controller = nameof(SAPApi),
                Username = username,
                Action = nameof(CreatePO)
            };
            JsonDataClass.JsonDetailedResponse resp = new JsonDataClass.JsonDetailedResponse();

            // Every field error is gathered and returned as one comma-separated message, and
            // nothing is written when any error is found.
            var validations = ValidatePOData(data);
            if ( validations.Count > 0 )
            {
                resp.responseDetail.Add(new JsonDataClass.DetailedResponseFormat
                {
                    Identifier = data.PONumber,
                    Success = false,
                    Message = string.Join(", ", validations)
                });
                return resp;
            }

            try
            {
                using ( var db = new Data.Model.CyrivelDataEntities() )
                {
                    // The duplicate check matches on ReceivingRefNo alone, across all companies.
                    var existingPO = db.a_receiving.FirstOrDefault(s => s.ReceivingRefNo == data.PONumber);
                    if ( existingPO != null )
                    {
                        resp.responseDetail.Add(new JsonDataClass.DetailedResponseFormat
                        {
                            Identifier = data.PONumber,
                            Success = false,
                            Message = "Existing PO (" + data.PONumber + ") found in system"
                        });
                        return resp;
                    }

                    // Only an active warehouse with this code counts; an inactive one with the
                    // same code leads to a new warehouse being created.
                    Data.Model.a_warehouse warehouse = await db.a_warehouse.FirstOrDefaultAsync(s => s.IsActive && s.Code == data.ReceivingSite);
                    if ( warehouse == null )
                    {
                        // The new warehouse is created with this request's context; a failed
                        // result is returned to the caller as it is.
                        var newWhResult = await CreateDorvanixWarehouse(compId, userId, data.PONumber, data.ReceivingSite, username, db);
                        if ( newWhResult.Success == false )
                        {
                            return newWhResult.JsonDetailedResponse;
                        }

                        warehouse = newWhResult.Warehouse;
                    }

                    // A receiving site starting with "90" stores the PO as DocType "POIgnore" and
                    // records no detail lines; Substring assumes at least two characters, and
                    // validation only rejects a blank site.
                    var ignorePODetail = data.ReceivingSite.Substring(0, 2) == "90";

                    var newReceiving = new Data.Model.a_receiving()
                    {
                        CompanyId = compId,
                        WarehouseId = warehouse.WarehouseId,
                        ReceivingRefNo = data.PONumber,
                        DocType = ignorePODetail ? "POIgnore" : data.POType,
                        VendorId = await GetVendorId(compId, userId, data.VendorCode, data.VendorName),
                        Remark = data.PORemark,
                        Remark2 = data.ReceivingSLOC,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    // The result of TryParseExact is ignored because ValidatePOData already
                    // rejected dates not in yyyyMMdd, e.g. "20240131".
                    DateTime parsedDate;
                    DateTime.TryParseExact(data.PODate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate);
                    newReceiving.DocDate = parsedDate;

                    DateTime parsedEtd;
                    DateTime.TryParseExact(data.PlannedDelDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedEtd);
                    newReceiving.ETD = parsedEtd;

                    db.a_receiving.Add(newReceiving);

                    // Lines are tied to the new receiving through its navigation from the same
                    // context, so one SaveChangesAsync writes the header and all its lines
                    // together.
                    if ( ignorePODetail == false )
                    {
                        foreach ( var detail in data.Details )
                        {
                            var itemMasterId = await GetItemMasterId(compId, userId, detail.Sku);
                            var itemUomId = await GetItemUomId(compId, userId, itemMasterId, detail.UOM);

                            // Validation has already checked that POLineNumber parses as an int,
                            // so the 0 fallback should not be used.
                            var lineno = 0;
                            int.TryParse(detail.POLineNumber, out lineno);

                            // ReceivingId is still 0 here because the header is not saved yet; the
                            // link is completed when the context saves the graph.
                            var newReceivingDetail = new Data.Model.a_receiving_detail()
                            {
                                ReceivingId = newReceiving.ReceivingId,
                                LineNo = lineno,
                                ItemMasterId = itemMasterId,
                                ItemUomId = itemUomId,
                                Qty = detail.QtyOrdered,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            };
                            db.a_receiving_detail.Add(newReceivingDetail);
                        }
                    }

                    await db.SaveChangesAsync();

                    await logger.LogAsync(compId, nameof(CreatePO), "PO (" + data.PONumber + ") is created.");

                    // Started without awaiting, after SaveChangesAsync so ReceivingId is set; the
                    // response does not wait for it, and any failure inside never reaches the
                    // catch below.
                    _ = Task.Run(async () =>
                    {
                        await UpdateInboundOrderItemMasterDetails(compId, userId, newReceiving.ReceivingId);
                    });

                    resp.responseDetail.Add(new JsonDataClass.DetailedResponseFormat
                    {
                        Identifier = data.PONumber,
                        Success = true,
                        Message = "PO (" + data.PONumber + ") is created"
                    });
                    return resp;
                }
            }
            catch ( Exception ex )
            {
                logger.ExceptionLog(compId, nameof(CreatePO), ex);

                Log.ForContext("ExceptionMessage", LogHelper.GetExceptionMessage(ex), false)
                    .ForContext("ExceptionMessage2", ex, true)
                    .Error(ex, "PO Number: {RefNo1}, Receiving Site: {RefNo2} hit an exception error", data.PONumber, data.ReceivingSite);

                var errRes = new JsonDataClass.DetailedResponseFormat
                {
                    Identifier = data.PONumber,
                    Success = false,
                    Message = "PO (" + data.PONumber + ") hit an exception error! Please contact the administrator"
                };
                resp.responseDetail.Add(errRes);
                return resp;
            }
        }

        /// <summary>
        /// Collects every field error rather than stopping at the first. Dates must be exact
        /// yyyyMMdd, POType must be "PO" or "RDO", and each line needs an int line number, a
        /// positive quantity, a UOM and a SKU that appears only once in the order.
        /// </summary>
        private static List<string> ValidatePOData(DorvanixPOJson data)
        {
            List<string> ret = new List<string>();

            HashSet<string> usedSku = new HashSet<string>();

            if ( string.IsNullOrWhiteSpace(data.PONumber) )
            {
                ret.Add("PONumber is empty");
            }
            if ( string.IsNullOrWhiteSpace(data.PODate) )
            {
                ret.Add("PODate is empty");
            }
            else
            {
                DateTime parsedDate;
                if ( !DateTime.TryParseExact(data.PODate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate) )
                {
                    ret.Add("PODate wrong date format");
                }
            }
            if ( string.IsNullOrWhiteSpace(data.PlannedDelDate) )
            {
                ret.Add("PlannedDelDate is empty");
            }
            else
            {
                DateTime parsedDate;
                if ( !DateTime.TryParseExact(data.PlannedDelDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate) )
                {
                    ret.Add("PlannedDelDate wrong date format");
                }
            }
            if ( string.IsNullOrWhiteSpace(data.POType) )
            {
                ret.Add("POType is empty");
            }
            else
            {
                switch ( data.POType )
                {
                    case "PO":
                    case "RDO":
                        break;
                    default:
                        ret.Add("Invalid POType");
                        break;
                }
            }

            if ( string.IsNullOrWhiteSpace(data.VendorCode) )
            {
                ret.Add("VendorCode is empty");
            }
            if ( string.IsNullOrWhiteSpace(data.VendorName) )
            {
                ret.Add("VendorName is empty");
            }

            if ( string.IsNullOrWhiteSpace(data.ReceivingSite) )
            {
                ret.Add("ReceivingSite is empty");
            }
            if ( string.IsNullOrWhiteSpace(data.ReceivingSLOC) )
            {
                ret.Add("ReceivingSLOC is empty");
            }

            if ( string.IsNullOrWhiteSpace(data.Status) )
            {
                ret.Add("Status is empty");
            }

            if ( data.Details == null || data.Details.Count == 0 )
            {
                ret.Add("Details is empty");
            }
            else
            {
                for ( var i = 0; i < data.Details.Count; i++ )
                {
                    if ( string.IsNullOrWhiteSpace(data.Details[i].POLineNumber) )
                    {
                        ret.Add($"Details[{i}] POLineNumber is empty");
                    }
                    else
                    {
                        var parsedValue = 0;
                        if ( !int.TryParse(data.Details[i].POLineNumber, out parsedValue) )
                        {
                            ret.Add($"Details[{i}] POLineNumber wrong int format");
                        }
                    }

                    if ( string.IsNullOrWhiteSpace(data.Details[i].Sku) )
                    {
                        ret.Add($"Details[{i}] Sku is empty");
                    }
                    else if ( usedSku.Add(data.Details[i].Sku) == false )
                    {
                        ret.Add($"Details[{i}] Duplicate Sku found in one order");
                    }

                    if ( data.Details[i].QtyOrdered <= 0 )
                    {
                        ret.Add($"Details[{i}] QtyOrdered must greater than 0");
                    }
                    if ( string.IsNullOrWhiteSpace(data.Details[i].UOM) )
                    {
                        ret.Add($"Details[{i}] UOM is empty");
                    }
                }

            }

            return ret;
        }

        /// <summary>
        /// Returns the vendor matching the company and code, or creates one using the name as its
        /// description. A second call with the same code returns the existing vendor and keeps its
        /// old name.
        /// </summary>
        private static async Task<int> GetVendorId(int compId, int userId, string code, string name)
        {
            using ( var db = new Data.Model.CyrivelDataEntities() )
            {
                var vendor = db.a_vendor.FirstOrDefault(s => s.CompanyId == compId && s.Code == code);
                if ( vendor != null )
                    return vendor.VendorId;

                var newRec = new Data.Model.a_vendor
                {
                    CompanyId = compId,
                    Code = code,
                    Description = name,
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now
                };
                db.a_vendor.Add(newRec);
                await db.SaveChangesAsync();

                return newRec.VendorId;
            }
        }

        // Older version of CreateASN (SAPApi.CreateASN.cs holds CreateASN(data, compId, userId)); it needs tables this model lacks.
#if OTHER_MODEL_VERSION
        public async Task<JsonDataClass.JsonDetailedResponse> CreateASN(int compId, int userId, DorvanixASNJson data)
        {
            var username = AclHelper.GetUserName(userId);

            LogHelper logger = new LogHelper()
            {
                Controller = nameof(SAPApi),
                Username = username,
                Action = nameof(CreateASN)
            };
            JsonDataClass.JsonDetailedResponse resp = new JsonDataClass.JsonDetailedResponse();

            var validations = ValidateASNData(data);
            if ( validations.Count > 0 )
            {
                resp.responseDetail.Add(new JsonDataClass.DetailedResponseFormat
                {
                    Identifier = data.PONumber,
                    Success = false,
                    Message = string.Join(", ", validations)
                });
                return resp;
            }

            // The context lives for the whole transaction scope, so every save below commits or
            // rolls back together.
            Data.Model.CyrivelDataEntities context = new Data.Model.CyrivelDataEntities();
            using ( var transaction = Core.Helpers.TransactionHelper.NewTransactionScope(context) )
            {
                try
                {
                    var receiving = await context.a_receiving.FirstOrDefaultAsync(s => s.ReceivingRefNo == data.PONumber);
                    if ( receiving == null )
                    {
                        resp.responseDetail.Add(new JsonDataClass.DetailedResponseFormat
                        {
                            Identifier = data.PONumber,
                            Success = false,
                            Message = "PO (" + data.PONumber + ") not found in system"
                        });
                        return resp;
                    }

                    // An ASN number counts as a duplicate only under the same PO; the same number
                    // under a different PO is accepted.
                    var receiving_checkin = await context.a_receiving_checkin.FirstOrDefaultAsync(s => s.ReceivingId == receiving.ReceivingId && s.ReceivingCheckInNo == data.ASNNumber);
                    if ( receiving_checkin != null )
                    {
                        resp.responseDetail.Add(new JsonDataClass.DetailedResponseFormat
                        {
                            Identifier = data.ASNNumber,
                            Success = false,
                            Message = "Existing ASN (" + data.ASNNumber + ") under PO (" + data.PONumber + ") found in system"
                        });
                        return resp;
                    }

                    receiving_checkin = new Data.Model.a_receiving_checkin
                    {
                        CompanyId = compId,
                        ReceivingId = receiving.ReceivingId,
                        VendorId = receiving.VendorId,
                        WarehouseId = receiving.WarehouseId,
                        ReceivingCheckInNo = data.ASNNumber,
                        CheckInDate = DateTime.Now,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };
                    context.a_receiving_checkin.Add(receiving_checkin);
                    // This save is needed first so that ReceivingCheckInId has a value before the
                    // check-in items refer to it.
                    await context.SaveChangesAsync();

                    foreach ( var detail in data.Details )
                    {
                        var itemMasterId = await GetItemMasterId(compId, userId, detail.Sku);
                        var itemUomId = await GetItemUomId(compId, userId, itemMasterId, detail.UOM);

                        // Each ASN line is matched to the PO line by item alone, so the PO must
                        // already hold that SKU. A missing SKU returns before Complete, which
                        // rolls back the check-in saved above.
                        var receiving_detail = context.a_receiving_detail.FirstOrDefault(s => s.ReceivingId == receiving.ReceivingId && s.ItemMasterId == itemMasterId);
                        if ( receiving_detail == null )
                        {
                            resp.responseDetail.Add(new JsonDataClass.DetailedResponseFormat
                            {
                                Identifier = data.ASNNumber,
                                Success = false,
                                Message = $"SKU ({detail.Sku}) under PO ({data.PONumber}) not found in system"
                            });
                            return resp;
                        }

                        var receiving_checkin_item = new Data.Model.a_receiving_checkin_items
                        {
                            ReceivingCheckInId = receiving_checkin.ReceivingCheckInId,
                            ReceivingId = receiving_detail.ReceivingId,
                            ReceivingDetailId = receiving_detail.ReceivingDetailId,
                            ItemBatchId = 0, // Dorvanix doesn't send batch out,
                            CaptureQty = detail.Qty,
                            ReceivingQty = detail.Qty,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        context.a_receiving_checkin_items.Add(receiving_checkin_item);
                    }
                    // When a PO was stored as "POIgnore" it has no lines, so any ASN against it
                    // stops at the first SKU.
                    await context.SaveChangesAsync();

                    await logger.LogAsync(compId, nameof(CreateASN), "ASN (" + data.ASNNumber + ") under PO (" + data.PONumber + ") is created.");

                    // Reached only on full success. Every early return or exception before this
                    // point drops the scope and undoes all saves.
                    transaction.Complete();
                    transaction.Dispose();

                    using ( var client = new HttpApiClient() )
                    {
                        // Both downstream posts send the same key taken from the incoming request,
                        // so a repeated request can be recognised as the same one.
                        var idempotencyKey = LogHelper.GetIdempotencyKeyFromHttpRequestMessage();

                        // These posts go out only after the transaction has committed, so the
                        // check-in they refer to is already visible.
                        await client.PostAsync(compId, LogHelper.GetCurrentUrl(), new { ReceivingCheckInId = receiving_checkin.ReceivingCheckInId }, action: nameof(ChargeService.AddASNCheckInJob), controller: nameof(ChargeService), requestId: idempotencyKey);
                        await client.PostAsync(compId, LogHelper.GetCurrentUrl(), new { ReceivingCheckInId = receiving_checkin.ReceivingCheckInId }, action: nameof(XmlIntegrationApiController.ASNCheckIn), controller: nameof(XmlIntegrationApiController), requestId: idempotencyKey);
                    }

                    resp.responseDetail.Add(new JsonDataClass.DetailedResponseFormat
                    {
                        Identifier = data.PONumber,
                        Success = true,
                        Message = "ASN (" + data.ASNNumber + ") under PO (" + data.PONumber + ") is created"
                    });

                    return resp;
                }
                catch ( Exception ex )
                {
                    logger.ExceptionLog(compId, nameof(CreateASN), ex);

                    Log.ForContext("ExceptionMessage", LogHelper.GetExceptionMessage(ex), false)
                        .ForContext("ExceptionMessage2", ex, true)
                        .Error(ex, "ASN Number: {RefNo1}, PO Number: {RefNo2} hit an exception error", data.ASNNumber, data.PONumber);

                    resp.responseDetail.Add(new JsonDataClass.DetailedResponseFormat
                    {
                        Identifier = data.ASNNumber,
                        Success = false,
                        Message = "ASN (" + data.ASNNumber + ") under PO (" + data.PONumber + ") hit an exception error! Please contact the administrator"
                    });
                    return resp;
                }
            }
        }
#endif

        /// <summary>
        /// Same rules as the PO validation for dates, type and unique SKUs. ASN lines need only a
        /// SKU and a positive Qty; UOM is not checked here even though CreateASN uses it.
        /// </summary>
        private static List<string> ValidateASNData(DorvanixASNJson data)
        {
            List<string> ret = new List<string>();

            HashSet<string> usedSku = new HashSet<string>();

            if ( string.IsNullOrWhiteSpace(data.ASNNumber) )
            {
                ret.Add("ASNNumber is empty");
            }
            if ( string.IsNullOrWhiteSpace(data.PONumber) )
            {
                ret.Add("PONumber is empty");
            }
            if ( string.IsNullOrWhiteSpace(data.ASNDate) )
            {
                ret.Add("ASNDate is empty");
            }
            else
            {
                DateTime parsedDate;
                if ( !DateTime.TryParseExact(data.ASNDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate) )
                {
                    ret.Add("ASNDate wrong date format");
                }
            }

            if ( string.IsNullOrWhiteSpace(data.ASNType) )
            {
                ret.Add("ASNType is empty");
            }
            else
            {
                switch ( data.ASNType )
                {
                    case "PO":
                    case "RDO":
                        break;
                    default:
                        ret.Add("Invalid ASNType");
                        break;
                }
            }

            if ( data.Details == null || data.Details.Count == 0 )
            {
                ret.Add("Details is empty");
            }
            else
            {
                for ( var i = 0; i < data.Details.Count; i++ )
                {
                    if ( string.IsNullOrWhiteSpace(data.Details[i].Sku) )
                    {
                        ret.Add($"Details[{i}] Sku is empty");
                    }
                    else if ( usedSku.Add(data.Details[i].Sku) == false )
                    {
                        ret.Add($"Details[{i}] Duplicate Sku found in one order");
                    }

                    if ( data.Details[i].Qty <= 0 )
                    {
                        ret.Add($"Details[{i}] Qty must greater than 0");
                    }
                }

            }

            return ret;
        }
    }
}
