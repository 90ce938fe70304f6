/*
 * Manages write-off reason master records through four static async operations: Create, Read,
 * Update and Delete. Each call opens its own CyrivelDataEntities context, so no state is shared
 * between calls and they can be called in any order. Create, Update and Delete first look up the
 * record by Code and match only rows whose IsActive is true, so a deactivated code is treated as
 * absent. Each method reports validation failures and caught exceptions as a response with Success
 * false and a message. Delete deactivates a record when its hard delete cannot be saved.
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
    public class MasterDataWriteOffReason
    {
        /// <summary>
        /// Create WriteOffReason, required WriteOffReasonFormat
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(WriteOffReasonFormat data, int userid, int compid)
        {
            // A fresh context per call means entities loaded here are tracked only within this
            // method; nothing loaded by an earlier Create or Read is reused.
            Cyrivel.Data.Model.CyrivelDataEntities db = new Cyrivel.Data.Model.CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // Only an active row with the same Code blocks creation, so a code can be created
                // again after Delete has deactivated it. The lookup does not filter on company, so
                // an active code held by any company counts as a duplicate.
                var writeoffreason = await db.a_write_off_reason.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive);
                if (writeoffreason == null)
                {
                    // These checks run only when no duplicate was found, and the first failing one
                    // is returned: empty Code, empty Description, Code over 50 characters, then
                    // Description over 100. For example, a 60-character Code with an empty
                    // Description reports the empty Description, not the length.
                    if (string.IsNullOrEmpty(data.Code))
                    {
                        response.Success = false;
                        response.Message = "Error! Code cannot be empty!";
                        return response;
                    }
                    else if (string.IsNullOrEmpty(data.Description))
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be empty!";
                        return response;
                    }
                    else if (data.Code.Length > 50)
                    {
                        response.Success = false;
                        response.Message = "Error! Code cannot be more than 50 characters!";
                        return response;
                    }
                    else if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                        return response;
                    }
                    // CompanyId comes from the compid argument rather than from data. IsActive
                    // starts true, so the new row is seen by the duplicate check and by Update and
                    // Delete.
                    writeoffreason = new Cyrivel.Data.Model.a_write_off_reason();
                    writeoffreason.CompanyId = compid;
                    writeoffreason.Code = data.Code;
                    writeoffreason.Description = data.Description;
                    writeoffreason.IsActive = true;
                    writeoffreason.CreatedBy = userid;
                    // DateTime.Now stores local time, which Read later formats as dd-MM-yyyy
                    // HH:mm:ss.
                    writeoffreason.CreatedDate = DateTime.Now;
                    db.a_write_off_reason.Add(writeoffreason);
                    // The row is written only here; if SaveChangesAsync throws, the catch below
                    // reports the failure with the requested Code.
                    await db.SaveChangesAsync();
                    response.Success = true;
                    response.Message = Resources.Localization.a_write_off_reason_Code + " code {" + data.Code + "} created successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_write_off_reason_Code + " code {" + data.Code + "} already exist!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                // LogHelper.GetExceptionMessage supplies the detail text, and the message still
                // names the requested Code so the caller can tell which input failed.
                response.Message = Resources.Localization.a_write_off_reason_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Read WriteOffReason, required code (optional - string.Empty), isactive (optional - null)
        /// </summary>
        public static async Task<JsonWriteOffReasonListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            Cyrivel.Data.Model.CyrivelDataEntities db = new Cyrivel.Data.Model.CyrivelDataEntities();
            JsonWriteOffReasonListing response = new JsonWriteOffReasonListing();
            try
            {
                // A null or empty code matches every row; otherwise only rows with that Code are
                // loaded. The isactive, offset and limit filters run afterwards in memory, on the
                // loaded list.
                var WriteOffReasons = await db.a_write_off_reason.Where(s => string.IsNullOrEmpty(code) || s.Code == code).ToListAsync();
                // This count is taken before the isactive, offset and limit filters. Rows that
                // exist but are all filtered out still give Success true with an empty listing,
                // and only a Code with no rows at all reaches the error branch.
                if (WriteOffReasons.Count > 0)
                {
                    if (!string.IsNullOrEmpty(code))
                    {
                        WriteOffReasons = WriteOffReasons.Where(s => s.Code == code).ToList();
                    }
                    // A null isactive keeps both active and inactive rows; true or false keeps
                    // only rows in that state.
                    if (isactive != null)
                    {
                        WriteOffReasons = WriteOffReasons.Where(s => s.IsActive == isactive).ToList();
                    }
                    // Offset and limit are ignored when zero or negative, and offset is applied
                    // before limit. With 25 loaded rows, offset 10 and limit 10 keep the 11th to
                    // 20th rows, and offset 30 keeps none.
                    if (offset > 0)
                    {
                        WriteOffReasons = WriteOffReasons.Skip(offset).ToList();
                    }
                    if (limit > 0)
                    {
                        WriteOffReasons = WriteOffReasons.Take(limit).ToList();
                    }
                    foreach (Cyrivel.Data.Model.a_write_off_reason WriteOffReason in WriteOffReasons)
                    {
                        // Company and CreatedBy read the related a_company Code and a_user
                        // Username. A row whose related record is null would throw here and send
                        // the whole call to the catch block.
                        WriteOffReasonViewFormat WriteOffReasonFormat = new WriteOffReasonViewFormat() { Code = WriteOffReason.Code, Description = WriteOffReason.Description, Company = WriteOffReason.a_company.Code, IsActive = WriteOffReason.IsActive, CreatedBy = WriteOffReason.a_user.Username };
                        WriteOffReasonViewFormat WriteOffReasonViewFormat = WriteOffReasonFormat;
                        DateTime createdDate = WriteOffReason.CreatedDate;
                        WriteOffReasonViewFormat.CreatedDate = createdDate.ToString("dd-MM-yyyy HH:mm:ss");
                        int? nullable = WriteOffReason.UpdatedBy;
                        // The updater name is read from a_user2 only when UpdatedBy has a value; a
                        // row that was never updated shows an empty string.
                        WriteOffReasonFormat.UpdatedBy = nullable.HasValue ? WriteOffReason.a_user2.Username : string.Empty;
                        DateTime? updatedDate = WriteOffReason.UpdatedDate;
                        WriteOffReasonViewFormat WriteOffReasonViewFormat2 = WriteOffReasonFormat;
                        string text;
                        // A null UpdatedDate becomes an empty string rather than a formatted date,
                        // so the view field is never null.
                        if (!updatedDate.HasValue)
                        {
                            text = string.Empty;
                        }
                        else
                        {
                            updatedDate = WriteOffReason.UpdatedDate;
                            createdDate = updatedDate.Value;
                            text = createdDate.ToString("dd-MM-yyyy HH:mm:ss");
                        }
                        WriteOffReasonViewFormat2.UpdatedDate = text;
                        nullable = WriteOffReason.DeactivatedBy;
                        // The deactivator name comes from a_user1 and is set only when
                        // DeactivatedBy has a value, which Delete fills in on its fallback path.
                        WriteOffReasonFormat.DeactivatedBy = nullable.HasValue ? WriteOffReason.a_user1.Username : string.Empty;
                        updatedDate = WriteOffReason.DeactivatedDate;
                        WriteOffReasonViewFormat WriteOffReasonViewFormat3 = WriteOffReasonFormat;
                        string text2;
                        // DeactivatedDate follows the same rule: an empty string when null,
                        // otherwise the same dd-MM-yyyy HH:mm:ss format.
                        if (!updatedDate.HasValue)
                        {
                            text2 = string.Empty;
                        }
                        else
                        {
                            updatedDate = WriteOffReason.DeactivatedDate;
                            createdDate = updatedDate.Value;
                            text2 = createdDate.ToString("dd-MM-yyyy HH:mm:ss");
                        }
                        WriteOffReasonViewFormat3.DeactivatedDate = text2;
                        WriteOffReasonViewFormat item = WriteOffReasonFormat;
                        response.WriteOffReasonListing.Add(item);
                    }
                    response.Success = true;
                    // When code is empty, the message reads Code {} because code is concatenated
                    // as it is.
                    response.Message = "Record matching " + Resources.Localization.a_write_off_reason_Code + " Code {" + code + "} retrieved successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! No record found matching " + Resources.Localization.a_write_off_reason_Code + " code {" + code + "}!";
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
        /// Update WriteOffReason, required WriteOffReasonFormat
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(WriteOffReasonFormat data, int userid)
        {
            Cyrivel.Data.Model.CyrivelDataEntities db = new Cyrivel.Data.Model.CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // Only an active row with the given Code is updated. A deactivated Code reports
                // not found, so Update cannot bring a record back.
                var writeoffreason = await db.a_write_off_reason.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive);
                if (writeoffreason != null)
                {
                    // Only the Description length is checked here, so an empty Description is
                    // accepted, unlike in Create. A null Description makes Length throw, and the
                    // catch block reports that as an exception message.
                    if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                        return response;
                    }
                    // Code and CompanyId stay unchanged, because Code only locates the record.
                    // Setting IsActive to true agrees with the filter used in the lookup.
                    writeoffreason.Description = data.Description;
                    writeoffreason.IsActive = true;
                    writeoffreason.UpdatedBy = userid;
                    writeoffreason.UpdatedDate = DateTime.Now;

                    //prepare for DB state change
                    db.Entry(writeoffreason).State = System.Data.Entity.EntityState.Modified;

                    // Because the entry is marked Modified, SaveChangesAsync writes every column
                    // of the row, not only the ones assigned above.
                    await db.SaveChangesAsync();
                    response.Success = true;
                    response.Message = Resources.Localization.a_write_off_reason_Code + " code {" + data.Code + "} updated successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_write_off_reason_Code + " code {" + data.Code + "} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_write_off_reason_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Delete WriteOffReason, required code {string.empty}
        /// </summary>
        public static async Task<JsonDefaultResponse> Delete(string code, int userid)
        {
            Cyrivel.Data.Model.CyrivelDataEntities db = new Cyrivel.Data.Model.CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // Only an active row can be deleted, so calling Delete again on a code it has
                // deactivated returns not found.
                var writeoffreason = await db.a_write_off_reason.FirstOrDefaultAsync(s => s.Code == code && s.IsActive);
                if (writeoffreason != null)
                {
                    try
                    {
                        // A hard delete is tried first. Any exception from this save, whatever its
                        // cause, switches to deactivation below.
                        db.a_write_off_reason.Remove(writeoffreason);
                        await db.SaveChangesAsync();
                        response.Success = true;
                        response.Message = Resources.Localization.a_write_off_reason_Code + " code {" + code + "} deleted successfully!";
                    }
                    catch (Exception)
                    {
                        // After the failed save the entity is still tracked as Deleted. Setting
                        // these fields and then the state to Modified turns the next save into an
                        // update instead of a repeated delete.
                        writeoffreason.IsActive = false;
                        writeoffreason.DeactivatedBy = userid;
                        writeoffreason.DeactivatedDate = DateTime.Now;
                        //prepare for DB state change
                        db.Entry(writeoffreason).State = System.Data.Entity.EntityState.Modified;
                        // If this second save also throws, the exception reaches the outer catch
                        // and the response carries Success false.
                        await db.SaveChangesAsync();
                        // Success is true on both paths, and only the message tells the caller
                        // whether the row was removed or deactivated.
                        response.Success = true;
                        response.Message = Resources.Localization.a_write_off_reason_Code + " code {" + code + "} cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_write_off_reason_Code + " code {" + code + "} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_write_off_reason_Code + " code {" + code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }
    }
}
