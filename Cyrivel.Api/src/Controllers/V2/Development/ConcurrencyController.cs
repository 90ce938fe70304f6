/*
 * Accepts a posted list of item serials and, for each entry, builds one a_item_serial row carrying
 * one child a_receiving_serial row, then bulk-inserts parents and children together in a single
 * transaction through Dapper Plus. The public action only checks its argument and hands off to the
 * private async method, which sets up the Dapper Plus entity mappings on every call before any
 * insert. The insert and its commit run inside DapperExtensions.pipeline.Execute. The outcome is
 * reported in a JsonBatchResponse as success, or as a retry message after rollback.
 */
using JsonDataClass;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Api.Middleware;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Z.Dapper.Plus;
using System.Data.Common;
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyrivel.Api.Controllers.V2.Development
{
    /// <summary>
    /// Resolves to api/v2/Development/Concurrency, so the action below is reached at
    /// api/v2/Development/Concurrency/InsertSerial.
    /// </summary>
    [Route("api/v2/Development/[controller]")]
    [ApiController]
    public class ConcurrencyController : ControllerBase
    {
        private readonly Services.IUserService _userService;

        /// <summary>
        /// Constructor injection
        /// </summary>
        /// <param name="userService"></param>
        public ConcurrencyController(Services.IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// InsertSerial
        /// </summary>
        /// <param name="receivingList">receiving list «JsonItemSerialList type</param>
        [Authorize]
        [Route("InsertSerial")]
        [HttpPost]
        public Task<JsonBatchResponse> InsertSerial(JsonItemSerialList receivingList)
        {
            // The action is not async, so this throw reaches the caller directly instead of being
            // stored in the returned task.
            if (receivingList == null)
            {
                throw new ArgumentNullException(nameof(receivingList));
            }

            return InsertSerialInternal(receivingList);
        }
        private async Task<JsonBatchResponse> InsertSerialInternal(JsonItemSerialList receivingList)
        {
            JsonBatchResponse response = new JsonBatchResponse();
            try
            {
                // Log context built with a fixed username and company id, plus the caller's remote
                // IP address.
                LogHelper dbLogger = new LogHelper
                {
                    Controller = "Concurrency",
                    ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                    Username = "testuser",
                    Action = "InsertSerial",
                    CompId = 1
                };

                List<a_item_serial> dapper_item_serial = new List<a_item_serial>();

                var dapperItemSerialConfig = DapperPlusManager.Entity<a_item_serial>();
                // InsertIfNotExists makes the bulk insert skip serial rows that already exist
                // rather than insert duplicates.
                dapperItemSerialConfig.UseBulkOptions(options => options.InsertIfNotExists = true);
                // Mapping ItemSerialId as the identity makes Dapper Plus write each generated key
                // back onto its entity, which the ThenForEach step below depends on.
                dapperItemSerialConfig.Identity(x => x.ItemSerialId);
                var dapperReceivingSerialConfig = DapperPlusManager.Entity<a_receiving_serial>();
                dapperReceivingSerialConfig.Identity(x => x.ReceivingSerialId);

                using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                {
                    conn.Open();

                    // Serial and EncodedEPC both take the posted SerialNo, and each serial gets
                    // exactly one receiving row with the same Qty.
                    foreach (var item in receivingList.ItemSerialList)
                    {
                        var new_item_serial = new a_item_serial
                        {
                            Serial = item.SerialNo,
                            EncodedEPC = item.SerialNo,
                            Qty = item.Qty,
                            BinId = 1,
                            ItemMasterId = item.ItemMasterId,
                            ItemUomId = item.ItemUomId,
                            CreatedBy = 1,
                            CreatedDate = DateTime.Now,
                            PrintedCount = 0,
                            IsActive = true,
                            a_receiving_serial = new List<a_receiving_serial>
                            {
                                new a_receiving_serial
                                {
                                    ReceivingDetailId = 78,
                                    Qty = item.Qty,
                                    IsActive = true,
                                    IsPrinted = true,
                                    CreatedBy = 1,
                                    CreatedDate = DateTime.Now
                                }
                            }
                        };
                        dapper_item_serial.Add(new_item_serial);
                    }

                    using (DbConnection transConn = new CyrivelDataEntities().Database.Connection)
                    {
                        transConn.Open();
                        using (DbTransaction trans = transConn.BeginTransaction())
                        {
                            try
                            {
                                // Order matters here: parents are inserted first so their keys
                                // exist, ThenForEach copies each parent's key onto its children,
                                // and only then are the children inserted. For example, with two
                                // items given keys 10 and 11, the two receiving rows are stored
                                // with ItemSerialId 10 and 11. Commit sits inside the delegate, so
                                // it is part of the work the pipeline runs.
                                DapperExtensions.pipeline.Execute(() =>
                                {
                                    trans.BulkInsert(dapper_item_serial)
                                    .ThenForEach(x => x.a_receiving_serial.ToList().ForEach(r => r.ItemSerialId = x.ItemSerialId))
                                    .AlsoBulkInsert(x => x.a_receiving_serial);

                                    trans.Commit();
                                });
                                // Reached only when the pipeline returns without throwing, which
                                // means the commit has already run.
                                response.Success = true;
                                response.Message = "Successful insertion done";
                            }
                            catch (Exception ex)
                            {
                                // Any exception from the insert or the commit ends up here: the
                                // transaction is rolled back and the caller is told to retry.
                                response.Success = false;
                                response.Message = "Something went wrong. Please retry transaction.";
                                trans.Rollback();
                                return response;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            // If anything before the transaction throws, the response is returned with the Success
            // and Message values it had when it was constructed.
            return response;
        }
    }
}
