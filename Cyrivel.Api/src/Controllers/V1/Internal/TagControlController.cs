/*
 * Authorized GET endpoint that raises the tag counter of the caller's own company. It checks API
 * access, rejects non-positive quantities, loads the company and requires tag control to be
 * enabled. It then adds the quantity plus five percent, rounded up, and saves. Every outcome,
 * including errors, is logged and returned as a success flag with a message.
 */
#region

using System;
using System.Data.Entity;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Swashbuckle.AspNetCore.Annotations;

#endregion

namespace Cyrivel.Api.Controllers.V1.Internal {
    [Route("api/v1/internal/[controller]")]
    [ApiController]
    public class TagControlController : Controller {
        private readonly IConfiguration _configuration;
        private readonly IJwtService _JwtUtility;
        private readonly IUserService _userService;

        /// <summary>
        /// Dependencies arrive through constructor injection; _configuration and _JwtUtility are
        /// stored, but this action uses only the user service.
        /// </summary>
        public TagControlController(IConfiguration configuration, IUserService userService, IJwtService JwtUtility) {
            _configuration = configuration;
            _userService = userService;
            _JwtUtility = JwtUtility;
        }

        [Authorize]
        [SwaggerOperation(
            Summary = "To update customers' printing quota"
        )]
        [Route("UpdateCounter")]
        [HttpGet]
        public async Task<JsonResult> UpdateCounter(int increaseQty) {
            var resp = new JsonSimpleResponse();
            // The logger is built before any work so the final log call has caller IP, username
            // and action whichever branch runs.
            var Logger = new LogHelper {
                Controller = "TagControl UpdateCounter API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update Counter"
            };

            // A new data context is opened per request and disposed when the block ends, after the
            // save.
            using (var db = new Data.Model.CyrivelDataEntities()) {
                try {
                    // The access check uses the caller's username, company ID and remote IP
                    // together with the Update action on the TagControl controller.
                    if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                        ActionType.Update.ToString(), ControllerType.TagControl.ToString(),
                        HttpContext.Connection.RemoteIpAddress.ToString())) {
                        if (increaseQty <= 0) {
                            resp.success = false;
                            resp.message = "Error! Quantity to increase must be larger than 0";
                        }
                        else {
                            // The company is always the caller's own, taken from the user service
                            // rather than from a request parameter.
                            var currentCompany = await db.a_company.FindAsync(_userService.GetUserCompanyId());

                            if (currentCompany == null) {
                                resp.success = false;
                                resp.message = "Error! Invalid company selected!";
                            }
                            else if (!currentCompany.EnableTagControl) {
                                resp.success = false;
                                resp.message = "Error! Tag control is not enabled for the selected company! [Company: " +
                                               currentCompany.Name + "]";
                            }
                            else {
                                // The requested quantity is increased by five percent, e.g. 10
                                // becomes 10.5 and 1 becomes 1.05.
                                var finalIncreaseQty = increaseQty * 1.05;

                                // Math.Ceiling rounds any fraction up before the int cast, so 10.5
                                // adds 11 and 1.05 adds 2.
                                currentCompany.TagCounter += (int) Math.Ceiling(finalIncreaseQty);
                                // Marking the entity Modified makes SaveChanges write the updated
                                // row.
                                db.Entry(currentCompany).State = System.Data.Entity.EntityState.Modified;

                                db.SaveChanges();

                                resp.success = true;
                                resp.message = "Tag Counter updated successfully! [Company: " + currentCompany.Name + "]";
                            }
                        }
                    }
                    else {
                        resp.success = false;
                        resp.message = "Unauthenticated access!";
                    }
                }
                catch (Exception ex) {
                    // Exceptions from the lookup or the save become a failed response with the
                    // exception text instead of propagating.
                    resp.success = false;
                    resp.message = LogHelper.GetExceptionMessage(ex);
                }
            }

            // Runs for every path, so denied, invalid and failed calls are logged with the same
            // message the client receives.
            Logger.Log(_userService.GetUserCompanyId(), "Update Counter", resp.message, null);
            return new JsonResult(resp);
        }
    }
}
