/*
 * Builds a warehouse record for one external site, along with its staging bins, zones, brand link
 * and custom-field values, and saves it through the Entity Framework context passed in. It first
 * loads defaults and the site detail from ExternalApiCaller. It returns a failed
 * WarehouseCreationResult, with a message keyed by refNo, when the site detail is missing, the
 * site closed before today, or the store type is not recognized. It then makes sure the warehouse
 * custom field and its detail rows exist, and builds the object graph in memory. Finally it
 * attaches the graph to an entity chosen by store type: parent types use an entity coded by site,
 * child types take the entity of a warehouse found by a name suffix, and all other types share an
 * entity coded by store type. SaveChangesAsync is called at several steps, so the custom field,
 * its details and a new brand are written before the later child-parent check can fail.
 */
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Dorvanix.SAP;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class SAPApi
    {
        /// <summary>
        /// The compId value is used only when a custom field or brand is created. The lookups below
        /// do not filter on it.
        /// </summary>
        private async Task<WarehouseCreationResult> CreateDorvanixWarehouse(int compId, int userId, string refNo, string site, string username, CyrivelDataEntities db)
        {
            // These three defaults are awaited before the site lookup, so they are fetched even
            // when the site later fails validation. Their ids are read later with no null check.
            var defaultEntityGroup = await ExternalApiCaller.GetDefaultEntityGroup(compId, userId);
            var defaultRegion = await ExternalApiCaller.GetDefaultRegion(compId, userId);
            var defaultBinType = await ExternalApiCaller.GetDefaultBinType(userId);

            var dorvanixSiteDetail = await new ExternalApiCaller().GetSiteDetail(username, site); // Get from SAP

            // A null site detail is the only failure reported for the site lookup. Nothing has
            // been written to db at this point.
            if (dorvanixSiteDetail == null)
            {
                return new WarehouseCreationResult
                {
                    Warehouse = null,
                    Success = false,
                    JsonDetailedResponse = new JsonDetailedResponse
                    {
                        responseDetail = new List<DetailedResponseFormat>() { new DetailedResponseFormat { Identifier = refNo, Success = false, Message = $"Failed to retrieve site ({site}) detail from SAP." } }
                    }
                };
            }

            // The closing date blocks creation only when it parses exactly as yyyy-MM-dd under the
            // invariant culture and falls strictly before today. A null date, a date of today or
            // later, or a value in any other format, such as one with a time part, lets the site
            // through as open.
            if (dorvanixSiteDetail.Closing_date != null && DateTime.TryParseExact(dorvanixSiteDetail.Closing_date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime closingDate) && closingDate < DateTime.Today)
            {
                return new WarehouseCreationResult
                {
                    Warehouse = null,
                    Success = false,
                    JsonDetailedResponse = new JsonDetailedResponse
                    {
                        responseDetail = new List<DetailedResponseFormat>() { new DetailedResponseFormat { Identifier = refNo, Success = false, Message = $"This site ({site}) already closed." } }
                    }
                };
            }

            // A store type must appear in at least one of the three lists. The branch at the end
            // checks parent first, then child, so a type listed in more than one list is handled
            // as the first list it matches.
            if (!ExternalApiCaller.ParentStoreTypes.Contains(dorvanixSiteDetail.Store_type) && !ExternalApiCaller.ChildStoreTypes.Contains(dorvanixSiteDetail.Store_type) && !ExternalApiCaller.NormalStoreTypes.Contains(dorvanixSiteDetail.Store_type))
            {
                return new WarehouseCreationResult
                {
                    Warehouse = null,
                    Success = false,
                    JsonDetailedResponse = new JsonDetailedResponse
                    {
                        responseDetail = new List<DetailedResponseFormat>() { new DetailedResponseFormat { Identifier = refNo, Success = false, Message = $"Site ({site}) is under Store Type ({dorvanixSiteDetail.Store_type}) which is not recognized. Please contact administrator if want to add new store type." } }
                    }
                };
            }

            // Create Customize Field for Warehouse if not exist
            var existCustomField = await db.a_custom_field.FirstOrDefaultAsync(s => s.Database == "a_warehouse");
            // The lookup filters only on Database, so the first matching row is reused whatever
            // its CompanyId. The compId value is set only when a new row is created here.
            if (existCustomField == null)
            {
                existCustomField = new a_custom_field()
                {
                    CompanyId = compId,
                    Database = "a_warehouse",
                    Description = "Warehouse",
                    EnableCustomField = true,
                };
                db.a_custom_field.Add(existCustomField);
                // Saving here gives the new row its CustomFieldId before the detail rows below
                // copy it.
                await db.SaveChangesAsync();
            }

            foreach (var customFieldName in ExternalApiCaller.DorvanixWarehouseCustomFieldNameList)
            {
                // Only active details count. A name that exists only as an inactive detail gets a
                // new active detail added beside it.
                if (existCustomField.a_custom_field_detail.FirstOrDefault(s => s.IsActive == true && s.FieldName == customFieldName) == null)
                {
                    existCustomField.a_custom_field_detail.Add(new a_custom_field_detail()
                    {
                        CustomFieldId = existCustomField.CustomFieldId,
                        FieldName = customFieldName,
                        FieldType = 1, // TEXT
                        ToDisplay = false,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    });
                }
            }

            // This save assigns CustomFieldDetailId to any new details, so the dictionary below
            // holds real ids.
            await db.SaveChangesAsync();

            var dorvanixCustomFieldIdDict = new Dictionary<string, int>();
            // Only active details are copied, so an inactive detail sharing a name with an
            // active one is skipped.
            foreach (var detail in existCustomField.a_custom_field_detail.Where(s => s.IsActive == true))
            {
                // Dictionary.Add throws if two active details share a FieldName, which ends the
                // method with an exception and no result.
                dorvanixCustomFieldIdDict.Add(detail.FieldName, detail.CustomFieldDetailId);
            }

            // Each of the three staging bins sets one staging flag, and its code is the site code
            // plus a suffix. For example, site S100 gives "S100 Receiving Staging Bin". The bins
            // get no zone id here; they are linked through the zone's a_bin collection when the
            // graph is saved.
            var receivingStagingBin = new a_bin()
            {
                BinTypeId = defaultBinType.BinTypeId,
                Code = dorvanixSiteDetail.Site + " Receiving Staging Bin",
                Description = dorvanixSiteDetail.Site + " Receiving Staging Bin",
                IsReceivingStaging = true,
                CurrentQty = 0,
                CapacityMethod = "SERIAL", // SERIAL OR VOLUMETRIC
                OccupiedPercentage = 0,
                CapacityActivated = false,
                IsRack = false,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now
            };

            var pickingStagingBin = new a_bin()
            {
                BinTypeId = defaultBinType.BinTypeId,
                Code = dorvanixSiteDetail.Site + " Picking Staging Bin",
                Description = dorvanixSiteDetail.Site + " Picking Staging Bin",
                IsPickingStaging = true,
                CurrentQty = 0,
                CapacityMethod = "SERIAL", // SERIAL OR VOLUMETRIC
                OccupiedPercentage = 0,
                CapacityActivated = false,
                IsRack = false,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now
            };

            var issuanceStagingBin = new a_bin()
            {
                BinTypeId = defaultBinType.BinTypeId,
                Code = dorvanixSiteDetail.Site + " Issuance Staging Bin",
                Description = dorvanixSiteDetail.Site + " Issuance Staging Bin",
                IsIssuanceStaging = true,
                CurrentQty = 0,
                CapacityMethod = "SERIAL", // SERIAL OR VOLUMETRIC
                OccupiedPercentage = 0,
                CapacityActivated = false,
                IsRack = false,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now
            };

            // The zone owns the three staging bins and is later placed in the warehouse's zone
            // list, so all of them are inserted in the same save as the warehouse.
            var newZone = new a_zone()
            {
                Code = dorvanixSiteDetail.Site + " Zone",
                Description = dorvanixSiteDetail.Site + " Zone",
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now,
                a_bin = new List<a_bin>() { receivingStagingBin, pickingStagingBin, issuanceStagingBin }
            };

            // The brand is matched by Code alone. A new brand is saved at once so its ItemBrandId
            // is a real key for both the brand map and the warehouse.
            var existItemBrand = await db.a_item_brand.FirstOrDefaultAsync(s => s.Code == dorvanixSiteDetail.Store_brand);
            if (existItemBrand == null)
            {
                existItemBrand = new a_item_brand()
                {
                    CompanyId = compId,
                    Code = dorvanixSiteDetail.Store_brand,
                    Description = dorvanixSiteDetail.Store_brand,
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now
                };
                db.a_item_brand.Add(existItemBrand);
                await db.SaveChangesAsync();
            }

            var newBrandMap = new a_warehouse_brand_map()
            {
                ItemBrandId = existItemBrand.ItemBrandId,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now
            };

            // LocationTypeId takes Store_type as it stands. The address lines are filled as
            // Street2, Street3, then Street, in that order.
            var newWarehouse = new a_warehouse()
            {
                RegionId = defaultRegion.RegionId,
                Code = dorvanixSiteDetail.Site,
                Description = dorvanixSiteDetail.Name,
                LocationTypeId = dorvanixSiteDetail.Store_type,
                IsActive = true,
                IsTrackInventory = false,
                ItemBrandId = existItemBrand.ItemBrandId,
                CreatedBy = userId,
                CreatedDate = DateTime.Now,

                AddressLine1 = dorvanixSiteDetail.Street2,
                AddressLine2 = dorvanixSiteDetail.Street3,
                AddressLine3 = dorvanixSiteDetail.Street,
                Latitude = dorvanixSiteDetail.Latitudes,
                Longitude = dorvanixSiteDetail.Longtitudes,
                a_zone = new List<a_zone>() { newZone },
                a_warehouse_brand_map = new List<a_warehouse_brand_map>() { newBrandMap },
            };

            // The value is a pipe-separated list. For example, "A | |B|" splits into "A ", " ",
            // "B" and an empty piece. After the empty and whitespace-only pieces are dropped and
            // the rest trimmed, it yields A and B, and each becomes a zone holding one bin, such
            // as "A Bin".
            if (!string.IsNullOrEmpty(dorvanixSiteDetail.rfid_zone))
            {
                var rfidZoneArray = dorvanixSiteDetail.rfid_zone.Split('|');
                List<string> rfidZoneList = new List<string>();

                foreach (var rfidZone in rfidZoneArray)
                {
                    if (!string.IsNullOrEmpty(rfidZone))
                    {
                        var rfidZoneUpdate = rfidZone.Trim();
                        // This second check drops pieces that were only spaces, since these pass
                        // the first check but are empty after Trim.
                        if (!string.IsNullOrEmpty(rfidZoneUpdate))
                        {
                            rfidZoneList.Add(rfidZoneUpdate);
                        }
                    }
                }

                foreach (var rfidZone in rfidZoneList)
                {
                    var receivingBin = new a_bin()
                    {
                        BinTypeId = defaultBinType.BinTypeId,
                        Code = rfidZone + " Bin",
                        Description = rfidZone + " Bin",
                        CurrentQty = 0,
                        CapacityMethod = "SERIAL", // SERIAL OR VOLUMETRIC
                        OccupiedPercentage = 0,
                        CapacityActivated = false,
                        IsRack = false,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    var newReceivingZone = new a_zone()
                    {
                        Code = rfidZone,
                        Description = rfidZone,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        a_bin = new List<a_bin>() { receivingBin }
                    };

                    // Each RFID zone is appended after the site's staging zone in the warehouse's
                    // zone list.
                    newWarehouse.a_zone.Add(newReceivingZone);
                }
            }

            foreach (var customField in ExternalApiCaller.DorvanixWarehouseCustomFieldNameList)
            {
                // Each name in the list must be a property of DorvanixSiteDetailJson. A missing
                // property throws here instead of returning a failure result. A null value adds
                // no ext row.
                var fieldValue = typeof(DorvanixSiteDetailJson).GetProperty(customField).GetValue(dorvanixSiteDetail); // Dynamic get value
                if (fieldValue == null)
                {
                    continue;
                }
                // Every name in the list was given an active detail by the loop above and saved,
                // so the indexer finds it. The value is stored through ToString.
                var fieldId = dorvanixCustomFieldIdDict[customField];

                newWarehouse.a_warehouse_ext.Add(new a_warehouse_ext
                {
                    CustomFieldDetailId = fieldId,
                    StringValue = fieldValue.ToString()
                });
            }

            // For parent types, the entity is keyed by site code within the default entity group.
            // A new entity takes the warehouse through its a_warehouse collection, so EntityId is
            // set when the save runs. Otherwise the warehouse is linked to the existing entity's
            // id and added directly.
            if (ExternalApiCaller.ParentStoreTypes.Contains(dorvanixSiteDetail.Store_type))
            {
                var existEntity = await db.a_entity.FirstOrDefaultAsync(s => s.Code == dorvanixSiteDetail.Site && s.EntityGroupId == defaultEntityGroup.EntityGroupId);
                if (existEntity == null)
                {
                    db.a_entity.Add(new a_entity()
                    {
                        EntityGroupId = defaultEntityGroup.EntityGroupId,
                        Code = dorvanixSiteDetail.Site,
                        Description = dorvanixSiteDetail.Name,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        a_warehouse = new List<a_warehouse>() { newWarehouse }
                    });
                }
                else
                {
                    newWarehouse.EntityId = existEntity.EntityId;
                    db.a_warehouse.Add(newWarehouse);
                }
                await db.SaveChangesAsync();
            }
            else if (ExternalApiCaller.ChildStoreTypes.Contains(dorvanixSiteDetail.Store_type))
            {
                // The child branch looks for a parent warehouse whose Description equals the tail
                // of this site's Name after a space. It tries the longest tail first. For example,
                // "North Mall Kiosk" tries "Mall Kiosk", then "Kiosk". A Name with no space skips
                // the loop and leaves the parent null.
                int indexOfFirstSpace = dorvanixSiteDetail.Name.IndexOf(" ");
                a_warehouse parentWarehouse = null;

                while (indexOfFirstSpace != -1)
                {
                    string parentWarehouseDescription = dorvanixSiteDetail.Name.Substring(indexOfFirstSpace + 1);
                    // The Description match covers all warehouses in the table, and the first
                    // match found is used.
                    parentWarehouse = await db.a_warehouse.FirstOrDefaultAsync(s => s.Description == parentWarehouseDescription);
                    if (parentWarehouse != null) { break; }
                    indexOfFirstSpace = dorvanixSiteDetail.Name.IndexOf(" ", indexOfFirstSpace + 1);
                }

                // Nothing from the new graph has been added to db on this path. The custom field,
                // its details and any new brand were already saved above.
                if (parentWarehouse == null)
                {
                    return new WarehouseCreationResult
                    {
                        Warehouse = null,
                        Success = false,
                        JsonDetailedResponse = new JsonDetailedResponse
                        {
                            responseDetail = new List<DetailedResponseFormat>() { new DetailedResponseFormat { Identifier = refNo, Success = false, Message = $"Site ({site}) is under Store Type ({dorvanixSiteDetail.Store_type}) which is not recognized. Please contact administrator if want to add new store type." } }
                        }
                    };
                }

                // A child warehouse gets no entity of its own; it shares the parent warehouse's
                // entity.
                newWarehouse.EntityId = parentWarehouse.EntityId;
                db.a_warehouse.Add(newWarehouse);
                await db.SaveChangesAsync();
            }
            else
            {
                // For all other types, the entity is coded by Store_type, so every such site with
                // the same store type shares one entity in the default group.
                var existEntity = await db.a_entity.FirstOrDefaultAsync(s => s.Code == dorvanixSiteDetail.Store_type && s.EntityGroupId == defaultEntityGroup.EntityGroupId);
                if (existEntity == null)
                {
                    db.a_entity.Add(new a_entity()
                    {
                        EntityGroupId = defaultEntityGroup.EntityGroupId,
                        Code = dorvanixSiteDetail.Store_type,
                        Description = dorvanixSiteDetail.Store_type,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        a_warehouse = new List<a_warehouse>() { newWarehouse }
                    });
                }
                else
                {
                    newWarehouse.EntityId = existEntity.EntityId;
                    db.a_warehouse.Add(newWarehouse);
                }
                await db.SaveChangesAsync();
            }

            // After the save, the warehouse and its graph carry their generated keys.
            // JsonDetailedResponse is left null on success.
            return new WarehouseCreationResult
            {
                Warehouse = newWarehouse,
                Success = true
            };
        }

        private static SemaphoreSlim _semaphoreForCreateWorkOrder = new SemaphoreSlim(1, 1);

        /// <summary>
        /// In every return from CreateDorvanixWarehouse, a false Success comes with a null
        /// Warehouse and one response detail. A true Success comes with the saved warehouse and no
        /// response detail.
        /// </summary>
        public class WarehouseCreationResult
        {
            public a_warehouse Warehouse { get; set; }
            public bool Success { get; set; }
            public JsonDetailedResponse JsonDetailedResponse { get; set; }
        }
    }

}
