/*
 * Manages zone master records through static async Create, Read, Update and Delete operations;
 * each zone belongs to a warehouse and each warehouse to an entity. Each call opens its own
 * CyrivelDataEntities context and shares no state with the others. Create and Update find the
 * warehouse by its Code together with its entity's Code, and Create stores that warehouse's
 * WarehouseId on the new zone. Delete identifies a zone by the zone, warehouse and entity codes
 * together. Failures in validation, lookup or saving come back as a response with Success false
 * and a message, and Delete deactivates a zone when its hard delete cannot be saved.
 */
using JsonDataClass;
using JsonDataClass.Standard;
using Cyrivel.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data.Entity;
using System.Data.Entity.Validation;

namespace Cyrivel.Core.Logics
{
    public class MasterDataZone
    {
        /// <summary>
        /// Create Zone, required ZoneFormat
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(ZoneFormat data, int userid)
        {
            Cyrivel.Data.Model.CyrivelDataEntities db = new Cyrivel.Data.Model.CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // The duplicate check matches Code and warehouse Code but not the entity. An
                // active zone with this Code under a same-coded warehouse of another entity
                // therefore still blocks creation, while inactive zones never do.
                var zone = await db.a_zone.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive && s.a_warehouse.Code == data.Warehouse);
                if (zone == null)
                {
                    #region validation
                    // These checks run only when no duplicate exists, and the first failing one is
                    // returned: empty Code, empty Entity, empty Warehouse, Code over 100
                    // characters, then Description over 100. Description may be empty, but a null
                    // Description makes Length throw and ends in the catch block.
                    if (string.IsNullOrEmpty(data.Code))
                    {
                        response.Success = false;
                        response.Message = "Error! Code cannot be empty!";
                        return response;
                    }
                    else if (string.IsNullOrEmpty(data.Entity))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_entity_Code + " cannot be empty!";
                        return response;
                    }
                    else if (string.IsNullOrEmpty(data.Warehouse))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_warehouse_Code + " cannot be empty!";
                        return response;
                    }
                    else if (data.Code.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Code cannot be more than 100 characters!";
                        return response;
                    }
                    else if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                        return response;
                    }
                    #endregion

                    // The warehouse must be active and belong to the named entity. A warehouse
                    // Code that exists only under another entity, or only as inactive, gives
                    // warehouse not found.
                    var Warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.IsActive && x.Code == data.Warehouse && x.a_entity.Code == data.Entity);
                    if (Warehouse == null)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_warehouse_Code + " not found!";
                        return response;
                    }

                    // Only WarehouseId links the zone to its place. The entity is reached through
                    // the warehouse, and no company is stored on the zone.
                    zone = new Cyrivel.Data.Model.a_zone();
                    zone.Code = data.Code;
                    zone.Description = data.Description;
                    zone.WarehouseId = Warehouse.WarehouseId;
                    zone.IsActive = true;
                    zone.CreatedBy = userid;
                    zone.CreatedDate = DateTime.Now;
                    db.a_zone.Add(zone);

                    // The zone is written only here; a failure is reported through the catch below
                    // with the requested Code.
                    await db.SaveChangesAsync();
                    response.Success = true;
                    response.Message = Resources.Localization.a_zone_Code + " code {" + data.Code + "} created successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_zone_Code + " code {" + data.Code + "} already exist!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_zone_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Read Zone, required code (optional - string.Empty), isactive (optional - null)
        /// </summary>
        public static async Task<JsonZoneListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            Cyrivel.Data.Model.CyrivelDataEntities db = new Cyrivel.Data.Model.CyrivelDataEntities();
            JsonZoneListing response = new JsonZoneListing();
            try
            {
                // Only code narrows the database query, so a Code used in several warehouses
                // returns one entry per warehouse. The isactive, offset and limit filters are
                // applied in memory to the loaded list.
                var Zones = await db.a_zone.Where(s => string.IsNullOrEmpty(code) || s.Code == code).ToListAsync();
                // Rows later removed by isactive, offset or limit still leave Success true with an
                // empty ZoneListing. The error branch means that no zone has this Code at all.
                if (Zones.Count > 0)
                {
                    if (!string.IsNullOrEmpty(code))
                    {
                        Zones = Zones.Where(s => s.Code == code).ToList();
                    }
                    if (isactive != null)
                    {
                        Zones = Zones.Where(s => s.IsActive == isactive).ToList();
                    }
                    // Zero or negative offset and limit are ignored. With 8 loaded zones, offset 5
                    // and limit 10 return the last 3.
                    if (offset > 0)
                    {
                        Zones = Zones.Skip(offset).ToList();
                    }
                    if (limit > 0)
                    {
                        Zones = Zones.Take(limit).ToList();
                    }
                    foreach (Cyrivel.Data.Model.a_zone Zone in Zones)
                    {
                        // Warehouse and Entity come from the zone's a_warehouse and from that
                        // warehouse's a_entity. A null related record here, or in a_user, would
                        // throw and fail the whole call through the catch.
                        ZoneViewFormat ZoneFormat = new ZoneViewFormat() { Code = Zone.Code, Description = Zone.Description, Warehouse = Zone.a_warehouse.Code, Entity = Zone.a_warehouse.a_entity.Code, IsActive = Zone.IsActive, CreatedBy = Zone.a_user.Username };
                        ZoneViewFormat ZoneViewFormat = ZoneFormat;
                        DateTime createdDate = Zone.CreatedDate;
                        ZoneViewFormat.CreatedDate = createdDate.ToString("dd-MM-yyyy HH:mm:ss");
                        int? nullable = Zone.UpdatedBy;
                        // UpdatedBy shows a_user2's Username only when the zone has an UpdatedBy
                        // id; otherwise it is an empty string.
                        ZoneFormat.UpdatedBy = nullable.HasValue ? Zone.a_user2.Username : string.Empty;
                        DateTime? updatedDate = Zone.UpdatedDate;
                        ZoneViewFormat ZoneViewFormat2 = ZoneFormat;
                        string text;
                        // Unset dates become empty strings, and set dates use dd-MM-yyyy HH:mm:ss.
                        if (!updatedDate.HasValue)
                        {
                            text = string.Empty;
                        }
                        else
                        {
                            updatedDate = Zone.UpdatedDate;
                            createdDate = updatedDate.Value;
                            text = createdDate.ToString("dd-MM-yyyy HH:mm:ss");
                        }
                        ZoneViewFormat2.UpdatedDate = text;
                        nullable = Zone.DeactivatedBy;
                        // DeactivatedBy and DeactivatedDate are filled only for zones that Delete
                        // deactivated instead of removing.
                        ZoneFormat.DeactivatedBy = nullable.HasValue ? Zone.a_user1.Username : string.Empty;
                        updatedDate = Zone.DeactivatedDate;
                        ZoneViewFormat ZoneViewFormat3 = ZoneFormat;
                        string text2;
                        if (!updatedDate.HasValue)
                        {
                            text2 = string.Empty;
                        }
                        else
                        {
                            updatedDate = Zone.DeactivatedDate;
                            createdDate = updatedDate.Value;
                            text2 = createdDate.ToString("dd-MM-yyyy HH:mm:ss");
                        }
                        ZoneViewFormat3.DeactivatedDate = text2;
                        ZoneViewFormat item = ZoneFormat;
                        response.ZoneListing.Add(item);
                    }
                    response.Success = true;
                    // An empty code makes this message read Code {}.
                    response.Message = "Record matching " + Resources.Localization.a_zone_Code + " Code {" + code + "} retrieved successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! No record found matching " + Resources.Localization.a_zone_Code + " code {" + code + "}!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = "Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Update Zone, required ZoneFormat
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(ZoneFormat data, int userid)
        {
            Cyrivel.Data.Model.CyrivelDataEntities db = new Cyrivel.Data.Model.CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // Unlike Create, these checks run before any lookup, and Code itself is not
                // checked: an empty Code simply matches no zone and reports not found. A null
                // Description makes Length throw, and the catch turns that into an exception
                // message.
                if (data.Description.Length > 100)
                {
                    response.Success = false;
                    response.Message = "Error! Description cannot be more than 100 characters!";
                    return response;
                }
                else if (string.IsNullOrEmpty(data.Entity))
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_entity_Code + " cannot be empty!";
                    return response;
                }
                else if (string.IsNullOrEmpty(data.Warehouse))
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_warehouse_Code + " cannot be empty!";
                    return response;
                }

                // Warehouse and Entity choose which zone to update, not where to move it, so the
                // zone keeps its WarehouseId.
                var Warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.IsActive && x.Code == data.Warehouse && x.a_entity.Code == data.Entity);
                if (Warehouse == null)
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_warehouse_Code + " not found!";
                    return response;
                }

                // The zone must be active and sit in the resolved warehouse. The same Code in
                // another warehouse is left untouched.
                var zone = await db.a_zone.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive && s.WarehouseId == Warehouse.WarehouseId);
                if (zone != null)
                {
                    // Only Description and the update stamps change. IsActive stays true, as the
                    // lookup already required.
                    zone.Description = data.Description;
                    zone.IsActive = true;
                    zone.UpdatedBy = userid;
                    zone.UpdatedDate = DateTime.Now;

                    //prepare for DB state change
                    db.Entry(zone).State = System.Data.Entity.EntityState.Modified;

                    // With the entry marked Modified, SaveChangesAsync writes all columns of the
                    // zone row.
                    await db.SaveChangesAsync();
                    response.Success = true;
                    response.Message = Resources.Localization.a_zone_Code + " code {" + data.Code + "} updated successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_zone_Code + " code {" + data.Code + "} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_zone_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Delete Zone, required code {string.empty}
        /// </summary>
        public static async Task<JsonDefaultResponse> Delete(string code, string warehouse, string entity, int userid)
        {
            Cyrivel.Data.Model.CyrivelDataEntities db = new Cyrivel.Data.Model.CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // All three codes must match, because the same zone Code can exist in several
                // warehouses, and the zone must be active. An inactive zone reports not found, so
                // a second Delete does not deactivate it again.
                var zone = await db.a_zone.FirstOrDefaultAsync(s => s.Code == code 
                && s.a_warehouse.Code == warehouse 
                && s.a_warehouse.a_entity.Code == entity 
                && s.IsActive);
                if (zone != null)
                {
                    try
                    {
                        // Any exception from the hard delete, whatever its cause, leads to
                        // deactivation instead.
                        db.a_zone.Remove(zone);
                        await db.SaveChangesAsync();
                        response.Success = true;
                        response.Message = Resources.Localization.a_zone_Code + " code {" + code + "} deleted successfully!";
                    }
                    catch (Exception)
                    {
                        // The zone is still tracked as Deleted after the failed save. These stamps
                        // plus the Modified state make the next save an update rather than another
                        // delete attempt.
                        zone.IsActive = false;
                        zone.DeactivatedBy = userid;
                        zone.DeactivatedDate = DateTime.Now;
                        //prepare for DB state change
                        db.Entry(zone).State = System.Data.Entity.EntityState.Modified;
                        // If this save also throws, the outer catch reports Success false.
                        await db.SaveChangesAsync();
                        // Both outcomes report Success true, and only the message tells removal
                        // apart from deactivation.
                        response.Success = true;
                        response.Message = Resources.Localization.a_zone_Code + " code {" + code + "} cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_zone_Code + " code {" + code + "} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_zone_Code + " code {" + code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }
    }
}
