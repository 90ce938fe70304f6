/*
 * Creates, lists, edits and removes vehicle master records for a company, with each call working
 * through its own CyrivelDataEntities context. Results and errors come back as Success and Message
 * on the response, and every method catches its exceptions inside. Create, Update and Delete find
 * a vehicle by Code among active rows only, while Read loads all vehicles and filters them in
 * memory. Delete tries a hard delete and, when that save fails, marks the vehicle inactive and
 * records who deactivated it and when.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Logics
{
    public class MasterDataVehicle
    {
        #region CYRIVEL C#.NET MasterDataVehicle - 05-01-2022 - Create method
        /// <summary>
        /// Adds an active vehicle owned by compid, with userid as creator. The first failing check
        /// decides the message, in this order: active duplicate code, empty code, empty
        /// description, code over 50 characters, description over 100 characters. No other record
        /// is looked up.
        /// </summary>
        public async static Task<JsonDefaultResponse> Create(VehicleFormat data, int userid, int compid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();
            try
            {
                // Only active rows count as duplicates, so a code whose vehicle was deactivated
                // can be reused.
                var getData = await db.a_vehicle.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);
                if (getData == null)
                {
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
                    else if (data.Code.Length > 50)
                    {
                        response.Success = false;
                        response.Message = "Error! Code cannot be more than 50 characters!";
                    }
                    else if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                    }
                    else
                    {
                        getData = new a_vehicle
                        {
                            CompanyId = compid,
                            Code = data.Code,
                            Description = data.Description,
                            IsActive = true,
                            CreatedBy = userid,
                            CreatedDate = DateTime.Now,
                        };
                        db.a_vehicle.Add(getData);
                        // If this save throws, the outer catch reports the failure with the
                        // vehicle code.
                        await db.SaveChangesAsync();
                        {
                            response.Success = true;
                            response.Message = Resources.Localization.a_vehicle_Code + " code {" + data.Code + "} created successfully!";
                        }
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_vehicle_Code + " code {" + data.Code + "} already exist!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_vehicle_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }
        #endregion
        #region CYRIVEL C#.NET MasterDataVehicle - 05-01-2022 - Read method
        /// <summary>
        /// Returns vehicle view rows after fetching the whole table and filtering in memory by
        /// exact, case-sensitive code, then the active flag, then offset and limit. Offset or limit
        /// values of zero or less are ignored. For example, 7 active rows with isactive true,
        /// offset 5 and limit 10 give the last 2.
        /// </summary>
        public async static Task<JsonVehicleListing> Read(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonVehicleListing();
            try
            {
                var getdata = await db.a_vehicle.ToListAsync();
                // Only an empty table gives Success false; filters that match nothing still
                // succeed with an empty listing.
                if (getdata.Count > 0)
                {
                    if (!string.IsNullOrEmpty(code))
                    {
                        getdata = getdata.Where(s => s.Code == code).ToList();
                    }
                    if (isactive != null) { getdata = getdata.Where(s => s.IsActive == isactive).ToList(); }
                    if (offset > 0) { getdata = getdata.Skip(offset).ToList(); }
                    if (limit > 0) { getdata = getdata.Take(limit).ToList(); }
                    foreach (var d in getdata)
                    {
                        // Company shows the owning company's code. a_user, a_user2 and a_user1
                        // supply the creator, updater and deactivator names, with empty strings
                        // when no update or deactivation is recorded.
                        var setdata = new VehicleViewFormat()
                        {
                            Code = d.Code,
                            Description = d.Description,
                            Company = d.a_company.Code,
                            IsActive = d.IsActive,
                            CreatedBy = d.a_user.Username,
                            CreatedDate = d.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                            UpdatedBy = d.UpdatedBy != null ? d.a_user2.Username : string.Empty,
                            UpdatedDate = d.UpdatedDate != null ? d.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty,
                            DeactivatedBy = d.DeactivatedBy != null ? d.a_user1.Username : string.Empty,
                            DeactivatedDate = d.DeactivatedDate != null ? d.DeactivatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : string.Empty,
                        };
                        response.VehicleListing.Add(setdata);
                    }
                    response.Success = true;
                    response.Message = "Record matching " + Resources.Localization.a_vehicle_Code + " Code {" + code + "} retrieved successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! No record found matching " + Resources.Localization.a_vehicle_Code + " code {" + code + "}!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = "Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }
        #endregion
        #region CYRIVEL C#.NET MasterDataVehicle - 05-01-2022 - Update method
        /// <summary>
        /// Changes only the description of the active vehicle matching data.Code, and stamps userid
        /// and the local time as updater. The only check is the 100-character limit on the
        /// description, so an empty description is accepted here although Create rejects it.
        /// </summary>
        public async static Task<JsonDefaultResponse> Update(VehicleFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();
            try
            {
                var getData = await db.a_vehicle.FirstOrDefaultAsync(s => s.Code == data.Code && s.IsActive == true);
                if (getData != null)
                {
                    if (data.Description.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                    }
                    else
                    {
                        getData.Description = data.Description;
                        getData.IsActive = true;
                        getData.UpdatedBy = userid;
                        getData.UpdatedDate = DateTime.Now;
                        // Setting the state to Modified makes the save write every column of the
                        // row.
                        db.Entry(getData).State = EntityState.Modified;
                        await db.SaveChangesAsync();
                        {
                            response.Success = true;
                            response.Message = Resources.Localization.a_vehicle_Code + " code {" + data.Code + "} updated successfully!";
                        }
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_vehicle_Code + " code {" + data.Code + "} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_vehicle_Code + " code {" + data.Code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }
        #endregion
        #region CYRIVEL C#.NET MasterDataVehicle - 05-01-2022 - Delete method
        /// <summary>
        /// Deletes the active vehicle with this code, falling back to deactivation when the delete
        /// cannot be saved. Both paths report Success true.
        /// </summary>
        public async static Task<JsonDefaultResponse> Delete(string code, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();
            try
            {
                var getData = await db.a_vehicle.FirstOrDefaultAsync(s2 => s2.Code == code && s2.IsActive == true);
                if (getData != null)
                {
                    // Stays 0 when the delete save throws. The exception is discarded, so any
                    // failure reason, not just existing references, leads to deactivation.
                    int trycatch = 0;
                    try
                    {
                        db.a_vehicle.Remove(getData);
                        await db.SaveChangesAsync();
                        response.Success = true;
                        response.Message = Resources.Localization.a_vehicle_Code + " code {" + code + "} deleted successfully!";
                        trycatch = 1;
                    }
                    catch (Exception)
                    {
                    }
                    switch (trycatch)
                    {
                        case 1:
                            break;

                        default:
                            getData.IsActive = false;
                            getData.DeactivatedBy = userid;
                            getData.DeactivatedDate = DateTime.Now;
                            // The failed removal leaves the entity tracked as Deleted. This state
                            // change converts it into an update, so the next save writes the
                            // inactive flag and deactivation stamp rather than attempting the
                            // delete again.
                            db.Entry(getData).State = EntityState.Modified;
                            await db.SaveChangesAsync();
                            response.Success = true;
                            // This message is used whatever exception stopped the delete.
                            response.Message = Resources.Localization.a_vehicle_Code + " code {" + code + "} cannot be deleted due to existing historical transaction, it will be deactivated instead!";
                            break;
                    }
                }
                else
                {
                    // Also reached when the vehicle exists but is already inactive.
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_vehicle_Code + " code {" + code + "} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_vehicle_Code + " code {" + code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }
        #endregion
    }
}
