/*
 * Provides create, read, update and delete operations for entity group master records in the
 * a_entity_group table, each returning a response object with a Success flag and a message instead
 * of throwing. Every method opens its own CyrivelDataEntities context, so the methods share no
 * state and can be called in any order. Records are identified by Code, and Create, Update and
 * Delete consider only active rows. Read loads the whole table and filters in memory. Delete tries
 * a hard delete first and falls back to deactivating the row when saving the delete fails.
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
    public class MasterDataEntityGroup
    {
        /// <summary>
        /// Adds an active entity group under the caller's company after checking that no active row
        /// already uses the code. Validation failures, duplicates and exceptions all come back as
        /// Success = false with a message.
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(EntityGroupsFormat data, int userid, int compid)
        {
            JsonDefaultResponse response = new JsonDefaultResponse();
            CyrivelDataEntities db = new CyrivelDataEntities();

            try
            {
                // The duplicate check matches Code among active rows only and ignores CompanyId,
                // so a deactivated group's code can be reused by a new record.
                a_entity_group cekentitygroup= await db.a_entity_group.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);
                if (cekentitygroup == null)
                {
                    // The validations run only after the lookup finds no active duplicate, so a
                    // duplicate code is reported as "already exist" even if it would also fail
                    // these checks. The first failing check returns at once.
                    if (string.IsNullOrEmpty(data.Code))
                    {
                        response.Success = false;
                        response.Message = $@"Error! Code cannot be empty!";
                        return response;
                    }
                    if (data.Code.Length > 100)
                    {
                        response.Success = false;
                        response.Message = $@"Error! Code cannot be more than 100 characters!";
                        return response;
                    }
                    // Same 100-character limit as Code: a 100-character description passes and 101
                    // fails.
                    if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = $@"Error! Description cannot be more than 100 characters!";
                        return response;
                    }

                    //I. Add new record
                    cekentitygroup = new a_entity_group();
                    // The company comes from the compid argument, not from the submitted data.
                    cekentitygroup.CompanyId = compid;
                    cekentitygroup.Code = data.Code;
                    cekentitygroup.Description = data.Description;
                    cekentitygroup.IsActive = true;
                    cekentitygroup.CreatedBy = userid;
                    // Timestamps use the server's local time.
                    cekentitygroup.CreatedDate = DateTime.Now;
                    db.a_entity_group.Add(cekentitygroup);
                    //II. Save all changes
                    await db.SaveChangesAsync();
                    //III. Successful response
                    response.Success = true;
                    // For code "EG01" the message ends "code {EG01} created successfully!", with
                    // the localized label in front.
                    response.Message = Localization.a_entity_group_Code + $@" code " + "{" + data.Code + "}" + $@" created successfully!";
                }
                else
                {
                    // An active row with this code already exists, so nothing is written.
                    response.Success = false;
                    response.Message = $@"Error! " + Localization.a_entity_group_Code + $@" code " + "{" + data.Code + "}" + $@" already exist!";
                }
            }
            catch (Exception fail)
            {
                // Any failure in the lookup or the save lands here, and the exception text from
                // LogHelper is appended to the message.
                response.Success = false;
                response.Message = Localization.a_entity_group_Code + $@" code " + "{" + data.Code + "}" + $@" hit an exception error - " + LogHelper.GetExceptionMessage(fail);
            }

            return response;
        }

        /// <summary>
        /// Lists entity groups, optionally filtered by exact code and active flag, then paged by
        /// offset and limit. A zero or negative offset or limit turns that step off.
        /// </summary>
        public static async Task<JsonEntityGroupListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            JsonEntityGroupListing response = new JsonEntityGroupListing();
            CyrivelDataEntities db = new CyrivelDataEntities();

            try
            {
                // Every row is fetched first. The code, active and paging filters below then run
                // in memory on that list.
                List<a_entity_group> cekentitygroup = await db.a_entity_group.ToListAsync();
                // Only a completely empty table gives Success = false. If the filters remove every
                // row, the result is still Success = true with an empty listing.
                if (cekentitygroup.Count > 0)
                {
                    if (!string.IsNullOrEmpty(code))
                    {
                        cekentitygroup = cekentitygroup.Where(s => s.Code == code).ToList();
                    }

                    if (isactive != null)
                    {
                        cekentitygroup = cekentitygroup.Where(s => s.IsActive == isactive).ToList();
                    }

                    // Skip is applied before Take. With 10 filtered rows, offset 3 and limit 4
                    // return the fourth to seventh rows.
                    if (offset > 0)
                    {
                        cekentitygroup = cekentitygroup.Skip(offset).ToList();
                    }

                    if (limit > 0)
                    {
                        cekentitygroup = cekentitygroup.Take(limit).ToList();
                    }

                    foreach (a_entity_group rows in cekentitygroup)
                    {
                        // Creator, company and the optional updater and deactivator come from
                        // related rows: a_user2 supplies UpdatedBy and a_user1 supplies
                        // DeactivatedBy. Each is read only when its id is set, and empty strings
                        // are used otherwise. Dates are formatted day-month-year with 24-hour
                        // time.
                        EntityGroupsViewFormat temp = new EntityGroupsViewFormat() { Code = rows.Code, Description = rows.Description, Company = rows.a_company.Code, IsActive = rows.IsActive, CreatedBy = rows.a_user.Username, CreatedDate = rows.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"), UpdatedBy = rows.UpdatedBy != null ? rows.a_user2.Username : string.Empty, UpdatedDate = rows.UpdatedDate != null ? rows.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty, DeactivatedBy = rows.DeactivatedBy != null ? rows.a_user1.Username : string.Empty, DeactivatedDate = rows.DeactivatedDate != null ? rows.DeactivatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty };
                        response.EntityGroupsListing.Add(temp);
                    }

                    response.Success = true;
                    // When no code filter is given, the braces in the message are empty, for
                    // example "{}".
                    response.Message = $@"Record matching Country Code " + "{" + code + "}" + $@" retrieved successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = $@"Error! No record found matching Country code " + "{" + code + "}!";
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
        /// Changes only the description of the active entity group with the given code. The code
        /// itself cannot be changed here.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(EntityGroupsFormat data, int userid)
        {
            JsonDefaultResponse response = new JsonDefaultResponse();
            CyrivelDataEntities db = new CyrivelDataEntities();

            try
            {
                // Inactive rows are not matched, so updating a deactivated group returns "is not
                // found".
                var cekentitygroup = await db.a_entity_group.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);
                if (cekentitygroup != null)
                {
                    if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = $@"Error! Description cannot be more than 100 characters!";
                        return response;
                    }

                    // IsActive is set to true and the updater fields are stamped. CompanyId and
                    // the creation fields are left as they are.
                    cekentitygroup.Description = data.Description;
                    cekentitygroup.IsActive = true;
                    cekentitygroup.UpdatedBy = userid;
                    cekentitygroup.UpdatedDate = DateTime.Now;
                    // Marking the tracked entry Modified makes the save write all of its columns,
                    // not only the ones changed above.
                    db.Entry(cekentitygroup).State = EntityState.Modified;

                    await db.SaveChangesAsync();

                    response.Success = true;
                    response.Message = Localization.a_entity_group_Code + $@" code " + "{" + data.Code + "}" + $@" updated successfully!";

                }
                else
                {
                    response.Success = false;
                    response.Message = $@"Error! " + Localization.a_entity_group_Code + $@" code " + "{" + data.Code + "}" + $@" is not found!";
                }
            }
            catch (Exception fail)
            {
                response.Success = false;
                response.Message = Localization.a_entity_group_Code + $@" code " + "{" + data.Code + "}" + $@" hit an exception error - " + LogHelper.GetExceptionMessage(fail);
            }

            return response;
        }

        /// <summary>
        /// Removes the active entity group with the given code. If the database rejects the delete,
        /// the row is deactivated instead, and both outcomes report Success = true.
        /// </summary>
        public static async Task<JsonDefaultResponse> Delete(string code, int userid)
        {
            JsonDefaultResponse response = new JsonDefaultResponse();
            CyrivelDataEntities _db = new CyrivelDataEntities();

            try
            {
                var cekentitygroup = await _db.a_entity_group.FirstOrDefaultAsync(s => s.Code == code && s.IsActive == true);
                if (cekentitygroup != null)
                {
                    try
                    {
                        // The delete is committed at once, so any constraint failure surfaces here
                        // and goes to the inner catch.
                        _db.a_entity_group.Remove(cekentitygroup);
                        await _db.SaveChangesAsync();
                        response.Success = true;
                        response.Message = Localization.a_entity_group_Code + $@" code " + "{" + code + "}" + $@" deleted successfully!";
                    }
                    catch (Exception)
                    {
                        // The fallback records who deactivated the row and when.
                        cekentitygroup.IsActive = false;
                        cekentitygroup.DeactivatedBy = userid;
                        cekentitygroup.DeactivatedDate = DateTime.Now;
                        // After the failed save, the entry is still tracked as Deleted. Switching
                        // it to Modified turns the next save into an update instead of retrying
                        // the delete.
                        _db.Entry(cekentitygroup).State = EntityState.Modified;
                        // If this save also fails, the outer catch reports the exception.
                        await _db.SaveChangesAsync();
                        response.Success = true;
                        response.Message = Localization.a_entity_group_Code + $@" code " + "{" + code + "}" + $@" cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                    }
                }
                else
                {
                    // No active row has this code, including when the group was already
                    // deactivated.
                    response.Success = false;
                    response.Message = $@"Error! " + Localization.a_entity_group_Code + $@" code " + "{" + code + "}" + $@" is not found!";
                }

            }
            catch (Exception fail)
            {
                // Errors from the lookup or from the deactivation save end up here.
                response.Success = false;
                response.Message = Localization.a_entity_group_Code + $@" code " + "{" + code + "}" + $@" hit an exception error - " + LogHelper.GetExceptionMessage(fail);
            }

            return response;
        }
    }
}
