/*
 * Creates, lists, updates and removes customer master records through an Entity Framework context,
 * and offers a bulk create-or-update path that runs Dapper over that context's connection. The
 * single-record calls find a customer by Code among active rows only, and check input against
 * active customer groups before saving. Read turns each row, together with its group code and user
 * names, into a flat view object. Delete tries a hard removal first and deactivates the row when
 * that fails. The bulk path gathers new and changed rows in a list and writes them in one merge
 * inside a transaction scope.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Standard;
using Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.Logics
{
    /// <summary>
    /// Master data logic for customers. Each call opens its own data context and reports the
    /// outcome in the response object instead of throwing. The one exception is CreateWELVELIA, which
    /// has no catch.
    /// </summary>
    public class MasterDataCustomer
    {
        public static async Task<JsonDefaultResponse> Create(CustomerFormat data, int userid, int compid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // Only an active row blocks creation, so a code that exists only on deactivated
                // rows can be created again as a new active row.
                a_customer customer = await db.a_customer.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);
                if (customer == null)
                {
                    // The checks run in a fixed order and only the first failure is reported.
                    // Empty fields come first, then the 100-character limits, then whether the
                    // group exists.
                    if (string.IsNullOrEmpty(data.Code))
                    {
                        response.Success = false;
                        response.Message = $"Error! Code cannot be empty!";
                    }
                    else if (string.IsNullOrEmpty(data.Description))
                    {
                        response.Success = false;
                        response.Message = $"Error! Description cannot be empty!";
                    }
                    else if (string.IsNullOrEmpty(data.CustomerGroup))
                    {
                        response.Success = false;
                        response.Message = $"Error! {Localization.a_customer_group_Code} cannot be empty!";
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
                    else if (!await db.a_customer_group.AnyAsync(x => x.Code == data.CustomerGroup && x.IsActive == true))
                    {
                        response.Success = false;
                        response.Message = $"Error! {Localization.a_customer_group_Code} not found!";
                    }
                    else
                    {
                        // The group has just been proven to exist among active rows, so this
                        // second lookup only fetches it to get its key.
                        a_customer_group customer_group = await db.a_customer_group.FirstOrDefaultAsync(x => x.Code == data.CustomerGroup && x.IsActive == true);

                        customer = new a_customer();
                        customer.Code = data.Code;
                        customer.Description = data.Description;
                        // CompanyId comes from the caller's compid and not from the group or the
                        // input object.
                        customer.CompanyId = compid;
                        customer.CustomerGroupId = customer_group.CustomerGroupId;
                        customer.IsActive = true;
                        customer.CreatedBy = userid;
                        customer.CreatedDate = DateTime.Now;

                        db.a_customer.Add(customer);
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = $"{Localization.a_customer_Code} code {{{data.Code}}} created successfully!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Error! {Localization.a_customer_Code} code {{{data.Code}}} already exist!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                // Any failure, including one from the database on save, lands here and reaches the
                // caller only as the message text.
                response.Message = $"{Localization.a_customer_Code} code {{{data.Code}}} hit an exception error - {LogHelper.GetExceptionMessage(ex)}";
            }
            return response;
        }

        public static async Task<JsonCustomerListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonCustomerListing response = new JsonCustomerListing();
            try
            {
                // Every customer row is loaded first, and the filters and paging below run in
                // memory on that list.
                List<a_customer> data = await db.a_customer.ToListAsync();
                // The failure branch applies only when the table is empty. If the filters match
                // nothing, the call still succeeds with an empty listing.
                if (data.Count > 0)
                {
                    //---Filter---
                    if (!string.IsNullOrEmpty(code))
                    {
                        data = data.Where(s => s.Code == code).ToList();
                    }
                    // A null isactive keeps both active and inactive rows.
                    if (isactive != null)
                    {
                        data = data.Where(s => s.IsActive == isactive).ToList();
                    }

                    //---Limiter---
                    if (offset > 0)
                    {
                        data = data.Skip(offset).ToList();
                    }
                    if (limit > 0)
                    {
                        data = data.Take(limit).ToList();
                    }

                    foreach (a_customer r in data)
                    {
                        // The user names come from three separate navigations: a_user for
                        // CreatedBy, a_user2 for UpdatedBy and a_user1 for DeactivatedBy. Each
                        // optional one is read only when its id is set, and a null id gives an
                        // empty string. Dates use the day-month-year pattern shown.
                        CustomerViewFormat d = new CustomerViewFormat
                        {
                            Code = r.Code,
                            Description = r.Description,
                            CustomerGroup = r.a_customer_group.Code,
                            IsActive = r.IsActive,
                            CreatedBy = r.a_user.Username,
                            CreatedDate = r.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                            UpdatedBy = r.UpdatedBy is null ? string.Empty : r.a_user2.Username,
                            UpdatedDate = r.UpdatedDate is null ? string.Empty : r.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss"),
                            DeactivatedBy = r.DeactivatedBy is null ? string.Empty : r.a_user1.Username,
                            DeactivatedDate = r.DeactivatedDate is null ? string.Empty : r.DeactivatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss")
                        };
                        response.CustomerListing.Add(d);
                    }

                    response.Success = true;
                    response.Message = $"Record matching {Localization.a_customer_Code} Code {{{code}}} retrieved successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Error! No record found matching {Localization.a_customer_Code} code {{{code}}}!";
                }

            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = $"Exception error encountered during data retrieval - {LogHelper.GetExceptionMessage(ex)}";
            }
            return response;
        }

        public static async Task<JsonDefaultResponse> Update(CustomerFormat data, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // Only active customers can be updated. Code is the lookup key and is never
                // changed by this method.
                a_customer customer = await db.a_customer.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);
                if (customer != null)
                {
                    // Unlike Create, this method does not reject an empty Description, and it
                    // checks the length before the group.
                    if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = $"Error! Description cannot be more than 100 characters!";
                    }
                    else if (string.IsNullOrEmpty(data.CustomerGroup))
                    {
                        response.Success = false;
                        response.Message = $"Error! {Localization.a_customer_group_Code} cannot be empty!";
                    }
                    else if (!await db.a_customer_group.AnyAsync(x => x.Code == data.CustomerGroup && x.IsActive == true))
                    {
                        response.Success = false;
                        response.Message = $"Error! {Localization.a_customer_group_Code} not found!";
                    }
                    else
                    {
                        a_customer_group customer_group = await db.a_customer_group.FirstOrDefaultAsync(x => x.Code == data.CustomerGroup && x.IsActive == true);

                        customer.Description = data.Description;
                        customer.CustomerGroupId = customer_group.CustomerGroupId;
                        customer.IsActive = true;
                        customer.UpdatedBy = userid;
                        customer.UpdatedDate = DateTime.Now;
                        // Marking the entry Modified makes the save write every mapped column of
                        // the customer, not just the ones changed here.
                        db.Entry(customer).State = System.Data.Entity.EntityState.Modified;
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = $"{Localization.a_customer_Code} code {{{data.Code}}} updated successfully!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Error! {Localization.a_customer_Code} code {{{data.Code}}} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = $"{Localization.a_customer_Code} code {{{data.Code}}} hit an exception error - {LogHelper.GetExceptionMessage(ex)}";
            }
            return response;
        }

        public static async Task<JsonDefaultResponse> Delete(string code, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                a_customer customer = await db.a_customer.FirstOrDefaultAsync(s => s.Code == code && s.IsActive == true);
                if (customer != null)
                {
                    try
                    {
                        // A hard delete is tried first. Any exception from this save, for whatever
                        // reason, sends control to the deactivation path below.
                        db.a_customer.Remove(customer);
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = $"{Localization.a_customer_Code} code {{{code}}} deleted successfully!";
                    }
                    catch (Exception)
                    {
                        customer.IsActive = false;
                        customer.DeactivatedBy = userid;
                        customer.DeactivatedDate = DateTime.Now;
                        // After the failed save the entry is still tracked as Deleted. Setting it
                        // to Modified turns the next save into an update that keeps the row and
                        // stores the deactivation fields.
                        db.Entry(customer).State = System.Data.Entity.EntityState.Modified;
                        // If this second save also throws, the outer catch reports an exception
                        // instead.
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = $"{Localization.a_customer_Code} code {{{code}}} cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Error! {Localization.a_customer_Code} code {{{code}}} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = $"{Localization.a_customer_Code} code {{{code}}} hit an exception error - {LogHelper.GetExceptionMessage(ex)}";
            }
            return response;
        }

        public static async Task<JsonDefaultResponse> CreateWELVELIA(List<CustomerFormat> data, int userid, int compid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            // The Dapper calls run on the Entity Framework context's own connection, and this
            // using block disposes that connection when the method ends.
            using (IDbConnection connection = db.Database.Connection)
            {
                // Async flow lets the ambient transaction follow the awaited query. If anything
                // throws before Complete, disposing the scope rolls back, and the exception
                // reaches the caller.
                using (TransactionScope scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {
                    using (var advancedContext = new DapperPlusContext(connection))
                    {
                        // CustomerId is mapped as the identity column, so new rows can go into the
                        // merge with no id set.
                        advancedContext.Entity<a_customer>().Identity(customer => customer.CustomerId);

                        // Dapper expands the list parameter into one parameter per code, so one
                        // query fetches the matching active rows for the whole input.
                        string sqlQuery = "SELECT * FROM a_customer WHERE Code IN @customerCode and IsActive";
                        IEnumerable<a_customer> distinct_value = await connection.QueryAsync<a_customer>(sqlQuery, new
                        {
                            customerCode = data.Select(x => x.Code).ToList()
                        });

                        List<a_customer> list = new List<a_customer>();
                        // A code repeated within the input reuses the row already queued for it,
                        // so the last description wins.
                        foreach (var record in data)
                        {
                            // A record with an empty code is skipped and is not reported back.
                            var check_code = string.IsNullOrEmpty(record.Code);
                            var check_description = string.IsNullOrEmpty(record.Description);

                            if (!check_code)
                            {
                                if (check_description)
                                {
                                    // This overwrites Description on the caller's own input
                                    // object.
                                    record.Description = "DEFAULT";
                                }

                                // Fetched rows are checked before rows already queued in this
                                // call, so a database match always takes priority.
                                a_customer customer = distinct_value.FirstOrDefault(x => x.Code == record.Code) ?? list.FirstOrDefault(x => x.Code == record.Code);

                                // New rows get the literal group id 1 instead of a group looked up
                                // from the input's CustomerGroup.
                                if (customer == null)
                                {
                                    customer = new a_customer
                                    {
                                        Code = record.Code,
                                        Description = record.Description,
                                        CompanyId = compid,
                                        CustomerGroupId = 1,
                                        IsActive = true,
                                        CreatedBy = userid,
                                        CreatedDate = DateTime.Now
                                    };

                                    list.Add(customer);
                                }
                                else if (customer.Description != record.Description)
                                {
                                    customer.Description = record.Description;
                                    customer.UpdatedBy = userid;
                                    customer.UpdatedDate = DateTime.Now;

                                    // The Contains check keeps a row that is matched again by a
                                    // repeated code from being queued twice.
                                    if (!list.Contains(customer))
                                        list.Add(customer);
                                }
                            }
                        }

                        // One merge writes the whole list. Queued rows with no id are inserted,
                        // and fetched rows are updated.
                        advancedContext.BulkMerge(list);
                        // Only Success is set here. Message keeps whatever default the response
                        // object has.
                        response.Success = true;

                        scope.Complete();
                    };
                }
            }
            return response;
        }
    }
}
