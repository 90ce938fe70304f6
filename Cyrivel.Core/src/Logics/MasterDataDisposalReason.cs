/*
 * Provides create, read, update and delete for disposal reason records as static async methods.
 * Each method opens its own CyrivelDataEntities context and reports the outcome in a response
 * object instead of throwing. Create, Update and Delete find a record by Code and require
 * IsActive, so inactive rows count as absent for all three. Every method catches exceptions and
 * turns them into a Success=false response that carries LogHelper's text for the exception. Delete
 * first tries to remove the row and, when that save fails, marks the row inactive with
 * deactivation audit fields instead.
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
    public class MasterDataDisposalReason
    {
        #region CREATE
        /// <summary>
        /// Adds an active disposal reason for company compid, with userid and the current local
        /// time as the creator. The duplicate lookup runs before the field checks and ignores
        /// company. An active row with the same Code under any company therefore blocks creation,
        /// while inactive rows with that Code do not.
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(DisposalReasonFormat data, int userid, int compid)
        {
            // db transaction uses
            CyrivelDataEntities db = new CyrivelDataEntities();
            // store result
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // get disposalreason
                a_dispose_reason disposalreason = await db.a_dispose_reason.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive);

                // check if disposalreason code already exist
                if (disposalreason == null)
                {
                    // check if code is empty
                    if (String.IsNullOrEmpty(data.Code))
                    {
                        // Each failed validation returns before any entity is built, so nothing is
                        // added to the context or saved.
                        response.Success = false;
                        response.Message = "Error! Code cannot be empty!";
                        return response;
                    }

                    // check if description is empty
                    if (String.IsNullOrEmpty(data.Description))
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be empty!";
                        return response;
                    }

                    // check length of code
                    if (data.Code.Length > 50)
                    {
                        // The limit is inclusive: a Code of exactly 50 characters passes and one
                        // of 51 is rejected here.
                        response.Success = false;
                        response.Message = "Error! Code cannot be more than 50 characters!";
                        return response;
                    }

                    // check length of description
                    if (data.Description.Length > 100)
                    {
                        // A null Description never reaches this Length call, because the
                        // IsNullOrEmpty check above has already returned for it.
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                        return response;
                    }

                    // create new record
                    disposalreason = new a_dispose_reason();
                    disposalreason.CompanyId = compid;
                    disposalreason.Code = data.Code;
                    disposalreason.Description = data.Description;

                    // active
                    disposalreason.IsActive = true;

                    // audit trail
                    disposalreason.CreatedBy = userid;
                    // DateTime.Now stamps local server time, not UTC; Update and Delete stamp
                    // their audit dates the same way.
                    disposalreason.CreatedDate = DateTime.Now;
                    
                    // save to database
                    db.a_dispose_reason.Add(disposalreason);
                    // The insert only happens at SaveChangesAsync. A database error here goes to
                    // the catch below and comes back as a failed response rather than propagating.
                    await db.SaveChangesAsync();
                    
                    // return result
                    response.Success = true;
                    response.Message = Resources.Localization.a_disposal_reason_Code + " code {" + data.Code + "} created successfully!";
                }
                else
                {
                    response.Success = false;
                    // An existing active duplicate is reported as a failure, and nothing is
                    // written.
                    response.Message = "Error! " + Resources.Localization.a_disposal_reason_Code + " code {" + data.Code + "} already exist!";
                    return response;
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                // Any exception becomes a Success=false response, so callers must check Success
                // rather than expect exceptions.
                response.Message = Resources.Localization.a_disposal_reason_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
                return response;
            }
            return response;
        }
        #endregion

        #region READ
        /// <summary>
        /// Lists disposal reasons, filtered by exact Code and by active flag, then paged by offset
        /// and limit. A null isactive keeps both active and inactive rows, and an offset or limit
        /// of zero or less skips that step. Filtering and paging run in memory over every company's
        /// rows.
        /// </summary>
        public static async Task<JsonDisposalReasonListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            // db transaction uses
            CyrivelDataEntities db = new CyrivelDataEntities();
            // store result
            JsonDisposalReasonListing response = new JsonDisposalReasonListing();

            try
            {
                // get disposalreason
                List<a_dispose_reason> disposalreason = await db.a_dispose_reason.ToListAsync();

                // check if records found
                if (disposalreason.Count > 0)
                {
                    // normal query based on filtering
                    if (!string.IsNullOrEmpty(code)) disposalreason = disposalreason.Where(s => s.Code == code).ToList();
                    // Because the Count check came before filtering, a filter that matches nothing
                    // still yields Success=true with an empty listing.
                    if (isactive != null) disposalreason = disposalreason.Where(s => s.IsActive == (bool)isactive).ToList();

                    // offset & limit
                    if (offset > 0) disposalreason = disposalreason.Skip(offset).ToList();
                    // Skip runs before Take. With ten rows, offset 2 and limit 3 keep the third,
                    // fourth and fifth rows.
                    if (limit > 0) disposalreason = disposalreason.Take(limit).ToList();

                    foreach (a_dispose_reason e in disposalreason)
                    {
                        // User names come from navigation properties: a_user for the creator,
                        // a_user2 for the updater and a_user1 for the deactivator. The null checks
                        // on UpdatedBy and DeactivatedBy turn unset audit fields into empty
                        // strings instead of reading an absent user. Dates are formatted as
                        // day-month-year with a 24-hour clock.
                        var data = new DisposalReasonViewFormat()
                        {
                            Code = e.Code,
                            Description = e.Description,
                            Company = e.a_company.Code,
                            IsActive = e.IsActive,
                            CreatedBy = e.a_user.Username,
                            CreatedDate = e.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                            UpdatedBy = e.UpdatedBy != null ? e.a_user2.Username : String.Empty,
                            UpdatedDate = e.UpdatedDate != null ? e.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : String.Empty,
                            DeactivatedBy = e.DeactivatedBy != null ? e.a_user1.Username : String.Empty,
                            DeactivatedDate = e.DeactivatedDate != null ? e.DeactivatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : String.Empty
                        };
                        response.DisposalReasonListing.Add(data);
                    }

                    // return result
                    response.Success = true;
                    // The message echoes code as given, so with no code filter the braces are
                    // empty.
                    response.Message = "Record matching " + Resources.Localization.a_disposal_reason_Code + " Code {" + code + "} retrieved successfully!";
                    return response;
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! No record found matching " + Resources.Localization.a_disposal_reason_Code + " code {" + code + "}!";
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
        /// Changes only the Description of an active disposal reason found by Code, and stamps the
        /// updater and time. Code and company stay as they are, and inactive rows are reported as
        /// not found. There is no empty check here, so an empty Description is stored. A null
        /// Description throws at the Length call and comes back through the catch as an exception
        /// response.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(DisposalReasonFormat data, int userid)
        {
            // db transaction uses
            CyrivelDataEntities db = new CyrivelDataEntities();
            // store result
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // get disposalreason
                a_dispose_reason disposalreason = await db.a_dispose_reason.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive);

                // check if disposalreason code already exist
                if (disposalreason != null) // allow update
                {
                    // check length of description
                    if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                        return response;
                    }

                    // update record
                    disposalreason.Description = data.Description;

                    // active
                    disposalreason.IsActive = true;

                    // audit trail
                    disposalreason.UpdatedBy = userid;
                    disposalreason.UpdatedDate = DateTime.Now;

                    // save to database
                    db.Entry(disposalreason).State = EntityState.Modified;
                    // Setting the entry to Modified just above makes Entity Framework treat every
                    // property as changed, so this save writes all columns of the row.
                    await db.SaveChangesAsync();

                    // return result
                    response.Success = true;
                    response.Message = Resources.Localization.a_disposal_reason_Code + " code {" + data.Code + "} updated successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_disposal_reason_Code + " code {" + data.Code + "} is not found!";
                    return response;
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_disposal_reason_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
                return response;
            }
            return response;
        }
        #endregion

        #region DELETE
        /// <summary>
        /// Removes the active disposal reason with the given Code, or deactivates it when the
        /// removal cannot be saved. Both outcomes report Success=true, and only the message tells
        /// the caller which one happened.
        /// </summary>
        public static async Task<JsonDefaultResponse> Delete(string code, int userid)
        {
            // db transaction uses
            CyrivelDataEntities db = new CyrivelDataEntities();
            // store result
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // get disposalreason
                a_dispose_reason disposalreason = await db.a_dispose_reason.FirstOrDefaultAsync(s => s.Code == code && s.IsActive);
                
                // check if code found
                if (disposalreason != null)
                {
                    // delete from database
                    try
                    {
                        // Remove only marks the tracked entity as Deleted. The delete statement
                        // runs at SaveChangesAsync, which is where any rejection from the database
                        // surfaces.
                        db.a_dispose_reason.Remove(disposalreason);
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Resources.Localization.a_disposal_reason_Code + " code {" + code + "} deleted successfully!";
                        return response;
                    }
                    catch (Exception)
                    {
                        // delete failed due to fk constraint, soft delete instead
                        disposalreason.IsActive = false;

                        // deactivation info
                        disposalreason.DeactivatedBy = userid;
                        // The inner catch takes any exception from the removal, not only a foreign
                        // key failure, and answers it by deactivating the row.
                        disposalreason.DeactivatedDate = DateTime.Now;

                        // Setting the state to Modified replaces the Deleted state left by the
                        // failed Remove. Without it, the next save would try the delete again.
                        db.Entry(disposalreason).State = EntityState.Modified;
                        // If this second save fails as well, the outer catch reports it as an
                        // exception response.
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Resources.Localization.a_disposal_reason_Code + " code {" + code + "} cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                        return response;
                    }
                }
                else
                {
                    // Rows that are already deactivated also end up here, because the lookup
                    // requires IsActive.
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_disposal_reason_Code + " code {" + code + "} is not found!";
                    return response;
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_disposal_reason_Code + " code {" + code + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
                return response;
            }
        }
        #endregion
    }
}
