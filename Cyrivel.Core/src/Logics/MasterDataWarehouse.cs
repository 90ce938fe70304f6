/*
 * Provides static create, read, update and delete operations for warehouse master records, each
 * linked to an entity and a region referenced by code. Every method opens its own data context,
 * finds the active warehouse and validates input. Where needed it resolves entity and region codes
 * to ids, then saves through Entity Framework and reports the outcome in a response object,
 * catching exceptions into its message. Create and Update scope the warehouse lookup by entity
 * code, while Delete looks up by warehouse code alone and falls back to deactivation when the
 * physical delete fails.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using Resources;
using System;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Logics
{
    public class MasterDataWarehouse
    {
        /// <summary>
        /// Inserts a warehouse after checking that no active warehouse with the same code exists
        /// under the same entity code; the same code may be active under a different entity. The
        /// duplicate lookup runs before validation, so a duplicate is reported first regardless of
        /// the other fields.
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(WarehouseFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                var get_data = await db.a_warehouse.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive && s.a_entity.Code == data.Entity);

                if (get_data == null)
                {
                    // Checks run in the order code, entity, region, code length, description
                    // length, and the first failure decides the message. Description has no empty
                    // check here.
                    if (string.IsNullOrEmpty(data.Code))
                    {
                        response.Success = false;
                        response.Message = "Error! Code cannot be empty!";
                    }
                    else if (string.IsNullOrEmpty(data.Entity))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_entity_Code + " cannot be empty!";
                    }
                    else if (string.IsNullOrEmpty(data.Region))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_region_Code + " cannot be empty!";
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
                        // Existence is tested for both codes before either message is chosen. When
                        // both are missing, the entity message wins because it is checked first.
                        var any_entity = await db.a_entity.AnyAsync(x => x.Code == data.Entity && x.IsActive);
                        var any_region = await db.a_region.AnyAsync(x => x.Code == data.Region && x.IsActive);

                        if (!any_entity)
                        {
                            response.Success = false;
                            response.Message = "Error! " + Localization.a_entity_Code + " not found!";
                        }
                        else if (!any_region)
                        {
                            response.Success = false;
                            response.Message = "Error! " + Localization.a_region_Code + " not found!";
                        }
                        else
                        {
                            // These calls fetch the same active rows the Any checks found, to get
                            // their ids. If several active rows share a code, whichever the
                            // database returns first supplies the id.
                            var get_entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.Entity && x.IsActive);
                            var get_region = await db.a_region.FirstOrDefaultAsync(x => x.Code == data.Region && x.IsActive);

                            get_data = new a_warehouse();

                            get_data.Code = data.Code;
                            get_data.Description = data.Description;

                            get_data.EntityId = get_entity.EntityId;
                            get_data.RegionId = get_region.RegionId;

                            get_data.IsActive = true;
                            get_data.CreatedBy = userid;
                            get_data.CreatedDate = DateTime.Now;

                            db.a_warehouse.Add(get_data);

                            // Failures while saving, such as a constraint violation, fall into the
                            // outer catch and become the exception message.
                            await db.SaveChangesAsync();

                            response.Success = true;
                            response.Message = Localization.a_warehouse_Code + " code {" + data.Code + "} created successfully!";

                        }
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_warehouse_Code + " code {" + data.Code + "} already exist!";
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Localization.a_warehouse_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return response;
        }

        /// <summary>
        /// Loads every warehouse row and filters, pages and projects it in memory, in the same
        /// order as the vendor listing: code, active flag, offset, limit. For example, offset 20
        /// with limit 10 over 25 matching rows returns the last 5, in whatever order the query
        /// produced.
        /// </summary>
        public static async Task<JsonWarehouseListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonWarehouseListing();

            try
            {

                var get_datas = await db.a_warehouse.ToListAsync();

                // Only an empty table gives Success false; a filter that matches nothing still
                // succeeds with an empty listing.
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
                        // Audit user navigations here are numbered differently from the vendor
                        // entity: a_user1 is the creator, a_user3 the updater and a_user2 the
                        // deactivator. Unset optional audit fields become empty strings, and dates
                        // print as day-month-year with a 24-hour clock.
                        response.WarehouseListing.Add(new WarehouseViewFormat
                        {
                            Code = record.Code,
                            Description = record.Description,
                            Entity = record.a_entity.Code,
                            Region = record.a_region.Code,
                            IsActive = record.IsActive,
                            CreatedBy = record.a_user1.Username,
                            CreatedDate = record.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                            UpdatedBy = record.UpdatedBy != null ? record.a_user3.Username : string.Empty,
                            UpdatedDate = record.UpdatedDate != null ? record.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty,
                            DeactivatedBy = record.DeactivatedBy != null ? record.a_user2.Username : string.Empty,
                            DeactivatedDate = record.DeactivatedDate != null ? record.DeactivatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty
                        });
                    }

                    response.Success = true;
                    response.Message = "Record matching " + Localization.a_warehouse_Code + " Code {" + code + "} retrieved successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! No record found matching " + Localization.a_warehouse_Code + " code {" + code + "}!";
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
        /// Changes the description, entity and region of the active warehouse found by code and
        /// current entity code, stamping the updater and local time. The lookup already requires
        /// data.Entity to match, and the entity is re-resolved by that same code. So a warehouse
        /// cannot be moved to a different entity code through this method; only its region can
        /// change.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(WarehouseFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                var get_data = await db.a_warehouse.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive && s.a_entity.Code == data.Entity);

                if (get_data != null)
                {
                    // The description length is checked before the empty entity and region checks.
                    // An empty entity code reaches its check only if the lookup above matched a
                    // warehouse whose entity code is empty; otherwise it ends in the not-found
                    // branch.
                    if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                    }
                    else if (string.IsNullOrEmpty(data.Entity))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_entity_Code + " cannot be empty!";
                    }
                    else if (string.IsNullOrEmpty(data.Region))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_region_Code + " cannot be empty!";
                    }
                    else
                    {
                        // As in Create, both existence checks run before either message is chosen,
                        // and the entity is reported first.
                        var any_entity = await db.a_entity.AnyAsync(x => x.Code == data.Entity && x.IsActive);
                        var any_region = await db.a_region.AnyAsync(x => x.Code == data.Region && x.IsActive);

                        if (!any_entity)
                        {
                            response.Success = false;
                            response.Message = "Error! " + Localization.a_entity_Code + " not found!";
                        }
                        else if (!any_region)
                        {
                            response.Success = false;
                            response.Message = "Error! " + Localization.a_region_Code + " not found!";
                        }
                        else
                        {
                            var get_entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.Entity && x.IsActive);
                            var get_region = await db.a_region.FirstOrDefaultAsync(x => x.Code == data.Region && x.IsActive);

                            get_data.Description = data.Description;
                            get_data.EntityId = get_entity.EntityId;
                            get_data.RegionId = get_region.RegionId;

                            get_data.IsActive = true;
                            get_data.UpdatedBy = userid;
                            get_data.UpdatedDate = DateTime.Now;

                            // Marks every mapped column as modified, so the whole row is written
                            // on save.
                            db.Entry(get_data).State = System.Data.Entity.EntityState.Modified;

                            await db.SaveChangesAsync();

                            response.Success = true;
                            response.Message = Localization.a_warehouse_Code + " code {" + data.Code + "} updated successfully!";
                        }
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_warehouse_Code + " code {" + data.Code + "} is not found!";
                }

            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Localization.a_warehouse_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return response;
        }

        /// <summary>
        /// Looks up the active warehouse by code alone, not by entity. When the same code is active
        /// under several entities, whichever row the database returns first is the one removed or
        /// deactivated.
        /// </summary>
        public static async Task<JsonDefaultResponse> Delete(string code, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                var get_data = await db.a_warehouse.FirstOrDefaultAsync(s => s.Code == code && s.IsActive);

                if (get_data != null)
                {
                    // A failed delete save, such as one blocked by referencing rows, is caught
                    // here and turned into a deactivation; both outcomes report Success true.
                    try
                    {
                        db.a_warehouse.Remove(get_data);

                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Localization.a_warehouse_Code + " code {" + code + "} deleted successfully!";

                    }
                    catch (Exception ex)
                    {
                        // The entry is still tracked as Deleted after the failed save. Switching
                        // it to Modified below makes the retry write the deactivation fields
                        // instead of repeating the delete.
                        get_data.IsActive = false;
                        get_data.DeactivatedBy = userid;
                        get_data.DeactivatedDate = DateTime.Now;

                        db.Entry(get_data).State = System.Data.Entity.EntityState.Modified;

                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Localization.a_warehouse_Code + " code {" + code + "} cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_warehouse_Code + " code {" + code + "} is not found!";
                }

            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Localization.a_warehouse_Code + " code {" + code + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return response;
        }
    }
}
