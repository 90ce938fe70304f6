/*
 * Seeds missing system parameter rows for the caller's company through a POST endpoint hidden from
 * API explorer. A request proceeds only when the username matches a fixed value and the ACL grants
 * Execute on this controller from the caller's IP. The entries in Parameters are then compared
 * with existing a_system_parameter rows, and absent names are inserted. Every outcome, exceptions
 * included, is returned as a JsonDefaultResponse.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Core.Models;
using Swashbuckle.AspNetCore.Annotations;
using Microsoft.Extensions.Configuration;
using Dapper;
using Cyrivel.Api.Services;
using Cyrivel.Api.Middleware;
using System.Net.Http;
using System.Numerics;

namespace Cyrivel.Api.Controllers.V1.Development
{
    [Route("api/v1/development/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class GenerateController : Controller
    {
        private readonly IUserService _userService;

        (string parameterName, string valueInt, string valueString)[] Parameters = new (string, string, string)[]
        {
            ("ReceivingPrefix",   "", ""),
            ("ReceivingFormat",   "", "")
        };

        public GenerateController(IUserService userService)
        {
            _userService = userService;
        }

        #region SystemParameter

        [Authorize]
        [SwaggerOperation(Summary = "Check and insert all system parameter records")]
        [Route("Generate_SystemParameter")]
        [HttpPost]
        public async Task<JsonResult> Generate_SystemParameter()
        {
            var jsonResult = new JsonDefaultResponse();

            try
            {
                // The username gate runs before the ACL lookup, so other users never reach
                // hasApiAccess.
                if (_userService.GetUsername() == "devuser")
                {

                    //Execute.

                    if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Execute.ToString(), ControllerType.DevelopmentGenerateController.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
                    {

                        using (var db = new Cyrivel.Data.Model.CyrivelDataEntities().Database.Connection)
                        {
                            // All rows for every company are read once, and the company filter is
                            // applied in memory below.
                            var resultDbDS = db.Query<Cyrivel.Data.Model.a_system_parameter>("select * from a_system_parameter").ToList();
                            int compId = _userService.GetUserCompanyId();
                            // A row counts as present only when both the company and the name
                            // match. The snapshot is not refreshed inside the loop, so a name
                            // listed twice in Parameters would be inserted twice. An empty
                            // valueInt gives a string-type row with a null IntValue; otherwise the
                            // Type is 1 and the parsed decimal is stored.
                            foreach (var p in Parameters.Where(p => !resultDbDS.Any(r => r.CompanyId == compId && r.Name == p.parameterName)))
                                db.Execute("insert into a_system_parameter (CompanyId, Name, Type, IntValue, StringValue) values (@CompanyId, @Name, @Type, @IntValue, @StringValue)",
                                    new { CompanyId = compId, Name = p.parameterName, Type = p.valueInt == "" ? (int)SystemParameterType.StringType : 1, IntValue = p.valueInt == "" ? (decimal?)null : decimal.Parse(p.valueInt), StringValue = p.valueString });
                            // Success is true even when every parameter already existed and
                            // nothing was inserted.
                            jsonResult.Success = true;
                        }

                    }
                    else
                    {
                        jsonResult.Success = false;
                        jsonResult.Message = "Not authenticated!";
                    }

                }
                else
                {
                    // Failing the username check and failing the ACL check both return the same
                    // message.
                    jsonResult.Success = false;
                    jsonResult.Message = "Not authenticated!";
                }

            }
            catch (Exception ex)
            {
                jsonResult.Success = false;
                // Any failure, including a bad decimal in valueInt or a database error, is
                // reported here rather than thrown.
                jsonResult.Message = LogHelper.GetExceptionMessage(ex);
            }

            return new JsonResult(jsonResult);
        }

        #endregion
    }
}
