/*
 * Creates, lists, updates and removes country records using the same pattern as the brand logic: a
 * new CyrivelDataEntities context per call, lookups by Code among active rows only, and results
 * returned as a Success flag with a message rather than as exceptions. Countries carry no company,
 * so Create takes only the acting user. Read loads the full table, then filters and pages it in
 * memory before mapping rows to view objects. Delete removes the row when it can and otherwise
 * marks it inactive, recording the user and time.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using Resources;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Logics
{
    public class MasterDataCountry
    {
        /// <summary>
        /// Inserts a country with userid as creator after checks that stop at the first failure:
        /// existing active code, empty Code, Code over 25 characters, Description over 100.
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(CountryFormat data, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // Only active rows count as duplicates, so a code whose earlier row was
                // deactivated can be created again as a new row.
                a_country country = await db.a_country.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);

                if (country == null)
                {
                    if (string.IsNullOrEmpty(data.Code))
                    {
                        response.Success = false;
                        response.Message = "Error! Code cannot be empty!";
                    }
                    else if (data.Code.Length > 25)
                    {
                        // The limit is inclusive: 25 characters pass, 26 fail.
                        response.Success = false;
                        response.Message = "Error! Code cannot be more than 25 characters!";
                    }
                    else if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                    }
                    else
                    {
                        country = new a_country();
                        country.Code = data.Code;
                        country.Description = data.Description;
                        country.IsActive = true;
                        country.CreatedBy = userid;
                        country.CreatedDate = DateTime.Now;
                        db.a_country.Add(country);
                        // A rejected insert lands in the outer catch and is returned as a failure
                        // message, not rethrown.
                        await db.SaveChangesAsync();

                        response.Success = true;
                        // Create and Update build messages with the literal word Country, while
                        // Delete uses Localization.a_country_Code.
                        response.Message = "Country code {" + data.Code + "} created successfully!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! Country code {" + data.Code + "} already exist!";
                }

            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = "Country code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }

            return response;
        }

        /// <summary>
        /// Applies the same filters as the brand listing: exact code and active flag, each skipped
        /// when null (or empty, for code), then offset and limit when they are positive.
        /// </summary>
        public static async Task<JsonCountryListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonCountryListing response = new JsonCountryListing();

            try
            {
                // Loading the full table first means filtering and paging happen in memory over
                // every country row.
                List<a_country> result = await db.a_country.ToListAsync();

                // An empty table is the only not-found case; filters that match nothing still give
                // Success true with an empty countryListing.
                if (result.Count > 0)
                {
                    if (!string.IsNullOrEmpty(code))
                    {
                        result = result.Where(s => s.Code == code).ToList();
                    }

                    if (isactive != null)
                    {
                        result = result.Where(s => s.IsActive == isactive).ToList();
                    }



                    // Skip runs before Take, so offset 20 with limit 10 over 50 filtered rows
                    // yields rows 21 to 30.
                    if (offset > 0)
                    {
                        result = result.Skip(offset).ToList();
                    }

                    if (limit > 0)
                    {
                        result = result.Take(limit).ToList();
                    }

                    foreach (a_country r in result)
                    {
                        // Creator, updater and deactivator names come through navigation
                        // properties; each optional one is read only when its foreign key is set,
                        // and an empty string is used otherwise.
                        var country = new CountryViewFormat
                        {
                            Code = r.Code,
                            Description = r.Description,
                            IsActive = r.IsActive,
                            CreatedBy = r.a_user.Username,
                            CreatedDate = r.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                            UpdatedBy = r.UpdatedBy != null ? r.a_user2.Username : string.Empty,
                            UpdatedDate = r.UpdatedDate != null ? r.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty,
                            DeactivatedBy = r.DeactivatedBy != null ? r.a_user1.Username : string.Empty,
                            DeactivatedDate = r.DeactivatedDate != null ? r.DeactivatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty
                        };

                        response.countryListing.Add(country);
                    }

                    response.Success = true;
                    response.Message = "Record matching Country Code {" + code + "} retrieved successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! No record found matching Country code {" + code + "}!";
                }

            }
            catch (Exception ex)
            {
                // Success turns false even if some rows were already added to countryListing
                // before the exception.
                response.Success = false;
                response.Message = "Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(ex);
            }

            return response;
        }

        /// <summary>
        /// Updates the Description of the active country found by Code and stamps the updating user
        /// and time; Code is only the lookup key.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(CountryFormat data, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                a_country country = await db.a_country.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);

                if (country != null)
                {
                    if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                    }
                    else
                    {

                        country.Description = data.Description;
                        // This stays true in practice, since only active rows are matched.
                        country.IsActive = true;
                        country.UpdatedBy = userid;
                        country.UpdatedDate = DateTime.Now;
                        // Setting the state to Modified flags every column for the update
                        // statement.
                        db.Entry(country).State = System.Data.Entity.EntityState.Modified;
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = "Country code {" + data.Code + "} updated successfully!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! Country code {" + data.Code + "} is not found!";
                }

            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = "Country code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }

            return response;
        }

        /// <summary>
        /// Deletes the active country with this code and falls back to deactivation if the delete
        /// cannot be saved; both outcomes return Success true.
        /// </summary>
        public static async Task<JsonDefaultResponse> Delete(string code, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                a_country country = await db.a_country.FirstOrDefaultAsync(s => s.Code == code && s.IsActive == true);

                if (country != null)
                {
                    try
                    {
                        //delete the record
                        db.a_country.Remove(country);
                        // A rejected delete surfaces at this save, so the inner catch handles it
                        // and moves to the fallback.
                        await db.SaveChangesAsync();
                        response.Success = true;
                        response.Message = Localization.a_country_Code + " code {" + code + "} deleted successfully!";
                    }
                    catch
                    {
                        //since there already a data consumption on this code hence deactivate the record 
                        country.IsActive = false;
                        country.DeactivatedBy = userid;
                        country.DeactivatedDate = DateTime.Now;
                        // The failed Remove leaves the entity in the Deleted state; switching it
                        // to Modified turns the pending change into an update of the deactivation
                        // fields.
                        db.Entry(country).State = System.Data.Entity.EntityState.Modified;
                        // A failure in this fallback save propagates to the outer catch.
                        await db.SaveChangesAsync();
                        response.Success = true;
                        response.Message = Localization.a_country_Code + " code {" + code + "} cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_country_Code + " code {" + code + "} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Localization.a_country_Code + " code {" + code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }

            return response;
        }

    }
}
