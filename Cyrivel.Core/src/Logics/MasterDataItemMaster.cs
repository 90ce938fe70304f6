/*
 * Maintains item master records and their units of measure (rows in a_item_uom linked by
 * ItemMasterId). Create, Read, Update and Delete each open their own Entity Framework context,
 * work on one item found by its Code, and report the outcome through a response's Success and
 * Message instead of throwing. CreateWELVELIA and CreateIMS take a batch and load the matching
 * masters and their active UOMs with two Dapper queries. They then decide per record whether to
 * insert, extend or update, collect the affected masters in one list, and write masters and then
 * UOMs in a single bulk merge inside a transaction. DeactivateItemIMS uses the same lookup to mark
 * matched masters inactive in one bulk merge. The bulk writes depend on a Dapper Plus mapping
 * whose after-action copies each merged master's key onto its UOM children, so the child merge has
 * to follow the master merge.
 */
namespace Cyrivel.Core.Logics
{
    using Cyrivel.Core.Helpers;
    using Cyrivel.Data.Model;
    using JsonDataClass;
    using JsonDataClass.Standard;
    using Resources;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.Entity;
    using System.Data.SqlClient;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading.Tasks;
    using Dapper;
    using Z.Dapper.Plus;

    /// <summary>
    /// Holds only static methods and no fields. The only state that outlives a call is the global
    /// DapperPlusManager mapping that CreateIMS and DeactivateItemIMS configure.
    /// </summary>
    public class MasterDataItemMaster
    {
        /// <summary>
        /// Creates one active item master plus its first UOM after validating the input and
        /// checking that the group and brand exist. It returns a failed response for the first rule
        /// broken, for an active master that already has this Code, or for any exception, so no
        /// exception leaves the method.
        /// </summary>
        [SuppressMessage("Style", "IDE0063:Use simple 'using' statement", Justification = "<Pending>")]
        public static async Task<JsonDefaultResponse> Create(ItemMasterFormat data, int userid, int compid)
        {
            // Each call builds its own context, so entities tracked here are not shared with any
            // other call.
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            // Any exception from the queries or saves is caught below and turned into a failed
            // response carrying the text from LogHelper.GetExceptionMessage.
            try
            {
                // Only an active master blocks creation: if the Code exists only on inactive rows,
                // a new active row is created beside them. The input is validated after this
                // lookup, so a duplicate code reports 'already exist' even when other fields are
                // empty.
                a_item_master item_master = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive);
                if (item_master == null)
                {
                    // The empty checks come before the length checks, so Length is never read from
                    // a null Code or Description.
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
                        response.Message = $"Error! {Localization.a_item_group_Code} cannot be empty!";
                        return response;
                    }
                    if (string.IsNullOrEmpty(data.ItemBrand))
                    {
                        response.Success = false;
                        response.Message = $"Error! {Localization.a_item_brand_Code} cannot be empty!";
                        return response;
                    }
                    if (string.IsNullOrEmpty(data.ItemUOM))
                    {
                        response.Success = false;
                        response.Message = $"Error! {Localization.a_item_uom_Code} cannot be empty!";
                        return response;
                    }
                    // Example: a 101-character code is rejected here and a 100-character one
                    // passes. Description allows up to 250 characters.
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

                    // The group and brand must exist as active rows with these codes. The UOM
                    // check looks for an active UOM with the same code that is already attached to
                    // an active master with this Code. All three run before any insert, so a hit
                    // stops the whole create.
                    bool anyItemGroup = await db.a_item_group.AnyAsync(x => x.Code == data.ItemGroup && x.IsActive);
                    bool anyItemBrand = await db.a_item_brand.AnyAsync(x => x.Code == data.ItemBrand && x.IsActive);
                    bool anyItemUOM = await db.a_item_uom.AnyAsync(x => x.Code == data.ItemUOM && x.a_item_master.Code == data.Code && x.a_item_master.IsActive && x.IsActive);
                    // All three lookups have already run, but failures are reported in a fixed
                    // order: group, then brand, then duplicate UOM.
                    if (!anyItemGroup)
                    {
                        response.Success = false;
                        response.Message = $"Error! {Localization.a_item_group_Code} not found!";
                        return response;
                    }
                    if (!anyItemBrand)
                    {
                        response.Success = false;
                        response.Message = $"Error! {Localization.a_item_brand_Code} not found!";
                        return response;
                    }
                    if (anyItemUOM)
                    {
                        response.Success = false;
                        response.Message = $"Error! Duplicated {Localization.a_item_uom_Code} found!";
                        return response;
                    }

                    // The rows are read again to get their numeric ids. The Any checks above found
                    // matching rows, so these queries return rows to take the ids from.
                    a_item_group itemGroup = await db.a_item_group.FirstOrDefaultAsync(x => x.Code == data.ItemGroup && x.IsActive);
                    a_item_brand itemBrand = await db.a_item_brand.FirstOrDefaultAsync(x => x.Code == data.ItemBrand && x.IsActive);

                    // New masters always start active and record the creator and the local time.
                    // The Updated and Deactivated fields stay unset.
                    item_master = new a_item_master();

                    item_master.Code = data.Code;
                    item_master.Description = data.Description;
                    item_master.ItemGroupId = itemGroup.ItemGroupId;
                    item_master.ItemBrandId = itemBrand.ItemBrandId;
                    item_master.IsActive = true;
                    item_master.CreatedBy = userid;
                    item_master.CreatedDate = DateTime.Now;

                    db.a_item_master.Add(item_master);
                    // The master is saved first so that the database assigns ItemMasterId, which
                    // the UOM row below needs as its foreign key.
                    await db.SaveChangesAsync();

                    // Builds the single initial UOM. The UOM code doubles as its description, and
                    // Multiplier and IsBase are copied from the input without checks.
                    a_item_uom item_uom = new a_item_uom();

                    item_uom.CompanyId = compid;
                    item_uom.Code = data.ItemUOM;
                    item_uom.Description = data.ItemUOM;
                    item_uom.ItemMasterId = item_master.ItemMasterId;
                    item_uom.Multiplier = data.Multiplier;
                    item_uom.IsBase = data.IsBase;
                    item_uom.IsActive = true;
                    item_uom.CreatedBy = userid;
                    item_uom.CreatedDate = DateTime.Now;

                    db.a_item_uom.Add(item_uom);
                    // The second save inserts the UOM. The master row was already written by the
                    // first save when this one runs.
                    await db.SaveChangesAsync();

                    response.Success = true;
                    response.Message = $"{Localization.a_item_master_Code} code {{{data.Code}}} created successfully!";
                    return response;
                }
                // Reached only when an active master with this Code already exists.
                response.Success = false;
                response.Message = $"Error! {Localization.a_item_master_Code} code {{{data.Code}}} already exist!";
            }
            catch (Exception ee)
            {
                response.Success = false;
                response.Message = $"{Localization.a_item_master_Code} code {{{data.Code}}} hit an exception error - {LogHelper.GetExceptionMessage(ee)}";
            }
            return response;
        }

        /// <summary>
        /// Returns item masters as view rows. They can be filtered by exact Code and by active
        /// flag, then paged by offset and limit. An offset or limit of zero or less means no
        /// skipping and no cap.
        /// </summary>
        public static async Task<JsonItemMastersListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonItemMastersListing response = new JsonItemMastersListing();

            try
            {
                // The whole a_item_master table is loaded. Every filter and the paging then run in
                // memory on this list, in the order the query returned it.
                List<a_item_master> data = await db.a_item_master.ToListAsync();

                // An empty table gives a failed response. If the table has rows but the filters
                // remove all of them, the loop adds nothing and the response is still a success
                // with an empty listing.
                if (data.Count > 0)
                {
                    if (!string.IsNullOrEmpty(code))
                    {
                        // The Code filter is an exact, case-sensitive string comparison done in
                        // memory.
                        data = data.Where(s => s.Code == code).ToList();
                    }

                    if (isactive.HasValue)
                    {
                        // A null isactive keeps both active and inactive masters.
                        data = data.Where(s => s.IsActive == isactive.Value).ToList();
                    }

                    // Offset is applied before limit. Example: with 30 rows left after filtering,
                    // offset 10 and limit 5 return rows 11 to 15, and offset 10 with limit 0
                    // returns rows 11 to 30.
                    if (offset > 0)
                    {
                        data = data.Skip(offset).ToList();
                    }

                    if (limit > 0)
                    {
                        data = data.Take(limit).ToList();
                    }

                    foreach (a_item_master item_master in data)
                    {
                        // Runs one query per listed master. The UOM shown is the first active UOM
                        // whose master carries the same Code and is active, or an empty string
                        // when there is none.
                        var itemUOM = await db.a_item_uom.FirstOrDefaultAsync(x => x.a_item_master.Code == item_master.Code && x.a_item_master.IsActive && x.IsActive);

                        // Brand, group and user names are read through navigation properties on
                        // each master. a_user supplies the creator, a_user2 the updater and
                        // a_user1 the deactivator, and each optional user or date becomes an empty
                        // string when its id or date is unset. Dates are written as day-month-year
                        // with a 24-hour time.
                        ItemMastersViewFormat resp = new ItemMastersViewFormat()
                        {
                            Code = item_master.Code,
                            Description = item_master.Description,
                            ItemBrand = item_master.a_item_brand.Code,
                            ItemGroup = item_master.a_item_group.Code,
                            ItemUOM = itemUOM != null ? itemUOM.Code : string.Empty,
                            IsActive = item_master.IsActive,
                            CreatedBy = item_master.a_user.Username,
                            CreatedDate = item_master.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                            UpdatedBy = item_master.UpdatedBy.HasValue ? item_master.a_user2.Username : string.Empty,
                            UpdatedDate = item_master.UpdatedDate.HasValue ? item_master.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty,
                            DeactivatedBy = item_master.DeactivatedBy.HasValue ? item_master.a_user1.Username : string.Empty,
                            DeactivatedDate = item_master.DeactivatedDate.HasValue ? item_master.DeactivatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty,
                        };

                        response.ItemMasterListing.Add(resp);
                    }
                    response.Success = true;
                    // The message quotes the code filter as it was passed, which is empty when no
                    // code filter was given.
                    response.Message = $"Record matching {Localization.a_item_master_Code} Code {{{code}}} retrieved successfully!";
                    return response;
                }
                response.Success = false;
                response.Message = $"Error! No record found matching {Localization.a_item_master_Code} code {{{code}}}!";
            }
            catch (Exception ee)
            {
                response.Success = false;
                response.Message = $"Exception error encountered during data retrieval - {LogHelper.GetExceptionMessage(ee)}";
            }
            return response;
        }

        /// <summary>
        /// Changes the description, brand and group of the active master with data.Code, and makes
        /// sure it has a UOM with data.ItemUOM. The Code itself is the lookup key and is never
        /// changed here.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(ItemMasterFormat data, int userid, int compid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // Only active masters can be updated; a master that exists only as inactive
                // reports 'is not found'.
                a_item_master item_master = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive);
                if (item_master != null)
                {
                    // Description is limited to 100 characters here, compared with 250 in Create.
                    if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                        return response;
                    }

                    if (string.IsNullOrEmpty(data.ItemBrand))
                    {
                        response.Success = false;
                        response.Message = $"Error! {Localization.a_item_brand_Code} cannot be empty!";
                        return response;
                    }

                    if (string.IsNullOrEmpty(data.ItemGroup))
                    {
                        response.Success = false;
                        response.Message = $"Error! {Localization.a_item_group_Code} cannot be empty!";
                        return response;
                    }

                    if (string.IsNullOrEmpty(data.ItemUOM))
                    {
                        response.Success = false;
                        response.Message = $"Error! {Localization.a_item_uom_Code} cannot be empty!";
                        return response;
                    }

                    bool anyItemGroup = await db.a_item_group.AnyAsync(x => x.Code == data.ItemGroup && x.IsActive);
                    bool anyItemBrand = await db.a_item_brand.AnyAsync(x => x.Code == data.ItemBrand && x.IsActive);
                    // True when this master already has an active UOM with the requested code.
                    // Here this does not reject the request; it chooses between the two update
                    // paths below.
                    bool anyItemUOM = await db.a_item_uom.AnyAsync(x => x.Code == data.ItemUOM && x.a_item_master.Code == data.Code && x.a_item_master.IsActive && x.IsActive);

                    if (!anyItemGroup)
                    {
                        response.Success = false;
                        response.Message = $"Error! {Localization.a_item_group_Code} not found!";
                        return response;
                    }
                    if (!anyItemBrand)
                    {
                        response.Success = false;
                        response.Message = $"Error! {Localization.a_item_brand_Code} not found!";
                        return response;
                    }

                    // Existing UOM: only the master row is updated. The matching UOM row,
                    // including its Multiplier and IsBase, is left as it is.
                    if (anyItemUOM)
                    {
                        a_item_group itemGroup = await db.a_item_group.FirstOrDefaultAsync(x => x.Code == data.ItemGroup && x.IsActive);
                        a_item_brand itemBrand = await db.a_item_brand.FirstOrDefaultAsync(x => x.Code == data.ItemBrand && x.IsActive);

                        item_master.Description = data.Description;
                        item_master.ItemBrandId = itemBrand.ItemBrandId;
                        item_master.ItemGroupId = itemGroup.ItemGroupId;
                        // The lookup above only finds active masters, so setting IsActive to true
                        // here leaves the flag unchanged.
                        item_master.IsActive = true;
                        item_master.UpdatedBy = userid;
                        item_master.UpdatedDate = DateTime.Now;

                        // Setting the entry state to Modified makes SaveChanges write all of the
                        // master's columns, not only the ones assigned here.
                        db.Entry(item_master).State = EntityState.Modified;
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = $"{Localization.a_item_master_Code} code {{{data.Code}}} updated successfully!";
                        return response;
                    }
                    else
                    {
                        // No such UOM yet: a new UOM row is inserted for this master first, and
                        // then the master fields are updated, using two separate saves.
                        a_item_group itemGroup = await db.a_item_group.FirstOrDefaultAsync(x => x.Code == data.ItemGroup && x.IsActive);
                        a_item_brand itemBrand = await db.a_item_brand.FirstOrDefaultAsync(x => x.Code == data.ItemBrand && x.IsActive);

                        a_item_uom item_uom = new a_item_uom();

                        item_uom.CompanyId = compid;
                        item_uom.Code = data.ItemUOM;
                        item_uom.Description = data.ItemUOM;
                        item_uom.ItemMasterId = item_master.ItemMasterId;
                        item_uom.Multiplier = data.Multiplier;
                        item_uom.IsBase = data.IsBase;
                        item_uom.IsActive = true;
                        item_uom.CreatedBy = userid;
                        item_uom.CreatedDate = DateTime.Now;

                        db.a_item_uom.Add(item_uom);
                        // This save inserts the UOM before the master update. The master's
                        // ItemMasterId is already known because the master was loaded from the
                        // database.
                        await db.SaveChangesAsync();

                        item_master.Description = data.Description;
                        item_master.ItemBrandId = itemBrand.ItemBrandId;
                        item_master.ItemGroupId = itemGroup.ItemGroupId;
                        item_master.IsActive = true;
                        item_master.UpdatedBy = userid;
                        item_master.UpdatedDate = DateTime.Now;

                        db.Entry(item_master).State = EntityState.Modified;
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = $"{Localization.a_item_master_Code} code {{{data.Code}}} updated successfully!";
                        return response;
                    }
                }
                response.Success = false;
                response.Message = $"Error! {Localization.a_item_master_Code} code {{{data.Code}}} is not found!";
            }
            catch (Exception ee)
            {
                response.Success = false;
                response.Message = $"{Localization.a_item_master_Code} code {{{data.Code}}} hit an exception error - {LogHelper.GetExceptionMessage(ee)}";
            }
            return response;
        }

        /// <summary>
        /// Tries a hard delete of the active master with this code. If that save throws, it falls
        /// back to a soft delete that keeps the row but marks it inactive with who did it and when.
        /// </summary>
        public static async Task<JsonDefaultResponse> Delete(string code, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // Only active masters are candidates, so a code that exists only on inactive rows
                // gives 'not found'.
                a_item_master item_master = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == code && s.IsActive);
                if (item_master != null)
                {
                    // Any exception from the delete save leads to the deactivation path, whose
                    // message names existing historical transactions as the cause.
                    try
                    {
                        db.a_item_master.Remove(item_master);
                        await db.SaveChangesAsync();
                        response.Success = true;
                        response.Message = $"{Localization.a_item_master_Code} code {{{code}}} deleted successfully!";
                    }
                    catch (Exception)
                    {
                        // The entity is still tracked after the failed save. Setting its state to
                        // Modified makes the second save an update carrying these deactivation
                        // fields instead of another delete. If this save also throws, the outer
                        // catch reports it.
                        item_master.IsActive = false;
                        item_master.DeactivatedBy = userid;
                        item_master.DeactivatedDate = DateTime.Now;
                        db.Entry(item_master).State = EntityState.Modified;
                        await db.SaveChangesAsync();

                        // Deactivation is also reported as Success true, so callers can tell it
                        // apart from a real delete only by the message.
                        response.Success = true;
                        response.Message = $"{Localization.a_item_master_Code} code {{{code}}} cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Error! {Localization.a_item_master_Code} code {{{code}}} is not found!";
                }
            }
            catch (Exception ee)
            {
                response.Success = false;
                response.Message = $"{Localization.a_item_master_Code} code {{{code}}} hit an exception error - {LogHelper.GetExceptionMessage(ee)}";
            }
            return response;
        }

        /// <summary>
        /// Bulk upsert of masters and UOMs, matched by IntegrationKey against active masters only.
        /// The work runs inside a TransactionScope with async flow enabled, and disposing the scope
        /// without Complete rolls the transaction back. This method has no catch, so exceptions
        /// reach the caller.
        /// </summary>
        [SuppressMessage("Style", "IDE0063:Use simple 'using' statement", Justification = "<Pending>")]
        [SuppressMessage("Style", "IDE0039:Use local function", Justification = "<Pending>")]
        public static async Task<JsonDefaultResponse> CreateWELVELIA(List<ItemMasterFormat> data, int userid, int compid)
        {
            JsonDefaultResponse response = new JsonDefaultResponse();
            // The connection is taken from a new entity context and disposed at the end of the
            // block.
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // The async flow option is needed because the body awaits; without it the ambient
                // transaction would not follow the code across the awaits.
                using (System.Transactions.TransactionScope ts = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
                {
                    // A DapperPlusContext keeps these mappings local to this call, unlike the
                    // global DapperPlusManager mappings used by CreateIMS.
                    using (DapperPlusContext context = new DapperPlusContext(connection))
                    {
                        // Marks ItemUomId as the key column, so merged UOM rows are matched on it.
                        context.Entity<a_item_uom>()
                              .Identity(itemUOM => itemUOM.ItemUomId);
                        // The a_item_uom collection is ignored as a column. After each master is
                        // inserted or merged, the AfterAction copies its ItemMasterId onto every
                        // UOM in its collection. This gives new UOMs under new masters a valid
                        // foreign key before ThenBulkMerge writes them.
                        context.Entity<a_item_master>()
                                .Identity(itemMaster => itemMaster.ItemMasterId)
                                .Ignore(itemMaster => itemMaster.a_item_uom)
                                .AfterAction(((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_item_master itemMaster)
                                    => {
                                        // Only Insert and Merge actions pass the key on to the
                                        // children; other bulk actions leave the children alone.
                                        if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert ||
                                                ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge) {
                                            itemMaster.a_item_uom.ToList().ForEach(itemUOM => itemUOM.ItemMasterId = itemMaster.ItemMasterId);
                                        }
                                    })
                                );

                        // Loads in one query every active master whose IntegrationKey appears in
                        // the batch, with duplicate keys removed first. Dapper expands the list
                        // parameter into the IN clause.
                        var sql = @"SELECT * FROM a_item_master WHERE IntegrationKey IN @integrationKey AND IsActive";
                        IEnumerable<a_item_master> existingItem = await connection.QueryAsync<a_item_master>(sql, new { integrationKey = data.Select(x => x.IntegrationKey).Distinct().ToList() });

                        // Loads the active UOMs of those masters only. UOMs of masters that are
                        // not yet in the database are never looked up.
                        var sqlUOM = @"SELECT * FROM a_item_uom WHERE ItemMasterId IN @itemMasterId AND IsActive";
                        IEnumerable<a_item_uom> existingUOM = await connection.QueryAsync<a_item_uom>(sqlUOM, new { itemMasterId = existingItem.Select(x => x.ItemMasterId).Distinct().ToList() });

                        // Holds the masters to write in the final merge. It also serves as a
                        // lookup, so later records with the same IntegrationKey reuse a master
                        // queued earlier instead of creating a second one.
                        List<a_item_master> itemMasterList = new List<a_item_master>();

                        foreach (ItemMasterFormat record in data)
                        {
                            // Records without a Code are skipped. A missing UOM becomes PCS and a
                            // missing description becomes DEFAULT, and these defaults are written
                            // back into the input record.
                            bool emptyCode = string.IsNullOrEmpty(record.Code);
                            bool emptyItemUom = string.IsNullOrEmpty(record.ItemUOM);
                            bool emptyDescription = string.IsNullOrEmpty(record.Description);

                            // invalid data
                            if (emptyCode)
                                continue;

                            if (emptyItemUom)
                                record.ItemUOM = "PCS";
                            if (emptyDescription)
                                record.Description = "DEFAULT";

                            // Three lookups decide the branch: the master in the database by key,
                            // the master already queued in this batch by key, and, only when the
                            // database master exists, its active UOM with the record's UOM code.
                            a_item_master existItemDB = existingItem.FirstOrDefault(x => x.IntegrationKey == record.IntegrationKey);

                            a_item_master existItemList = itemMasterList.FirstOrDefault(x => x.IntegrationKey == record.IntegrationKey);
                            a_item_uom existUOMDB = null;

                            if (existItemDB != null)
                            {
                                existUOMDB = existingUOM.FirstOrDefault(x => x.ItemMasterId == existItemDB.ItemMasterId && x.Code == record.ItemUOM);
                            }

                            // Case 1, a key found neither in the database nor earlier in this
                            // batch: build a new master with the DEFAULT brand and group and one
                            // UOM, and queue it. Example: the batch has keys 10, 10 and 20, and
                            // the database holds key 20 with only a PCS UOM. Record (10, PCS)
                            // lands here, (10, BOX) takes case 2 and adds BOX to the same queued
                            // master, and (20, CTN) takes case 3 and adds CTN to master 20. The
                            // merge then writes two masters and three UOMs.
                            if (existItemDB == null && existItemList == null && existUOMDB == null)
                            {
                                // The DEFAULT brand and group are read again for every new master
                                // in the batch, not once per call. When missing, they are inserted
                                // with this company and user and then read again to get their ids.
                                var sqlBrand = @"SELECT * FROM a_item_brand WHERE Code = 'DEFAULT' AND IsActive";
                                IEnumerable<a_item_brand> defaultBrand = await connection.QueryAsync<a_item_brand>(sqlBrand);

                                var sqlItemGroup = @"SELECT * FROM a_item_group WHERE Code = 'DEFAULT' AND IsActive";
                                IEnumerable<a_item_group> defaultGroup = await connection.QueryAsync<a_item_group>(sqlItemGroup);

                                if (defaultBrand.FirstOrDefault(x => x.Code == "DEFAULT") == null)
                                {
                                    var sqlInsert = @"INSERT INTO a_item_brand (CompanyId, Code, Description, IsActive, CreatedBy, CreatedDate) VALUES (@CompanyId, @Code, @Description, @IsActive, @CreatedBy, @CreatedDate)";
                                    a_item_brand insert = new a_item_brand()
                                    {
                                        CompanyId = compid,
                                        Code = "DEFAULT",
                                        Description = "DEFAULT",
                                        IsActive = true,
                                        CreatedBy = userid,
                                        CreatedDate = DateTime.Now
                                    };

                                    // Runs synchronously, then the select is repeated so that
                                    // defaultBrand holds the new row and its id; the group below
                                    // works the same way.
                                    connection.Execute(sqlInsert, insert);

                                    defaultBrand = await connection.QueryAsync<a_item_brand>(sqlBrand);
                                }

                                if (defaultGroup.FirstOrDefault(x => x.Code == "DEFAULT") == null)
                                {
                                    var sqlInsert = @"INSERT INTO a_item_group (CompanyId, Code, Description, IsActive, CreatedBy, CreatedDate) VALUES (@CompanyId, @Code, @Description, @IsActive, @CreatedBy, @CreatedDate)";
                                    a_item_group insert = new a_item_group()
                                    {
                                        CompanyId = compid,
                                        Code = "DEFAULT",
                                        Description = "DEFAULT",
                                        IsActive = true,
                                        CreatedBy = userid,
                                        CreatedDate = DateTime.Now
                                    };

                                    connection.Execute(sqlInsert, insert);

                                    defaultGroup = await connection.QueryAsync<a_item_group>(sqlItemGroup);
                                }

                                // PrintingTemplateId is fixed at 1, and new masters are stock
                                // items that are not high value. IntegrationKey is cast to long
                                // from the input record.
                                a_item_master insertMaster = new a_item_master()
                                {
                                    Code = record.Code,
                                    Description = record.Description,
                                    ItemBrandId = defaultBrand.FirstOrDefault(x => x.Code == "DEFAULT").ItemBrandId,
                                    ItemGroupId = defaultGroup.FirstOrDefault(x => x.Code == "DEFAULT").ItemGroupId,
                                    IsHighValue = false,
                                    IsStockItem = true,
                                    IsActive = true,
                                    CreatedBy = userid,
                                    CreatedDate = DateTime.Now,
                                    PrintingTemplateId = 1,
                                    IntegrationKey = (long)record.IntegrationKey
                                };

                                a_item_uom insertUOM = new a_item_uom()
                                {
                                    CompanyId = compid,
                                    Code = record.ItemUOM,
                                    Multiplier = record.Multiplier,
                                    IsBase = record.IsBase,
                                    Description = record.ItemUOM,
                                    IsActive = true,
                                    CreatedBy = userid,
                                    CreatedDate = DateTime.Now
                                };

                                // The UOM is only attached to the master's collection here. Its
                                // ItemMasterId is filled in by the AfterAction once the master has
                                // a key.
                                insertMaster.a_item_uom.Add(insertUOM);
                                itemMasterList.Add(insertMaster);
                            }
                            else if (existItemDB == null && existItemList != null && existUOMDB == null)
                            {
                                // Case 2: the key is new to the database, but an earlier record
                                // already queued a master for it, so only another UOM is added to
                                // that queued master.
                                a_item_uom insertUOM = new a_item_uom()
                                {
                                    CompanyId = compid,
                                    Code = record.ItemUOM,
                                    Multiplier = record.Multiplier,
                                    IsBase = record.IsBase,
                                    Description = record.ItemUOM,
                                    IsActive = true,
                                    CreatedBy = userid,
                                    CreatedDate = DateTime.Now
                                };

                                existItemList.a_item_uom.Add(insertUOM);
                            }
                            else if (existItemDB != null && existUOMDB == null)
                            {
                                // Case 3: the master exists in the database but has no active UOM
                                // with this code. Code and description are overwritten from the
                                // record, which can rename the master, and a new UOM is added to
                                // it.
                                existItemDB.Code = record.Code;
                                existItemDB.Description = record.Description;
                                existItemDB.UpdatedBy = userid;
                                existItemDB.UpdatedDate = DateTime.Now;

                                a_item_uom insertUOM = new a_item_uom()
                                {
                                    CompanyId = compid,
                                    Code = record.ItemUOM,
                                    Multiplier = record.Multiplier,
                                    IsBase = record.IsBase,
                                    Description = record.ItemUOM,
                                    IsActive = true,
                                    CreatedBy = userid,
                                    CreatedDate = DateTime.Now
                                };

                                existItemDB.a_item_uom.Add(insertUOM);

                                // The master is queued only once. If an earlier record with the
                                // same key already queued it, it is not added to the list again.
                                if (existItemList == null)
                                    itemMasterList.Add(existItemDB);
                            }
                            else if (existUOMDB != null)
                            {
                                // Case 4: the record's UOM already exists. Each field is compared
                                // and only changed values are written, and the two flags record
                                // whether the master or the UOM changed.
                                bool isItemMasterUpdated = false;
                                bool isItemUomUpdated = false;

                                if (existItemDB.Code != record.Code)
                                {
                                    existItemDB.Code = record.Code;
                                    isItemMasterUpdated = true;
                                }

                                if (existItemDB.Description != record.Description)
                                {
                                    existItemDB.Description = record.Description;
                                    isItemMasterUpdated = true;
                                }

                                if (existItemDB.IntegrationKey is null)
                                {
                                    existItemDB.IntegrationKey = (long)record.IntegrationKey;
                                    isItemMasterUpdated = true;
                                }

                                if (isItemMasterUpdated)
                                {
                                    existItemDB.UpdatedBy = userid;
                                    existItemDB.UpdatedDate = DateTime.Now;
                                }

                                if (existUOMDB.Code != record.ItemUOM)
                                {
                                    existUOMDB.Code = record.ItemUOM;
                                    isItemUomUpdated = true;
                                }

                                // Example: a stored Multiplier of 12 with an incoming 24 stores 24
                                // and marks the UOM changed; equal values leave the flags as they
                                // were.
                                if (existUOMDB.Multiplier != record.Multiplier)
                                {
                                    existUOMDB.Multiplier = record.Multiplier;
                                    isItemUomUpdated = true;
                                }

                                if (existUOMDB.IsBase != record.IsBase)
                                {
                                    existUOMDB.IsBase = record.IsBase;
                                    isItemUomUpdated = true;
                                }

                                if (existUOMDB.Description != record.ItemUOM)
                                {
                                    existUOMDB.Description = record.ItemUOM;
                                    isItemUomUpdated = true;
                                }

                                // When neither the master nor the UOM changed, nothing is queued
                                // and the record causes no write. Otherwise the UOM gets the
                                // update stamp even when only the master changed, and it is added
                                // to the master's collection so that ThenBulkMerge writes it.
                                if (isItemUomUpdated || isItemMasterUpdated)
                                {
                                    existUOMDB.UpdatedBy = userid;
                                    existUOMDB.UpdatedDate = DateTime.Now;

                                    existItemDB.a_item_uom.Add(existUOMDB);

                                    if (existItemList == null)
                                        itemMasterList.Add(existItemDB);
                                }
                            }
                        }
                        // Masters are merged first, and the AfterAction mapping sets each child's
                        // ItemMasterId. ThenBulkMerge then merges every UOM held in those
                        // collections. Both merges here are synchronous.
                        context.BulkMerge(itemMasterList)
                            .ThenBulkMerge(itemMaster => itemMaster.a_item_uom);

                        // Message is left unset on success.
                        response.Success = true;

                        // Reaching Complete means every step above succeeded; the transaction is
                        // committed when the scope is disposed.
                        ts.Complete();
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Does the same per-record upsert as CreateWELVELIA, with these differences. Masters are
        /// found by IntegrationKey including inactive ones, or by Code when no key matches. Matched
        /// masters are set active again, and SupplierSerialRequired follows SerialEnabled. The
        /// mapping is set on the global DapperPlusManager, the merge runs in an explicit
        /// DbTransaction, and errors are caught and returned in Message.
        /// </summary>
        [SuppressMessage("Style", "IDE0039:Use local function", Justification = "<Pending>")]
        public static async Task<JsonDefaultResponse> CreateIMS(List<ItemMasterFormat> data, int userid, int compid)
        {
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Configures the global mapping on every call, so these settings are shared
                    // with any other code in the process that uses DapperPlusManager for these
                    // types.
                    DapperPlusManager.Entity<a_item_uom>()
                            .Identity(itemUOM => itemUOM.ItemUomId);
                    // Same mapping as in CreateWELVELIA: ItemMasterId is the key, the UOM
                    // collection is ignored as a column, and the AfterAction copies each master's
                    // key onto its UOMs.
                    DapperPlusManager.Entity<a_item_master>()
                            .Identity(itemMaster => itemMaster.ItemMasterId)
                            .Ignore(itemMaster => itemMaster.a_item_uom)
                            .AfterAction(((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_item_master itemMaster)
                                => {
                                            if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert ||
                                                    ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                                        {
                                            itemMaster.a_item_uom.ToList().ForEach(itemUOM => itemUOM.ItemMasterId = itemMaster.ItemMasterId);
                                        }
                                })
                            );

                    // Unlike CreateWELVELIA, inactive products are included, so a previously
                    // deactivated product is revived rather than duplicated.
                    var sql = @"SELECT * FROM a_item_master WHERE IntegrationKey IN @integrationKey";
                    // Duplicate keys are removed before the IN query.
                    IEnumerable<a_item_master> existingItem = await connection.QueryAsync<a_item_master>(sql, new { integrationKey = data.Select(x => x.IntegrationKey).Distinct().ToList() });

                    // The matching mode is chosen once for the whole batch. If even one key
                    // matches, every record is matched by key, and records whose key is not stored
                    // become new masters even when their Code exists. Only when no key matches at
                    // all are records matched by Code instead. Example: keys 5 and 6 are both
                    // unknown and codes A and B are stored, so the two records update A and B.
                    bool hasKey = true;
                    if(existingItem.Count() == 0)
                    {
                        sql = @"SELECT * FROM a_item_master WHERE Code IN @code";
                        existingItem = await connection.QueryAsync<a_item_master>(sql, new { code = data.Select(x => x.Code).Distinct().ToList() });
                        hasKey = false;
                    }

                    // Only active UOMs are loaded, so an inactive UOM with the record's code is
                    // not reused; in case 3 a new UOM row is added next to it.
                    var sqlUOM = @"SELECT * FROM a_item_uom WHERE ItemMasterId IN @itemMasterId AND IsActive";
                    IEnumerable<a_item_uom> existingUOM = await connection.QueryAsync<a_item_uom>(sqlUOM, new { itemMasterId = existingItem.Select(x => x.ItemMasterId).Distinct().ToList() });

                    List<a_item_master> itemMasterList = new List<a_item_master>();

                    foreach (ItemMasterFormat record in data)
                    {
                        bool emptyCode = string.IsNullOrEmpty(record.Code);
                        bool emptyItemUom = string.IsNullOrEmpty(record.ItemUOM);
                        bool emptyDescription = string.IsNullOrEmpty(record.Description);

                        // invalid data
                        if (emptyCode)
                            continue;

                        if (emptyItemUom)
                            record.ItemUOM = "PCS";

                        if (emptyDescription)
                            record.Description = "DEFAULT";

                        // Both lookups use either the key or the Code, following the mode chosen
                        // above, so duplicates within the batch are grouped the same way as
                        // matches in the database.
                        a_item_master existItemDB = null;
                        a_item_master existItemList = null;

                        if (hasKey)
                        {
                            existItemDB = existingItem.FirstOrDefault(x => x.IntegrationKey == record.IntegrationKey);

                            existItemList = itemMasterList.FirstOrDefault(x => x.IntegrationKey == record.IntegrationKey);
                        }
                        else
                        {
                            existItemDB = existingItem.FirstOrDefault(x => x.Code == record.Code);

                            existItemList = itemMasterList.FirstOrDefault(x => x.Code == record.Code);
                        }

                        a_item_uom existUOMDB = null;

                        if (existItemDB != null)
                        {
                            existUOMDB = existingUOM.FirstOrDefault(x => x.ItemMasterId == existItemDB.ItemMasterId && x.Code == record.ItemUOM);
                        }

                        // The four cases follow CreateWELVELIA: a new master, an extra UOM on a
                        // queued master, a new UOM on a stored master, or changes to a stored UOM.
                        if (existItemDB == null && existItemList == null && existUOMDB == null)
                        {
                            // The default brand and group inserts run on the connection before the
                            // transaction below is begun, so they are kept even when the later
                            // merge rolls back.
                            var sqlBrand = @"SELECT * FROM a_item_brand WHERE Code = 'DEFAULT' AND IsActive";
                            IEnumerable<a_item_brand> defaultBrand = await connection.QueryAsync<a_item_brand>(sqlBrand);

                            var sqlItemGroup = @"SELECT * FROM a_item_group WHERE Code = 'DEFAULT' AND IsActive";
                            IEnumerable<a_item_group> defaultGroup = await connection.QueryAsync<a_item_group>(sqlItemGroup);

                            if (defaultBrand.FirstOrDefault(x => x.Code == "DEFAULT") == null)
                            {
                                var sqlInsert = @"INSERT INTO a_item_brand (CompanyId, Code, Description, IsActive, CreatedBy, CreatedDate) VALUES (@CompanyId, @Code, @Description, @IsActive, @CreatedBy, @CreatedDate)";
                                a_item_brand insert = new a_item_brand()
                                {
                                    CompanyId = compid,
                                    Code = "DEFAULT",
                                    Description = "DEFAULT",
                                    IsActive = true,
                                    CreatedBy = userid,
                                    CreatedDate = DateTime.Now
                                };

                                connection.Execute(sqlInsert, insert);

                                defaultBrand = await connection.QueryAsync<a_item_brand>(sqlBrand);
                            }

                            if (defaultGroup.FirstOrDefault(x => x.Code == "DEFAULT") == null)
                            {
                                var sqlInsert = @"INSERT INTO a_item_group (CompanyId, Code, Description, IsActive, CreatedBy, CreatedDate) VALUES (@CompanyId, @Code, @Description, @IsActive, @CreatedBy, @CreatedDate)";
                                a_item_group insert = new a_item_group()
                                {
                                    CompanyId = compid,
                                    Code = "DEFAULT",
                                    Description = "DEFAULT",
                                    IsActive = true,
                                    CreatedBy = userid,
                                    CreatedDate = DateTime.Now
                                };

                                connection.Execute(sqlInsert, insert);

                                defaultGroup = await connection.QueryAsync<a_item_group>(sqlItemGroup);
                            }

                            // SupplierSerialRequired is set from SerialEnabled; CreateWELVELIA
                            // does not set this field.
                            a_item_master insertMaster = new a_item_master()
                            {
                                Code = record.Code,
                                Description = record.Description,
                                ItemBrandId = defaultBrand.FirstOrDefault(x => x.Code == "DEFAULT").ItemBrandId,
                                ItemGroupId = defaultGroup.FirstOrDefault(x => x.Code == "DEFAULT").ItemGroupId,
                                IsHighValue = false,
                                IsStockItem = true,
                                SupplierSerialRequired = record.SerialEnabled,
                                IsActive = true,
                                CreatedBy = userid,
                                CreatedDate = DateTime.Now,
                                PrintingTemplateId = 1,
                                IntegrationKey = (long)record.IntegrationKey
                            };

                            a_item_uom insertUOM = new a_item_uom()
                            {
                                CompanyId = compid,
                                Code = record.ItemUOM,
                                Multiplier = record.Multiplier,
                                IsBase = record.IsBase,
                                Description = record.ItemUOM,
                                IsActive = true,
                                CreatedBy = userid,
                                CreatedDate = DateTime.Now
                            };

                            insertMaster.a_item_uom.Add(insertUOM);
                            itemMasterList.Add(insertMaster);
                        }
                        else if (existItemDB == null && existItemList != null && existUOMDB == null)
                        {
                            a_item_uom insertUOM = new a_item_uom()
                            {
                                CompanyId = compid,
                                Code = record.ItemUOM,
                                Multiplier = record.Multiplier,
                                IsBase = record.IsBase,
                                Description = record.ItemUOM,
                                IsActive = true,
                                CreatedBy = userid,
                                CreatedDate = DateTime.Now
                            };

                            existItemList.a_item_uom.Add(insertUOM);
                        }
                        else if (existItemDB != null && existUOMDB == null)
                        {
                            // Case 3 here also sets IsActive and copies SerialEnabled onto the
                            // stored master.
                            existItemDB.Code = record.Code;
                            existItemDB.Description = record.Description;
                            existItemDB.UpdatedBy = userid;
                            existItemDB.UpdatedDate = DateTime.Now;
                            existItemDB.IsActive = true;
                            existItemDB.SupplierSerialRequired = record.SerialEnabled;

                            a_item_uom insertUOM = new a_item_uom()
                            {
                                CompanyId = compid,
                                Code = record.ItemUOM,
                                Multiplier = record.Multiplier,
                                IsBase = record.IsBase,
                                Description = record.ItemUOM,
                                IsActive = true,
                                CreatedBy = userid,
                                CreatedDate = DateTime.Now
                            };

                            existItemDB.a_item_uom.Add(insertUOM);

                            if (existItemList == null)
                                itemMasterList.Add(existItemDB);
                        }
                        else if (existUOMDB != null)
                        {
                            bool isItemMasterUpdated = false;
                            bool isItemUomUpdated = false;

                            if (existItemDB.Code != record.Code)
                            {
                                existItemDB.Code = record.Code;
                                isItemMasterUpdated = true;
                            }

                            if (existItemDB.Description != record.Description)
                            {
                                existItemDB.Description = record.Description;
                                isItemMasterUpdated = true;
                            }

                            // Case 4 reactivates a stored inactive master and counts that as a
                            // master change, so the UOM is queued even when its own values are
                            // equal.
                            if (existItemDB.IsActive != true)
                            {
                                existItemDB.IsActive = true;
                                isItemMasterUpdated = true;
                            }

                            // This can be reached with a null key only in Code mode. The record's
                            // key is then stored, so later key-mode lookups find this master.
                            if (existItemDB.IntegrationKey is null)
                            {
                                existItemDB.IntegrationKey = (long)record.IntegrationKey;
                                isItemMasterUpdated = true;
                            }

                            if (existItemDB.SupplierSerialRequired != record.SerialEnabled)
                            {
                                existItemDB.SupplierSerialRequired = record.SerialEnabled;
                                isItemMasterUpdated = true;
                            }

                            if (isItemMasterUpdated)
                            {
                                existItemDB.UpdatedBy = userid;
                                existItemDB.UpdatedDate = DateTime.Now;
                            }

                            if (existUOMDB.Code != record.ItemUOM)
                            {
                                existUOMDB.Code = record.ItemUOM;
                                isItemUomUpdated = true;
                            }

                            if (existUOMDB.Multiplier != record.Multiplier)
                            {
                                existUOMDB.Multiplier = record.Multiplier;
                                isItemUomUpdated = true;
                            }

                            if (existUOMDB.IsBase != record.IsBase)
                            {
                                existUOMDB.IsBase = record.IsBase;
                                isItemUomUpdated = true;
                            }

                            if (existUOMDB.Description != record.ItemUOM)
                            {
                                existUOMDB.Description = record.ItemUOM;
                                isItemUomUpdated = true;
                            }

                            if (isItemUomUpdated || isItemMasterUpdated)
                            {
                                // As in CreateWELVELIA, the UOM is stamped and queued whenever
                                // either the master or the UOM changed.
                                existUOMDB.UpdatedBy = userid;
                                existUOMDB.UpdatedDate = DateTime.Now;

                                existItemDB.a_item_uom.Add(existUOMDB);

                                if (existItemList == null)
                                    itemMasterList.Add(existItemDB);
                            }
                        }
                    }
                    // With nothing queued, no transaction is opened and the call reports success.
                    // Otherwise the connection is opened explicitly so that a DbTransaction can be
                    // started on it, and the whole merge runs in that one transaction.
                    if(itemMasterList.Count > 0)
                    {
                        await connection.OpenAsync();

                        DbTransaction dbTransaction = connection.BeginTransaction();

                        try
                        {
                            // BulkActionAsync runs the merges within the transaction: masters
                            // first, then UOMs, as in CreateWELVELIA.
                            await dbTransaction.BulkActionAsync(Action =>
                            {
                                Action.BulkMerge(itemMasterList)
                                    .ThenBulkMerge(itemMaster => itemMaster.a_item_uom);
                            });

                            dbTransaction.Commit();

                            response.Success = true;
                        }
                        catch (Exception ee)
                        {
                            // Rollback undoes the masters and UOMs of this merge. The exception's
                            // own message, not the one from LogHelper, goes into the response.
                            dbTransaction.Rollback();

                            response.Success = false;
                            response.Message = ee.Message;
                        }
                    } 
                    else
                    {
                        response.Success = true;
                    }
                }
            }
            catch (Exception ee)
            {
                // Catches failures of the lookups and of the default inserts, which happen before
                // the transaction starts.
                response.Success = false;
                response.Message = ee.Message;
            }
            return response;
        }

        /// <summary>
        /// Marks every matched master inactive, recording the user and the time. Matching uses
        /// IntegrationKey or, when no key matches, Code, in the same way as CreateIMS. Records that
        /// match nothing are ignored, and UOM rows are not touched.
        /// </summary>
        [SuppressMessage("Style", "IDE0039:Use local function", Justification = "<Pending>")]
        public static async Task<JsonDefaultResponse> DeactivateItemIMS(List<ItemMasterFormat> data, int userid, int compid)
        {
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Entity<a_item_master>() returns the one global mapping of the type, so this
                    // sets its identity and keeps the Ignore and AfterAction that CreateIMS adds.
                    DapperPlusManager.Entity<a_item_master>()
                            .Identity(item => item.ItemMasterId);
                    // Inactive rows are included here, so a master that is already inactive is set
                    // inactive again and gets a new deactivation stamp.
                    var sql = @"SELECT * FROM a_item_master WHERE IntegrationKey IN @integrationKey";
                    IEnumerable<a_item_master> existingItem = await connection.QueryAsync<a_item_master>(sql, new { integrationKey = data.Select(x => x.IntegrationKey).Distinct().ToList() });

                    bool hasKey = true;
                    if (existingItem.Count() == 0)
                    {
                        sql = @"SELECT * FROM a_item_master WHERE Code IN @code";
                        existingItem = await connection.QueryAsync<a_item_master>(sql, new { code = data.Select(x => x.Code).Distinct().ToList() });
                        hasKey = false;
                    }

                    List<a_item_master> itemMasterList = new List<a_item_master>();

                    foreach (ItemMasterFormat record in data)
                    {
                        //check dataItem exist in database
                        //deactive item
                        a_item_master existItemDB = null;
                        a_item_master existItemList = null;

                        if (hasKey)
                        {
                            existItemDB = existingItem.FirstOrDefault(x => x.IntegrationKey == record.IntegrationKey);
                            existItemList = itemMasterList.FirstOrDefault(x => x.IntegrationKey == record.IntegrationKey);
                        }
                        else
                        {
                            existItemDB = existingItem.FirstOrDefault(x => x.Code == record.Code);
                            existItemList = itemMasterList.FirstOrDefault(x => x.Code == record.Code);
                        }

                        // Each master is queued once; a later record that resolves to an already
                        // queued master is skipped.
                        if (existItemList == null && existItemDB != null)
                        {
                            existItemDB.IsActive = false;
                            existItemDB.DeactivatedBy = userid;
                            existItemDB.DeactivatedDate = DateTime.Now;

                            itemMasterList.Add(existItemDB);
                        }
                    }
                    // Same transaction pattern as CreateIMS: with nothing to write it reports
                    // success without opening a transaction; otherwise one BulkMerge writes all
                    // the masters and is committed or rolled back as a whole.
                    if (itemMasterList.Count > 0)
                    {
                        await connection.OpenAsync();

                        DbTransaction dbTransaction = connection.BeginTransaction();

                        try
                        {
                            await dbTransaction.BulkActionAsync(Action =>
                            {
                                // Only the master list is merged. No ThenBulkMerge follows, so UOM
                                // rows are not written.
                                Action.BulkMerge(itemMasterList);
                            });

                            dbTransaction.Commit();

                            response.Success = true;
                        }
                        catch (Exception ee)
                        {
                            // On failure the merge is rolled back and the exception's own message
                            // is returned.
                            dbTransaction.Rollback();

                            response.Success = false;
                            response.Message = ee.Message;
                        }
                    }
                    else
                    {
                        response.Success = true;
                    }
                }
            }
            catch (Exception ee)
            {
                response.Success = false;
                response.Message = ee.Message;
            }
            return response;
        }
    }
}
