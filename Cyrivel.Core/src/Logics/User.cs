/*
 * Creates, lists and updates user records through a CyrivelDataEntities context, reporting
 * validation failures through the Success and Message fields of the returned response. Each method
 * opens its own context and turns the entity, warehouse and user group codes it receives into
 * active rows, checking them in a fixed order so that the first failed check decides the message.
 * Create inserts one new active user. Read filters an in-memory copy of every user and maps each
 * match into a view row. Update edits, deactivates or reactivates one user found by username.
 * Callers pass the acting user's id, which is written into the audit columns.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;

namespace Cyrivel.Core.Logics
{
    public static class User
    {
        /// <summary>
        /// Checks the inputs one at a time and writes only when all of them pass. Each failure sets
        /// the message and falls through to the shared return at the end, except a missing
        /// warehouse code, which returns at once.
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(UserFormat data, int userId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();

            JsonDefaultResponse response = new JsonDefaultResponse();

            // These ids stay 0 until their rows are resolved, and they are read only inside the
            // insert, which runs after all three are set.
            int warehouseId = 0, groupId = 0, entityId = 0;

            // This check comes first, so a request missing both the warehouse and the entity code
            // reports the warehouse.
            if (string.IsNullOrEmpty(data.WarehouseCode))
            {
                response.Success = false;
                response.Message = "Error! Warehouse code not found";
                return response;
            }
            if (string.IsNullOrEmpty(data.EntityCode))
            {
                response.Success = false;
                response.Message = "Error! Entity code not found";
            }
            else
            {
                // Only an active entity with this exact code is accepted; an inactive one reports
                // "not found", the same as a missing one.
                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.EntityCode && x.IsActive);
                if(entity == null)
                {
                    response.Success = false;
                    response.Message = $"Error! Entity [{data.EntityCode}] not found";
                }
                else
                {
                    // The warehouse must be active and belong to the entity just resolved, so a
                    // warehouse code that exists only under another entity is reported as not
                    // found.
                    var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.WarehouseCode && x.EntityId == entity.EntityId && x.IsActive);
                    if (warehouse == null)
                    {
                        response.Success = false;
                        response.Message = $"Error! Warehouse [{data.WarehouseCode}] not found";
                    }
                    else
                    {
                        warehouseId = warehouse.WarehouseId;
                        // Taken from the warehouse, which the query above has already tied to the
                        // resolved entity, so it equals entity.EntityId.
                        entityId = warehouse.EntityId;

                        var companyId = warehouse.a_entity.a_entity_group.CompanyId;

                        if (string.IsNullOrEmpty(data.UserGroup))
                        {
                            response.Success = false;
                            response.Message = "Error! User group not found";
                        }
                        else
                        {

                            // The group is resolved before the password and username are checked,
                            // so a request with both an unknown group and an empty password
                            // reports the group.
                            var group = await db.a_user_group.FirstOrDefaultAsync(x => x.Code == data.UserGroup && x.IsActive);
                            if (group != null)
                            {
                                groupId = group.UserGroupId;

                                if (string.IsNullOrEmpty(data.Password))
                                {
                                    response.Success = false;
                                    response.Message = "Error! Password not found";
                                }
                                else
                                {
                                    if (string.IsNullOrEmpty(data.Username))
                                    {
                                        response.Success = false;
                                        response.Message = "Error! Username not found";
                                    }
                                    else
                                    {
                                        // The duplicate check covers active users only. A username
                                        // held only by deactivated rows can be created again,
                                        // which leaves several rows with the same username.
                                        var userData = await db.a_user.FirstOrDefaultAsync(x => x.Username == data.Username && x.IsActive);

                                        if (userData == null)
                                        {
                                            // The password is stored as the output of
                                            // UtilitiesHelper.Encrypt, not as the raw input;
                                            // CreatedBy records the acting user, and the name,
                                            // email and mobile fields are left unset.
                                            a_user user = new a_user()
                                            {
                                                EntityId = entityId,
                                                Username = data.Username,
                                                Password = UtilitiesHelper.Encrypt(data.Password),
                                                WarehouseId = warehouseId,
                                                IsActive = true,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now,
                                                UserGroupId = groupId
                                            };

                                            db.a_user.Add(user);
                                            // This is the only write in Create, so every failure
                                            // path leaves the database unchanged.
                                            await db.SaveChangesAsync();

                                            response.Success = true;
                                            response.Message = $"User [{data.Username}] created successfully!";
                                        }
                                        else
                                        {
                                            response.Success = false;
                                            response.Message = "Error! Username already exist";
                                        }
                                    }
                                }
                            }
                            else
                            {
                                response.Success = false;
                                response.Message = $"Error! User group [{data.UserGroup}] not found";
                            }
                        }
                    }
                }
            }


            return response;
        }

        /// <summary>
        /// Each filter is optional, and a limit or offset of 0 (the default) turns paging off.
        /// Filters are applied in memory, in this order: entity, warehouse, username, active flag,
        /// then offset and limit.
        /// </summary>
        public static async Task<JsonUserListing> Read(string userName, string warehouseCode, string entityCode, bool? isactive, int limit = 0, int offset = 0)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();

            JsonUserListing response = new JsonUserListing();

            // Kept unfiltered so the audit ids below (CreatedBy, UpdatedBy, DeactivatedBy) can be
            // turned into usernames even when the acting user is excluded by the filters.
            var MainUserListing = await db.a_user.ToListAsync();
            var userListing = await db.a_user.ToListAsync();

            if (userListing != null)
            {
                // Filters by entity only when no warehouse code is given. A warehouse code given
                // without an entity code matches neither this branch nor the next, so it is
                // ignored and no warehouse filter is applied.
                if (string.IsNullOrEmpty(warehouseCode) && !string.IsNullOrEmpty(entityCode))
                {
                    var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == entityCode && x.IsActive);
                    if (entity == null)
                    {
                        response.Success = false;
                        response.Message = $"Error! Entity [{entityCode}] not found";
                        return response;
                    }

                    userListing = userListing.Where(x => x.EntityId == entity.EntityId).ToList();
                }

                // The warehouse is looked up inside the given entity, as in Create, and the
                // listing is narrowed to that warehouse's users.
                if (!string.IsNullOrEmpty(warehouseCode) && !string.IsNullOrEmpty(entityCode))
                {
                    //Warehouse verification
                    var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == entityCode && x.IsActive);
                    if (entity == null)
                    {
                        response.Success = false;
                        response.Message = $"Error! Entity [{entityCode}] not found";
                        return response;
                    }

                    var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == warehouseCode && x.IsActive && x.EntityId == entity.EntityId);
                    if (warehouse == null)
                    {
                        response.Success = false;
                        response.Message = $"Error! Warehouse [{warehouseCode}] not found";
                        return response;
                    }

                    userListing = userListing.Where(x => x.WarehouseId == warehouse.WarehouseId).ToList();
                }

                if (!string.IsNullOrEmpty(userName))
                {
                    // This runs on the in-memory list, so == is an exact, case-sensitive string
                    // match, not the database's collation.
                    userListing = userListing.Where(x => x.Username == userName).ToList();
                    // Only this filter turns an empty result into an error. Empty results from the
                    // other filters still succeed with an empty listing, e.g. a matching username
                    // whose only row is inactive, combined with isactive = true, returns Success
                    // with no rows.
                    if (userListing == null || userListing.Count <= 0)
                    {
                        response.Success = false;
                        response.Message = $"Error! User [{userName}] not found";
                        return response;
                    }
                }

                if (isactive != null)
                {
                    userListing = userListing.Where(s => s.IsActive.Equals((bool)isactive)).ToList();
                }


                //filter
                if (offset > 0)
                {
                    // Offset is applied before limit. With 30 filtered rows, offset 10 and limit 5
                    // return rows 11 to 15, in the order the user query returned them, since no
                    // ordering is applied.
                    userListing = userListing.Skip(offset).ToList();
                }
                if (limit > 0)
                {
                    userListing = userListing.Take(limit).ToList();
                }

                //View Format
                foreach (var user in userListing)
                {
                    // Group, entity and warehouse codes come from each user's navigation
                    // properties. CreatedBy is always looked up, while UpdatedBy and DeactivatedBy
                    // are looked up only when set and are otherwise left null.
                    UserViewFormat listing = new UserViewFormat()
                    {
                        Username = user.Username,
                        FirstName = user.FirstName,
                        LastName = user.LastName,
                        Email = user.Email,
                        MobileNo = user.MobileNo,
                        UserGroup = user.a_user_group.Code,
                        EntityCode = user.a_entity.Code,
                        WarehouseCode = user.a_warehouse.Code,
                        CreatedBy = MainUserListing.FirstOrDefault(x => x.UserId == user.CreatedBy).Username,
                        CreatedDate = user.CreatedDate,
                        UpdatedBy = user.UpdatedBy != null ? MainUserListing.FirstOrDefault(x => x.UserId == user.UpdatedBy).Username : null,
                        UpdatedDate = user.UpdatedDate,
                        DeactivatedBy = user.DeactivatedBy != null ? MainUserListing.FirstOrDefault(x => x.UserId == user.DeactivatedBy).Username : null,
                        DeactivateDate = user.DeactivatedDate
                    };
                    response.Listing.Add(listing);
                }
                // Success is reported whenever this point is reached, even if the filters and
                // paging leave the listing empty.
                response.Success = true;
                response.Message = "Successfully retrieved!";
            }
            else
            {
                response.Success = false;
                response.Message = "Error! Users not found";
                return response;
            }
            return response;
        }

        /// <summary>
        /// The updateType picks one of three actions on the user found by userName. User edits the
        /// profile fields, Deactivate switches IsActive off, and Activate switches it back on. Each
        /// action checks the current IsActive state first and returns an error if that state does
        /// not fit.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(string userName, string newfirstname, string newlastname, string newemail, string newmobileno, string newusergroup, string newwarehouse, string entityCode, UpdateType updateType, int userId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();

            JsonDefaultResponse response = new JsonDefaultResponse();

            var userListing = await db.a_user.ToListAsync();

            if (userListing != null)
            {
                if (!string.IsNullOrEmpty(userName))
                {
                    // Unlike Create, this lookup ignores IsActive, so both active and inactive
                    // users can be found. If several rows share the username, the active one is
                    // used, otherwise the most recently added one.
                    var user = await db.a_user.Where(x => x.Username == userName).OrderByDescending(x => x.IsActive).ThenByDescending(x => x.UserId).FirstOrDefaultAsync();

                    if (user != null)
                    {
                        // Profile edits need an active user; an inactive one must be reactivated
                        // through UpdateType.Activate first.
                        if (updateType == UpdateType.User)
                        {
                            if (user.IsActive)
                            {
                                // The entityCode is read only here, to find the new warehouse
                                // within that entity; when no new warehouse is given it has no
                                // effect.
                                if (!string.IsNullOrEmpty(newwarehouse))
                                {
                                    var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == entityCode && x.IsActive);
                                    if (entity == null)
                                    {
                                        response.Success = false;
                                        response.Message = $"Error! Entity [{entityCode}] not found";
                                        return response;
                                    }

                                    var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == newwarehouse && x.EntityId == entity.EntityId && x.IsActive);
                                    if (warehouse == null)
                                    {
                                        response.Success = false;
                                        response.Message = $"Error! Warehouse [{newwarehouse}] not found";
                                        return response;
                                    }

                                    user.WarehouseId = warehouse.WarehouseId;
                                    // The entity moves together with the warehouse, so the user's
                                    // EntityId stays the one its warehouse belongs to.
                                    user.EntityId = warehouse.EntityId;
                                }
                                if (!string.IsNullOrEmpty(newusergroup))
                                {
                                    var group = await db.a_user_group.FirstOrDefaultAsync(x => x.Code == newusergroup && x.IsActive);
                                    // If this fails after a new warehouse was set above, the
                                    // method returns before SaveChangesAsync, so nothing is
                                    // written.
                                    if (group == null)
                                    {
                                        response.Success = false;
                                        response.Message = $"Error! User group [{newusergroup}] not found";
                                        return response;
                                    }
                                    user.UserGroupId = group.UserGroupId;
                                }

                                // A null or empty value leaves the field as it is, so these fields
                                // can be changed through this method but never cleared.
                                if (!string.IsNullOrEmpty(newfirstname))
                                {
                                    user.FirstName = newfirstname;
                                }

                                if (!string.IsNullOrEmpty(newlastname))
                                {
                                    user.LastName = newlastname;
                                }

                                if (!string.IsNullOrEmpty(newemail))
                                {
                                    user.Email = newemail;
                                }

                                if (!string.IsNullOrEmpty(newmobileno))
                                {
                                    user.MobileNo = newmobileno;
                                }

                                user.UpdatedBy = userId;
                                user.UpdatedDate = DateTime.Now;
                                // All profile changes and the audit stamp are saved together in
                                // this single call.
                                db.Entry(user).State = EntityState.Modified;
                                await db.SaveChangesAsync();
                            }
                            else
                            {
                                response.Success = false;
                                response.Message = $"Error! User [{user.Username}] not active";
                                return response;
                            }
                        }

                        else if (updateType == UpdateType.Deactivate)
                        {
                            // Deactivation fills DeactivatedBy and DeactivatedDate instead of the
                            // Updated columns, and Read reports these as the deactivation details.
                            if (user.IsActive)
                            {
                                user.IsActive = false;
                                user.DeactivatedBy = userId;
                                user.DeactivatedDate = DateTime.Now;
                                db.Entry(user).State = EntityState.Modified;
                                await db.SaveChangesAsync();
                            }
                            else
                            {
                                response.Success = false;
                                response.Message = $"Error! User [{user.Username}] not active";
                                return response;
                            }
                        }

                        else if (updateType == UpdateType.Activate)
                        {
                            // Reactivation stamps UpdatedBy and UpdatedDate and leaves
                            // DeactivatedBy and DeactivatedDate as they were, so an active user
                            // can still show an earlier deactivation.
                            if (!user.IsActive)
                            {
                                user.IsActive = true;
                                user.UpdatedBy = userId;
                                user.UpdatedDate = DateTime.Now;
                                db.Entry(user).State = EntityState.Modified;
                                await db.SaveChangesAsync();
                            }
                            else
                            {
                                response.Success = false;
                                response.Message = $"Error! User [{user.Username}] active";
                                return response;
                            }
                        }

                        else
                        {
                            // Any UpdateType value other than the three handled above ends here
                            // without writing.
                            response.Success = false;
                            response.Message = $"Error! Update type not found";
                            return response;
                        }
                    }
                    else
                    {
                        response.Success = false;
                        response.Message = $"Error! User [{userName}] not found";
                        return response;
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Error! Username is empty!";
                    return response;
                }
                // Reached only after one of the three actions has saved, since every failure path
                // above returns early.
                response.Success = true;
                response.Message = "Successfully updated!";
            }
            else
            {
                response.Success = false;
                response.Message = "Error! Users not found";
            }

            return response;
        }
    }
}
