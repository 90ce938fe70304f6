/*
 * Exposes three authorized endpoints over the a_item_serial table: one overwrites an item's Serial
 * value by its id, and two fetch a single serial record, matched either by encoded EPC or by the
 * serial text. Each action opens its own connection from a new entity context, runs one Dapper
 * statement, and returns a JSON envelope whose Success flag is set only when a row was changed or
 * found.
 */
using System.Data.Common;
using System.Data.Entity;
using System.Dynamic;
using System.Text.Json;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using Microsoft.AspNetCore.Mvc;

namespace Cyrivel.Api.Controllers.V2.POC
{
    /// <summary>
    /// POC use only.
    /// </summary>
    [Route("api/v2/POC/[controller]")]
    [ApiController]
    public class SOLLAVANController : ControllerBase
    {
        private readonly IUserService _userService;

        public SOLLAVANController(
            IUserService userService
        ) {
            _userService = userService;
        }

        [Authorize]
        [Route("UpdateChassisNo")]
        [HttpPut]
        public async Task<JsonResult> UpdateChassisNo([FromBody] dynamic body) {
            var Res = new JsonResponse();

            // The using block disposes the connection once the statement finishes; Dapper opens a
            // closed connection itself for the call.
            using (DbConnection DbConn = new CyrivelDataEntities().Database.Connection)
            {
                // Deserializing into ExpandoObject lets data.chassis and data.serialId be read
                // dynamically; a request without either property fails at runtime instead of
                // binding to null.
                var data = JsonSerializer.Deserialize<ExpandoObject>(body);

                // The chassis value from the body is written into the Serial column of the row
                // whose ItemSerialId equals serialId, with both bound as strings.
                int affected = DbConn.Execute(@"update a_item_serial set Serial = @Chassis where ItemSerialId = @Serial", new { Chassis = data.chassis.ToString(), Serial = data.serialId.ToString() });
                // An unknown serialId updates zero rows, leaving Success at its default and
                // Message unset.
                if (affected > 0) {
                    Res.Success = true;
                    Res.Message = "Successfully updated";
                }
            }

            return new JsonResult(Res);
        }

        [Authorize]
        [Route("CheckSerial")]
        [HttpGet]
        public async Task<JsonResult> CheckSerial(string serial) {
            var Res = new JsonSerialResponse();

            using (DbConnection DbConn = new CyrivelDataEntities().Database.Connection)
            {
                // Column aliases map onto JsonOrderSerial properties; no matching EPC yields null.
                Res.Serial = DbConn.QueryFirstOrDefault<JsonOrderSerial>(@"
                        SELECT 
                            EncodedEPC AS EPC,
                            Serial AS Serial,
                            ItemSerialId AS ItemSerialId
                        FROM
                            a_item_serial
                        WHERE
                            EncodedEpc = @Serial
                        LIMIT 1
                    ", new { Serial = serial });

                if (Res.Serial != null) {
                    Res.Success = true;
                }
            }

            return new JsonResult(Res);
        }

        [Authorize]
        [Route("CheckSerial2")]
        [HttpGet]
        public async Task<JsonResult> CheckSerial2(string serial) {
            var Res = new JsonSerialResponse();

            using (DbConnection DbConn = new CyrivelDataEntities().Database.Connection)
            {
                // Same lookup as CheckSerial, but matched on the Serial column instead of the
                // encoded EPC.
                Res.Serial = DbConn.QueryFirstOrDefault<JsonOrderSerial>(@"
                        SELECT 
                            EncodedEPC AS EPC,
                            Serial AS Serial,
                            ItemSerialId AS ItemSerialId
                        FROM
                            a_item_serial
                        WHERE
                            Serial = @Serial
                        LIMIT 1
                    ", new { Serial = serial });

                if (Res.Serial != null) {
                    Res.Success = true;
                }
            }

            return new JsonResult(Res);
        }
    }
}
