/*
 * Brings active item master rows up to date from a remote SKU service. PatchItemMaster pages
 * through the table in id order, calls `_httpClient` once per item code, then creates any missing
 * lookup rows (item info, item info2, brand, size, color) before it bulk-updates the item rows and
 * inserts new prices and barcodes. The lookup lists are loaded once and grown after each bulk
 * insert, so later batches and the item update can resolve codes to ids without querying again. A
 * second paging pass then re-points items whose brand code differs from the first two characters
 * of their item info code. All writes go through one DapperPlusContext on the connection of a
 * single data context, which the method disposes when it finishes.
 */
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Dorvanix.SAP;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX {
    public partial class SAPApi {
        /// <summary>
        /// Super heavy update, please only use once.
        /// </summary>
        public async Task<JsonDefaultResponse> PatchItemMaster (int compId, int userId, long startId, int batchSize, bool checkBarcode) {
            // The entity context owns the connection that Dapper and Dapper Plus use below, so it
            // must stay alive for the whole method; the finally block disposes it whether the run
            // succeeds or throws.
            CyrivelDataEntities db = new CyrivelDataEntities ();
            try {
                var connection = db.Database.Connection;
                DapperPlusContext context = new DapperPlusContext (connection);
                // Declaring the identity columns lets Dapper Plus copy generated keys back into
                // the objects after BulkInsert. Without this, lookup rows added to the exist lists
                // would carry zero ids and the item update would link items to id 0.
                context.Entity<a_item_info> ().Identity (s => s.ItemInfoId);
                context.Entity<a_item_info2> ().Identity (s => s.ItemInfo2Id);
                context.Entity<a_item_brand> ().Identity (s => s.ItemBrandId);
                context.Entity<a_item_size> ().Identity (s => s.ItemSizeId);
                context.Entity<a_item_color> ().Identity (s => s.ItemColorId);

                // This runs before the brand list is loaded, so any brands it creates are already
                // in existItemBrandList when the batches start.
                await CreateMissingItemBrandFromItemInfo (compId, userId, connection, context);

                List<DorvanixItemMasterListJson.DorvanixItemMasterJson> dorvanixItemMasterJsonList = new List<DorvanixItemMasterListJson.DorvanixItemMasterJson> ();

                // Zero means "not given" for both paging arguments. For example, (0, 0) becomes a
                // scan from id 1 in pages of 100 rows.
                if (startId == 0) {
                    startId = 1;
                }
                if (batchSize == 0) {
                    batchSize = 100;
                }
                // Kept so the brand-correction pass below can scan the same id range again after
                // startId has moved forward.
                long initialStartId = startId;

                // These five lists are read once for the whole run and act as in-memory caches.
                // Each later bulk insert appends its rows to the matching list, so one code is
                // created at most once per run.
                var existItemBrandList = (await connection.QueryAsync<a_item_brand> ("SELECT * FROM a_item_brand WHERE IsActive")).AsList ();
                var existMCList = (await connection.QueryAsync<a_item_info> ("SELECT * FROM a_item_info;")).AsList ();
                var existAHList = (await connection.QueryAsync<a_item_info2> ("SELECT * FROM a_item_info2;")).AsList ();
                var existItemSizeList = (await connection.QueryAsync<a_item_size> ("SELECT * FROM a_item_size;")).AsList ();
                var existItemColorList = (await connection.QueryAsync<a_item_color> ("SELECT * FROM a_item_color;")).AsList ();
                while (true) {
                    List<a_item_master> dapperItemMaster = new List<a_item_master> ();
                    List<a_unit_price> dapperUnitPrice = new List<a_unit_price> ();
                    List<a_sku_barcode_map> dapperSkuBarcodeMap = new List<a_sku_barcode_map> ();

                    // Retrieve available item masters
                    var itemMasterList = new List<a_item_master> ();
                    // checkBarcode chooses which items a batch covers. When true, it takes active
                    // items that have no barcode map row at all. When false, it takes active items
                    // missing either ItemInfoId or ItemInfo2Id.
                    if (checkBarcode) {
                        itemMasterList = (await connection.QueryAsync<a_item_master> ("SELECT im.* FROM a_item_master im LEFT JOIN a_sku_barcode_map bm ON bm.ItemMasterId = im.ItemMasterId WHERE im.IsActive AND bm.SkuBarcodeMapId IS NULL AND im.ItemMasterId >= @StartId LIMIT @BatchSize;", new { StartId = startId, BatchSize = batchSize })).AsList ();
                    } else {
                        itemMasterList = (await connection.QueryAsync<a_item_master> ("SELECT * FROM a_item_master im WHERE im.IsActive AND (im.ItemInfoId IS NULL OR im.ItemInfo2Id IS NULL) AND im.ItemMasterId >= @StartId LIMIT @BatchSize;", new { StartId = startId, BatchSize = batchSize })).AsList ();
                    }

                    // Dapper expands the id sequence into an IN list, so each batch needs one
                    // round trip for units of measure, one for prices and one for barcodes, rather
                    // than one per item.
                    var uomList = (await connection.QueryAsync<a_item_uom> ("SELECT * FROM a_item_uom WHERE IsActive AND ItemMasterId IN @ItemMasterIdList", new { ItemMasterIdList = itemMasterList.Select (s => s.ItemMasterId) })).AsList ();

                    var unitPriceList = (await connection.QueryAsync<a_unit_price> ("SELECT * FROM a_unit_price WHERE IsActive AND ItemMasterId IN @ItemMasterIdList", new { ItemMasterIdList = itemMasterList.Select (s => s.ItemMasterId) })).AsList ();

                    var skuBarcodeMapList = (await connection.QueryAsync<a_sku_barcode_map> ("SELECT * FROM a_sku_barcode_map WHERE ItemMasterId IN @ItemMasterIdList", new { ItemMasterIdList = itemMasterList.Select (s => s.ItemMasterId) })).AsList ();

                    // Makes one GET per item, keyed by its Code as the sku parameter. A
                    // non-success status or an empty Sku_List skips the item without an error, and
                    // only the first SKU in a response is kept.
                    foreach (a_item_master itemMaster in itemMasterList) {
                        var query = HttpUtility.ParseQueryString (string.Empty);
                        query ["sku"] = itemMaster.Code;
                        // UriBuilder keeps the scheme, host and port of the client's base address
                        // and replaces its path and query, so the endpoint constants must be full
                        // paths.
                        UriBuilder uriBuilder = new UriBuilder (_httpClient.BaseAddress) {
                            Path = GetItemMasterEndpoint,
                            Query = query.ToString ()
                        };

                        var getItemMasterResp = await _httpClient.GetAsync (uriBuilder.Uri);
                        if (getItemMasterResp.IsSuccessStatusCode) {
                            var resultJsonString = await getItemMasterResp.Content.ReadAsStringAsync ();
                            DorvanixResponseJson<DorvanixItemMasterListJson> dorvanixApiResponse = JsonConvert.DeserializeObject<DorvanixResponseJson<DorvanixItemMasterListJson>> (resultJsonString);

                            if (dorvanixApiResponse != null && dorvanixApiResponse.Response.Sku_List.Count > 0) {
                                DorvanixItemMasterListJson.DorvanixItemMasterJson dorvanixItemMaster = dorvanixApiResponse.Response.Sku_List[0];
                                if (dorvanixItemMaster != null) {
                                    dorvanixItemMasterJsonList.Add (dorvanixItemMaster);
                                }
                            }
                        }
                    }

                    // dorvanixItemMasterJsonList is declared outside the batch loop and never
                    // cleared. Every batch recomputes missing codes over all items fetched so far,
                    // and the Find by Sku below can match an entry from an earlier batch.
                    List<string> MCList = dorvanixItemMasterJsonList.Select (s => s.MerchandiseCategory).Distinct ().ToList ();
                    // Missing codes are the distinct MerchandiseCategory values that no existing
                    // item info row matches by Code. Because the fetched list spans every batch so
                    // far, codes inserted in earlier batches are screened out by the exist list,
                    // not by the fetched list.
                    IEnumerable<string> missingMCCodeList = MCList.Except (existMCList.Select (s => s.Code)).ToList ();
                    List<a_item_info> dapperItemInfo = new List<a_item_info> ();
                    // Each missing code costs one remote GET. A row is built only when the
                    // response holds a non-empty MerchandiseCategory. Its Code is the requested
                    // code, and the five hierarchy fields fill InfoLine1 to InfoLine5.
                    foreach (string missingMCCode in missingMCCodeList) {
                        var query = HttpUtility.ParseQueryString (string.Empty);
                        query ["mccode"] = missingMCCode;
                        UriBuilder uriBuilder = new UriBuilder (_httpClient.BaseAddress) {
                            Path = GetMCEndpoint,
                            Query = query.ToString ()
                        };

                        var getMCResp = await _httpClient.GetAsync (uriBuilder.Uri);
                        if (getMCResp.IsSuccessStatusCode) {
                            var resultJsonString = await getMCResp.Content.ReadAsStringAsync ();
                            DorvanixResponseJson<DorvanixMCJson> dorvanixApiResponse = JsonConvert.DeserializeObject<DorvanixResponseJson<DorvanixMCJson>> (resultJsonString);

                            if (dorvanixApiResponse != null && dorvanixApiResponse.Response != null && !string.IsNullOrEmpty (dorvanixApiResponse.Response.MerchandiseCategory)) {
                                var respObj = dorvanixApiResponse.Response;
                                dapperItemInfo.Add (new a_item_info () {
                                    Code = missingMCCode,
                                        InfoLine1 = respObj.MCBrand,
                                        InfoLine2 = respObj.MCProductGroup,
                                        InfoLine3 = respObj.MCDepartment,
                                        InfoLine4 = respObj.MCCategory,
                                        InfoLine5 = respObj.MCSubCategory,
                                        CreatedBy = userId,
                                        Createddate = DateTime.Now
                                });
                            }
                        }
                    }
                    // The inserted rows now carry their generated ItemInfoId. Adding them to
                    // existMCList is what lets the item update below set ItemInfoId for items in
                    // this same batch.
                    if (dapperItemInfo.Count > 0) {
                        context.BulkInsert (dapperItemInfo);
                        existMCList.AddRange (dapperItemInfo);
                    }

                    // Brand codes are the first two characters of each missing MC code, whether or
                    // not its remote lookup succeeded. For example, missing codes "AB12", "AB34"
                    // and "CD5", with brand "CD" already present, yield one new brand "AB",
                    // because Except also removes duplicates. Both Code and Description take that
                    // two-character value.
                    List<a_item_brand> dapperItemBrand = missingMCCodeList.Where (s => s != null).Select (s => s.Substring (0, 2)).ToList ().Except (existItemBrandList.Select (s => s.Code)).ToList ().Select (s => new a_item_brand () {
                        CompanyId = compId,
                            Code = s,
                            Description = s,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                    }).ToList ();
                    if (dapperItemBrand.Count > 0) {
                        context.BulkInsert (dapperItemBrand);
                        existItemBrandList.AddRange (dapperItemBrand);
                    }

                    // AH
                    List<string> AHList = dorvanixItemMasterJsonList.Select (s => s.ArticleHierarchy).Distinct ().ToList ();
                    // Except is lazy here, so the existing-code set is built when the foreach
                    // below first enumerates it, after any item info inserts for this batch.
                    var missingAHCodeList = AHList.Except (existAHList.Select (s => s.Code));
                    List<a_item_info2> dapperItemInfo2 = new List<a_item_info2> ();
                    // AH codes follow the same flow as MC codes: one GET per missing code, and a
                    // row only when the response has a non-empty ArticleHierarchy.
                    foreach (string missingAHCode in missingAHCodeList) {
                        var query = HttpUtility.ParseQueryString (string.Empty);
                        query ["ahcode"] = missingAHCode;
                        UriBuilder uriBuilder = new UriBuilder (_httpClient.BaseAddress) {
                            Path = GetAHEndpoint,
                            Query = query.ToString ()
                        };

                        var getAHResp = await _httpClient.GetAsync (uriBuilder.Uri);
                        if (getAHResp.IsSuccessStatusCode) {
                            var resultJsonString = await getAHResp.Content.ReadAsStringAsync ();
                            DorvanixResponseJson<DorvanixAHJson> dorvanixApiResponse = JsonConvert.DeserializeObject<DorvanixResponseJson<DorvanixAHJson>> (resultJsonString);

                            if (dorvanixApiResponse != null && dorvanixApiResponse.Response != null && !string.IsNullOrEmpty (dorvanixApiResponse.Response.ArticleHierarchy)) {
                                var respObj = dorvanixApiResponse.Response;
                                dapperItemInfo2.Add (new a_item_info2 () {
                                    Code = missingAHCode,
                                        InfoLine1 = respObj.AHBrand,
                                        InfoLine2 = respObj.AHProductGroup,
                                        InfoLine3 = respObj.AHDepartment,
                                        InfoLine4 = respObj.AHCategory,
                                        InfoLine5 = respObj.AHSubCategory,
                                        CreatedBy = userId,
                                        Createddate = DateTime.Now
                                });
                            }
                        }
                    }
                    // As with item info, the generated ItemInfo2Id values become available to the
                    // item update through existAHList.
                    if (dapperItemInfo2.Count > 0) {
                        context.BulkInsert (dapperItemInfo2);
                        existAHList.AddRange (dapperItemInfo2);
                    }

                    // ItemSize
                    List<a_item_size> dapperItemSize = new List<a_item_size> ();
                    List<string> sizeList = dorvanixItemMasterJsonList.Select (s => s.SizeCode).Distinct ().ToList ();
                    var existItemSizeCodeList = sizeList.Except (existItemSizeList.Select (s => s.Code));
                    // Sizes need no remote lookup. Every new SizeCode becomes an active size row
                    // whose Code and Description are both the raw code.
                    dapperItemSize = existItemSizeCodeList.Select (s => new a_item_size () {
                        CompanyId = compId,
                            Code = s,
                            Description = s,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                    }).ToList ();
                    if (dapperItemSize.Count > 0) {
                        context.BulkInsert (dapperItemSize);
                        existItemSizeList.AddRange (dapperItemSize);
                    }

                    // ItemColor
                    List<a_item_color> dapperItemColor = new List<a_item_color> ();
                    List<string> colorList = dorvanixItemMasterJsonList.Select (s => s.ColorCode).Distinct ().ToList ();
                    var existItemColorCodeList = colorList.Except (existItemColorList.Select (s => s.Code));
                    // Colors are created the same way as sizes, straight from the distinct
                    // ColorCode values not yet present.
                    dapperItemColor = existItemColorCodeList.Select (s => new a_item_color () {
                        CompanyId = compId,
                            Code = s,
                            Description = s,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                    }).ToList ();
                    if (dapperItemColor.Count > 0) {
                        context.BulkInsert (dapperItemColor);
                        existItemColorList.AddRange (dapperItemColor);
                    }

                    // Update item master
                    foreach (a_item_master itemMaster in itemMasterList) {
                        // Only the first active unit of measure found for the item is used, and
                        // any new price is attached to it. An item with no active unit gets no
                        // price row.
                        var existUom = uomList.Find (s => s.ItemMasterId == itemMaster.ItemMasterId);
                        // The match is by exact Sku equal to the item's Code. Items that got no
                        // usable remote response have no entry here and are left out of the
                        // update.
                        DorvanixItemMasterListJson.DorvanixItemMasterJson dorvanixItemMaster = dorvanixItemMasterJsonList.Find (s => s.Sku == itemMaster.Code);
                        if (dorvanixItemMaster != null) {
                            // These plain fields are overwritten, even with null, whenever a
                            // remote match exists. Season, SeasonYear and TaxCode go into the long
                            // description and remark columns.
                            itemMaster.Description = dorvanixItemMaster.ItemDescription;
                            itemMaster.Type = dorvanixItemMaster.Status;
                            itemMaster.LongDesription = dorvanixItemMaster.Season;
                            itemMaster.LongRemark = dorvanixItemMaster.SeasonYear;
                            itemMaster.LongRemark2 = dorvanixItemMaster.TaxCode;
                            itemMaster.Remark = dorvanixItemMaster.Remark;
                            if (!string.IsNullOrWhiteSpace (dorvanixItemMaster.RetailPrice) && existUom != null) {
                                decimal price = 0;
                                // A price row is added only when RetailPrice parses as a decimal
                                // and no active price already has this item, unit and exact value.
                                // For example, an existing 19.90 with a remote "21.50" adds a
                                // second row for 21.50 and leaves the 19.90 row in place.
                                if (decimal.TryParse (dorvanixItemMaster.RetailPrice, out price) && unitPriceList.Find (s => s.ItemMasterId == itemMaster.ItemMasterId && s.ItemUomId == existUom.ItemUomId && s.UnitPrice == price) == null) {
                                    dapperUnitPrice.Add (new a_unit_price () {
                                        ItemMasterId = itemMaster.ItemMasterId,
                                            ItemUomId = existUom.ItemUomId,
                                            UnitPrice = price,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now
                                    });
                                }
                            }
                            // The barcode is checked only against map rows loaded for this batch's
                            // items, and a new mapping is made for any non-blank UPC not already
                            // among them.
                            if (!string.IsNullOrWhiteSpace (dorvanixItemMaster.UPC) && skuBarcodeMapList.Find (s => s.Barcode == dorvanixItemMaster.UPC) == null) {
                                dapperSkuBarcodeMap.Add (new a_sku_barcode_map () {
                                    ItemMasterId = itemMaster.ItemMasterId,
                                        Barcode = dorvanixItemMaster.UPC,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now
                                });
                            }
                            if (!string.IsNullOrWhiteSpace (dorvanixItemMaster.MerchandiseCategory)) {
                                // The brand is read from the first two characters of the category.
                                // For example, "AB123" resolves to brand "AB", which the brand
                                // creation step above or CreateMissingItemBrandFromItemInfo is
                                // expected to have made.
                                var brandCode = dorvanixItemMaster.MerchandiseCategory.Substring (0, 2);
                                var existBrand = existItemBrandList.Find (s => s.Code == brandCode);
                                if (existBrand != null) {
                                    itemMaster.ItemBrandId = existBrand.ItemBrandId;
                                }
                                // Finding the code in existMCList also covers rows inserted
                                // earlier in this run, since their ids were written back by the
                                // bulk insert.
                                var existMC = existMCList.Find (s => s.Code == dorvanixItemMaster.MerchandiseCategory);
                                if (existMC != null) {
                                    itemMaster.ItemInfoId = existMC.ItemInfoId;
                                }
                            }
                            if (!string.IsNullOrWhiteSpace (dorvanixItemMaster.ArticleHierarchy)) {
                                var existAH = existAHList.Find (s => s.Code == dorvanixItemMaster.ArticleHierarchy);
                                if (existAH != null) {
                                    itemMaster.ItemInfo2Id = existAH.ItemInfo2Id;
                                }
                            }
                            // Unlike the other lookups, the size is matched even when SizeCode is
                            // blank, so it resolves only if a size row has that same blank or null
                            // code.
                            var existItemSize = existItemSizeList.Find (s => s.Code == dorvanixItemMaster.SizeCode);
                            if (existItemSize != null) {
                                itemMaster.ItemSizeId = existItemSize.ItemSizeId;
                            }
                            if (!string.IsNullOrWhiteSpace (dorvanixItemMaster.ColorCode)) {
                                var existItemColor = existItemColorList.Find (s => s.Code == dorvanixItemMaster.ColorCode);
                                if (existItemColor != null) {
                                    itemMaster.ItemColorId = existItemColor.ItemColorId;
                                }
                            }
                            // Only items with a remote match are written back. The others keep
                            // their database state and may be selected again in a later run.
                            dapperItemMaster.Add (itemMaster);
                        }
                    }
                    if (dapperItemMaster.Count > 0) {
                        // BulkUpdate writes the whole item entity, including fields this loop did
                        // not touch, using the values read at the start of the batch.
                        context.BulkUpdate (dapperItemMaster);
                    }
                    if (dapperSkuBarcodeMap.Count > 0) {
                        context.BulkInsert (dapperSkuBarcodeMap);
                    }
                    if (dapperUnitPrice.Count > 0) {
                        context.BulkInsert (dapperUnitPrice);
                    }

                    // A short page means the id range is exhausted. With batchSize 100, a page of
                    // 37 rows ends the loop. A full page of 100 leads to one more query, which may
                    // return nothing and then stop.
                    if (itemMasterList.Count < batchSize) {
                        break;
                    }
                    // The next page starts just past the highest id seen. Items in this page that
                    // were skipped, or that still match the filter, are not fetched again in this
                    // run.
                    startId = itemMasterList[itemMasterList.Count - 1].ItemMasterId + 1;
                }

                // Fix mismatched item brand
                startId = initialStartId;
                while (true) {
                    List<a_item_master> dapperItemMaster = new List<a_item_master>();
                    // Second pass: finds active items whose brand code differs from the first two
                    // characters of their category code. It pages again from the startId the run
                    // began with.
                    var itemMasterList = (await connection.QueryAsync<a_item_master, a_item_brand, a_item_info, a_item_master>("SELECT * FROM a_item_master im INNER JOIN a_item_brand ib ON ib.ItemBrandId = im.ItemBrandId INNER JOIN a_item_info ii ON ii.ItemInfoId = im.ItemInfoId WHERE im.IsActive AND ib.Code != SUBSTRING(ii.Code, 1, 2) AND im.ItemMasterId >= @StartId LIMIT @BatchSize;", (item_master, item_brand, a_item_info) => {
                        item_master.a_item_brand = item_brand;
                        item_master.a_item_info = a_item_info;
                        return item_master;
                    }, new { StartId = startId, BatchSize = batchSize }, splitOn: "ItemBrandId, ItemInfoId")).AsList();
                    foreach (var itemMaster in itemMasterList)
                    {
                        // This is the brand code that matches the item's info code. For example,
                        // info code "CD901" with brand "AB" gives "CD".
                        var correctItemBrandCode = itemMaster.a_item_info.Code.Substring(0, 2);
                        if (itemMaster.a_item_brand.Code != correctItemBrandCode) {
                            var newItemBrand = existItemBrandList.Find(s => s.Code == correctItemBrandCode);
                            // An item is changed only when a brand with the correct code is
                            // cached. Otherwise it keeps its current brand and is not written.
                            if (newItemBrand != null) {
                                itemMaster.ItemBrandId = newItemBrand.ItemBrandId;
                                dapperItemMaster.Add(itemMaster);
                            }
                        }
                    }
                    if(dapperItemMaster.Count > 0) {
                        // Only ItemBrandId differs from the loaded row, but the full item entity
                        // is written back.
                        context.BulkUpdate(dapperItemMaster);
                    }

                    // Paging ends the same way as in the first pass. Because the filter compares
                    // codes and not ids, items that were fixed simply stop matching on any later
                    // scan.
                    if (itemMasterList.Count < batchSize) {
                        break;
                    }
                    startId = itemMasterList[itemMasterList.Count - 1].ItemMasterId + 1;
                }

                // Success is reported only if both passes finish. Any exception from a query, a
                // bulk operation or an HTTP call propagates after the finally block runs, leaving
                // earlier batches' writes in place.
                return new JsonDefaultResponse () {
                    Success = true
                };

            } finally {
                // Disposing here also releases the connection that Dapper and the Dapper Plus
                // context were using.
                if (db != null) {
                    db.Dispose ();
                }
            }
        }
    }
}
