/*
 * Creates, lists, updates and removes item brand records, opening a new CyrivelDataEntities
 * context in each call and reporting every outcome as a Success flag plus a message instead of
 * throwing. Create, Update and Delete find a row by Code among active rows only, so inactive rows
 * with the same code neither block creation nor can be edited or deleted. Read pulls the whole
 * brand table, then filters, pages and maps it to view objects in memory. Delete tries a hard
 * delete first and falls back to deactivation when that save fails.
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
    /// <summary>
    /// Holds only static operations; nothing is shared between calls except the database itself.
    /// </summary>
    public class MasterDataBrand
    {
        /// <summary>
        /// Validates and inserts a brand owned by compid, stamping userid as creator. The first
        /// failing check wins, in the order duplicate code, empty Code, empty Description, Code
        /// length, Description length.
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(BrandFormat data, int userid, int compid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // The lookup runs before validation, so an existing active code is reported as a
                // duplicate even when other fields are invalid; rows with IsActive false are
                // ignored here.
                a_item_brand brand = await db.a_item_brand.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);

                if (brand == null)
                {
                    // Emptiness is checked before the length tests so that Length is never read on
                    // a null Code or Description.
                    if (string.IsNullOrEmpty(data.Code))
                    {
                        response.Success = false;
                        response.Message = "Error! Code cannot be empty!";
                    }
                    else if (string.IsNullOrEmpty(data.Description))
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be empty!";
                    }
                    else if (data.Code.Length > 100)
                    {
                        // The limit is inclusive: a 100-character code passes, 101 characters
                        // fail.
                        response.Success = false;
                        response.Message = "Error! Code cannot be more than 100 characters!";
                    }
                    else if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                    }
                    else
                    {
                        // CompanyId comes from the caller rather than from data; the update and
                        // deactivation fields stay unset until Update or Delete fill them.
                        brand = new a_item_brand();
                        brand.CompanyId = compid;
                        brand.Code = data.Code;
                        brand.Description = data.Description;
                        brand.IsActive = true;
                        brand.CreatedBy = userid;
                        brand.CreatedDate = DateTime.Now;
                        db.a_item_brand.Add(brand);
                        // Any failure while saving, such as a database constraint, jumps to the
                        // outer catch and is returned as a failed response.
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Localization.a_item_brand_Code + " code {" + data.Code + "} created successfully!";
                    }


                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_item_brand_Code + " code {" + data.Code + "} already exist!";
                }

            }
            catch (Exception ex)
            {
                // Exceptions are folded into the message through LogHelper.GetExceptionMessage
                // rather than rethrown, so callers must check Success.
                response.Success = false;
                response.Message = Localization.a_item_brand_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }

            return response;
        }

        /// <summary>
        /// Returns brands filtered by exact code and active flag, then paged. A null or empty code
        /// and a null isactive mean no filter; an offset or limit of zero or less is ignored.
        /// </summary>
        public static async Task<JsonBrandListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonBrandListing response = new JsonBrandListing();

            try
            {
                // The whole table is loaded before any filter, so every Where, Skip and Take below
                // runs in memory over this list.
                List<a_item_brand> result = await db.a_item_brand.ToListAsync();

                // Success false comes only from an empty table; if the filters remove every row,
                // the response is still successful with an empty listing.
                if (result.Count > 0)
                {
                    if (!string.IsNullOrEmpty(code))
                    {
                        result = result.Where(x => x.Code == code).ToList();
                    }

                    if (isactive != null)
                    {
                        result = result.Where(s => s.IsActive == isactive).ToList();
                    }



                    // Paging is applied after filtering: with 30 matching rows, offset 10 and
                    // limit 5 return the 11th to 15th rows in the order the table returned them.
                    if (offset > 0)
                    {
                        result = result.Skip(offset).ToList();
                    }

                    if (limit > 0)
                    {
                        result = result.Take(limit).ToList();
                    }

                    foreach (a_item_brand r in result)
                    {
                        // Company, creator and the optional updater and deactivator names come
                        // from navigation properties on each row; each nullable foreign key is
                        // tested first and yields an empty string when unset. Dates use a
                        // day-first, 24-hour pattern.
                        var brand = new BrandViewFormat
                        {
                            Code = r.Code,
                            Description = r.Description,
                            Company = r.a_company.Code,
                            IsActive = r.IsActive,
                            CreatedBy = r.a_user.Username,
                            CreatedDate = r.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                            UpdatedBy = r.UpdatedBy != null ? r.a_user2.Username : string.Empty,
                            UpdatedDate = r.UpdatedDate != null ? r.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty,
                            DeactivatedBy = r.DeactivatedBy != null ? r.a_user1.Username : string.Empty,
                            DeactivatedDate = r.DeactivatedDate != null ? r.DeactivatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty
                        };

                        response.BrandListing.Add(brand);
                    }

                    response.Success = true;
                    // The message echoes the code argument, which is blank when no code filter was
                    // given.
                    response.Message = "Record matching " + Localization.a_item_brand_Code + " Code {" + code + "} retrieved successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! No record found matching " + Localization.a_item_brand_Code + " code {" + code + "}!";
                }

            }
            catch (Exception ex)
            {
                // Success turns false even if some rows were already added to BrandListing before
                // the exception.
                response.Success = false;
                response.Message = "Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(ex);
            }

            return response;
        }

        /// <summary>
        /// Changes only the Description of the active brand whose Code matches; Code serves as the
        /// lookup key and is not changed here.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(BrandFormat data, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                a_item_brand brand = await db.a_item_brand.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);

                if (brand != null)
                {
                    // On update, only the Description length is checked.
                    if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                    }
                    else
                    {

                        brand.Description = data.Description;
                        // Because the lookup matched active rows only, this keeps the row active
                        // rather than reviving an inactive one.
                        brand.IsActive = true;
                        brand.UpdatedBy = userid;
                        brand.UpdatedDate = DateTime.Now;
                        // Marking the entry Modified makes the save write all of its columns, not
                        // just the ones changed above.
                        db.Entry(brand).State = System.Data.Entity.EntityState.Modified;
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Localization.a_item_brand_Code + " code {" + data.Code + "} updated successfully!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_item_brand_Code + " code {" + data.Code + "} is not found!";
                }

            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Localization.a_item_brand_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }

            return response;
        }

        /// <summary>
        /// Removes the active brand with this code, or deactivates it when the removal cannot be
        /// saved; both paths report Success true. An unknown or inactive code gives not found.
        /// </summary>
        public static async Task<JsonDefaultResponse> Delete(string code, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                a_item_brand brand = await db.a_item_brand.FirstOrDefaultAsync(s => s.Code == code && s.IsActive == true);

                if (brand != null)
                {
                    try
                    {
                        //delete the record
                        db.a_item_brand.Remove(brand);
                        // A failed save here, such as one caused by other rows still referencing
                        // this brand, is caught by the inner handler rather than the outer one.
                        await db.SaveChangesAsync();
                        response.Success = true;
                        response.Message = Localization.a_item_brand_Code + " code {" + code + "} deleted successfully!";
                    }
                    catch (Exception)
                    {
                        //since there already a data consumption on this code hence deactivate the record 
                        brand.IsActive = false;
                        // After the failed save the entity is still tracked as Deleted; setting
                        // its state to Modified replaces the pending delete, so the next save
                        // writes the deactivation fields instead of retrying the removal.
                        brand.DeactivatedBy = userid;
                        brand.DeactivatedDate = DateTime.Now;
                        db.Entry(brand).State = System.Data.Entity.EntityState.Modified;
                        // If this second save also fails, the exception reaches the outer catch
                        // and the call reports failure.
                        await db.SaveChangesAsync();
                        response.Success = true;
                        response.Message = Localization.a_item_brand_Code + " code {" + code + "} cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_item_brand_Code + " code {" + code + "} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Localization.a_item_brand_Code + " code {" + code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }

            return response;
        }

    }
}
