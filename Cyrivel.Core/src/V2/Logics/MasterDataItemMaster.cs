/*
 * Creates, lists, updates and removes item master rows together with their unit-of-measure (UOM)
 * rows. It does this in two styles. Single-record methods go through the Entity Framework context.
 * List methods suffixed _Dapper run SQL over a MySQL connection from GetConnection and write in
 * bulk with Z.Dapper.Plus inside one transaction. Each method that returns a response catches its
 * own exceptions and reports the outcome there instead of throwing. Single-record methods give one
 * Success flag and message, while list methods give one detail entry per input followed by a
 * summary entry whose Identifier is "N/A".
 */
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Z.Dapper.Plus;
using Cyrivel.Core.Helpers;
using MySql.Data.MySqlClient;
using System.Data.Entity.Core.EntityClient;
using HttpPostAttribute = Microsoft.AspNetCore.Mvc.HttpPostAttribute;
using AuthorizeAttribute = Microsoft.AspNetCore.Authorization.AuthorizeAttribute;

namespace Cyrivel.Core.V2.Logics
{
    public static class MasterDataItemMaster
    {
        /// <summary>
        /// Validation runs in a fixed order and returns at the first failure, so a request missing
        /// both Code and Description reports only the Code error. The master row is written by one
        /// SaveChangesAsync and its UOM row by a second. Each save commits on its own, so an
        /// exception during the second save is reported by the catch while the master row from the
        /// first save stays stored.
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(ItemMasterFormat data, int userid, int compid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                // Only an active row blocks the code here, so a deactivated master with the same
                // code does not stop creation; Create_Dapper's existence count also counts
                // inactive rows.
                var item_master = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);
                if (item_master == null)
                {

                    // Emptiness is tested before the length checks below, so those Length reads
                    // never run on a null Code or Description.
                    if (string.IsNullOrEmpty(data.Code))
                    {
                        response.Success = false;
                        response.Message = "Error! Code cannot be empty!";
                        return response;
                    }

                    if (string.IsNullOrEmpty(data.Description))
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be empty!";
                        return response;
                    }

                    if (string.IsNullOrEmpty(data.ItemGroup))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_item_group_Code + " cannot be empty!";
                        return response;
                    }

                    if (string.IsNullOrEmpty(data.ItemBrand))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_item_brand_Code + " cannot be empty!";
                        return response;
                    }

                    if (string.IsNullOrEmpty(data.ItemUOM))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_item_uom_Code + " cannot be empty!";
                        return response;
                    }

                    // Limits are inclusive: a 100-character code passes and a 101-character one
                    // fails; Description allows up to 250.
                    if (data.Code.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Code cannot be more than 100 characters!";
                        return response;
                    }

                    if (data.Description.Length > 250)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 250 characters!";
                        return response;
                    }

                    // Group and brand are matched by the Code strings from the request and must be
                    // active; the UOM flag is tested after both of them.
                    var any_item_group = await db.a_item_group.AnyAsync(x => x.Code == data.ItemGroup && x.IsActive == true);
                    var any_item_brand = await db.a_item_brand.AnyAsync(x => x.Code == data.ItemBrand && x.IsActive == true);
                    var any_item_uom = await db.a_item_uom.AnyAsync(x => x.Code == data.ItemUOM && x.a_item_master.Code == data.Code && x.a_item_master.IsActive == true && x.IsActive == true);

                    if (!any_item_group)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_item_group_Code + " not found!";
                        return response;
                    }

                    if (!any_item_brand)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_item_brand_Code + " not found!";
                        return response;
                    }

                    if (any_item_uom)
                    {
                        response.Success = false;
                        response.Message = "Error! Duplicated " + Resources.Localization.a_item_uom_Code + " found!";
                        return response;
                    }

                    // The rows are read again to get their ids, since AnyAsync above only proved
                    // that an active row with each code exists.
                    var item_group = await db.a_item_group.FirstOrDefaultAsync(x => x.Code == data.ItemGroup && x.IsActive);
                    var item_brand = await db.a_item_brand.FirstOrDefaultAsync(x => x.Code == data.ItemBrand && x.IsActive);

                    item_master = new a_item_master();
                    item_master.Code = data.Code;
                    item_master.Description = data.Description;
                    item_master.ItemGroupId = item_group.ItemGroupId;
                    item_master.ItemBrandId = item_brand.ItemBrandId;
                    item_master.IsActive = true;
                    item_master.CreatedBy = userid;
                    item_master.CreatedDate = DateTime.Now;

                    db.a_item_master.Add(item_master);

                    // This save makes the database assign item_master.ItemMasterId, which the UOM
                    // row below needs as its ItemMasterId link.
                    await db.SaveChangesAsync();

                    // The UOM gets the same text for Code and Description, and its CompanyId comes
                    // from compid rather than the request.
                    var itemUOM = new a_item_uom();

                    itemUOM.CompanyId = compid;
                    itemUOM.Code = data.ItemUOM;
                    itemUOM.Description = data.ItemUOM;
                    itemUOM.ItemMasterId = item_master.ItemMasterId;
                    itemUOM.IsActive = true;
                    itemUOM.CreatedBy = userid;
                    itemUOM.CreatedDate = DateTime.Now;

                    db.a_item_uom.Add(itemUOM);

                    await db.SaveChangesAsync();

                    response.Success = true;
                    response.Message = Resources.Localization.a_item_master_Code + " code {" + data.Code + "} created successfully!";
                }
                else
                {
                    // Reached when an active master already holds the code; nothing is written in
                    // this case.
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_item_master_Code + " code {" + data.Code + "} already exist!";
                }
            }
            catch (Exception ex)
            {
                // Any exception from a query or from either save ends here, with the request's
                // Code in the message.
                response.Success = false;
                response.Message = Resources.Localization.a_item_master_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Reuses the connection string named CyrivelDataEntities that the Entity Framework context
        /// reads. An Entity Framework string starts with metadata= and wraps the real provider
        /// string, which EntityConnectionStringBuilder extracts; any other string is used as is.
        /// The prefix test lowercases first, so METADATA= matches too. The connection comes back
        /// closed: Dapper's query calls open and close it on their own, and the bulk paths call
        /// Open before starting a transaction.
        /// </summary>
        internal static MySqlConnection GetConnection()
        {
            var connectionstring = ConfigurationManager.ConnectionStrings["CyrivelDataEntities"].ToString();
            if(connectionstring.ToLower().StartsWith("metadata=")) {
                connectionstring = new EntityConnectionStringBuilder(connectionstring).ProviderConnectionString;
            }
            return new MySqlConnection(connectionstring);
        }

        /// <summary>
        /// Validates every item first and inserts only when all pass, so one invalid entry blocks
        /// the whole list. Each item gets one detail entry whose Identifier is its Code, and one
        /// extra entry with Identifier N/A gives the overall result. Per-item success messages are
        /// written during validation, before any insert runs, so only the N/A entry tells whether
        /// rows were stored.
        /// </summary>
        [HttpPost]
        [Authorize]
        public static async Task<JsonDetailedResponse> Create_Dapper(List<a_item_master> data, int userid, int compid)
        {
            var response = new JsonDetailedResponse();
            var all_valid_data = true;

            try
            {
                // The using block disposes the connection on every exit, including both catch
                // paths.
                using (IDbConnection connection = GetConnection())
                {
                    // Registering ItemUomId as identity makes the bulk insert write each generated
                    // UOM key back into its entity.
                    DapperPlusManager.Entity<a_item_uom>().Identity(itemUOM => itemUOM.ItemUomId);
                    // ItemMasterId is registered as identity the same way, and the UOM collection
                    // is left out of the master's own columns. AfterAction then copies each new
                    // ItemMasterId into that master's UOM children after an insert or merge, which
                    // is what gives the child rows stored by ThenBulkInsert their link.
                    DapperPlusManager.Entity<a_item_master>()
                        .Identity(itemMaster => itemMaster.ItemMasterId)
                        .Ignore(itemMaster => itemMaster.a_item_uom)
                        .AfterAction((Action, itemMaster) =>
                        {
                            if (Action == DapperPlusActionKind.Insert || Action == DapperPlusActionKind.Merge)
                            {
                                itemMaster.a_item_uom.ToList().ForEach(itemUOM =>
                                {
                                    itemUOM.ItemMasterId = itemMaster.ItemMasterId;
                                });
                            }
                        });

                    // This loop only validates and stamps audit fields; nothing is written until
                    // every item has been checked.
                    foreach (var item_master in data)
                    {
                        var responseDetail = new DetailedResponseFormat();
                        // Using the Code as Identifier lets callers pair each entry with its
                        // input. The checks below form one else-if chain: existence, brand, group,
                        // UOM duplicate, optional references, stock level, then lengths. An item
                        // reports only its first failing check.
                        responseDetail.Identifier = item_master.Code;

                        // The six lookups and the existence count run for every item, whichever
                        // check later fails.
                        var item_group = connection.QueryFirstOrDefault<a_item_group>("SELECT * FROM a_item_group WHERE ItemGroupId = @ItemGroupId AND IsActive = 1", new { ItemGroupId = item_master.ItemGroupId });
                        var item_brand = connection.QueryFirstOrDefault<a_item_brand>("SELECT * FROM a_item_brand WHERE ItemBrandId = @ItemBrandId AND IsActive = 1", new { ItemBrandId = item_master.ItemBrandId });
                        // A UOM is a duplicate when an active row with the item's first UOM code
                        // belongs to an active master with the same item code. Only the first UOM
                        // entry is checked. An item with an empty a_item_uom list makes
                        // FirstOrDefault return null, so the Code read throws and the outer catch
                        // reports a single N/A failure.
                        var item_uom = connection.QueryFirstOrDefault<a_item_uom>("SELECT * FROM a_item_uom WHERE Code = @uom AND EXISTS (SELECT 1 FROM a_item_master WHERE Code = @code AND IsActive = 1 AND a_item_master.ItemMasterId = a_item_uom.ItemMasterId) AND IsActive = 1",
                            new { uom = item_master.a_item_uom.FirstOrDefault().Code, code = item_master.Code });
                        // Sub group 2, size and color are optional. The checks below fail them
                        // only when an id was supplied and no active row matched it.
                        var item_sub_group2 = connection.QueryFirstOrDefault<a_item_sub_group2>("SELECT * FROM a_item_sub_group2 WHERE ItemSubGroup2Id = @id AND IsActive = 1", new { id = item_master.ItemSubGroup2Id });
                        var item_size = connection.QueryFirstOrDefault<a_item_size>("SELECT * FROM a_item_size WHERE ItemSizeId = @id AND IsActive = 1", new { id = item_master.ItemSizeId });
                        var item_color = connection.QueryFirstOrDefault<a_item_color>("SELECT * FROM a_item_color WHERE ItemColorId = @id AND IsActive = 1", new { id = item_master.ItemColorId });

                        // COUNT(*) is read as a bool, so 0 gives false and any higher count gives
                        // true. There is no IsActive filter here, so a deactivated master with the
                        // same code also blocks creation.
                        if (connection.QueryFirstOrDefault<bool>("SELECT COUNT(*) FROM a_item_master WHERE Code = @Code", new { Code = item_master.Code }))
                        {
                            responseDetail.Success = false;
                            responseDetail.Message = "Item Master already existed.";
                            all_valid_data = false;
                        }
                        else if (item_brand == null)
                        {
                            responseDetail.Success = false;
                            responseDetail.Message = "Inactive/Invalid " + Resources.Localization.a_item_brand_Code + " selected.";
                            all_valid_data = false;
                        }
                        else if (item_group == null)
                        {
                            responseDetail.Success = false;
                            responseDetail.Message = "Inactive/Invalid " + Resources.Localization.a_item_group_Code + " selected.";
                            all_valid_data = false;
                        }
                        else if (item_uom != null)
                        {
                            responseDetail.Success = false;
                            responseDetail.Message = "Duplicated " + Resources.Localization.a_item_uom_Code + " found!";
                            all_valid_data = false;
                        }
                        else if (item_master.ItemSubGroup2Id != null && item_sub_group2 == null)
                        {
                            responseDetail.Success = false;
                            responseDetail.Message = "Inactive/Invalid " + Resources.Localization.a_item_sub_group2_Code + " selected.";
                            all_valid_data = false;
                        }
                        else if (item_master.ItemSizeId != null && item_size == null)
                        {
                            responseDetail.Success = false;
                            responseDetail.Message = "Inactive/Invalid " + Resources.Localization.a_item_size_Code + " selected.";
                            all_valid_data = false;
                        }
                        else if (item_master.ItemColorId != null && item_color == null)
                        {
                            responseDetail.Success = false;
                            responseDetail.Message = "Inactive/Invalid " + Resources.Localization.a_item_color_Code + " selected.";
                            all_valid_data = false;
                        }
                        else if (item_master.MinStockLevel != null && item_master.MinStockLevel < 0)
                        {
                            // MinStockLevel may be null; only a supplied negative value fails, so
                            // 0 passes and -1 fails.
                            responseDetail.Success = false;
                            responseDetail.Message = Resources.Localization.a_item_master_MinStockLevel + " cannot be negative value.";
                            all_valid_data = false;
                        }
                        else if (item_master.Code.Length > 100)
                        {
                            // Length checks come last in the chain, so an over-long code that also
                            // names an inactive brand reports the brand error.
                            responseDetail.Success = false;
                            responseDetail.Message = "Code cannot be more than 100 characters.";
                            all_valid_data = false;
                        }
                        else if (item_master.Description.Length > 250)
                        {
                            responseDetail.Success = false;
                            responseDetail.Message = "Description cannot be more than 250 characters.";
                            all_valid_data = false;
                        }
                        else
                        {
                            // Only items that pass reach this branch. CreatedBy and CreatedDate on
                            // the master, and CompanyId, CreatedBy and CreatedDate on every UOM,
                            // are overwritten with the caller's values whatever the request
                            // carried.
                            item_master.CreatedBy = userid;
                            item_master.CreatedDate = DateTime.Now;
                            foreach (var itemUOM in item_master.a_item_uom)
                            {
                                itemUOM.CompanyId = compid;
                                itemUOM.CreatedBy = userid;
                                itemUOM.CreatedDate = DateTime.Now;
                            }
                            responseDetail.Success = true;
                            responseDetail.Message = Resources.Localization.a_item_master_Code + " code {" + item_master.Code + "} created successfully.";
                        }
                        // Every item adds exactly one detail entry, pass or fail, in input order,
                        // before the trailing N/A entry.
                        response.responseDetail.Add(responseDetail);
                    }

                    // The connection is opened and written to only when every item passed.
                    if (all_valid_data)
                    {
                        // BeginTransaction needs an open connection; the lookups above left
                        // opening and closing to Dapper.
                        connection.Open();
                        var transaction = connection.BeginTransaction();

                        try
                        {
                            // BulkInsert stores the masters and fills their ItemMasterId values.
                            // The AfterAction mapping copies those ids into the UOM children, and
                            // ThenBulkInsert then stores every UOM of every master, all inside
                            // this transaction.
                            await transaction.BulkActionAsync(t => t.BulkInsert(data).ThenBulkInsert(x => x.a_item_uom));
                            transaction.Commit();
                            response.responseDetail.Add(new DetailedResponseFormat { Identifier = "N/A", Success = true, Message = "All items created successfully." });
                        }
                        catch (Exception ex)
                        {
                            // Rollback undoes masters already inserted, so a failure while
                            // inserting UOMs leaves no rows behind; the per-item success entries
                            // added earlier stay in the response.
                            transaction.Rollback();
                            response.responseDetail.Add(new DetailedResponseFormat { Identifier = "N/A", Success = false, Message = "Creation of " + Resources.Localization.a_item_master_Code + " hit an exception error - " + LogHelper.GetExceptionMessage(ex) + " No item is created." });
                        }
                    }
                    else
                    {
                        // Reached when at least one item failed; no transaction is started and no
                        // row is written.
                        response.responseDetail.Add(new DetailedResponseFormat { Identifier = "N/A", Success = false, Message = "One or more items failed validation. No item is created." });
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the bulk step, such as a lookup query or a missing UOM
                // list; detail entries added before the failure stay in the list.
                var responseDetail = new DetailedResponseFormat();
                responseDetail.Identifier = "N/A";
                responseDetail.Success = false;
                responseDetail.Message = "Creation of " + Resources.Localization.a_item_master_Code + " hit an exception error - " + LogHelper.GetExceptionMessage(ex) + " No item is created.";
                response.responseDetail.Add(responseDetail);
            }

            return response;
        }

        /// <summary>
        /// Loads the whole a_item_master table into memory and applies every filter in LINQ: exact
        /// Code match, IsActive match, then Skip and Take. The emptiness test runs on the
        /// unfiltered table. Filters that match nothing therefore still return Success with an
        /// empty listing, and only an empty table gives the not-found message.
        /// </summary>
        public static async Task<JsonItemMastersListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonItemMastersListing();

            try
            {
                var item_masters = await db.a_item_master.ToListAsync();
                if (item_masters.Count > 0)
                {
                    if (!string.IsNullOrEmpty(code))
                    {
                        item_masters = item_masters.Where(s => s.Code == code).ToList();
                    }

                    // A null isactive keeps active and inactive rows alike.
                    if (isactive != null)
                    {
                        item_masters = item_masters.Where(s => s.IsActive == isactive.Value).ToList();
                    }

                    // Offset is applied before limit: with 50 rows, offset 10 and limit 5 return
                    // rows 11 to 15. Zero or negative values skip that step.
                    if (offset > 0)
                    {
                        item_masters = item_masters.Skip(offset).ToList();
                    }

                    if (limit > 0)
                    {
                        item_masters = item_masters.Take(limit).ToList();
                    }

                    // Each listed master issues its own UOM query, so a listing of n masters costs
                    // n extra queries.
                    foreach (var item_master in item_masters)
                    {
                        // The UOM is matched through the master's code and both active flags, so
                        // an inactive master shows an empty UOM. When several active UOMs exist,
                        // whichever row the query returns first is shown.
                        var item_uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.a_item_master.Code == item_master.Code && x.a_item_master.IsActive == true && x.IsActive == true);

                        // Dates use day-month-year with 24-hour time, and unset optional audit
                        // fields become empty strings. The code reads the creator's username from
                        // a_user, the updater's from a_user2 and the deactivator's from a_user1.
                        var view = new ItemMastersViewFormat
                        {
                            Code = item_master.Code,
                            Description = item_master.Description,
                            ItemBrand = item_master.a_item_brand.Code,
                            ItemGroup = item_master.a_item_group.Code,
                            ItemUOM = item_uom == null ? string.Empty : item_uom.Code,

                            IsActive = item_master.IsActive,
                            CreatedBy = item_master.a_user.Username,

                            CreatedDate = item_master.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                            UpdatedBy = item_master.UpdatedBy == null ? string.Empty : item_master.a_user2.Username,
                            UpdatedDate = item_master.UpdatedDate == null ? string.Empty : ((DateTime)item_master.UpdatedDate).ToString("dd-MM-yyyy HH:mm:ss"),
                            DeactivatedBy = item_master.DeactivatedBy == null ? string.Empty : item_master.a_user1.Username,
                            DeactivatedDate = item_master.DeactivatedDate == null ? string.Empty : ((DateTime)item_master.DeactivatedDate).ToString("dd-MM-yyyy HH:mm:ss"),
                        };

                        response.ItemMasterListing.Add(view);
                    }

                    response.Success = true;
                    // The message embeds code even when it is empty, leaving nothing between the
                    // braces.
                    response.Message = "Record matching " + Resources.Localization.a_item_master_Code + " Code {" + code + "} retrieved successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! No record found matching " + Resources.Localization.a_item_master_Code + " code {" + code + "}!";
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
        /// Produces the same listing as Read but filters and pages in SQL, so only the selected
        /// rows are fetched. Unlike Read, a filter that matches nothing reports failure. For each
        /// row it then runs separate queries for the UOM, brand code, group code and usernames.
        /// </summary>
        public static async Task<JsonItemMastersListing> Read_Dapper(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            var response = new JsonItemMastersListing();

            try
            {
                var item_masters = new List<a_item_master>();

                using (IDbConnection connection = GetConnection())
                {
                    // WHERE True lets each optional filter below be appended with a leading AND,
                    // whether or not an earlier filter was added.
                    var query = "SELECT * FROM a_item_master WHERE True";

                    if (!string.IsNullOrEmpty(code))
                    {
                        // Code goes in as the @Code parameter; the anonymous object passed to
                        // QueryAsync always carries Code, whether or not this clause is present.
                        query = query + " AND Code = @Code";
                    }

                    if (isactive != null)
                    {
                        // The bool is formatted into the SQL text as True or False, which MySQL
                        // reads as 1 or 0; isactive false gives " AND IsActive = False".
                        query = query + string.Format(" AND IsActive = {0}", (bool)isactive);
                    }

                    // MySQL needs LIMIT before OFFSET, so limit is appended first: limit 10 with
                    // offset 20 gives " LIMIT 10 OFFSET 20". No ORDER BY is added, so a page holds
                    // rows in whatever order MySQL returns them.
                    if (limit > 0)
                    {
                        query = query + " LIMIT " + string.Format("{0}", limit);
                    }

                    if (offset > 0)
                    {
                        if (limit <= 0)
                        {
                            // OFFSET cannot stand without LIMIT in MySQL, so an offset with no
                            // limit gets a limit far larger than any table. Offset 5 with limit 0
                            // gives " LIMIT 18446744073709551615 OFFSET 5".
                            query = query + " LIMIT 18446744073709551615";
                        }
                        query = query + " OFFSET " + string.Format("{0}", offset);
                    }

                    item_masters = (await connection.QueryAsync<a_item_master>(query, new { Code = code })).ToList();

                    if (item_masters.Count > 0)
                    {
                        foreach (var item_master in item_masters)
                        {
                            // The UOM is found through the active master carrying this row's code
                            // and must itself be active, so an inactive master lists an empty UOM.
                            var item_uom = await connection.QueryFirstOrDefaultAsync<a_item_uom>("SELECT * FROM a_item_uom WHERE ItemMasterId = (SELECT ItemMasterId FROM a_item_master WHERE Code = @Code AND IsActive) AND IsActive", new { Code = item_master.Code });

                            // Brand and group codes are looked up by id without an IsActive
                            // filter, so a deactivated brand or group still shows its code here.
                            var view = new ItemMastersViewFormat
                            {
                                Code = item_master.Code,
                                Description = item_master.Description,
                                ItemBrand = await connection.QueryFirstOrDefaultAsync<string>("SELECT Code FROM a_item_brand WHERE ItemBrandId = @ItemBrandId", new { ItemBrandId = item_master.ItemBrandId }),
                                ItemGroup = await connection.QueryFirstOrDefaultAsync<string>("SELECT Code FROM a_item_group WHERE ItemGroupId = @ItemGroupId", new { ItemGroupId = item_master.ItemGroupId }),
                                ItemUOM = item_uom == null ? string.Empty : item_uom.Code,

                                IsActive = item_master.IsActive,
                                CreatedBy = await connection.QueryFirstOrDefaultAsync<string>("SELECT Username FROM a_user WHERE UserId = @UserId", new { UserId = item_master.CreatedBy }),

                                CreatedDate = item_master.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                                UpdatedBy = item_master.UpdatedBy == null ? string.Empty : await connection.QueryFirstOrDefaultAsync<string>("SELECT Username FROM a_user WHERE UserId = @UserId", new { UserId = item_master.UpdatedBy }),
                                UpdatedDate = item_master.UpdatedDate == null ? string.Empty : ((DateTime)item_master.UpdatedDate).ToString("dd-MM-yyyy HH:mm:ss"),
                                DeactivatedBy = item_master.DeactivatedBy == null ? string.Empty : await connection.QueryFirstOrDefaultAsync<string>("SELECT Username FROM a_user WHERE UserId = @UserId", new { UserId = item_master.DeactivatedBy }),
                                DeactivatedDate = item_master.DeactivatedDate == null ? string.Empty : ((DateTime)item_master.DeactivatedDate).ToString("dd-MM-yyyy HH:mm:ss"),
                            };

                            response.ItemMasterListing.Add(view);
                        }

                        response.Success = true;
                        // The message names the code only when one was given, so an unfiltered
                        // listing avoids empty braces.
                        if (string.IsNullOrEmpty(code))
                        {
                            response.Message = "Matching record retrieved successfully!";
                        }
                        else
                        {
                            response.Message = "Record matching " + Resources.Localization.a_item_master_Code + " Code {" + code + "} retrieved successfully!";
                        }
                    }
                    else
                    {
                        response.Success = false;
                        if (string.IsNullOrEmpty(code))
                        {
                            response.Message = "Error! No matching record found!";
                        }
                        else
                        {
                            response.Message = "Error! No record found matching " + Resources.Localization.a_item_master_Code + " code {" + code + "}!";
                        }
                    }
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
        /// Updates Description, brand and group of the active master found by Code; the code itself
        /// never changes. When the requested UOM is not already an active UOM of this master, a new
        /// UOM row is added first. Existing UOM rows are kept, so a master can end up with several
        /// active UOMs. Checks return at the first failure.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(ItemMasterFormat data, int userid, int compid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                var item_master = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);
                if (item_master != null)
                {
                    // Description is limited to 100 characters here, while Create allows 250.
                    if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                        return response;
                    }

                    if (string.IsNullOrEmpty(data.ItemBrand))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_item_brand_Code + " cannot be empty!";
                        return response;
                    }

                    if (string.IsNullOrEmpty(data.ItemGroup))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_item_group_Code + " cannot be empty!";
                        return response;
                    }

                    if (string.IsNullOrEmpty(data.ItemUOM))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_item_uom_Code + " cannot be empty!";
                        return response;
                    }

                    var any_item_group = await db.a_item_group.AnyAsync(x => x.Code == data.ItemGroup && x.IsActive == true);
                    var any_item_brand = await db.a_item_brand.AnyAsync(x => x.Code == data.ItemBrand && x.IsActive == true);
                    // Chooses the branch below: true means the requested UOM is already an active
                    // UOM of this master, so no UOM row is added.
                    var any_item_uom = await db.a_item_uom.AnyAsync(x => x.Code == data.ItemUOM && x.a_item_master.Code == data.Code && x.a_item_master.IsActive == true && x.IsActive == true);

                    if (!any_item_group)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_item_group_Code + " not found!";
                        return response;
                    }

                    if (!any_item_brand)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_item_brand_Code + " not found!";
                        return response;
                    }

                    // Existing UOM: only the master row changes, in a single save.
                    if (any_item_uom)
                    {
                        var item_group = await db.a_item_group.FirstOrDefaultAsync(x => x.Code == data.ItemGroup && x.IsActive == true);
                        var item_brand = await db.a_item_brand.FirstOrDefaultAsync(x => x.Code == data.ItemBrand && x.IsActive == true);

                        item_master.Description = data.Description;
                        item_master.ItemBrandId = item_brand.ItemBrandId;
                        item_master.ItemGroupId = item_group.ItemGroupId;
                        item_master.IsActive = true;
                        item_master.UpdatedBy = userid;
                        item_master.UpdatedDate = DateTime.Now;

                        // Setting the state to Modified makes Entity Framework write every mapped
                        // column of the row, not only the ones assigned above.
                        db.Entry(item_master).State = EntityState.Modified;
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Resources.Localization.a_item_master_Code + " code {" + data.Code + "} updated successfully!";
                    }
                    else
                    {
                        // New UOM: the UOM is saved first and the master is updated in a second
                        // save. Each SaveChangesAsync commits on its own, so a failure in the
                        // second save leaves the new UOM stored.
                        var item_group = await db.a_item_group.FirstOrDefaultAsync(x => x.Code == data.ItemGroup && x.IsActive == true);
                        var item_brand = await db.a_item_brand.FirstOrDefaultAsync(x => x.Code == data.ItemBrand && x.IsActive == true);

                        var item_uom = new a_item_uom();

                        item_uom.CompanyId = compid;
                        item_uom.Code = data.ItemUOM;
                        item_uom.Description = data.ItemUOM;
                        // The master already has its ItemMasterId, so the UOM can be linked before
                        // any save, unlike in Create.
                        item_uom.ItemMasterId = item_master.ItemMasterId;
                        item_uom.IsActive = true;
                        item_uom.CreatedBy = userid;
                        item_uom.CreatedDate = DateTime.Now;

                        db.a_item_uom.Add(item_uom);

                        await db.SaveChangesAsync();

                        item_master.Description = data.Description;
                        item_master.ItemBrandId = item_brand.ItemBrandId;
                        item_master.ItemGroupId = item_group.ItemGroupId;
                        item_master.IsActive = true;
                        item_master.UpdatedBy = userid;
                        item_master.UpdatedDate = DateTime.Now;

                        db.Entry(item_master).State = EntityState.Modified;
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Resources.Localization.a_item_master_Code + " code {" + data.Code + "} updated successfully!";
                    }
                }
                else
                {
                    // Also reached when the code exists only on deactivated rows, since the lookup
                    // requires IsActive.
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_item_master_Code + " code {" + data.Code + "} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_item_master_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Validates every item and merges all of them with their UOM lists in one transaction only
        /// when all pass, so one bad entry blocks the whole list. Each item gets a detail entry
        /// keyed by Code, followed by a trailing N/A entry with the overall result. BulkMerge
        /// updates rows whose key is found and inserts those whose key is not.
        /// </summary>
        public static async Task<JsonDetailedResponse> Update_Dapper(List<a_item_master> data, int userid, int compid)
        {
            var response = new JsonDetailedResponse();
            var all_valid_data = true;

            try
            {
                using (IDbConnection connection = GetConnection())
                {
                    DapperPlusManager.Entity<a_item_uom>().Identity(itemUOM => itemUOM.ItemUomId);
                    DapperPlusManager.Entity<a_item_master>()
                        .Identity(itemMaster => itemMaster.ItemMasterId)
                        .Ignore(itemMaster => itemMaster.a_item_uom)
                        .AfterAction((Action, itemMaster) =>
                        {
                            if (Action == DapperPlusActionKind.Insert || Action == DapperPlusActionKind.Merge)
                            {
                                itemMaster.a_item_uom.ToList().ForEach(itemUOM =>
                                {
                                    itemUOM.ItemMasterId = itemMaster.ItemMasterId;
                                });
                            }
                        });

                    foreach (var item_master in data)
                    {
                        var responseDetail = new DetailedResponseFormat();
                        responseDetail.Identifier = item_master.Code;

                        // The first checks need no database. An id of -1 in ItemBrandId or
                        // ItemGroupId is reported as an empty brand or group, and only the first
                        // UOM entry's Code is checked.
                        if (item_master.Description.Length > 100)
                        {
                            responseDetail.Success = false;
                            responseDetail.Message = "Error! Description cannot be more than 100 characters!";
                            all_valid_data = false;
                        }
                        else if (item_master.ItemBrandId == -1)
                        {
                            responseDetail.Success = false;
                            responseDetail.Message = "Error! " + Resources.Localization.a_item_brand_Code + " cannot be empty!";
                            all_valid_data = false;
                        }
                        else if (item_master.ItemGroupId == -1)
                        {
                            responseDetail.Success = false;
                            responseDetail.Message = "Error! " + Resources.Localization.a_item_group_Code + " cannot be empty!";
                            all_valid_data = false;
                        }
                        else if (string.IsNullOrEmpty(item_master.a_item_uom.FirstOrDefault().Code))
                        {
                            responseDetail.Success = false;
                            responseDetail.Message = "Error! " + Resources.Localization.a_item_uom_Code + " cannot be empty!";
                            all_valid_data = false;
                        }
                        else if (item_master.Code.Length > 100)
                        {
                            responseDetail.Success = false;
                            responseDetail.Message = "Code cannot be more than 100 characters.";
                            all_valid_data = false;
                        }
                        else if (item_master.Description.Length > 250)
                        {
                            responseDetail.Success = false;
                            responseDetail.Message = "Description cannot be more than 250 characters.";
                            all_valid_data = false;
                        }
                        else
                        {
                            // Database lookups run only for items that pass the local checks,
                            // unlike Create_Dapper, which queries for every item.
                            var item_group = connection.QueryFirstOrDefault<a_item_group>("SELECT * FROM a_item_group WHERE ItemGroupId = @ItemGroupId AND IsActive = 1", new { ItemGroupId = item_master.ItemGroupId });
                            var item_brand = connection.QueryFirstOrDefault<a_item_brand>("SELECT * FROM a_item_brand WHERE ItemBrandId = @ItemBrandId AND IsActive = 1", new { ItemBrandId = item_master.ItemBrandId });

                            // COUNT(*) read as a bool: zero means no row holds this code, active
                            // or not. A deactivated master therefore passes this check and is made
                            // active again below.
                            if (!connection.QueryFirstOrDefault<bool>("SELECT COUNT(*) FROM a_item_master WHERE Code = @Code", new { Code = item_master.Code }))
                            {
                                responseDetail.Success = false;
                                responseDetail.Message = "Error! " + Resources.Localization.a_item_master_Code + " code {" + item_master.Code + "} is not found!";
                                all_valid_data = false;
                            }
                            else if (item_brand == null)
                            {
                                responseDetail.Success = false;
                                responseDetail.Message = "Inactive/Invalid " + Resources.Localization.a_item_brand_Code + " selected.";
                                all_valid_data = false;
                            }
                            else if (item_group == null)
                            {
                                responseDetail.Success = false;
                                responseDetail.Message = "Inactive/Invalid " + Resources.Localization.a_item_group_Code + " selected.";
                                all_valid_data = false;
                            }
                            else
                            {
                                // Passing items are forced active and stamped with the caller as
                                // updater; every other field is merged as the request sent it.
                                item_master.IsActive = true;
                                item_master.UpdatedBy = userid;
                                item_master.UpdatedDate = DateTime.Now;

                                responseDetail.Success = true;
                                responseDetail.Message = Resources.Localization.a_item_master_Code + " code {" + item_master.Code + "} updated successfully.";
                            }
                        }
                        response.responseDetail.Add(responseDetail);
                    }

                    // Same all-or-nothing rule as Create_Dapper: the connection is opened only
                    // when no item failed.
                    if (all_valid_data)
                    {
                        connection.Open();
                        var transaction = connection.BeginTransaction();

                        try
                        {
                            // BulkMerge updates or inserts the masters, AfterAction copies each
                            // ItemMasterId into its UOM children, and ThenBulkMerge does the same
                            // for every UOM in the lists. UOM rows not present in the lists are
                            // not touched.
                            await transaction.BulkActionAsync(t => t.BulkMerge(data).ThenBulkMerge(x => x.a_item_uom));
                            transaction.Commit();
                            response.responseDetail.Add(new DetailedResponseFormat { Identifier = "N/A", Success = true, Message = "All items updated successfully." });
                        }
                        catch (Exception ex)
                        {
                            // Rollback undoes the whole merge, masters and UOMs alike, while the
                            // per-item success entries stay in the response.
                            transaction.Rollback();
                            response.responseDetail.Add(new DetailedResponseFormat { Identifier = "N/A", Success = false, Message = "Updating " + Resources.Localization.a_item_master_Code + " hit an exception error - " + LogHelper.GetExceptionMessage(ex) + " No item is updated." });
                        }
                    }
                    else
                    {
                        response.responseDetail.Add(new DetailedResponseFormat { Identifier = "N/A", Success = false, Message = "One or more items failed validation. No item is updated." });
                    }
                }
            }
            catch (Exception ex)
            {
                var responseDetail = new DetailedResponseFormat();
                responseDetail.Identifier = "N/A";
                responseDetail.Success = false;
                responseDetail.Message = "Updating " + Resources.Localization.a_item_master_Code + " hit an exception error - " + LogHelper.GetExceptionMessage(ex) + " No item is updated.";
                response.responseDetail.Add(responseDetail);
            }

            return response;
        }

        /// <summary>
        /// Tries a hard delete first and falls back to deactivation when the delete fails. Only an
        /// active master is found, so a code held only by deactivated rows reports not found. Both
        /// outcomes return Success true, and the message tells which one happened.
        /// </summary>
        public static async Task<JsonDefaultResponse> Delete(string code, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                var item_master = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == code && s.IsActive == true);
                if (item_master != null)
                {
                    // Any exception from the removal, whatever its cause, leads to the
                    // deactivation branch below.
                    try
                    {
                        db.a_item_master.Remove(item_master);
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Resources.Localization.a_item_master_Code + " code {" + code + "} deleted successfully!";
                    }
                    catch (Exception)
                    {
                        // After the failed save the entity is still tracked as Deleted. Setting
                        // its state to Modified replaces that, so the next save sends an UPDATE of
                        // the deactivation fields instead of retrying the DELETE.
                        item_master.IsActive = false;
                        item_master.DeactivatedBy = userid;
                        item_master.DeactivatedDate = DateTime.Now;
                        db.Entry(item_master).State = EntityState.Modified;
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Resources.Localization.a_item_master_Code + " code {" + code + "} cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_item_master_Code + " code {" + code + "} is not found!";
                }
            }
            catch (Exception ex)
            {
                // An exception from the fallback save, or from the lookup, lands here with Success
                // false.
                response.Success = false;
                response.Message = Resources.Localization.a_item_master_Code + " code {" + code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Hard-deletes the active masters named in codeList and every UOM row that references
        /// them, in one transaction. There is no deactivation fallback: any failure rolls back all
        /// deletions. Codes that are not found get a failure entry but do not stop the other codes
        /// from being deleted.
        /// </summary>
        public static async Task<JsonDetailedResponse> Delete_Dapper(List<string> codeList, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDetailedResponse();

            try
            {
                using (IDbConnection connection = GetConnection())
                {
                    // Dapper expands the list into an IN list of parameters. Only active masters
                    // match, so the codes of deactivated masters are reported as not found.
                    var item_masterList = (await connection.QueryAsync<a_item_master>("SELECT * FROM a_item_master WHERE Code IN @code AND IsActive = 1", new { code = codeList })).ToList();
                    var itemMasterIdList = item_masterList.Select(i => i.ItemMasterId).ToList();
                    // All UOM rows of those masters are collected, active or not, so no UOM row is
                    // left pointing at a deleted master id.
                    var item_uomList = (await connection.QueryAsync<a_item_uom>("SELECT * FROM a_item_uom WHERE ItemMasterId IN @id", new { id = itemMasterIdList })).ToList();

                    // An empty list means no requested code matched an active master; the single
                    // N/A failure below is then the only entry.
                    if (item_masterList != null && item_masterList.Count > 0)
                    {
                        var existingCodeList = item_masterList.Select(c => c.Code).ToList();

                        // One entry per requested code in input order, so a code listed twice gets
                        // two entries.
                        foreach (var code in codeList)
                        {
                            var responseDetail = new DetailedResponseFormat();
                            if (existingCodeList.Contains(code))
                            {
                                responseDetail.Identifier = code;
                                // Success is set here before the delete runs; the trailing N/A
                                // entry carries the real outcome.
                                responseDetail.Success = true;
                                responseDetail.Message = Resources.Localization.a_item_master_Code + " code {" + code + "} deleted successfully.";
                            }
                            else
                            {
                                responseDetail.Identifier = code;
                                responseDetail.Success = false;
                                responseDetail.Message = Resources.Localization.a_item_master_Code + " code {" + code + "} not found.";
                            }
                            response.responseDetail.Add(responseDetail);
                        }
                        // Opened explicitly because the transaction needs an open connection; the
                        // queries above let Dapper handle it.
                        connection.Open();
                        var transaction = connection.BeginTransaction();

                        // Children go first so that no UOM row still points at a master when the
                        // masters are deleted. Both deletes share the transaction, so a failure in
                        // either undoes both.
                        try
                        {
                            // Delete Child Record first
                            await transaction.BulkActionAsync(t => t.BulkDelete(item_uomList));

                            // Delete Parent Record after
                            await transaction.BulkActionAsync(t => t.BulkDelete(item_masterList));

                            transaction.Commit();
                            response.responseDetail.Add(new DetailedResponseFormat { Identifier = "N/A", Success = true, Message = "All items deleted successfully." });
                        }
                        catch (Exception ex)
                        {
                            // Rollback also restores UOM rows already deleted in this transaction,
                            // while the per-code success entries stay in the response.
                            transaction.Rollback();
                            response.responseDetail.Add(new DetailedResponseFormat { Identifier = "N/A", Success = false, Message = Resources.Localization.a_item_master_Code + " deletion hit an exception error - " + LogHelper.GetExceptionMessage(ex) + " No item is deleted." });
                        }
                    }
                    else
                    {
                        var responseDetail = new DetailedResponseFormat();
                        responseDetail.Identifier = "N/A";
                        responseDetail.Success = false;
                        responseDetail.Message = "Error! No " + Resources.Localization.a_item_master_Code + " found.";
                        response.responseDetail.Add(responseDetail);
                    }
                }
            }
            catch (Exception ex)
            {
                var responseDetail = new DetailedResponseFormat();
                responseDetail.Identifier = "N/A";
                responseDetail.Success = false;
                responseDetail.Message = Resources.Localization.a_item_master_Code + " deletion hit an exception error - " + LogHelper.GetExceptionMessage(ex) + " No item is deleted.";
                response.responseDetail.Add(responseDetail);
            }
            return response;
        }
    }
}
