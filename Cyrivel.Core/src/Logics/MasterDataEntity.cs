/*
 * Provides create, read, update and delete for entity records, each tied to an entity group that
 * is looked up by its group Code. Each static async method opens its own CyrivelDataEntities
 * context and returns a response object with Success and Message instead of throwing. Create and
 * Update accept a group only if an active a_entity_group row has the given code, and they store
 * that group's EntityGroupId. Delete tries to remove the row and falls back to deactivating it
 * with DeactivatedBy and DeactivatedDate when the save fails.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Logics
{
    // LIBRARY
    public class MasterDataEntity
    {
        #region CREATE
        /// <summary>
        /// Adds an active entity under the active entity group whose Code equals data.EntityGroup,
        /// with userid and the current local time as the creator. The duplicate check compares Code
        /// among active entities only, so a code that survives only on inactive rows can be reused.
        /// No company is set on the new row.
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(EntityFormat data, int userid)
        {
            // db transaction uses
            CyrivelDataEntities db = new CyrivelDataEntities();
            // store result
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // get entity
                a_entity entity = await db.a_entity.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive);

                // check if entity code already exist
                if (entity == null)
                {
                    // check if code is empty
                    if (String.IsNullOrEmpty(data.Code))
                    {
                        // Each rejected check returns before an entity is built, so nothing is
                        // added to the context.
                        response.Success = false;
                        response.Message = "Error! Code cannot be empty!";
                        return response;
                    }

                    // check if entitygroup is empty
                    if (String.IsNullOrEmpty(data.EntityGroup))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_entity_group_Code + " cannot be empty!";
                        return response;
                    }

                    // check length of code
                    if (data.Code.Length > 100)
                    {
                        // Code may be up to 100 characters, which is twice the disposal reason
                        // limit. A code of 100 characters passes and one of 101 is rejected.
                        response.Success = false;
                        response.Message = "Error! Code cannot be more than 100 characters!";
                        return response;
                    }

                    // check length of description
                    if (data.Description.Length > 100)
                    {
                        // Description has no empty check, so an empty string is stored as is. A
                        // null Description throws at this Length call and is returned by the outer
                        // catch as an exception response.
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                        return response;
                    }

                    // check if entity group exists
                    if (!await db.a_entity_group.AnyAsync(x => x.Code == data.EntityGroup && x.IsActive))
                    {
                        // Only active groups count, so a group that exists but is inactive is
                        // reported as not found.
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_entity_group_Code + " not found!";
                        return response;
                    }

                    // get entitygroup
                    a_entity_group entitygroup = await db.a_entity_group.FirstOrDefaultAsync(x => x.Code == data.EntityGroup && x.IsActive);

                    // create new record
                    entity = new a_entity();
                    entity.Code = data.Code;
                    entity.Description = data.Description;
                    // entitygroup is not null here because the AnyAsync check above used the same
                    // predicate. The two calls are still separate database queries.
                    entity.EntityGroupId = entitygroup.EntityGroupId;
                    entity.IsActive = true;

                    // audit trail
                    entity.CreatedBy = userid;
                    entity.CreatedDate = DateTime.Now;
                    
                    // save to database
                    db.a_entity.Add(entity);
                    // The insert runs at SaveChangesAsync. If it fails, the catch below returns
                    // the exception text.
                    await db.SaveChangesAsync();
                    
                    // return result
                    response.Success = true;
                    response.Message = Resources.Localization.a_entity_Code + " code {" + data.Code + "} created successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_entity_Code + " code {" + data.Code + "} already exist!";
                    return response;
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                // Every exception becomes a Success=false response that names the code, so callers
                // must check Success.
                response.Message = Resources.Localization.a_entity_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
                return response;
            }
            return response;
        }
        #endregion

        #region READ
        /// <summary>
        /// Lists entities, filtered by exact Code and active flag, then paged by offset and limit.
        /// A null isactive keeps both active and inactive rows, and an offset or limit of zero or
        /// less turns that step off.
        /// </summary>
        public static async Task<JsonEntityListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            // db transaction uses
            CyrivelDataEntities db = new CyrivelDataEntities();
            // store result
            JsonEntityListing response = new JsonEntityListing();

            try
            {
                // get entity
                List<a_entity> entity = await db.a_entity.ToListAsync();

                // check if records found
                if (entity.Count > 0)
                {
                    // normal query based on filtering
                    if (!string.IsNullOrEmpty(code)) entity = entity.Where(s => s.Code == code).ToList();
                    // The row count was checked before these filters, so filters that match
                    // nothing still give Success=true with an empty listing.
                    if (isactive != null) entity = entity.Where(s => s.IsActive == (bool)isactive).ToList();

                    // offset & limit
                    if (offset > 0) entity = entity.Skip(offset).ToList();
                    // Skip runs before Take. With seven rows, offset 5 and limit 5 return only the
                    // sixth and seventh rows.
                    if (limit > 0) entity = entity.Take(limit).ToList();

                    foreach (a_entity e in entity)
                    {
                        // The group code is read through a_entity_group. User names come from
                        // a_user1 for the creator, a_user3 for the updater and a_user2 for the
                        // deactivator. These navigation names differ from the ones the disposal
                        // reason listing uses, so the mapping cannot be copied between the two.
                        // Unset update and deactivation fields become empty strings.
                        var data = new EntityViewFormat()
                        {
                            Code = e.Code,
                            Description = e.Description,
                            EntityGroup = e.a_entity_group.Code,
                            IsActive = e.IsActive,
                            CreatedBy = e.a_user1.Username,
                            CreatedDate = e.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"), 
                            UpdatedBy = e.UpdatedBy != null ? e.a_user3.Username : String.Empty,
                            UpdatedDate = e.UpdatedDate != null ? e.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : String.Empty,
                            DeactivatedBy = e.DeactivatedBy != null ? e.a_user2.Username : String.Empty,
                            DeactivatedDate = e.DeactivatedDate != null ? e.DeactivatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : String.Empty
                        };
                        response.EntityListing.Add(data);
                    }

                    // return result
                    response.Success = true;
                    // The message repeats code as passed, so with no code filter the braces are
                    // empty.
                    response.Message = "Record matching " + Resources.Localization.a_entity_Code + " Code {" + code + "} retrieved successfully!";
                    return response;
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! No record found matching " + Resources.Localization.a_entity_Code + " code {" + code + "}!";
                    return response;
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = "Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(e);
                return response;
            }
        }
        #endregion

        #region UPDATE
        /// <summary>
        /// Changes the Description and entity group of an active entity found by Code, and stamps
        /// the updater and time. Code is only the lookup key and never changes. Inactive entities
        /// are reported as not found.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(EntityFormat data, int userid)
        {
            // db transaction uses
            CyrivelDataEntities db = new CyrivelDataEntities();
            // store result
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // get entity
                a_entity entity = await db.a_entity.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive);

                // check if entity code already exist
                if (entity != null) // allow update
                {
                    // check length of description
                    if (data.Description.Length > 100)
                    {
                        // Description is checked before the group, so a null Description throws
                        // here before any group validation runs, and the outer catch returns that
                        // exception.
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                        return response;
                    }

                    // check if entitygroup is empty
                    if (String.IsNullOrEmpty(data.EntityGroup))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_entity_group_Code + " cannot be empty!";
                        return response;
                    }

                    // check if entity group not found
                    if (!await db.a_entity_group.AnyAsync(x => x.Code == data.EntityGroup && x.IsActive))
                    {
                        // A group code that matches only an inactive group is rejected, and the
                        // entity stays unchanged.
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_entity_group_Code + " not found!";
                        return response;
                    }

                    // get entitygroup
                    a_entity_group entitygroup = await db.a_entity_group.FirstOrDefaultAsync(x => x.Code == data.EntityGroup && x.IsActive);

                    // update record
                    entity.Description = data.Description;
                    // Reassigning EntityGroupId moves the entity to the named group; naming its
                    // current group leaves the value the same.
                    entity.EntityGroupId = entitygroup.EntityGroupId;

                    // active
                    entity.IsActive = true;

                    // audit trail
                    entity.UpdatedBy = userid;
                    entity.UpdatedDate = DateTime.Now;

                    // save to database
                    db.Entry(entity).State = EntityState.Modified;
                    // Because the entry is marked Modified, every column is written back, not only
                    // the changed ones.
                    await db.SaveChangesAsync();

                    // return result
                    response.Success = true;
                    response.Message = Resources.Localization.a_entity_Code + " code {" + data.Code + "} updated successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_entity_Code + " code {" + data.Code + "} is not found!";
                    return response;
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_entity_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
                return response;
            }
            return response;
        }
        #endregion

        #region DELETE
        /// <summary>
        /// Removes the active entity with the given Code, or deactivates it when the removal cannot
        /// be saved. Both paths return Success=true and differ only in the message.
        /// </summary>
        public static async Task<JsonDefaultResponse> Delete(string code, int userid)
        {
            // db transaction uses
            CyrivelDataEntities db = new CyrivelDataEntities();
            // store result
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // get entity
                a_entity entity = await db.a_entity.FirstOrDefaultAsync(s => s.Code == code && s.IsActive);
                                
                // check if code found
                if (entity != null)
                {
                    // delete from database
                    try
                    {
                        // The removal is only tracked until SaveChangesAsync sends the delete,
                        // which is where a database rejection is raised.
                        db.a_entity.Remove(entity);
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Resources.Localization.a_entity_Code + " code {" + code + "} deleted successfully!";
                        return response;
                    }
                    catch (Exception)
                    {
                        // delete failed due to fk constraint, soft delete instead
                        entity.IsActive = false;

                        // deactivation info
                        entity.DeactivatedBy = userid;
                        // Any exception from the removal leads here, not only a foreign key
                        // failure. The entity is kept and marked inactive with the deactivating
                        // user and local time.
                        entity.DeactivatedDate = DateTime.Now;

                        // Switching the state from the Deleted state left by Remove to Modified
                        // stops the next save from repeating the delete.
                        db.Entry(entity).State = EntityState.Modified;
                        // A failure in this second save is reported by the outer catch as an
                        // exception response.
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Resources.Localization.a_entity_Code + " code {" + code + "} cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                        return response;
                    }
                }
                else
                {
                    // Already deactivated entities are reported as not found, because the lookup
                    // requires IsActive.
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_entity_Code + " code {" + code + "} is not found!";
                    return response;
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_entity_Code + " code {" + code + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
                return response;
            }
        }
        #endregion
    }
}
