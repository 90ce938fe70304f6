/*
 * Each public method opens its own data context, performs one operation on the customer group
 * table and returns a response whose Success and Message describe the outcome. Exceptions are
 * caught and turned into a failure message instead of being thrown. Lookups match Code among
 * active rows only, so Create rejects an active duplicate and Update and Delete act only on an
 * active group. Read loads the whole table, filters and pages it in memory, then maps each row to
 * a view record with user names and formatted dates. Delete tries a removal and, on any failure,
 * saves a deactivation of the same entity instead.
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
    /// Master data logic for customer groups. It follows the same create, read, update and delete
    /// rules as customers, with no group reference and no company id.
    /// </summary>
    public class MasterDataCustomerGroup
    {
        /// <summary>
        /// Validation runs in a fixed order after the duplicate lookup: empty code, code over 100
        /// characters, then description over 100 characters. The first failing check sets the
        /// message, and nothing is saved. For example, a 101-character code that an active group
        /// already uses reports "already exist", because the duplicate lookup comes first.
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(CustomerGroupFormat data, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // An inactive group with the same code does not block a new one. Only an active
                // match counts as a duplicate.
                a_customer_group customer_group = await db.a_customer_group.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);
                if (customer_group == null)
                {
                    // IsNullOrEmpty also covers null, so the Code.Length read below never sees a
                    // null code.
                    if (string.IsNullOrEmpty(data.Code))
                    {
                        response.Success = false;
                        response.Message = $"Error! Code cannot be empty!";
                    }
                    else if (data.Code.Length > 100)
                    {
                        response.Success = false;
                        response.Message = $"Error! Code cannot be more than 100 characters!";
                    }
                    else if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = $"Error! Description cannot be more than 100 characters!";
                    }
                    else
                    {
                        customer_group = new a_customer_group();
                        customer_group.Code = data.Code;
                        customer_group.Description = data.Description;
                        customer_group.IsActive = true;
                        customer_group.CreatedBy = userid;
                        customer_group.CreatedDate = DateTime.Now;

                        db.a_customer_group.Add(customer_group);
                        // SaveChangesAsync sends the insert. A database error here is caught below
                        // and returned as a failure message, not thrown.
                        await db.SaveChangesAsync();

                        response.Success = true;
                        // The doubled braces give literal braces, so code ABC produces "... code
                        // {ABC} created successfully!".
                        response.Message = $"{Localization.a_customer_group_Code} code {{{data.Code}}} created successfully!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Error! {Localization.a_customer_group_Code} code {{{data.Code}}} already exist!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = $"{Localization.a_customer_group_Code} code {{{data.Code}}} hit an exception error - {LogHelper.GetExceptionMessage(ex)}";
            }
            return response;
        }

        /// <summary>
        /// Filtering and paging happen in memory on the full table. Zero or a negative offset or
        /// limit leaves that step out.
        /// </summary>
        public static async Task<JsonCustomerGroupsListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonCustomerGroupsListing response = new JsonCustomerGroupsListing();
            try
            {
                // The full table is read before any filter, so the cost grows with the table size
                // whatever code or limit is passed.
                List<a_customer_group> data = await db.a_customer_group.ToListAsync();
                // This "not found" branch is reached only when the table is empty. Filters that
                // match nothing still give Success with an empty list.
                if (data.Count > 0)
                {
                    //---Filter---
                    if (!string.IsNullOrEmpty(code))
                    {
                        // This comparison runs in memory with .NET string equality, so it is
                        // case-sensitive even when the database collation is not.
                        data = data.Where(s => s.Code == code).ToList();
                    }
                    if (isactive != null)
                    {
                        // Passing true keeps only active rows, and passing false keeps only
                        // inactive ones.
                        data = data.Where(s => s.IsActive == isactive).ToList();
                    }

                    //---Limiter---
                    if (offset > 0)
                    {
                        // Skip runs before Take. With 12 matching rows, offset 5 and limit 3
                        // return rows 6 to 8. An offset past the end leaves an empty list that
                        // still reports Success.
                        data = data.Skip(offset).ToList();
                    }
                    if (limit > 0)
                    {
                        data = data.Take(limit).ToList();
                    }

                    // Reading a_user, a_user1 and a_user2 on each row can send further queries per
                    // row when lazy loading is on.
                    foreach (a_customer_group r in data)
                    {
                        // UpdatedBy and DeactivatedBy being null decides whether the related user
                        // name is read. Otherwise the field is set to an empty string.
                        CustomerGroupsViewFormat d = new CustomerGroupsViewFormat
                        {
                            Code = r.Code,
                            Description = r.Description,
                            IsActive = r.IsActive,
                            CreatedBy = r.a_user.Username,
                            CreatedDate = r.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                            UpdatedBy = r.UpdatedBy is null ? string.Empty : r.a_user2.Username,
                            UpdatedDate = r.UpdatedDate is null ? string.Empty : r.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss"),
                            DeactivatedBy = r.DeactivatedBy is null ? string.Empty : r.a_user1.Username,
                            DeactivatedDate = r.DeactivatedDate is null ? string.Empty : r.DeactivatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss")
                        };
                        response.CustomerGroupsListing.Add(d);
                    }

                    response.Success = true;
                    // When code is null or empty, the braces in the message are empty, as in "Code
                    // {}".
                    response.Message = $"Record matching {Localization.a_customer_group_Code} Code {{{code}}} retrieved successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Error! No record found matching {Localization.a_customer_group_Code} code {{{code}}}!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = $"Exception error encountered during data retrieval - {LogHelper.GetExceptionMessage(ex)}";
            }
            return response;
        }

        /// <summary>
        /// Updates only the description of an active group. The code is the key and stays the same.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(CustomerGroupFormat data, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // Because the lookup requires IsActive, a deactivated group reports "is not found"
                // even though its row still exists.
                a_customer_group customer_group = await db.a_customer_group.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);
                if (customer_group != null)
                {
                    if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = $"Error! Description cannot be more than 100 characters!";
                    }
                    else
                    {
                        // Only Description and the update audit fields change. Code stays as the
                        // lookup key, and CreatedBy and CreatedDate keep their loaded values.
                        customer_group.Description = data.Description;
                        customer_group.IsActive = true;
                        customer_group.UpdatedBy = userid;
                        customer_group.UpdatedDate = DateTime.Now;
                        // Setting the state to Modified marks every column for update, not only
                        // the ones that changed.
                        db.Entry(customer_group).State = System.Data.Entity.EntityState.Modified;
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = $"{Localization.a_customer_group_Code} code {{{data.Code}}} updated successfully!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Error! {Localization.a_customer_group_Code} code {{{data.Code}}} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = $"{Localization.a_customer_group_Code} code {{{data.Code}}} hit an exception error - {LogHelper.GetExceptionMessage(ex)}";
            }
            return response;
        }

        /// <summary>
        /// Hard delete comes first. Any failure, for example customers or transactions still
        /// pointing at the group, falls back to deactivation.
        /// </summary>
        public static async Task<JsonDefaultResponse> Delete(string code, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // This uses the same active-only lookup, so calling Delete again on a group that
                // was already deactivated reports "is not found".
                a_customer_group customer_group = await db.a_customer_group.FirstOrDefaultAsync(s => s.Code == code && s.IsActive == true);
                if (customer_group != null)
                {
                    try
                    {
                        // Remove only marks the entity as Deleted. The delete statement is sent at
                        // SaveChangesAsync, which is where a foreign key failure surfaces.
                        db.a_customer_group.Remove(customer_group);
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = $"{Localization.a_customer_group_Code} code {{{code}}} deleted successfully!";
                    }
                    catch (Exception)
                    {
                        customer_group.IsActive = false;
                        customer_group.DeactivatedBy = userid;
                        customer_group.DeactivatedDate = DateTime.Now;
                        // The failed Remove left the entity marked Deleted. Setting the state to
                        // Modified replaces that with an update of the deactivation fields.
                        db.Entry(customer_group).State = System.Data.Entity.EntityState.Modified;
                        // If this second save also fails, the exception reaches the outer catch
                        // and the response becomes Success false with the exception text.
                        await db.SaveChangesAsync();

                        // Success stays true on this fallback, so a caller can tell a deletion
                        // from a deactivation only by the Message.
                        response.Success = true;
                        response.Message = $"{Localization.a_customer_group_Code} code {{{code}}} cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Error! {Localization.a_customer_group_Code} code {{{code}}} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                // The text from LogHelper.GetExceptionMessage is appended after the code, so the
                // caller sees which group failed and why.
                response.Message = $"{Localization.a_customer_group_Code} code {{{code}}} hit an exception error - {LogHelper.GetExceptionMessage(ex)}";
            }
            return response;
        }
    }
}
