/*
 * Creates, lists, updates and deactivates item size records through Dapper, using the connection
 * of a new entity context on each call. Create and Update check each submitted item in turn and
 * record one result per item in responseDetail. Create writes all accepted items in one bulk
 * insert after the loop, while Update runs a bulk update after each item that passes the null and
 * empty checks. Read joins each size with its company and creator, then filters and pages the list
 * in memory. Delete never removes a row: it clears IsActive and records who deactivated it and
 * when.
 */
#region namespace
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Standard;
using MongoDB.Driver;
using MySqlX.XDevAPI.Relational;
using Newtonsoft.Json;
using RestSharp;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
#endregion

namespace Cyrivel.Core.V1.Logics
{
    public class MasterDataItemSize
    {
        public static async Task<JsonDetailedResponse> Create(JsonItemSize data, int userid)
        {
            var DbEntity = new CyrivelDataEntities();
            // Replaced for each item in the loop; the instance created here is only touched by the
            // outer catch.
            DetailedResponseFormat response = new DetailedResponseFormat() { };
            JsonDetailedResponse postResponse = new JsonDetailedResponse() { };

            try
            {
                // Disposing the using block closes the context's connection once the whole batch
                // is done.
                using (IDbConnection conn = DbEntity.Database.Connection)
                {
                    // Loads every row, active or not, once. The duplicate check below compares
                    // only against this snapshot, so two items with the same code in one request
                    // both pass it.
                    var Itemsize = conn.Query<a_item_size>("select * from a_item_size").ToList();
                    var itemsizelist = new List<a_item_size>();
                    foreach (var item in data.ItemSize)
                    {
                        response = new DetailedResponseFormat();
                        try
                        {
                            // Runs before the validation chain, so a null Company throws here and
                            // is reported through the catch below rather than as an empty-company
                            // message.
                            var acompany = conn.QueryFirstOrDefault<a_company>("select * from a_company where Name = @Company", new { Company = item.Company.Trim() });

                            response.Identifier = item.Code;
                            if (string.IsNullOrWhiteSpace(item.Code)) { response.Success = false; response.Message = "Code cannot be empty"; }
                            else if (string.IsNullOrWhiteSpace(item.Description)) { response.Success = false; response.Message = "Description cannot be empty"; }
                            else if (string.IsNullOrWhiteSpace(item.Company)) { response.Success = false; response.Message = "Company cannot be empty"; }
                            else if (item.Code.Length > 25) { response.Success = false; response.Message = "Code cannot be more than 25 characters"; }
                            else if (Itemsize.Any(x => x.Code.ToLower() == item.Code.Trim().ToLower()))
                            {
                                response.Success = false; response.Message = "Duplicated code found!";
                            }
                            else if (item.Description.Length > 100) { response.Success = false; response.Message = "Description cannot be more than 100 characters"; }
                            else if (acompany == null) { response.Success = false; response.Message = "Company not found"; }
                            else
                            {
                                // Code and Description are stored as submitted, without trimming.
                                a_item_size add = new a_item_size
                                {
                                    Code = item.Code,
                                    Description = item.Description,
                                    CompanyId = acompany.CompanyId,

                                    IsActive = true,
                                    CreatedBy = userid,
                                    CreatedDate = DateTime.Now,
                                };

                                itemsizelist.Add(add);
                                // Success here only means the item passed validation; the bulk
                                // insert below can still turn it into a failure.
                                response.Success = true; response.Message = "Data " + item.Code + " successfully inserted";
                            }
                        }
                        catch (Exception ex)
                        {
                            response.Identifier = item.Code; response.Success = false; response.Message = "Item size code {" + item.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
                        }
                        postResponse.responseDetail.Add(response);
                    }

                    // Runs once for the whole batch, so a failure here marks every item that had
                    // reported success as failed.
                    try
                    {
                        // itemsizelist holds only validated items; an empty list still reaches
                        // this call.
                        conn.BulkInsert(itemsizelist);
                    }
                    catch (Exception ex)
                    {
                        foreach (var r in postResponse.responseDetail.Where(x => x.Success == true))
                        {
                            r.Success = false; r.Message = "Item size code {" + r.Identifier + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
                        }
                    }
                }
            }
            catch (Exception ex) { response.Success = false; response.Message = "Item size creation hit an exception error - " + LogHelper.GetExceptionMessage(ex); }

            return postResponse;
        }
        public static async Task<JsonItemSizeListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            var DbEntity = new CyrivelDataEntities();
            JsonItemSizeListing response = new JsonItemSizeListing() { };

            try
            {
                using (IDbConnection connection = DbEntity.Database.Connection)
                {
                    // Inner joins drop sizes whose company or creator row is missing, and the
                    // where clause keeps only active rows. The mapper attaches the company and
                    // user so their names can be shown below.
                    var itemsize = (await connection.QueryAsync<a_item_size, a_company, a_user, a_item_size>("select * , b.Name, c.Username from a_item_size a inner join a_company b on a.CompanyId = b.CompanyId inner join a_user c on a.CreatedBy = c.UserId where a.IsActive", (itemsize, company, user) =>
                    {
                        itemsize.a_company = company;
                        itemsize.a_user = user;
                        return itemsize;
                    }, splitOn: "CompanyId, UserId")).ToList();

                    // Filters run on the loaded list in this order: exact, case-sensitive code
                    // match, then IsActive, then offset, then limit.
                    if (itemsize.Count > 0)
                    {
                        //filtering
                        if (code != null) { itemsize = itemsize.Where(x => x.Code == code).ToList(); }
                        // Because only active rows are loaded, passing isactive as false leaves
                        // the list empty and yields the not-found message.
                        if (isactive != null) { itemsize = itemsize.Where(x => x.IsActive == isactive).ToList(); }
                        // With 10 rows, offset 3 and limit 5 keep rows 4 to 8. Zero or negative
                        // values turn that part of the paging off.
                        if (offset > 0) { itemsize = itemsize.Skip(offset).ToList(); }
                        if (limit > 0) { itemsize = itemsize.Take(limit).ToList(); }

                        if (itemsize.Count > 0)
                        {
                            foreach (var item in itemsize)
                            {
                                // Dates use the "yyyMMdd HH:mm:ss" pattern, with no separators in
                                // the date part. Each set UpdatedBy or DeactivatedBy costs one
                                // extra user query per row, and an id with no matching user
                                // throws, which ends the whole read in the catch.
                                ItemSizeViewFormat output = new ItemSizeViewFormat
                                {
                                    Code = item.Code,
                                    Description = item.Description,
                                    Company = item.a_company.Name,
                                    IsActive = item.IsActive,
                                    CreatedBy = item.a_user.Username,
                                    CreatedDate = item.CreatedDate.ToString("yyyMMdd HH:mm:ss"),
                                    UpdatedBy = item.UpdatedBy == null ? null : connection.QueryFirstOrDefault<a_user>("select * from a_user where UserId = @userid", new { userid = item.UpdatedBy }).Username,
                                    UpdatedDate = item.UpdatedDate == null ? null : item.UpdatedDate.Value.ToString("yyyMMdd HH:mm:ss"),
                                    DeactivatedBy = item.DeactivatedBy == null ? null : connection.QueryFirstOrDefault<a_user>("select * from a_user where UserId = @userid", new { userid = item.DeactivatedBy }).Username,
                                    DeactivatedDate = item.DeactivatedDate == null ? null : item.DeactivatedDate.Value.ToString("yyyMMdd HH:mm:ss"),
                                };
                                response.ItemSizeListing.Add(output);
                            }
                            response.Success = true; response.Message = "Record matching Item Size retrieved successfully!";
                        }
                        else
                        {
                            // The message names the code filter even when it was null or when the
                            // list was emptied by the isactive filter or by paging.
                            response.Success = false; response.Message = "Error! No record found matching Item Size code {" + code + "}!";
                        }
                    }
                    else
                    {
                        response.Success = false; response.Message = "Error! No record found matching Item Size code {" + code + "}!";
                    }
                }
            }
            catch (Exception ex)
            {
                response.Success = false; response.Message = "Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(ex);
            }

            return response;
        }
        public static async Task<JsonDetailedResponse> Update(JsonItemSize data, int userid)
        {
            var DbEntity = new CyrivelDataEntities();
            DetailedResponseFormat response = new DetailedResponseFormat() { };
            JsonDetailedResponse postResponse = new JsonDetailedResponse() { };

            try
            {
                using (IDbConnection conn = DbEntity.Database.Connection)
                {
                    var Itemsize = conn.Query<a_item_size>("select * from a_item_size").ToList();
                    var asizelist = new List<a_item_size>();
                    foreach (var item in data.ItemSize)
                    {
                        response = new DetailedResponseFormat();
                        response.Identifier = item.Code;
                        // Null checks come before the trimmed-empty checks so that Trim is never
                        // called on null; both kinds report the same message.
                        if (item.Code == null) { response.Success = false; response.Message = "Code cannot be empty"; }
                        else if (item.Description == null) { response.Success = false; response.Message = "Description cannot be empty"; }
                        else if (item.Company == null) { response.Success = false; response.Message = "Company cannot be empty"; }
                        else if (item.Code.Trim() == string.Empty) { response.Success = false; response.Message = "Code cannot be empty"; }
                        else if (item.Description.Trim() == string.Empty) { response.Success = false; response.Message = "Description cannot be empty"; }
                        else if (item.Company.Trim() == string.Empty) { response.Success = false; response.Message = "Company cannot be empty"; }
                        else
                        {
                            try
                            {
                                var acompany = conn.QueryFirstOrDefault<a_company>("select * from a_company where Name = @Company", new { Company = item.Company.Trim() });
                                // Only an active row with the trimmed code can be updated. An
                                // inactive or unknown code gives the not-found message.
                                var asize = conn.QueryFirstOrDefault<a_item_size>("select * from a_item_size where Code = @code and IsActive", new { code = item.Code.Trim() });


                                if (asize != null)
                                {
                                    if (acompany == null) { response.Success = false; response.Message = "Company not found"; }
                                    else if (item.Code.Length > 25) { response.Success = false; response.Message = "Code cannot be more than 25 characters"; }
                                    else if (item.Description.Length > 100) { response.Success = false; response.Message = "Description cannot be more than 100 characters"; }
                                    else
                                    {
                                        // Only Description, IsActive and the update stamps change.
                                        // The company lookup must find a row, but CompanyId is
                                        // left as it was.
                                        asize.Description = item.Description;
                                        asize.IsActive = true;
                                        asize.UpdatedBy = userid;
                                        asize.UpdatedDate = DateTime.Now;

                                        asizelist.Add(asize);
                                        response.Success = true; response.Message = "Data " + item.Code + " successfully inserted";
                                    }
                                }
                                else
                                {
                                    response.Success = false; response.Message = "Error! Item Size code {" + item.Code + "} is not found!";
                                }
                                //save changes
                                conn.BulkUpdate(asizelist);
                            }
                            catch (Exception ex)
                            {
                                response.Success = false; response.Message = "Item Size code {" + item.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
                            }
                        }

                        postResponse.responseDetail.Add(response);
                    }
                }
            }
            catch (Exception ex) { response.Success = false; response.Message = "Item Size update hit an exception error - " + LogHelper.GetExceptionMessage(ex); }

            return postResponse;
        }
        public static async Task<JsonDefaultResponse> Delete(string code, int userid)
        {
            var DbEntity = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse() { };

            try
            {
                using (IDbConnection connection = DbEntity.Database.Connection)
                {
                    // A null code is rejected before any lookup; any other code is trimmed and
                    // looked up as given.
                    if (code == null) { response.Success = false; response.Message = "Error! " + Resources.Localization.a_item_size_Code + "cannot be empty"; }
                    else if (code.Trim() == null) { response.Success = false; response.Message = "Error! " + Resources.Localization.a_item_size_Code + "cannot be empty"; }
                    else
                    {
                        // Only an active row is found, so deleting a code that is already
                        // deactivated reports it as not found.
                        var asize = connection.QueryFirstOrDefault<a_item_size>("select * from a_item_size where Code = @code and IsActive", new { code = code.Trim() });
                        if (asize != null)
                        {
                            try
                            {
                                asize.IsActive = false;
                                asize.DeactivatedBy = userid;
                                asize.DeactivatedDate = DateTime.Now;

                                // The row stays in the table and is only marked inactive, with who
                                // deactivated it and when.
                                connection.BulkUpdate(asize);

                                response.Success = true; response.Message = Resources.Localization.a_item_size_Code + " code {" + code + "} deleted successfully!";
                            }
                            catch (Exception ex)
                            {
                                // If the first update throws, the same deactivation is tried once
                                // more and reported as success with the deactivation wording. If
                                // that second attempt also throws, the outer catch reports the
                                // failure.
                                asize.IsActive = false;
                                asize.DeactivatedBy = userid;
                                asize.DeactivatedDate = DateTime.Now;

                                connection.BulkUpdate(asize);

                                response.Success = true; response.Message = Resources.Localization.a_item_size_Code + " code {" + code + "} cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                            }
                        }
                        else
                        {
                            response.Success = false; response.Message = "Error! " + Resources.Localization.a_item_size_Code + " code {" + code + "} is not found!";
                        }
                    }
                }
            }
            catch (Exception ex) { response.Success = false; response.Message = Resources.Localization.a_item_size_Code + " code {" + code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex); }

            return response;
        }
    }
}
