/*
 * Moves a pallet and the items attached to it into a bin in the warehouse where the pallet already
 * sits, through one HTTP POST endpoint. The pallet serial finds that warehouse through its current
 * bin and zone. The first active rack-flagged bin in that warehouse's zones is then chosen, and
 * the pallet serial and every attached serial are bulk-updated to it inside one transaction.
 * Outcomes, failures included, come back in a JsonPalletResponse rather than as error status
 * codes, and each outcome is logged under the caller's company.
 */
namespace Cyrivel.Api.Controllers.V1.PRILENOR.Middleware
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Transactions;
    using Cyrivel.Api.Middleware;
    using Cyrivel.Api.Services;
    using Cyrivel.Core.Helpers;
    using Cyrivel.Data.Model;
    using Dapper;
    using JsonDataClass;
    using Microsoft.AspNetCore.Mvc;
    using Swashbuckle.AspNetCore.Annotations;
    using Z.Dapper.Plus;

    /// <summary>
    /// PutawayController
    /// </summary>
    /// <seealso cref="Microsoft.AspNetCore.Mvc.ControllerBase" />
    [Route("api/v1/prilenor/middleware/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class PutawayController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's username for the log context and the company id that each success
        /// or error is logged under.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// Initializes a new instance of the <see cref="PutawayController"/> class.
        /// </summary>
        /// <param name="userService">The user service.</param>
        public PutawayController(IUserService userService)
        {
            this._userService = userService;
        }

        /// <summary>
        /// Updates the bin ground putaway.
        /// </summary>
        /// <param name="palletItems">The pallet items.</param>
        /// <returns></returns>
        [Authorize]
        [HttpPost]
        [Route("UpdateBinGroundPutaway")]
        [SwaggerOperation(Summary = "API to putaway on ground bin")]
        public async Task<JsonPalletResponse> UpdateBinGroundPutaway(JsonPalletItems palletItems)
        {
            var resp = new JsonPalletResponse();
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateBinGroundPutaway",
            };

            try
            {
                // Required joins an ambient transaction if one exists; otherwise it starts a new
                // one.
                using (var scope = new TransactionScope(TransactionScopeOption.Required))
                {
                    using (var connection = new CyrivelDataEntities().Database.Connection)
                    {
                        var Dapper = new DapperPlusContext(connection);
                        int binItemId = 0;
                        // The bin is taken from the warehouse the pallet is in.
                        var sql = "SELECT BinId, Code, Description, IsRack, IsActive FROM a_bin WHERE IsRack AND IsActive AND ZoneId IN (SELECT ZoneId FROM a_zone WHERE WarehouseId = " +
                            "(SELECT z.WarehouseId FROM a_item_serial s JOIN a_bin b ON b.BinId = s.BinId JOIN a_zone z ON z.ZoneId = b.ZoneId WHERE s.Serial = @PalletSerial LIMIT 1))";
                        // If the pallet serial has no row, the inner subquery yields NULL and the
                        // WarehouseId comparison matches nothing, so the result is empty and the
                        // request ends with the reply asking for a ground bin to be created.
                        var binQuery = await connection.QueryAsync<a_bin>(sql, new { palletItems.PalletSerial }).ConfigureAwait(false);
                        if (binQuery != null && binQuery.Any())
                        {
                            // With no ORDER BY, the database decides which of several matching
                            // bins comes first, and only that bin's id is used.
                            binItemId = binQuery.FirstOrDefault().BinId;
                            resp.Success = true;
                            resp.Message = "Ground Bin found";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Please create a ground bin for putaway";
                            // Returning here disposes the scope without Complete, so nothing is
                            // committed; no rows have been written yet.
                            return resp;
                        }

                        // Rows are matched on Serial and only BinId and UpdatedDate are written,
                        // so the other columns of existing serial rows stay unchanged.
                        Dapper.Entity<a_item_serial>().Table("a_item_serial").Key(x => x.Serial).UseBulkOptions(x => x.ColumnInputExpression = c => new { c.BinId, c.UpdatedDate });

                        var serial = new List<a_item_serial>();
                        serial.Add(new a_item_serial()
                        {
                            Serial = palletItems.PalletSerial,
                            BinId = binItemId,
                            UpdatedDate = DateTime.Now,
                        });

                        // For example, a pallet with three attached items gives four rows, and the
                        // message reports 4 serials. A null AttachedItems list throws here and
                        // ends in the catch.
                        foreach (AttachedItem serlItem in palletItems.AttachedItems)
                        {
                            serial.Add(new a_item_serial()
                            {
                                Serial = serlItem.Serial,
                                BinId = binItemId,
                                UpdatedDate = DateTime.Now,
                            });
                        }

                        Dapper.BulkUpdate(serial);

                        resp.Success = true;
                        resp.Message = string.Format("Successfully updated {0} serials to ground bin {1}", serial.Count, binItemId);
                        Logger.Log(_userService.GetUserCompanyId(), "Data", string.Format("Success: Updated {0} serials to ground bin {1}", serial.Count, binItemId));
                        // The transaction commits only here, after the log (whose company is
                        // read from the database, which a completed scope refuses). An exception
                        // thrown earlier leaves the scope without Complete, so disposal rolls back
                        // every bin change together.
                        scope.Complete();
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached for any exception inside the try. By then the scope has been disposed
                // without Complete, so the bin updates roll back, and the exception message is
                // both returned and logged.
                resp.Success = false;
                resp.Message = ex.Message;
                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
            }

            return resp;
        }
    }
}
