/*
 * Creates, lists, edits and removes region master records, each tied to a country given by its
 * code, using a new CyrivelDataEntities context per call. Every method catches its own exceptions
 * and reports the outcome through Success and Message on the returned response instead of
 * throwing. Create, Update and Delete look a region up by Code among active rows only, so inactive
 * rows never block or match them. Read instead loads the whole table and filters it in memory.
 * Delete first tries a hard delete and, if that save fails, marks the row inactive with the
 * deactivating user and time.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Logics
{
    public class MasterDataRegion
    {
        #region CYRIVEL C#.NET MasterDataRegion - 05-01-2022 - Create method
        /// <summary>
        /// Adds an active region for company compid, with userid as creator. The checks run in a
        /// fixed order and the first one that fails sets the message: duplicate active code, empty
        /// code, empty country, code over 100 characters, description over 100 characters, then
        /// unknown or inactive country.
        /// </summary>
        public async static Task<JsonDefaultResponse> Create(RegionFormat data, int userid, int compid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();
            try
            {
                // The duplicate check runs before any validation and counts only active rows, so a
                // code used only by deactivated regions can be created again.
                var getdata = await db.a_region.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);
                if (getdata == null)
                {
                    if (string.IsNullOrEmpty(data.Code))
                    {
                        response.Success = false;
                        response.Message = "Error! Code cannot be empty!";
                    }
                    else if (string.IsNullOrEmpty(data.Country))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_country_Code + " cannot be empty!";
                    }
                    else if (data.Code.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Code cannot be more than 100 characters!";
                    }
                    else if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                    }
                    else if (await db.a_country.AnyAsync(x => x.Code == data.Country && x.IsActive == true) != true)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_country_Code + " not found!";
                    }
                    else
                    {
                        // The country is loaded again to get its key; if it were deactivated
                        // between this and the check above, country would be null and the exception
                        // path would report it.
                        var country = await db.a_country.FirstOrDefaultAsync(x => x.Code == data.Country && x.IsActive == true);
                        // CountryId takes the country's key, not the code the caller sent, and
                        // CreatedDate is local server time.
                        getdata = new a_region
                        {
                            Code = data.Code,
                            Description = data.Description,
                            CountryId = country.CountryId,
                            CompanyId = compid,
                            IsActive = true,
                            CreatedBy = userid,
                            CreatedDate = DateTime.Now,
                        };
                        db.a_region.Add(getdata);
                        // If this save throws, for example on a database constraint, control goes
                        // to the catch below and the response reports the failure with the region
                        // code.
                        await db.SaveChangesAsync();
                        {
                            response.Success = true;
                            response.Message = Resources.Localization.a_region_Code + " code {" + data.Code + "} created successfully!";
                        }
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_region_Code + " code {" + data.Code + "} already exist!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_region_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }
        #endregion
        #region CYRIVEL C#.NET MasterDataRegion - 05-01-2022 - Read method
        /// <summary>
        /// Lists regions as view rows. The whole a_region table is fetched first, then filters
        /// apply in memory in this order: exact code, active flag, skip offset, take limit. With 10
        /// rows, no code or flag filter, offset 3 and limit 5, the result is rows 4 to 8 in the
        /// order the database returned them.
        /// </summary>
        public async static Task<JsonRegionListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonRegionListing();
            try
            {
                var getdata = await db.a_region.ToListAsync();
                // The emptiness test is on the unfiltered table, so filters that leave nothing
                // still return Success true with an empty listing.
                if (getdata.Count > 0)
                {
                    if (!string.IsNullOrEmpty(code))
                    {
                        // In-memory string equality is ordinal, so this match is case-sensitive
                        // whatever the database collation is.
                        getdata = getdata.Where(s => s.Code == code).ToList();
                    }
                    if (isactive != null) { getdata = getdata.Where(s => s.IsActive == isactive).ToList(); }
                    // Zero or negative offset and limit mean no skipping and no cap.
                    if (offset > 0) { getdata = getdata.Skip(offset).ToList(); }
                    if (limit > 0) { getdata = getdata.Take(limit).ToList(); }
                    foreach (var d in getdata)
                    {
                        // Each row reads its country and user navigation properties: a_user gives
                        // the creator, a_user2 the updater and a_user1 the deactivator. A missing
                        // update or deactivation becomes an empty string, and dates use a
                        // day-month-year, 24-hour pattern.
                        var setdata = new RegionViewFormat()
                        {
                            Code = d.Code,
                            Description = d.Description,
                            Country = d.a_country.Code,
                            IsActive = d.IsActive,
                            CreatedBy = d.a_user.Username,
                            CreatedDate = d.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                            UpdatedBy = d.UpdatedBy != null ? d.a_user2.Username : string.Empty,
                            UpdatedDate = d.UpdatedDate != null ? d.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty,
                            DeactivatedBy = d.DeactivatedBy != null ? d.a_user1.Username : string.Empty,
                            DeactivatedDate = d.DeactivatedDate != null ? d.DeactivatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty,
                        };
                        response.RegionListing.Add(setdata);
                    }
                    response.Success = true;
                    response.Message = "Record matching " + Resources.Localization.a_region_Code + " Code {" + code + "} retrieved successfully!";
                }
                else
                {
                    // Reached only when the table holds no regions at all, whatever filters were
                    // passed.
                    response.Success = false;
                    response.Message = "Error! No record found matching " + Resources.Localization.a_region_Code + " code {" + code + "}!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = "Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }
        #endregion
        #region CYRIVEL C#.NET MasterDataRegion - 05-01-2022 - Update method
        /// <summary>
        /// Changes the description and country of the active region whose Code matches data.Code.
        /// The code itself is never changed because it is the lookup key. The description length is
        /// checked before the country's presence and existence.
        /// </summary>
        public async static Task<JsonDefaultResponse> Update(RegionFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();
            try
            {
                var getdata = await db.a_region.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);
                if (getdata != null)
                {
                    if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                    }
                    else if (string.IsNullOrEmpty(data.Country))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_country_Code + " cannot be empty!";
                    }
                    else if (await db.a_country.AnyAsync(x => x.Code == data.Country && x.IsActive == true) != true)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_country_Code + " not found!";
                    }
                    else
                    {
                        var country = await db.a_country.FirstOrDefaultAsync(x => x.Code == data.Country && x.IsActive == true);
                        getdata.Description = data.Description;
                        getdata.CountryId = country.CountryId;
                        // The row was found among active rows, so this keeps it active rather than
                        // reactivating anything.
                        getdata.IsActive = true;
                        getdata.UpdatedBy = userid;
                        getdata.UpdatedDate = DateTime.Now;
                        // Marking the entry Modified makes the save write every column of the row,
                        // not just the ones set above.
                        db.Entry(getdata).State = EntityState.Modified;
                        await db.SaveChangesAsync();
                        {
                            response.Success = true;
                            response.Message = Resources.Localization.a_region_Code + " code {" + data.Code + "} updated successfully!";
                        }
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_region_Code + " code {" + data.Code + "} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_region_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }
        #endregion
        #region CYRIVEL C#.NET MasterDataRegion - 05-01-2022 - Delete method
        /// <summary>
        /// Removes the active region with this code, or deactivates it when the removal cannot be
        /// saved. Both outcomes set Success to true; only a code with no active match or a failure
        /// in the fallback save gives false.
        /// </summary>
        public async static Task<JsonDefaultResponse> Delete(string code, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();
            try
            {
                var getdata = await db.a_region.FirstOrDefaultAsync(s2 => s2.Code == code && s2.IsActive == true);
                if (getdata != null)
                {
                    // Set to 1 only after the delete is saved. Any exception from that save leaves
                    // it at 0 and is discarded, so the default branch runs for every kind of
                    // failure, not only for existing references.
                    int trycatch = 0;
                    try
                    {
                        db.a_region.Remove(getdata);
                        await db.SaveChangesAsync();
                        response.Success = true;
                        response.Message = Resources.Localization.a_region_Code + " code {" + code + "} deleted successfully!";
                        trycatch = 1;
                    }
                    catch (Exception) { }
                    switch (trycatch)
                    {
                        case 1:
                            break;

                        default:
                            getdata.IsActive = false;
                            getdata.DeactivatedBy = userid;
                            getdata.DeactivatedDate = DateTime.Now;
                            // After a failed save the entity is still tracked as Deleted. Setting
                            // the state to Modified turns the pending delete into an update, so
                            // this save writes the deactivation instead of retrying the removal.
                            db.Entry(getdata).State = EntityState.Modified;
                            await db.SaveChangesAsync();
                            response.Success = true;
                            response.Message = Resources.Localization.a_region_Code + " code {" + code + "} cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                            break;
                    }
                }
                else
                {
                    response.Success = false;
                    // Also reached when the region exists but is already inactive.
                    response.Message = "Error! " + Resources.Localization.a_region_Code + " code {" + code + "} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_region_Code + " code {" + code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }
        #endregion
    }
}
