/*
 * Provides static create, read, update and delete operations for vendor master records, plus a
 * bulk import. Each single-record method opens its own data context and looks up the active row by
 * code. It then validates, saves through Entity Framework and reports the outcome in a response
 * object, catching exceptions and turning them into messages. Delete falls back to deactivating
 * the row when the physical delete fails. The bulk import instead shares the context's connection
 * between a Dapper query and a Dapper Plus merge inside one transaction scope, and lets exceptions
 * reach the caller.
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
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.Logics
{
    public class MasterDataVendor
    {
        /// <summary>
        /// Validates and inserts one vendor under company compid, stamping the creator and local
        /// time. The active-code lookup runs before validation, so a duplicate active code is
        /// reported as already existing even when other fields are invalid. An inactive row with
        /// the same code does not block creation.
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(VendorFormat data, int userid, int compid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                var get_data = await db.a_vendor.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive);

                if (get_data == null)
                {
                    // The empty checks come before the length checks, so Length is never read on a
                    // null Code or Description. For example, a 101-character code passes both
                    // empty checks and is rejected by the code length test.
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
                        get_data = new a_vendor();
                        get_data.CompanyId = compid;
                        get_data.Code = data.Code;
                        get_data.Description = data.Description;
                        get_data.IsActive = true;
                        get_data.CreatedBy = userid;
                        get_data.CreatedDate = DateTime.Now;

                        db.a_vendor.Add(get_data);

                        // Nothing is written until this save. A failure here, such as a database
                        // constraint, lands in the catch below, and the response then carries the
                        // exception text instead of the success message.
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Localization.a_vendor_Code + " code {" + data.Code + "} created successfully!";

                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_vendor_Code + " code {" + data.Code + "} already exist!";
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Localization.a_vendor_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return response;
        }

        /// <summary>
        /// Loads every vendor row, then filters, pages and projects in memory. Filters apply in a
        /// fixed order: exact code, active flag, offset, then limit. So offset 10 and limit 5 over
        /// 30 matching rows return rows 11 to 15, in the order the query returned them, with no
        /// explicit sort.
        /// </summary>
        public static async Task<JsonVendorListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonVendorListing();

            try
            {

                var get_datas = await db.a_vendor.ToListAsync();

                // Success is false only when the table itself is empty; filters that match nothing
                // still produce Success true with an empty listing.
                if (get_datas.Count > 0)
                {
                    if (!string.IsNullOrEmpty(code))
                    {
                        get_datas = get_datas.Where(s => s.Code == code).ToList();
                    }

                    if (isactive != null)
                    {
                        get_datas = get_datas.Where(s => s.IsActive == isactive.Value).ToList();
                    }

                    // A zero or negative offset or limit means no paging on that side.
                    if (offset > 0)
                    {
                        get_datas = get_datas.Skip(offset).ToList();
                    }

                    if (limit > 0)
                    {
                        get_datas = get_datas.Take(limit).ToList();
                    }

                    foreach (var record in get_datas)
                    {
                        // Audit names come from three separate user navigations: a_user for the
                        // creator, a_user2 for the updater and a_user1 for the deactivator. The
                        // warehouse entity numbers them differently, so these mappings cannot be
                        // copied between the two. Unset optional audit fields become empty
                        // strings, and dates print as day-month-year with a 24-hour clock.
                        response.VendorListing.Add(new VendorViewFormat
                        {
                            Code = record.Code,
                            Description = record.Description,
                            Company = record.a_company.Code,
                            IsActive = record.IsActive,
                            CreatedBy = record.a_user.Username,
                            CreatedDate = record.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                            UpdatedBy = record.UpdatedBy != null ? record.a_user2.Username : string.Empty,
                            UpdatedDate = record.UpdatedDate != null ? record.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty,
                            DeactivatedBy = record.DeactivatedBy != null ? record.a_user1.Username : string.Empty,
                            DeactivatedDate = record.DeactivatedDate != null ? record.DeactivatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty
                        });
                    }

                    response.Success = true;
                    // With no code filter, the message shows empty braces.
                    response.Message = "Record matching " + Localization.a_vendor_Code + " Code {" + code + "} retrieved successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! No record found matching " + Localization.a_vendor_Code + " code {" + code + "}!";
                }

            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = "Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(e);
            }

            return response;
        }

        /// <summary>
        /// Changes only the description of the active vendor with the given code, recording the
        /// updater and local time. The code is the lookup key and cannot be changed here, and the
        /// company is left as it is.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(VendorFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                var get_data = await db.a_vendor.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive);

                if (get_data != null)
                {
                    // Unlike Create, there is no empty check, so an empty description is accepted.
                    if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                    }
                    else
                    {
                        get_data.Description = data.Description;
                        get_data.IsActive = true;
                        get_data.UpdatedBy = userid;
                        get_data.UpdatedDate = DateTime.Now;

                        // Marking the whole entity Modified means every mapped column is written
                        // on save, not only the changed ones.
                        db.Entry(get_data).State = System.Data.Entity.EntityState.Modified;

                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Localization.a_vendor_Code + " code {" + data.Code + "} updated successfully!";

                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_vendor_Code + " code {" + data.Code + "} is not found!";
                }

            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Localization.a_vendor_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return response;
        }

        /// <summary>
        /// Tries a physical delete of the active vendor with this code. If that save fails for any
        /// reason, it deactivates the row instead, stamping the deactivator and local time. Both
        /// paths report Success true; only a missing active vendor or a failed deactivation save
        /// yields false.
        /// </summary>
        public static async Task<JsonDefaultResponse> Delete(string code, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                var get_data = await db.a_vendor.FirstOrDefaultAsync(s => s.Code == code && s.IsActive);

                if (get_data != null)
                {
                    try
                    {
                        db.a_vendor.Remove(get_data);

                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Localization.a_vendor_Code + " code {" + code + "} deleted successfully!";

                    }
                    catch (Exception ex)
                    {
                        // The failed Remove leaves the entry tracked as Deleted. Setting its state
                        // to Modified below is what turns the retry into an update; otherwise the
                        // second save would attempt the delete again.
                        get_data.IsActive = false;
                        get_data.DeactivatedBy = userid;
                        get_data.DeactivatedDate = DateTime.Now;

                        db.Entry(get_data).State = System.Data.Entity.EntityState.Modified;

                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Localization.a_vendor_Code + " code {" + code + "} cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_vendor_Code + " code {" + code + "} is not found!";
                }

            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Localization.a_vendor_Code + " code {" + code + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return response;
        }

        /// <summary>
        /// Bulk upserts vendors from an import list in one transaction. Existing active vendors for
        /// all incoming codes are fetched in a single query. Rows with an empty code are skipped,
        /// empty descriptions become DEFAULT, and new codes are queued as inserts for company
        /// compid. Existing vendors are queued only when their description changes. There is no
        /// try/catch here, so failures propagate, and Success is set without a Message.
        /// </summary>
        public static async Task<JsonDefaultResponse> CreateWELVELIA(List<VendorFormat> data, int userid, int compid)
        {
            var response = new JsonDefaultResponse();

            var db = new CyrivelDataEntities();

            // Dapper and Dapper Plus reuse the Entity Framework context's underlying connection,
            // which this using block disposes at its end.
            using (var conn = db.Database.Connection)
            {

                // Async flow is enabled so the ambient transaction follows the awaited query
                // across threads; without it, the awaited call could run outside the scope.
                using (var scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
                {
                    using (var context = new DapperPlusContext(conn))
                    {
                        // Declares VendorId as the identity key the merge uses to tell existing
                        // rows, which were fetched with their ids, from new ones.
                        context.Entity<a_vendor>().Identity(vendor => vendor.VendorId);

                        string sql1 = "SELECT * FROM a_vendor WHERE Code IN @vendorCode AND IsActive";

                        // One round trip fetches all codes, using Dapper's list expansion of the
                        // IN parameter, instead of one lookup per import row.
                        var existing_vendors = (await conn.QueryAsync<a_vendor>(sql1, new
                        {
                            vendorCode = data.Select(x => x.Code).ToList()
                        }));

                        var list = new List<a_vendor>();

                        foreach (var record in data)
                        {
                            var validate_item = string.IsNullOrEmpty(record.Code);
                            var validate_description = string.IsNullOrEmpty(record.Description);

                            if (!validate_item)
                            {
                                if (validate_description)
                                {
                                    record.Description = "DEFAULT";
                                }

                                // A code repeated within the import reuses the row already
                                // queued for it, so the last description wins.
                                var get_data = existing_vendors.FirstOrDefault(x => x.Code == record.Code) ?? list.FirstOrDefault(x => x.Code == record.Code);

                                if (get_data == null)
                                {
                                    get_data = new a_vendor();

                                    get_data.CompanyId = compid;

                                    get_data.Code = record.Code;
                                    get_data.Description = record.Description;

                                    get_data.IsActive = true;

                                    get_data.CreatedBy = userid;
                                    get_data.CreatedDate = DateTime.Now;

                                    list.Add(get_data);
                                }
                                else
                                {
                                    // Unchanged existing vendors are never queued, so the merge
                                    // leaves them untouched. A repeat of a new code with a
                                    // different description also lands here, so that new row
                                    // receives UpdatedBy and UpdatedDate as well. For example,
                                    // importing A with x and then A with y queues one insert for A
                                    // with description y and update stamps.
                                    if (get_data.Description != record.Description)
                                    {
                                        get_data.Description = record.Description;

                                        get_data.UpdatedBy = userid;
                                        get_data.UpdatedDate = DateTime.Now;

                                        // Contains compares references, which prevents queuing the
                                        // same existing vendor twice when its code repeats in the
                                        // import.
                                        if (!list.Contains(get_data))
                                            list.Add(get_data);
                                    }
                                }
                            }
                        }

                        // Nothing reaches the database until this merge. If it throws, Complete is
                        // never called, and disposing the scope rolls the transaction back.
                        context.BulkMerge(list);

                        response.Success = true;

                        // The transaction commits only when the completed scope is disposed at the
                        // end of its using block.
                        scope.Complete();
                    }
                }
            }

            return response;
        }
    }
}
