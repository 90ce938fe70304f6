/*
 * Records one reverse-sorting line from a request into a misc document keyed by wave number and
 * warehouse, and reports the outcome as a detailed response instead of throwing.
 * CreateReverseSorting first checks the request with ValidateReverseSortingData. It then looks up
 * the SKU's active item master, its UOM via GetItemUomId, a fixed warehouse entity and a
 * warehouse-brand mapping. Finally it either creates a new misc header with one detail, adds a
 * detail to an existing header, or adds the quantity to a matching active detail. Every return
 * path, including the exception handler, adds exactly one entry to responseDetail.
 */
#region Imported
using Cyrivel.Core.Helpers;
using JsonDataClass;
using JsonDataClass.Dorvanix.SAP;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
#endregion

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class SAPApi
    {
        #region Reverse Sorting

        #region CreateReverseSorting
        /// <summary>
        /// Returns after the first check that fails, so at most one database write round happens
        /// per call, and only when every lookup succeeds.
        /// </summary>
        public async Task<JsonDetailedResponse> CreateReverseSorting(int compId, int userId, DorvanixReverseSortingJson data)
        {
            string username = AclHelper.GetUserName(userId);

            var logger = new LogHelper()
            {
                Controller = "SAPApi",
                Username = username,
                Action = "CreateReverseSorting"
            };

            var resp = new JsonDetailedResponse();

            var validation = ValidateReverseSortingData(data);

            // For WaveNo "W1", ContainerId "C9", Sku "S1" and Qty 5 this gives "W1/C9/S1/5".
            // Validation failures, errors and success use this full form, while the lookup
            // branches below use only wave and container.
            string identifier = $"{data.WaveNo}/{data.ContainerId}/{data.Sku}/{data.Qty}";

            // All validation messages are joined into one, e.g. "WaveNo is empty, Qty must greater
            // than 0", and the database is never opened.
            if (validation.Count > 0)
            {
                resp.responseDetail.Add(new DetailedResponseFormat()
                {
                    Identifier = identifier,
                    Success = false,
                    Message = string.Join(", ", validation)
                });
                return resp;
            }

            try
            {
                using (var db = new Cyrivel.Data.Model.CyrivelDataEntities())
                {
                    // Takes the first active item master whose Code equals the SKU exactly.
                    var existItemMaster = await db.a_item_master
                        .Where(s => s.IsActive && s.Code == data.Sku)
                        .FirstOrDefaultAsync();

                    // An unknown SKU is reported with Success true, so the caller sees it as
                    // skipped rather than failed, and nothing is written.
                    if (existItemMaster == null)
                    {
                        resp.responseDetail.Add(new DetailedResponseFormat()
                        {
                            Identifier = $"{data.WaveNo}/{data.ContainerId}",
                            Success = true,
                            Message = $"Sku ({data.Sku}) not found in system."
                        });
                        return resp;
                    }

                    // Item masters created before 1 August 2023 are reported as non-RFID and
                    // skipped, again with Success true and no write.
                    if (existItemMaster.CreatedDate < new DateTime(2023, 8, 1))
                    {
                        resp.responseDetail.Add(new DetailedResponseFormat()
                        {
                            Identifier = $"{data.WaveNo}/{data.ContainerId}",
                            Success = true,
                            Message = $"Non-RFID Sku ({data.Sku}) will be skipped."
                        });
                        return resp;
                    }

                    // The UOM is resolved before the entity and mapping checks, so this call runs
                    // even when a later lookup ends the request.
                    int itemUomId = await GetItemUomId(compId, userId, existItemMaster.ItemMasterId);

                    var existEntity = await db.a_entity
                        .Where(s => s.Code == "Dorvanix Warehouse\u00A015")
                        .FirstOrDefaultAsync();

                    if (existEntity == null)
                    {
                        resp.responseDetail.Add(new DetailedResponseFormat()
                        {
                            Identifier = $"{data.WaveNo}/{data.ContainerId}",
                            Success = false,
                            Message = "Entity (Dorvanix Warehouse\u00A015) not found in system."
                        });
                        return resp;
                    }

                    // Picks the warehouse under that entity that is actively mapped to the item's
                    // brand. If several match, the first returned is used.
                    var existWarehouseBrandMap = await db.a_warehouse_brand_map
                        .Where(s => s.IsActive && s.a_warehouse.EntityId == existEntity.EntityId && s.ItemBrandId == existItemMaster.ItemBrandId)
                        .FirstOrDefaultAsync();

                    if (existWarehouseBrandMap == null)
                    {
                        resp.responseDetail.Add(new DetailedResponseFormat()
                        {
                            Identifier = $"{data.WaveNo}/{data.ContainerId}",
                            Success = false,
                            Message = "Warehouse and item brand not found in system."
                        });
                        return resp;
                    }

                    // The header is matched on RefNo and warehouse only, with no IsActive filter,
                    // so an inactive header with the same wave is reused.
                    var existMisc = await db.a_misc
                        .Where(s => s.RefNo == data.WaveNo && s.WarehouseId == existWarehouseBrandMap.WarehouseId)
                        .FirstOrDefaultAsync();

                    if (existMisc == null)
                    {
                        // The detail is attached through the navigation collection, so the header
                        // and its first detail are inserted together by the single save below.
                        // PickedQty starts at 0.
                        Cyrivel.Data.Model.a_misc newMisc = new Cyrivel.Data.Model.a_misc
                        {
                            RefNo = data.WaveNo,
                            WarehouseId = existWarehouseBrandMap.WarehouseId,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            a_misc_detail =
                            {
                                new Cyrivel.Data.Model.a_misc_detail
                                {
                                    ItemMasterId = existItemMaster.ItemMasterId,
                                    ItemUomId = itemUomId,
                                    Qty = data.Qty,
                                    Remark = data.ContainerId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    IsActive = true,
                                    PickedQty = 0
                                }
                            }
                        };
                        db.a_misc.Add(newMisc);
                    }
                    else
                    {
                        // Filters the header's loaded details in memory. A line is the same only
                        // when item and container (stored in Remark) both match and it is active.
                        var existMiscDetail = existMisc.a_misc_detail
                            .Where(s => s.IsActive && s.ItemMasterId == existItemMaster.ItemMasterId && s.Remark == data.ContainerId)
                            .FirstOrDefault();

                        if (existMiscDetail == null)
                        {
                            Cyrivel.Data.Model.a_misc_detail newMiscDetail = new Cyrivel.Data.Model.a_misc_detail
                            {
                                MiscId = existMisc.MiscId,
                                ItemMasterId = existItemMaster.ItemMasterId,
                                ItemUomId = itemUomId,
                                Qty = data.Qty,
                                Remark = data.ContainerId,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                PickedQty = 0
                            };
                            db.a_misc_detail.Add(newMiscDetail);
                        }
                        else
                        {
                            // Quantities accumulate: a line holding 5 that receives Qty 3 becomes
                            // 8, and every repeated request adds again.
                            existMiscDetail.Qty += data.Qty;
                            existMiscDetail.UpdatedBy = userId;
                            existMiscDetail.UpdatedDate = DateTime.Now;
                            // Marks the detail as Modified so the update is sent on save.
                            db.Entry(existMiscDetail).State = System.Data.Entity.EntityState.Modified;
                        }
                    }

                    // One save commits whichever of the three branches ran.
                    await db.SaveChangesAsync();

                    // Logged only after the save completes, so the log entry reflects a committed
                    // change.
                    await logger.LogAsync(compId, "CreateReverseSorting", $"Reverse Sorting WaveNumber: {data.WaveNo}, ContainerId: {data.ContainerId}, Sku: {data.Sku}, Qty: {data.Qty} info updated.");
                    resp.responseDetail.Add(new DetailedResponseFormat()
                    {
                        Identifier = identifier,
                        Success = true,
                        Message = $"Reverse Sorting WaveNumber: {data.WaveNo}, ContainerId: {data.ContainerId}, Sku: {data.Sku}, Qty: {data.Qty} info updated."
                    });
                    return resp;
                }
            }
            catch (Exception ex)
            {
                // The exception is written both through LogHelper and to Serilog with wave and
                // container. The caller gets only a generic message.
                logger.ExceptionLog(compId, "CreateReverseSorting", ex);
                Serilog.Log.ForContext("ExceptionMessage", LogHelper.GetExceptionMessage(ex))
                    .ForContext("ExceptionMessage2", ex, true)
                    .Error(ex, "Reverse Sorting WaveNumber: {RefNo1}, ContainerId: {RefNo2} hit an exception error", data.WaveNo, data.ContainerId);
                resp.responseDetail.Add(new DetailedResponseFormat()
                {
                    Identifier = identifier,
                    Success = false,
                    Message = $"Reverse Sorting WaveNumber: {data.WaveNo}, ContainerId: {data.ContainerId} hit an exception error! Please contact the administrator"
                });
                return resp;
            }
        }
        #endregion

        #region ValidateReverseSortingData
        /// <summary>
        /// Collects every problem instead of stopping at the first. An empty list means the request
        /// is valid. Qty must be at least 1.
        /// </summary>
        private static List<string> ValidateReverseSortingData(DorvanixReverseSortingJson data)
        {
            List<string> result = new List<string>();

            if (string.IsNullOrWhiteSpace(data.WaveNo))
            {
                result.Add("WaveNo is empty");
            }

            if (string.IsNullOrWhiteSpace(data.ContainerId))
            {
                result.Add("ContainerId is empty");
            }

            if (string.IsNullOrWhiteSpace(data.Sku))
            {
                result.Add("Sku is empty");
            }

            if (data.Qty <= 0)
            {
                result.Add("Qty must greater than 0");
            }

            return result;
        }
        #endregion

        #endregion
    }
}
