/*
 * Manages item group master records in the a_item_group table through static create, read, update
 * and delete methods that report their outcome in a response object instead of throwing. Each call
 * opens its own CyrivelDataEntities context, so there is no shared state and no required call
 * order. Code is the lookup key, and Create, Update and Delete look only at active rows. Read
 * pulls every row and applies its filters and paging in memory. Delete attempts a physical delete
 * and, when that save fails, deactivates the row instead.
 */
using JsonDataClass;
using JsonDataClass.Standard;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Resources;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Logics
{
    public class MasterDataItemGroup
    {
        /// <summary>
        /// Creates an active item group for the given company once it is confirmed that no active
        /// row has the same code. All failures return Success = false with a message.
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(ItemGroupFormat data, int userid, int compid)
        {
            JsonDefaultResponse response = new JsonDefaultResponse();

            CyrivelDataEntities db = new CyrivelDataEntities();
            try
            {
                // The duplicate check is against active rows of any company. Deactivated codes do
                // not block creation.
                a_item_group item_group = await db.a_item_group.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);
                if (item_group == null)
                {
                    // These checks run only when the code is not a duplicate, and they are
                    // evaluated in order: empty code, empty description, code length, description
                    // length. The first one that fails ends the call.
                    if (string.IsNullOrEmpty(data.Code))
                    {
                        response.Success = false;
                        response.Message = $@"Error! Code cannot be empty!";
                        return response;
                    }
                    // Unlike entity groups, item groups also reject an empty or null description
                    // here.
                    if (string.IsNullOrEmpty(data.Description))
                    {
                        response.Success = false;
                        response.Message = $@"Error! Description cannot be empty!";
                        return response;
                    }
                    // Both fields are capped at 100 characters. Exactly 100 passes and 101 is
                    // rejected.
                    if (data.Code.Length > 100)
                    {
                        response.Success = false;
                        response.Message = $@"Error! Code cannot be more than 100 characters!";
                        return response;
                    }
                    if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = $@"Error! Description cannot be more than 100 characters!";
                        return response;
                    }

                    //I. Add new record
                    item_group = new a_item_group();
                    // CompanyId comes from the compid parameter, not from the submitted data.
                    item_group.CompanyId = compid;
                    item_group.Code = data.Code;
                    item_group.Description = data.Description;
                    item_group.IsActive = true;
                    item_group.CreatedBy = userid;
                    // The creation time is the server's local time.
                    item_group.CreatedDate = DateTime.Now;
                    db.a_item_group.Add(item_group);
                    //II. Save all changes
                    await db.SaveChangesAsync();
                    //III. Successful response
                    response.Success = true;
                    // For code "IG01" the message reads "<label> code {IG01} created
                    // successfully!", where the label comes from the localization resource.
                    response.Message = Localization.a_item_group_Code + $@" code " + "{" + data.Code + "}" + $@" created successfully!";
                }
                else
                {
                    // An active item group with this code already exists, so no row is added.
                    response.Success = false;
                    response.Message = $@"Error! " + Localization.a_item_group_Code + $@" code " + "{" + data.Code + "}" + $@" already exist!";
                }
            }
            catch (Exception fail)
            {
                // Exceptions from the query or the save are caught and reported with their message
                // text.
                response.Success = false;
                response.Message = Localization.a_item_group_Code + $@" code " + "{" + data.Code + "}" + $@" hit an exception error - " + LogHelper.GetExceptionMessage(fail);
            }

            return response;
        }

        /// <summary>
        /// Returns item groups, optionally filtered by exact code and by active flag, then paged.
        /// An offset or limit of zero or less leaves that step out.
        /// </summary>
        public static async Task<JsonItemGroupsListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            JsonItemGroupsListing response = new JsonItemGroupsListing();

            CyrivelDataEntities db = new CyrivelDataEntities();
            try
            {
                // Filtering happens after the entire table has been loaded into memory.
                List<a_item_group> item_group = await db.a_item_group.ToListAsync();
                // Only an empty table produces Success = false. Filters that match nothing still
                // give Success = true with an empty list.
                if (item_group.Count > 0)
                {
                    if (!string.IsNullOrEmpty(code))
                    {
                        item_group = item_group.Where(s => s.Code == code).ToList();
                    }

                    if (isactive != null)
                    {
                        item_group = item_group.Where(s => s.IsActive == isactive).ToList();
                    }

                    // Offset is applied before limit. From 7 matching rows, offset 5 and limit 10
                    // leave the last two rows.
                    if (offset > 0)
                    {
                        item_group = item_group.Skip(offset).ToList();
                    }

                    if (limit > 0)
                    {
                        item_group = item_group.Take(limit).ToList();
                    }

                    foreach (a_item_group rows in item_group)
                    {
                        // Company code and usernames come from related rows: a_user for the
                        // creator, a_user2 for the updater and a_user1 for the deactivator. The
                        // optional ones are read only when their id is present, and empty strings
                        // are used otherwise. Dates are formatted dd-MM-yyyy HH:mm:ss.
                        ItemGroupsViewFormat temp = new ItemGroupsViewFormat() { Code = rows.Code, Description = rows.Description, Company = rows.a_company.Code, IsActive = rows.IsActive, CreatedBy = rows.a_user.Username, CreatedDate = rows.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"), UpdatedBy = rows.UpdatedBy != null ? rows.a_user2.Username : string.Empty, UpdatedDate = rows.UpdatedDate != null ? rows.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty, DeactivatedBy = rows.DeactivatedBy != null ? rows.a_user1.Username : string.Empty, DeactivatedDate = rows.DeactivatedDate != null ? rows.DeactivatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty };
                        response.ItemGroupListing.Add(temp);
                    }

                    response.Success = true;
                    // With no code filter, the message shows empty braces "{}".
                    response.Message = $@"Record matching " + Localization.a_item_group_Code + " Code " + "{" + code + "}" + $@" retrieved successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = $@"Error! No record found matching " + Localization.a_item_group_Code + " code " + "{" + code + "}!";
                }
            }
            catch (Exception fail)
            {
                response.Success = false;
                response.Message = $@"Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(fail);
            }

            return response;
        }

        /// <summary>
        /// Updates only the description of an active item group found by code. The code is the key
        /// and is never changed.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(ItemGroupFormat data, int userid)
        {
            JsonDefaultResponse response = new JsonDefaultResponse();
            CyrivelDataEntities db = new CyrivelDataEntities();

            try
            {
                // A deactivated group is not found here, so it cannot be edited through this
                // method.
                var item_group = await db.a_item_group.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);
                if (item_group != null)
                {
                    // Only the 100-character limit is checked here. The empty-description rule
                    // from Create is not repeated.
                    if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = $@"Error! Description cannot be more than 100 characters!";
                        return response;
                    }

                    // The row stays active, and UpdatedBy and UpdatedDate are stamped with the
                    // caller and local time.
                    item_group.Description = data.Description;
                    item_group.IsActive = true;
                    item_group.UpdatedBy = userid;
                    item_group.UpdatedDate = DateTime.Now;
                    // Setting the tracked entry to Modified marks every column for the update
                    // statement.
                    db.Entry(item_group).State = EntityState.Modified;

                    await db.SaveChangesAsync();

                    response.Success = true;
                    // Success message format matches Create, ending with "updated successfully!".
                    response.Message = Localization.a_item_group_Code + $@" code " + "{" + data.Code + "}" + $@" updated successfully!";

                }
                else
                {
                    response.Success = false;
                    response.Message = $@"Error! " + Localization.a_item_group_Code + $@" code " + "{" + data.Code + "}" + $@" is not found!";
                }
            }
            catch (Exception fail)
            {
                response.Success = false;
                response.Message = Localization.a_item_group_Code + $@" code " + "{" + data.Code + "}" + $@" hit an exception error - " + LogHelper.GetExceptionMessage(fail);
            }

            return response;
        }

        /// <summary>
        /// Deletes the active item group with the given code, or deactivates it when the delete
        /// cannot be saved. Either path returns Success = true.
        /// </summary>
        public static async Task<JsonDefaultResponse> Delete(string code, int userid)
        {
            JsonDefaultResponse response = new JsonDefaultResponse();
            CyrivelDataEntities _db = new CyrivelDataEntities();

            try
            {
                var item_group = await _db.a_item_group.FirstOrDefaultAsync(s => s.Code == code && s.IsActive == true);

                if (item_group != null)
                {
                    try
                    {
                        // Remove is saved right away, so a database rejection such as a reference
                        // from other rows throws into the inner catch.
                        _db.a_item_group.Remove(item_group);
                        await _db.SaveChangesAsync();
                        response.Success = true;
                        response.Message = Localization.a_item_group_Code + $@" code " + "{" + code + "}" + $@" deleted successfully!";
                    }
                    catch (Exception)
                    {
                        // Fallback: the row is flagged inactive and stamped with the deactivating
                        // user and time.
                        item_group.IsActive = false;
                        item_group.DeactivatedBy = userid;
                        item_group.DeactivatedDate = DateTime.Now;
                        // The entity is still tracked as Deleted from the failed attempt. Changing
                        // its state to Modified makes the next save an update rather than another
                        // delete.
                        _db.Entry(item_group).State = EntityState.Modified;
                        // A failure of this second save goes to the outer catch and is reported as
                        // an exception.
                        await _db.SaveChangesAsync();
                        response.Success = true;
                        response.Message = Localization.a_item_group_Code + $@" code " + "{" + code + "}" + $@" cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                    }
                }
                else
                {
                    // No active row matches, which includes codes that are already deactivated.
                    response.Success = false;
                    response.Message = $@"Error! " + Localization.a_item_group_Code + $@" code " + "{" + code + "}" + $@" is not found!";
                }
            }
            catch (Exception fail)
            {
                // Errors in the lookup or in the fallback save are reported here with the
                // exception text.
                response.Success = false;
                response.Message = Localization.a_item_group_Code + $@" code " + "{" + code + "}" + $@" hit an exception error - " + LogHelper.GetExceptionMessage(fail);
            }

            return response;
        }
    }
}
