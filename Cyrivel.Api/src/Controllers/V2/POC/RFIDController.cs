/*
 * Offers two API-key protected endpoints over the a_rfid_raw table: one bulk-merges posted EPC
 * scans into it, and the other reads back the EPC of the most recently updated row. Each opens its
 * own connection from the data entities and disposes it when done. Errors are returned as generic
 * failure messages.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Model;
using JsonDataClass.Sync;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using Dapper;
using Z.Dapper.Plus;
using Z.BulkOperations;
using System.Data;
using System.Linq;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Cyrivel.Api.Controllers.V2.POC
{
    [Route("api/v2/POC/[controller]")]
    [ApiController]
    public class RFIDController : ControllerBase
    {
        private readonly IUserService _userService;
        public RFIDController(IUserService userService)
        {
            _userService = userService;
        }

        [ApiKeyAuthorize]
        [Route("PostRfidRaw")]
        [HttpPost]
        public async Task<JsonResult> PostRfidRaw(JsonPosting postBody)
        {
            JsonPostingResponse resp = new JsonPostingResponse();

            try
            {
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(conn))
                    {
                        // Rows are matched on Epc, and RfidRawId is the database-generated
                        // identity. A matched row is updated only when at least one of IsActive,
                        // Epc, EventType or UpdatedDate differs. CreatedDate is left untouched on
                        // update, so it keeps the first scan's time.
                        context.Entity<a_rfid_raw>()
                               .Identity(i => i.RfidRawId)
                               .Key(x => x.Epc)
                               .UseBulkOptions(options => {
                                   options.MergeMatchedAndOneNotConditionExpression = i => new { i.IsActive, i.Epc, i.EventType, i.UpdatedDate };
                                   options.IgnoreOnMergeUpdateExpression = x => new { x.CreatedDate };
                               });

                        // Every posted serial becomes a Scan event on reader 1, stamped with the
                        // caller's user id and the current local time for both dates.
                        var itemList = postBody.Serials.Select(x => {
                            return new a_rfid_raw()
                            {
                                RfidReaderId = 1,
                                Epc = x.Epc,
                                EventType = "Scan",
                                CreatedBy = _userService.GetUserId(),
                                CreatedDate = DateTime.Now,
                                UpdatedDate = DateTime.Now
                            };
                        }).ToList();
                        context.BulkMerge(itemList);
                    }
                }

                resp.Success = true;
                resp.Message = "Successfully updated!";
            }
            catch (Exception e)
            {
                resp.Success = false;
                // The exception detail is neither returned nor logged; the caller only sees a
                // fixed message.
                resp.Message = "Please contact administrator";
            }


            return new JsonResult(resp);
        }

        [ApiKeyAuthorize]
        [Route("GetEpc")]
        [HttpGet]
        public async Task<JsonResult> GetEpc()
        {
            string epc = null;

            try
            {
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    // Newest UpdatedDate wins, and RfidRawId breaks ties so the same row is picked
                    // when several share a timestamp.
                    string sql = @"
                                                                SELECT 
                                                                    Epc
                                                                FROM
                                                                    a_rfid_raw
                                                                ORDER BY UpdatedDate DESC, RfidRawId DESC
                                                                LIMIT 1";

                    // On an empty table this yields null, which is still returned as success with
                    // a null message.
                    epc = conn.QueryFirstOrDefault<string>(sql);
                }
            }
            catch (Exception e)
            {
                return new JsonResult(new { success = false, message = "Error occured!" });
            }
            return new JsonResult(new { success = true, message = epc });
        }
    }
}
