/*
 * Maintains warehouse bin master records through static async methods that return a response
 * object with a success flag and a message, so validation failures are reported rather than
 * thrown. Create, Update and Delete each build their own Entity Framework context and locate a bin
 * by its code together with the codes of its zone, warehouse and entity. Create and Update refuse
 * a staging role (receiving, picking or issuance) that another active bin in the same warehouse
 * already holds. The bulk path reads zones and bins with Dapper on the context's connection and
 * writes new or changed bins in one Dapper Plus merge inside a transaction scope. Read turns bins
 * with a given code into display rows, and Delete deactivates a bin when physical removal fails.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using Resources;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;
using Dapper;
using System.Linq;

namespace Cyrivel.Core.Logics
{
    /// <summary>
    /// Holds no fields: every method opens its own context or connection, so calls share no state
    /// and need no particular order.
    /// </summary>
    public class MasterDataBin
    {
        /// <summary>
        /// Checks run in a fixed order and the first failure returns at once: the four required
        /// codes, then the 100-character limits, then the duplicate lookup, the zone lookup and the
        /// staging rule. For example, a request with both Code and Zone empty reports only the Code
        /// error.
        /// </summary>
        public async static Task<JsonDefaultResponse> Create(BinFormat data,int userid)
        {
            var db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                if (string.IsNullOrEmpty(data.Code))
                {
                    response.Success = false;
                    response.Message = "Error! Code cannot be empty!";
                    return response;
                }

                if (string.IsNullOrEmpty(data.Zone))
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_zone_Code + " cannot be empty!";
                    return response;
                }
                if (string.IsNullOrEmpty(data.Warehouse))
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_warehouse_Code + " cannot be empty!";
                    return response;
                }
                if (string.IsNullOrEmpty(data.Entity))
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_entity_Code + " cannot be empty!";
                    return response;
                }

                if (data.Code.Length > 100)
                {
                    response.Success = false;
                    response.Message = "Error! Code cannot be more than 100 characters!";
                    return response;
                }

                // A null Description passes this check, and an empty Description is stored as
                // given rather than turned into null as Update does.
                if (!string.IsNullOrEmpty(data.Description) && data.Description.Length > 100)
                {
                    response.Success = false;
                    response.Message = "Error! Description cannot be more than 100 characters!";
                    return response;
                }

                // The duplicate check is scoped to the full zone, warehouse and entity path. The
                // same code may therefore exist in another zone or as an inactive bin, and only an
                // active match in the same zone blocks creation.
                var chkRecord = await db.a_bin.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true && s.a_zone.Code == data.Zone && s.a_zone.a_warehouse.Code == data.Warehouse && s.a_zone.a_warehouse.a_entity.Code == data.Entity);
                if (chkRecord == null)
                {
                    // The zone is resolved by code within the named warehouse and entity, and an
                    // inactive zone counts as not found. Its ZoneId becomes the new bin's foreign
                    // key, and its WarehouseId scopes the staging checks below.
                    var zone = await db.a_zone.FirstOrDefaultAsync(x => x.IsActive && x.Code == data.Zone && x.a_warehouse.Code == data.Warehouse && x.a_warehouse.a_entity.Code == data.Entity);
                    if (zone == null)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_zone_Code + " not found!";
                        return response;
                    }
                    else
                    {
                        // Each staging role may be held by only one active bin per warehouse. The
                        // check matches on the zone's WarehouseId, so bins in any zone of that
                        // warehouse count. A Staging value that matches none of the three roles
                        // skips all the checks.
                        if (data.Staging == StagingType.Receiving)
                        {
                            if (await db.a_bin.AnyAsync(x => x.IsReceivingStaging == true && x.IsActive == true && x.a_zone.WarehouseId == zone.WarehouseId))
                            {
                                response.Success = false;
                                response.Message = "Error! There is a receiving staging " + Localization.a_bin_Code + " in " + Localization.a_warehouse_Code + " {" + zone.a_warehouse.Code + "} !";
                                return response;
                            }
                        }
                        else if (data.Staging == StagingType.Picking)
                        {

                            if (await db.a_bin.AnyAsync(x => x.IsPickingStaging == true && x.IsActive == true && x.a_zone.WarehouseId == zone.WarehouseId))
                            {
                                response.Success = false;
                                response.Message = "Error! There is a picking staging " + Localization.a_bin_Code + " in " + Localization.a_warehouse_Code + " {" + zone.a_warehouse.Code + "} !";
                                return response;
                            }
                        }
                        else if (data.Staging == StagingType.Issuance)
                        {
                            if (await db.a_bin.AnyAsync(x => x.IsIssuanceStaging == true && x.IsActive == true && x.a_zone.WarehouseId == zone.WarehouseId))
                            {
                                response.Success = false;
                                response.Message = "Error! There is an issuance staging " + Localization.a_bin_Code + " in " + Localization.a_warehouse_Code + " {" + zone.a_warehouse.Code + "} !";
                                return response;
                            }
                        }

                        // New bins always get bin type 1 and capacity method SERIAL. At most one
                        // staging flag is true, because each flag compares against the single
                        // Staging value.
                        chkRecord = new a_bin
                        {
                            Code = data.Code,
                            Description = data.Description,
                            ZoneId = zone.ZoneId,
                            BinTypeId = 1,
                            CapacityMethod = "SERIAL",
                            IsActive = true,
                            CreatedBy = userid,
                            CreatedDate = DateTime.Now,
                            IsReceivingStaging = (data.Staging == StagingType.Receiving) ? true : false,
                            IsPickingStaging = (data.Staging == StagingType.Picking) ? true : false,
                            IsIssuanceStaging = (data.Staging == StagingType.Issuance) ? true : false,
                        };

                        db.a_bin.Add(chkRecord);
                        // A database failure during this save lands in the catch below and is
                        // returned as a failed response rather than thrown.
                        await db.SaveChangesAsync();


                        response.Success = true;
                        response.Message = Localization.a_bin_Code + " code {" + data.Code + "} created successfully!";
                        return response;
                    }
                }
                else
                {
                    // Reached when an active bin with the same code already exists in the same
                    // zone, warehouse and entity; nothing is written.
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_bin_Code + " code {" + data.Code + "} is not found!";
                    return response;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the lookups or the save becomes a failed response carrying
                // the requested bin code.
                response.Success = false;
                response.Message = Localization.a_bin_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);

                return response;
            }
        }

        /// <summary>
        /// Bulk import that turns a list of rows into one merge of new and changed bins. Apart from
        /// skipping rows with an empty Code, it runs no required-field or length checks. It ignores
        /// Warehouse, Entity and Staging and matches existing bins by code alone across all zones.
        /// Exceptions are not caught here, so they reach the caller.
        /// </summary>
        public async static Task<JsonDefaultResponse> CreateWELVELIA(List<BinFormat> data, int userid)
        {
            JsonDefaultResponse response = new JsonDefaultResponse();

            // The connection comes from an Entity Framework context and is disposed when the block
            // ends. TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction follow
            // the awaits, so the queries and the merge run under it. If anything throws before
            // Complete, disposing the scope rolls the work back.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            using (var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            using (var context = new DapperPlusContext(connection))
            {
                // Declares BinId as the identity column, which Dapper Plus fills on insert and
                // uses as the key when merging existing rows.
                context.Entity<a_bin>()
                        .Identity(bin => bin.BinId);

                var sqlZone = "SELECT * FROM a_zone WHERE Code IN @zoneCode and IsActive";
                // DEFAULT is always appended to the zone codes, so the fallback zone loads in the
                // same query as the others. Dapper expands the list parameter into the IN clause,
                // and Distinct keeps that list free of repeats.
                var existingZone = await connection.QueryAsync<a_zone>(sqlZone, new { zoneCode = data.Select(x => x.Zone).Concat(new[] { "DEFAULT" }).Distinct().ToList() });

                var sql = "SELECT * FROM a_bin WHERE Code IN @binCode and IsActive";
                // Existing bins for every code in the batch are fetched in one query and matched
                // in memory in the loop; the match uses Code only, not zone, warehouse or entity.
                var chkRecords = await connection.QueryAsync<a_bin>(sql, new { binCode = data.Select(x => x.Code).Distinct().ToList() });
                var records = new List<a_bin>();

                foreach (var record in data)
                {
                    // Rows with a null or empty Code are skipped without any error being reported.
                    if (!string.IsNullOrEmpty(record.Code))
                    {
                        var chkRecord = chkRecords.FirstOrDefault(x => x.Code == record.Code);
                        if (chkRecord == null)
                        {
                            // An empty or unknown zone code falls back to the zone coded DEFAULT,
                            // which must then exist as an active zone. For example, a row with
                            // Zone Z9, when no active Z9 exists, gets DEFAULT's ZoneId.
                            var zone = existingZone.FirstOrDefault(x => x.Code == record.Zone);

                            // Every flag on a new bin is set to false, so bulk import never
                            // assigns a staging role or rack setting.
                            chkRecord = new a_bin
                            {
                                Code = record.Code,
                                Description = record.Description,
                                ZoneId = zone == null ? existingZone.FirstOrDefault(x => x.Code == "DEFAULT").ZoneId : zone.ZoneId,
                                BinTypeId = 1,
                                CapacityMethod = "SERIAL",
                                CapacityActivated = false,
                                IsRack = false,
                                IsReceivingStaging = false,
                                IsPickingStaging = false,
                                IsIssuanceStaging = false,
                                IsActive = true,
                                CreatedBy = userid,
                                CreatedDate = DateTime.Now,
                            };
                            records.Add(chkRecord);
                        }
                        else
                        {
                            // An existing bin is rewritten only when its description differs. Its
                            // zone and other fields stay as stored, and unchanged bins are not
                            // sent to the merge. A null description and an empty one count as
                            // different.
                            if (chkRecord.Description != record.Description)
                            {
                                chkRecord.Description = record.Description;
                                chkRecord.UpdatedBy = userid;
                                chkRecord.UpdatedDate = DateTime.Now;
                                records.Add(chkRecord);
                            }
                        }
                    }
                }

                // The records list mixes new bins without a key and loaded bins with one. The
                // merge writes both kinds in one operation, and Success is set only after it
                // returns. This method sets no Message.
                context.BulkMerge(records);
                response.Success = true;

                // Complete marks the transaction to commit when the scope is disposed; without it,
                // the merge is discarded.
                scope.Complete();
            }

            return response;
        }

        /// <summary>
        /// Returns bins whose code equals the given code, optionally filtered by active state and
        /// paged by offset and limit. With a null or empty code, the try block does nothing and the
        /// response is returned as it was constructed.
        /// </summary>
        public async static Task<JsonBinListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            var db = new CyrivelDataEntities();
            JsonBinListing response = new JsonBinListing();

            try
            {
                if (!string.IsNullOrEmpty(code))
                {
                    // The whole a_bin table is loaded, and all filtering and paging then run in
                    // memory on that list.
                    var records = await db.a_bin.ToListAsync();
                    if (records.Count > 0)
                    {
                        if (!string.IsNullOrEmpty(code))
                        {
                            records = records.Where(s => s.Code == code).ToList();
                        }
                        // A null isactive means no filter on active state.
                        if (isactive.HasValue)
                        {
                            records = records.Where(s => s.IsActive == isactive.Value).ToList();
                        }

                        // Paging applies after filtering. With offset 10 and limit 5, matches 11
                        // to 15 are returned; a value of zero or less turns that step off.
                        if (offset > 0)
                        {
                            records = records.Skip(offset).ToList();
                        }
                        if (limit > 0)
                        {
                            records = records.Take(limit).ToList();
                        }

                        foreach (var record in records)
                        {
                            // Zone, warehouse, entity and user names are read through each bin's
                            // navigation properties. CreatedBy maps through a_user, UpdatedBy
                            // through a_user2 and DeactivatedBy through a_user1. Each optional
                            // name and date is read only when its value is present and is
                            // otherwise an empty string. Staging flags show Yes only when they are
                            // exactly true, and dates are formatted as day-month-year with 24-hour
                            // time.
                            BinViewFormat binView = new BinViewFormat
                            {
                                Code = record.Code,
                                Description = record.Description,
                                Zone = record.a_zone.Code,
                                Warehouse = record.a_zone.a_warehouse.Code,
                                Entity = record.a_zone.a_warehouse.a_entity.Code,
                                IsActive = record.IsActive,
                                IsReceivingStaging = record.IsReceivingStaging == true ? "Yes" : "No",
                                IsPickingStaging = record.IsPickingStaging == true ? "Yes" : "No",
                                IsIssuanceStaging = record.IsIssuanceStaging == true ? "Yes" : "No",
                                CreatedBy = record.a_user.Username,
                                CreatedDate = record.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                                UpdatedBy = record.UpdatedBy.HasValue ? record.a_user2.Username : string.Empty,
                                UpdatedDate = record.UpdatedDate.HasValue ? record.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty,
                                DeactivatedBy = record.DeactivatedBy.HasValue ? record.a_user1.Username : string.Empty,
                                DeactivatedDate = record.DeactivatedDate.HasValue ? record.DeactivatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty,
                            };
                            response.BinListing.Add(binView);
                        }

                        response.Success = true;
                        response.Message = "Record matching " + Localization.a_bin_Code + " Code {" + code + "} retrieved successfully!";
                        return response;
                    }
                    else
                    {
                        response.Success = false;
                        response.Message = "Error! No record found matching " + Localization.a_bin_Code + " code {" + code + "}!";
                        return response;
                    }
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                // Any failure while loading or projecting rows becomes a failed response; rows
                // already added to the listing stay in it.
                response.Message = "Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(ex);

                return response;
            }
            // Reached only when code is null or empty.
            return response;
        }

        /// <summary>
        /// Finds the active bin by its current Code under the given zone, warehouse and entity,
        /// then rewrites its code, description, active state and staging flags. The description
        /// length is checked first, then the required zone, warehouse and entity. Code is not
        /// checked for emptiness, and NewCode has no length check.
        /// </summary>
        public async static Task<JsonDefaultResponse> Update(BinFormat data,int userid)
        {
            var db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                if (!string.IsNullOrEmpty(data.Description) && data.Description.Length > 100)
                {
                    response.Success = false;
                    response.Message = "Error! Description cannot be more than 100 characters!";
                    return response;
                }
                if (string.IsNullOrEmpty(data.Zone))
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_zone_Code + " cannot be empty!";
                    return response;
                }
                if (string.IsNullOrEmpty(data.Warehouse))
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_warehouse_Code + " cannot be empty!";
                    return response;
                }
                if (string.IsNullOrEmpty(data.Entity))
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_entity_Code + " cannot be empty!";
                    return response;
                }

                var bin = await db.a_bin.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true && s.a_zone.Code == data.Zone && s.a_zone.a_warehouse.Code == data.Warehouse && s.a_zone.a_warehouse.a_entity.Code == data.Entity);
                // Staging conflicts here are scoped by warehouse and entity codes, whereas Create
                // scopes them by the zone's WarehouseId.
                if (bin != null)
                {
                    // When a staging conflict is found, the error message is set and the method
                    // returns without updating.
                    if (data.Staging == StagingType.Receiving)
                    {
                        // This check excludes the bin being updated, so re-saving the current
                        // staging bin with its own role is not a conflict.
                        if (await db.a_bin.AnyAsync(x => x.IsReceivingStaging == true && x.IsActive == true && x.BinId != bin.BinId && x.a_zone.a_warehouse.Code == data.Warehouse && x.a_zone.a_warehouse.a_entity.Code == data.Entity))
                        {
                            response.Success = false;
                            response.Message = "Error! There is a receiving staging " + Localization.a_bin_Code + " in " + Localization.a_warehouse_Code + " {" + bin.a_zone.a_warehouse.Code + "} !";
                            return response;
                        }                    
                    }
                    else if (data.Staging == StagingType.Picking)
                    {
                        if (await db.a_bin.AnyAsync(x => x.IsPickingStaging == true && x.IsActive == true && x.BinId != bin.BinId && x.a_zone.a_warehouse.Code == data.Warehouse && x.a_zone.a_warehouse.a_entity.Code == data.Entity))
                        {
                            response.Success = false;
                            response.Message = "Error! There is a picking staging " + Localization.a_bin_Code + " in " + Localization.a_warehouse_Code + " {" + bin.a_zone.a_warehouse.Code + "} !";
                            return response;
                        }
                    }
                    else if (data.Staging == StagingType.Issuance)
                    {
                        if (await db.a_bin.AnyAsync(x => x.IsIssuanceStaging == true && x.IsActive == true && x.BinId != bin.BinId && x.a_zone.a_warehouse.Code == data.Warehouse && x.a_zone.a_warehouse.a_entity.Code == data.Entity))
                        {
                            response.Success = false;
                            response.Message = "Error! There is an issuance staging " + Localization.a_bin_Code + " in " + Localization.a_warehouse_Code + " {" + bin.a_zone.a_warehouse.Code + "} !";
                            return response;
                        }
                    }
                    // NewCode must not match an active bin in the same zone. If NewCode equals the
                    // current code, the lookup finds the bin itself and the update is refused.
                    if (!string.IsNullOrEmpty(data.NewCode))
                    {
                        if (await db.a_bin.FirstOrDefaultAsync(s => s.Code == data.NewCode && s.IsActive == true && s.a_zone.Code == data.Zone && s.a_zone.a_warehouse.Code == data.Warehouse && s.a_zone.a_warehouse.a_entity.Code == data.Entity) != null)
                        {
                            response.Success = false;
                            response.Message = "Error! There is a bin " + Localization.a_bin_Code + " in " + Localization.a_warehouse_Code + " {" + bin.a_zone.a_warehouse.Code + "} !";
                            return response;
                        }
                    }

                    // An empty NewCode keeps the existing code. An empty Description clears the
                    // stored one to null, so callers must resend the description to keep it.
                    bin.Code = string.IsNullOrEmpty(data.NewCode) ? bin.Code : data.NewCode;
                    bin.Description = string.IsNullOrEmpty(data.Description) ? null : data.Description;
                    // IsActive is copied straight from the request, so an update can also
                    // deactivate the bin. After that, the bin no longer matches the active-only
                    // lookups in Update and Delete.
                    bin.IsActive = data.IsActive;
                    // All three flags are rewritten together: choosing one role clears the other
                    // two, and a Staging value outside the three clears all of them.
                    bin.IsReceivingStaging = (data.Staging == StagingType.Receiving) ? true : false;
                    bin.IsPickingStaging = (data.Staging == StagingType.Picking) ? true : false;
                    bin.IsIssuanceStaging = (data.Staging == StagingType.Issuance) ? true : false;                    
                    bin.UpdatedBy = userid;
                    bin.UpdatedDate = DateTime.Now;
                    // Marking the whole entity Modified makes the save write every column, not
                    // only the ones just changed.
                    db.Entry(bin).State = System.Data.Entity.EntityState.Modified;
                    await db.SaveChangesAsync();


                    response.Success = true;
                    // The message names the code from the request, which is the old code even when
                    // NewCode renamed the bin.
                    response.Message = Localization.a_bin_Code + " code {" + data.Code + "} updated successfully!";
                    return response;
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_bin_Code + " code {" + data.Code + "} is not found!";
                    return response;
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Localization.a_bin_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);

                return response;
            }
        }

        /// <summary>
        /// Looks up the active bin by code within a warehouse and entity, with zone not part of the
        /// filter. It tries a physical delete first and deactivates the bin instead when that save
        /// throws, reporting success either way.
        /// </summary>
        public async static Task<JsonDefaultResponse> Delete(string code,string warehouse,string entity,int userid)
        {
            var db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // Only active bins qualify, so a bin that is already deactivated gets the
                // not-found response.
                var chkRecord = await db.a_bin.FirstOrDefaultAsync(s => s.Code == code && s.a_zone.a_warehouse.Code == warehouse && s.a_zone.a_warehouse.a_entity.Code == entity  && s.IsActive == true);
                if (chkRecord != null)
                {
                    try
                    {
                        db.a_bin.Remove(chkRecord);
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Localization.a_bin_Code + " code {" + code + "} deleted successfully!";
                        return response;
                    }
                    catch (Exception)
                    {
                        // Any failure of the delete save leads here. The bin is kept, marked
                        // inactive, and stamped with the user and time of deactivation.
                        chkRecord.IsActive = false;
                        chkRecord.DeactivatedBy = userid;
                        chkRecord.DeactivatedDate = DateTime.Now;
                        // After the failed save, the context still tracks the entity as Deleted.
                        // Switching it to Modified makes the next save issue an update instead of
                        // retrying the delete. If this save also throws, the outer catch reports
                        // the failure.
                        db.Entry(chkRecord).State = System.Data.Entity.EntityState.Modified;
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Localization.a_bin_Code + " code {" + code + "} cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                        return response;
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_bin_Code + " code {" + code + "} is not found!";
                    return response;
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                // Reached when the lookup throws or when the deactivation save fails; nothing is
                // returned as a success in that case.
                response.Message = Localization.a_bin_Code + " code {" + code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);

                return response;
            }
        }
    }
}
