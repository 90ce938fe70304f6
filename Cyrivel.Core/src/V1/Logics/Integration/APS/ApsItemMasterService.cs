/*
 * Creates or updates a company's item masters, with their units of measure (UOMs) and barcode
 * mappings, from a list of incoming item lines. CreateItemMasterAsync first makes sure every item
 * group named by the lines exists, inserting the missing ones in bulk, and gets the "Default"
 * brand through GetItemBrandIdAsync. It then loads the matching item masters with their UOMs and
 * barcodes in one joined Dapper query and applies the incoming values in memory, one item code at
 * a time. It writes the whole object graph with a chained Dapper Plus bulk merge inside a
 * transaction. The item group and brand inserts run earlier, outside that transaction.
 */
using Cyrivel.Core.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using static Dapper.SqlMapper;
using JsonDataClass.APS;
using Z.Dapper.Plus;
using Cyrivel.Data.Model;
using Dapper;
using System.Transactions;
using Cyrivel.Core.V2;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Core.V2.DeadlockResilience;

namespace Cyrivel.Core.V1.Logics.Integration.APS
{
    /// <summary>
    /// Holds no state between calls; each call opens its own data contexts.
    /// </summary>
    public class ApsItemMasterService
    {
        /// <summary>
        /// Returns every item master touched by the call, new and existing, with keys filled in by
        /// the merge. Each detail line describes one UOM of one item. Lines sharing an ItemCode are
        /// combined into a single item master.
        /// </summary>
        public async Task<List<a_item_master>> CreateItemMasterAsync(int compId, int userId, ApsItemMasterListJson model, LogHelper logger)
        {
            try
            {
                #region -- Get Existing Master Data--

                // Declared outside the using block so that the merged list can still be returned
                // after the context and connection are disposed.
                List<a_item_master> existItemMasterList;
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                using (System.Data.Common.DbConnection connection = db.Database.Connection)
                using (DapperPlusContext context = new DapperPlusContext(connection))
                {
                    // Captured once so that every row created or updated in this call gets the
                    // same timestamp.
                    var now = DateTime.Now;

                    // Query and update Item Groups
                    var itemGroupCodeList = model.Details.Select(s => s.ItemMfgType).Distinct().ToList();

                    // Existing groups are matched by code and company. The list is then extended
                    // in place with unsaved groups, so that later lookups by code always find a
                    // group for each ItemMfgType.
                    var existItemGroupList = (await connection.QueryAsync<a_item_group>(@"SELECT * FROM a_item_group WHERE Code IN @Codes AND CompanyId = @CompanyId;"
                        , new { Codes = itemGroupCodeList, CompanyId = compId })).ToList();

                    foreach (var itemGroupCode in itemGroupCodeList)
                    {
                        // The match is an exact string comparison. A code that differs only in
                        // case from a fetched group is treated as missing.
                        if (existItemGroupList.Find(s => s.Code == itemGroupCode) == null)
                        {
                            existItemGroupList.Add(new a_item_group
                            {
                                CompanyId = compId,
                                Code = itemGroupCode,
                                Description = itemGroupCode,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = now
                            });
                        }
                    }

                    // An ItemGroupId of 0 marks groups created just above that have not been
                    // stored yet. If all groups already exist, nothing is inserted.
                    if (existItemGroupList.Exists(s => s.ItemGroupId == 0))
                    {
                        // Maps ItemGroupId as the identity column, so the bulk insert writes the
                        // generated keys back into these objects before items are assigned to
                        // them.
                        context.Entity<a_item_group>().Identity(s => s.ItemGroupId);
                        context.BulkInsert(existItemGroupList.Where(s => s.ItemGroupId == 0).ToList());
                    }

                    // Query and update Item Master
                    var defaultItemBrandId = await GetItemBrandIdAsync(compId, userId, "Default");
                    // Holds every item code from the lines, duplicates included. It is used only
                    // as the IN list for the lookup query.
                    var itemMasterCodeList = model.Details.Select(s => s.ItemCode).ToArray();

                    // To store item masters temporary
                    var itemMasterDictionary = new Dictionary<int, a_item_master>();
                    // Each joined row is split into item master, UOM and barcode map at the
                    // ItemUomId and SkuBarcodeMapId columns. The lookup is restricted to item
                    // masters whose group belongs to this company.
                    var itemMasterRows = await connection.QueryAsync<a_item_master, a_item_uom, a_sku_barcode_map, a_item_master>(@"
                        SELECT * FROM a_item_master im
                        LEFT JOIN a_item_uom iu ON iu.ItemMasterId = im.ItemMasterId
                        LEFT JOIN a_sku_barcode_map sbm ON sbm.ItemUomId = iu.ItemUomId
                        WHERE im.Code in @ItemMasterCodeList
                        AND im.ItemGroupId IN (SELECT ig.ItemGroupId FROM a_item_group ig WHERE ig.CompanyId = @CompanyId)"
                    , (im, iu, sbm) =>
                    {
                        // Check if there already an item master with the same id  
                        if (itemMasterDictionary.TryGetValue(im.ItemMasterId, out a_item_master imDic))
                        {
                            // Rows for the same item master arrive as separate objects. Swapping
                            // in the first instance seen gathers all of its UOMs onto one object.
                            im = imDic;
                        }
                        else
                        {
                            // add new item master 
                            itemMasterDictionary.Add(im.ItemMasterId, im);
                        }

                        // get all barcode UOM
                        if (iu != null
                            && sbm != null
                            && !iu.a_sku_barcode_map.Any(s => s.ItemUomId == iu.ItemUomId))
                            iu.a_sku_barcode_map.Add(sbm);

                        // get all UOM and add barcode UOM
                        if (iu != null
                            && !im.a_item_uom.Any(s => s.ItemUomId == iu.ItemUomId))
                            im.a_item_uom.Add(iu);
                        // The same item master reference is returned once per joined row, so the
                        // result holds repeats until Distinct below.
                        return im;
                    }, new { ItemMasterCodeList = itemMasterCodeList, CompanyId = compId },
                    commandType: null, transaction: null, buffered: true, splitOn: "ItemUomId, SkuBarcodeMapId", commandTimeout: null);

                    // Distinct compares these entities by reference here, which collapses the
                    // repeated instances into one entry per item master.
                    existItemMasterList = itemMasterRows.Distinct().ToList();

                    // Counts are only reported in the log message after the merge.
                    var newCount = 0;
                    var updCount = 0;
                    // Grouping by ItemCode is case-sensitive, while the match against existing
                    // masters below ignores case. Fields taken from First() come from the first
                    // line of each group.
                    foreach (var groupedItemMaster in model.Details.Distinct().GroupBy(s => s.ItemCode).ToList())
                    {
                        // Get item group from dictionary list
                        var itemGroup = existItemGroupList.Find(s => s.Code == groupedItemMaster.First().ItemMfgType);

                        // Get item master from dictionary list
                        var existingItemMaster = existItemMasterList.Find(s => string.Equals(s.Code, groupedItemMaster.Key, StringComparison.OrdinalIgnoreCase));
                        // Decides whether the item is added to existItemMasterList and which
                        // counter is incremented.
                        var newRec = existingItemMaster == null;

                        // New/Update Item Master
                        var im = new a_item_master();
                        // A new item master keeps ItemMasterId 0 until the bulk merge. Child rows
                        // built below copy that 0 and are fixed by the after-action callbacks.
                        if (newRec)
                        {
                            im = new a_item_master
                            {
                                Code = groupedItemMaster.First().ItemCode,
                                Description = groupedItemMaster.First().ItemDescription,
                                LongDesription = groupedItemMaster.First().TaxCode,
                                ItemBrandId = defaultItemBrandId,
                                ItemGroupId = itemGroup.ItemGroupId,
                                MinStockLevel = 0,
                                ShelfLife = groupedItemMaster.First().ItemExpiryInMonths,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = now,
                                a_item_group = itemGroup,
                            };
                        }
                        else
                        {
                            // The loaded instance is updated in place, so the changes are picked
                            // up when existItemMasterList is merged. The brand of an existing item
                            // is left unchanged.
                            im = existingItemMaster;
                            im.Description = groupedItemMaster.First().ItemDescription;
                            im.LongDesription = groupedItemMaster.First().TaxCode;
                            im.ItemGroupId = itemGroup.ItemGroupId;
                            im.ShelfLife = groupedItemMaster.First().ItemExpiryInMonths;
                            im.UpdatedBy = userId;
                            im.UpdatedDate = now;
                            im.a_item_group = itemGroup;
                        }

                        // Every line in the group updates the base UOM. When a group has several
                        // lines, the last one processed sets the base dimensions.
                        foreach (var item in groupedItemMaster)
                        {
                            // A line describes the base UOM when its UOM equals BaseUOM, ignoring
                            // case.
                            var baseUOM = string.Equals(item.UOM, item.BaseUOM, StringComparison.OrdinalIgnoreCase);

                            // New/Update Base UOM
                            var imBaseUOM = im.a_item_uom.FirstOrDefault(s => s.IsBase);
                            // The base UOM is found by the IsBase flag, not by its code, so a
                            // changed BaseUOM code renames the existing base row.
                            if (imBaseUOM == null)
                            {
                                // For a non-base line, base dimensions come from dividing by
                                // Multiplier. For example, a carton line with Length 24 and
                                // Multiplier 12 gives a base Length of 2. This requires a nonzero
                                // Multiplier on such lines.
                                var baseUOMRec = new a_item_uom
                                {
                                    ItemMasterId = im.ItemMasterId,
                                    CompanyId = compId,
                                    Code = item.BaseUOM,
                                    Description = item.BaseUOM,
                                    Multiplier = 1,
                                    IsBase = true,
                                    IsDefaultDisplay = true,
                                    IsDefaultInbound = true,
                                    IsDefaultOutbound = true,
                                    Length = baseUOM ? item.Length : item.Length / item.Multiplier,
                                    Width = baseUOM ? item.Width : item.Width / item.Multiplier,
                                    Height = baseUOM ? item.Height : item.Height / item.Multiplier,
                                    Weight = baseUOM ? item.Weight : item.Weight / item.Multiplier,
                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = now
                                };

                                // A new base UOM gets a barcode only when the current line is the
                                // base line itself. A carton line's barcode belongs to the carton
                                // UOM.
                                if (baseUOM)
                                {
                                    baseUOMRec.a_sku_barcode_map.Add(new a_sku_barcode_map
                                    {
                                        ItemMasterId = im.ItemMasterId,
                                        Barcode = item.Barcode,
                                        CreatedBy = userId,
                                        CreatedDate = now
                                    });
                                }

                                im.a_item_uom.Add(baseUOMRec);
                            }
                            else
                            {
                                // Code, description and dimensions are overwritten. Multiplier and
                                // the default flags are left as stored.
                                imBaseUOM.Code = item.BaseUOM;
                                imBaseUOM.Description = item.BaseUOM;
                                imBaseUOM.Length = baseUOM ? item.Length : item.Length / item.Multiplier;
                                imBaseUOM.Width = baseUOM ? item.Width : item.Width / item.Multiplier;
                                imBaseUOM.Height = baseUOM ? item.Height : item.Height / item.Multiplier;
                                imBaseUOM.Weight = baseUOM ? item.Weight : item.Weight / item.Multiplier;

                                // Only the first barcode mapping of the base UOM is created or
                                // overwritten.
                                if (baseUOM)
                                {
                                    var baseUOMBarcode = imBaseUOM.a_sku_barcode_map.FirstOrDefault();

                                    if (baseUOMBarcode == null)
                                    {
                                        imBaseUOM.a_sku_barcode_map.Add(new a_sku_barcode_map
                                        {
                                            ItemMasterId = im.ItemMasterId,
                                            Barcode = item.Barcode,
                                            CreatedBy = userId,
                                            CreatedDate = now
                                        });
                                    }
                                    else
                                    {
                                        baseUOMBarcode.Barcode = item.Barcode;
                                    }
                                }
                            }

                            // New/Update UOM
                            if (!baseUOM)
                            {
                                // UOMs are matched by exact code here, unlike the case-insensitive
                                // base check above.
                                var imUOM = im.a_item_uom.FirstOrDefault(s => s.Code == item.UOM);
                                if (imUOM == null)
                                {
                                    // Non-base UOMs store the line's dimensions as given, with no
                                    // division, together with its Multiplier.
                                    var uOM = new a_item_uom
                                    {
                                        ItemMasterId = im.ItemMasterId,
                                        CompanyId = compId,
                                        Code = item.UOM,
                                        Description = item.UOM,
                                        IsBase = false,
                                        Multiplier = item.Multiplier,
                                        Length = item.Length,
                                        Width = item.Width,
                                        Height = item.Height,
                                        Weight = item.Weight,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = now
                                    };

                                    uOM.a_sku_barcode_map.Add(new a_sku_barcode_map
                                    {
                                        ItemMasterId = im.ItemMasterId,
                                        Barcode = item.Barcode,
                                        CreatedBy = userId,
                                        CreatedDate = now
                                    });

                                    im.a_item_uom.Add(uOM);
                                }
                                else
                                {
                                    // On an existing non-base UOM, only the dimensions and the
                                    // first barcode are refreshed. Multiplier is not changed.
                                    imUOM.Length = item.Length;
                                    imUOM.Width = item.Width;
                                    imUOM.Height = item.Height;
                                    imUOM.Weight = item.Weight;

                                    var uomBarcode = imUOM.a_sku_barcode_map.FirstOrDefault();

                                    if (uomBarcode == null)
                                    {
                                        imUOM.a_sku_barcode_map.Add(new a_sku_barcode_map
                                        {
                                            ItemMasterId = im.ItemMasterId,
                                            Barcode = item.Barcode,
                                            CreatedBy = userId,
                                            CreatedDate = now
                                        });
                                    }
                                    else
                                    {
                                        uomBarcode.Barcode = item.Barcode;
                                    }
                                }
                            }
                        }

                        // To update / add item master dictionary list
                        if (newRec)
                        {
                            // Existing masters are already in the list from the query, so only new
                            // ones need adding before the merge.
                            existItemMasterList.Add(im);
                            newCount++;
                        }
                        else
                        {
                            updCount++;
                        }
                    }

                    // The merge commits only if Complete is reached. The async flow option lets
                    // the ambient transaction follow the awaits in this method. The timeout allows
                    // up to five minutes for large batches.
                    using (var txn = new TransactionScope(
                                      TransactionScopeOption.Required, new TransactionOptions
                                      {
                                          Timeout = TimeSpan.FromMinutes(5),
                                      }, TransactionScopeAsyncFlowOption.Enabled))
                    {
                        // The Dapper Plus mappings are configured inside the delegate, so they are
                        // in place whenever the delegate runs.
                        DapperExtensions.pipeline.Execute(() =>
                        {
                            context.Entity<a_sku_barcode_map>().Identity(s => s.SkuBarcodeMapId);
                            // Child collections are ignored on the parent mapping so they are not
                            // treated as columns. They are written by the chained ThenBulkMerge
                            // calls instead.
                            context.Entity<a_item_master>().Identity(s => s.ItemMasterId).Ignore(s => s.a_item_uom).Ignore(s => s.a_sku_barcode_map)
                                .AfterAction((action, s) =>
                                {
                                    // After item masters are inserted or merged, their generated
                                    // ItemMasterId is copied onto children built with 0. Without
                                    // this, new UOMs and barcodes would be written with no parent
                                    // key.
                                    if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.Merge)
                                    {
                                        s.a_item_uom.ToList().ForEach(d => d.ItemMasterId = s.ItemMasterId);
                                        s.a_sku_barcode_map.ToList().ForEach(d => d.ItemMasterId = s.ItemMasterId);
                                    }
                                });
                            // Passes both the item master key and the generated ItemUomId down to
                            // each barcode mapping, so that the next merge level links to the
                            // right UOM.
                            context.Entity<a_item_uom>().Identity(s => s.ItemUomId).Ignore(s => s.a_sku_barcode_map)
                                .AfterAction((action, s) =>
                                {
                                    if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.Merge)
                                    {
                                        s.a_sku_barcode_map.ToList().ForEach(d => { d.ItemMasterId = s.ItemMasterId; d.ItemUomId = s.ItemUomId; });
                                    }
                                });
                            context.Entity<a_sku_barcode_map>().Identity(s => s.SkuBarcodeMapId);
                            // Runs in order: item masters first, then every UOM of those masters,
                            // then every barcode of those UOMs. This lets each level's callbacks
                            // supply keys to the next.
                            context.BulkMerge(existItemMasterList).ThenBulkMerge(s => s.a_item_uom).ThenBulkMerge(s => s.a_sku_barcode_map);
                        });
                        // If an exception occurs before this call, disposing the scope rolls back
                        // all three merges. Groups and the brand inserted earlier stay stored.
                        txn.Complete();
                    }

                    // Logged only after a successful commit.
                    await logger.LogAsync(compId, "CreateItemMasterAsync", $"{newCount} Item Master is created. {updCount} Item Master is updated.");
                }

                // Includes the newly added masters, now carrying their generated ItemMasterId
                // values.
                return existItemMasterList;
                #endregion
            }
            catch (Exception ex)
            {
                // Records the failure with the company id and then rethrows it unchanged, so
                // callers still see the original exception.
                logger.ExceptionLog(compId, "CreateItemMasterAsync", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the id of the brand with this code for the company, creating the brand first if
        /// none is found.
        /// </summary>
        private async Task<int> GetItemBrandIdAsync(int compId, int userId, string code)
        {
            using var db = new CyrivelDataEntities();

            // Runs synchronously against a short-lived context that is separate from the Dapper
            // connection in the caller.
            var itemBrand = db.a_item_brand.FirstOrDefault(s => s.CompanyId == compId && s.Code == code);
            if (itemBrand != null) return itemBrand.ItemBrandId;

            var newRec = new a_item_brand
            {
                CompanyId = compId,
                Code = code,
                Description = code,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now
            };
            // Saved immediately and outside the caller's transaction, so the brand remains even if
            // the later merge fails.
            db.a_item_brand.Add(newRec);
            await db.SaveChangesAsync();

            // Entity Framework fills ItemBrandId from the database-generated key during
            // SaveChangesAsync.
            return newRec.ItemBrandId;
        }
    }
}
