/*
 * Reads and renews the active company's license key over HTTP. Both actions open a connection from
 * CyrivelDataEntities, read the active a_company row with Dapper, and decrypt its LicenseKey
 * through LicenseManager.HelperLicensing into semicolon-separated fields. GetLicenseDetails
 * decrypts the key and then returns the codes of active entities and warehouses and the active
 * usernames. RenewLicense builds a new key from a computed end date and writes it over the old
 * one. Exceptions raised inside each try come back in JsonLicenseDetails as Success false with the
 * exception message.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.Subscription;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.Subscription
{
    [Route("api/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class SubscriptionController : ControllerBase
    {
        private readonly IUserService _userService;

        public SubscriptionController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Marked AllowAnonymous, unlike RenewLicense. Success is true only after the key decrypts,
        /// its first field parses as a date and all three lists load.
        /// </summary>
        [AllowAnonymous]
        [Route("GetLicenseDetails")]
        [HttpGet]
        public async Task<JsonResult> GetLicenseDetails()
        {
            LogHelper Logger = new LogHelper();

            JsonLicenseDetails resp = new JsonLicenseDetails();

            try
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    string SqlQuery = "SELECT LicenseKey FROM a_company WHERE IsActive = true";
                    // This is null when no company is active, and reading LicenseKey from it then
                    // throws into the catch below.
                    var company = await connection.QueryFirstOrDefaultAsync<dynamic>(SqlQuery).ConfigureAwait(false);

                    // Field 0 of the decrypted key is the expiry date, matching the
                    // date;mac;author;entity layout that RenewLicense writes.
                    string[] lic = LicenseManager.HelperLicensing.DecryptTool(company.LicenseKey.ToString()).Split(';');

                    // RenewLicense writes this field as dd/MM/yyyy, and a value that fails to
                    // parse throws, so the request reports failure.
                    DateTime expDate = DateTime.Parse(lic[0], new System.Globalization.CultureInfo("en-MY"));

                    string SqlQuery1 = "SELECT Code FROM a_entity WHERE IsActive = true";
                    var entityList = await connection.QueryAsync<EntityDetails>(SqlQuery1).ConfigureAwait(false);
                    // Each query selects a single column, which Dapper maps onto the details type
                    // by name.
                    resp.EntityList = entityList.ToList();

                    string SqlQuery2 = "SELECT Code FROM a_warehouse WHERE IsActive = true";
                    var locList = await connection.QueryAsync<LocationDetails>(SqlQuery2).ConfigureAwait(false);
                    resp.LocationList = locList.ToList();
                    
                    string SqlQuery3 = "SELECT Username FROM a_user WHERE IsActive = true";
                    var userList = await connection.QueryAsync<UserDetails>(SqlQuery3).ConfigureAwait(false);
                    resp.UserList = userList.ToList();

                    resp.Success = true;
                    resp.Message = "Successfully retrieve latest details";

                    
                }
            }
            catch (Exception ex)
            {
                // The exception message and stack trace go to the log, while the client receives
                // only the message.
                Logger.Log(1, "CheckLicenseValidity", ex.Message + ": " + ex.StackTrace);
                resp.Success = false;
                resp.Message = ex.Message;
            }

            return new JsonResult(resp);
        }

        [Route("RenewLicense")]
        [HttpPost]
        public async Task<JsonResult> RenewLicense(RenewLicenseDetails request)
        {
            LogHelper Logger = new LogHelper();

            JsonLicenseDetails resp = new JsonLicenseDetails();

            try
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    string SqlQuery = "SELECT CompanyId, Name, LicenseKey FROM a_company WHERE IsActive = true";
                    var company = await connection.QueryFirstOrDefaultAsync<JsonLicenseDetails>(SqlQuery).ConfigureAwait(false);

                    // With no active company nothing is set on resp, so the caller gets the
                    // response exactly as constructed.
                    if(company != null)
                    {
                        decimal diffDays = (decimal)request.DaysToRenew > decimal.MaxValue ? decimal.MaxValue : (decimal)request.DaysToRenew;

                        // The new expiry is EndDate plus LastGracePeriod days, then plus
                        // DaysToRenew days. For example, a grace period of 7 and 30 days to renew
                        // give EndDate plus 37 days.
                        DateTime validityDate = request.EndDate.AddDays((request.LastGracePeriod));

                        DateTime finalValidityDate = validityDate.AddDays((double)diffDays);

                        string[] prelic = LicenseManager.HelperLicensing.DecryptTool(company.LicenseKey.ToString()).Split(';');

                        // Only the author is carried over from the old key. The entity becomes the
                        // company's current Name, and the mac field is set to FULL.
                        string author = prelic[2];
                        string entity = company.Name;
                        string mac = "FULL";

                        // The field order and the dd/MM/yyyy format must match what
                        // GetLicenseDetails splits and parses at index 0.
                        string combine = (finalValidityDate.ToString("dd/MM/yyyy") + ";" + mac + ";" + author + ";" + entity);
                        string licKey = LicenseManager.HelperLicensing.EncryptTool(combine);
                        
                        // A null or empty encryption result is reported as a failure before the
                        // database is touched.
                        if(licKey != null && licKey != string.Empty)
                        {
                            string SqlQuery1 = "UPDATE a_company SET LicenseKey = @NewLicense WHERE LicenseKey = @OldLicense";
                            // The update matches on the old key value rather than on CompanyId, so
                            // ret counts every row that held that key.
                            int ret = await connection.ExecuteAsync(SqlQuery1, new { NewLicense = licKey, OldLicense = company.LicenseKey, UpdateBy = request.IdUser, UpdateDT = DateTime.Now }).ConfigureAwait(false);

                            if(ret > 0)
                            {
                                resp.Success = true;
                                resp.Message = "License renewed successfully";
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "License renew failed";
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "License encryption failed";
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Failures here are returned with an "Error: " prefix and are not written to the
                // log.
                resp.Success = false;
                resp.Message = "Error: " + ex.Message;
            }

            return new JsonResult(resp);
        }
    }
}
