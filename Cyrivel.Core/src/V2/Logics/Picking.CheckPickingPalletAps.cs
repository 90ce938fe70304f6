/*
 * Looks up a serial for the handheld picking flow and returns it together with the serials filed
 * under it. One connection runs up to three queries in order: the active serial row with its
 * pallet type limits and warehouse; then, only when that row exists, an order remark reached
 * through its children's picking records; and the list of its active children. The two later
 * queries use the first row's ItemSerialId as the parent key. The response carries either the
 * serial, remark and children with Success set, or a failure message.
 */
using Cyrivel.Data.Model;
using Cyrivel.Sync;
using JsonDataClass.HHT;
using LicenseManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data.SqlClient;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Data.Common;
using RestSharp;
using RestSharp.Extensions;
using Serilog;
using Dapper;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        #region HHT
        /// <summary>
        /// Any active serial matching the text is accepted, since the query does not filter on
        /// IsPallet; the caller reads Success to tell which branch was taken.
        /// </summary>
        public static async Task<JsonSerialResponse> CheckPickingPalletAps(string palletSerial)
        {
            var resp = new JsonSerialResponse();

            // The connection comes from a new entities context and is disposed by the using block
            // once all queries finish.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Inner joins require a pallet type, a bin and the bin's zone, so a serial missing
                // any of them returns no row and ends in the failure branch. IFNULL turns a
                // missing MaxWeight or MaxVolume into 0.
                var query = @"
                                        SELECT 
	                                        iserial.ItemSerialId, 
	                                        iserial.Serial, 
	                                        iserial.EncodedEPC AS EPC, 
                                            iserial.BinId AS BinId,
	                                        iserial.IsPallet, 
	                                        iserial.PalletTypeId,
                                            iserial.HasChild,
                                            zone.WarehouseId AS WarehouseId,
	                                        IFNULL(ptype.MaxWeight, 0) AS Weight,
	                                        IFNULL(ptype.MaxVolume, 0) AS Volume,
                                            iserial.IsPicked AS IsPicked,
                                            iserial.IsIssued AS IsIssued
                                        FROM a_item_serial iserial
                                        INNER JOIN a_pallet_type ptype
	                                        ON iserial.PalletTypeId = ptype.PalletTypeId
                                        INNER JOIN a_bin bin
	                                        ON iserial.BinId = bin.BinId
                                        INNER JOIN a_zone zone
	                                        ON bin.ZoneId = zone.ZoneId
                                        WHERE iserial.Serial = @Serial AND iserial.IsActive
                ";

                // QueryFirstOrDefaultAsync yields null when no row matches; if several active rows
                // share the serial, only the first one returned is used.
                resp.Serial = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(query, new { Serial = palletSerial }).ConfigureAwait(false);

                // The later queries key on resp.Serial.ItemSerialId, so they may only run when the
                // first row was found.
                if (resp.Serial != null)
                {
                    // The remark is not read from the serial itself but from the order behind its
                    // children: child serial, picking serial, picking detail, picking, then order,
                    // each required to be active, with a non-null remark.
                    query = @"
                                                SELECT
	                                                rsv.Remark AS Remark
                                                FROM a_item_serial iserial
                                                INNER JOIN a_picking_serial pserial
	                                                ON iserial.ItemSerialId = pserial.ItemSerialId
                                                INNER JOIN a_picking_detail pdtl
	                                                ON pserial.PickingDetailId = pdtl.PickingDetailId
                                                INNER JOIN a_picking pck
	                                                ON pdtl.PickingId = pck.PickingId
                                                INNER JOIN a_order rsv
	                                                ON pck.OrderId = rsv.OrderId
                                                WHERE iserial.ParentSerialId = @ParentSerialId AND iserial.IsActive 
	                                                AND pserial.IsActive AND pck.IsActive AND rsv.IsActive
                                                    AND rsv.Remark IS NOT NULL
                    ";

                    // Remark stays null when no child has such a picking record; with children
                    // from several orders, only the first row returned is taken, since the query
                    // has no ORDER BY.
                    resp.Serial.Remark = await connection.QueryFirstOrDefaultAsync<string>(query, new { ParentSerialId = resp.Serial.ItemSerialId }).ConfigureAwait(false);

                    // Children are found by ParentSerialId. IsScan is a constant true on every
                    // row, and the inner joins drop any child lacking an item master or unit of
                    // measure.
                    query = @"
                                                    SELECT
                                                        sku.ItemMasterId AS ItemMasterId, 
	                                                    sku.Code AS ItemMasterCode, 
	                                                    sku.Description AS ItemMasterDesc,
	                                                    uom.ItemUomId AS ItemUomId,
	                                                    uom.Code AS ItemUomCode,
                                                        iserial.ItemSerialId AS ItemSerialId,
	                                                    iserial.Serial AS Serial,
	                                                    iserial.EncodedEPC AS EPC,
                                                        iserial.Batch AS Batch,
                                                        iserial.BinId AS BinId,
	                                                    iserial.Qty AS BaseQty,
                                                        true AS IsScan,
	                                                    iserial.IsReceived AS IsReceived,
                                                        iserial.IsPicked AS IsPicked,
                                                        iserial.IsTransferTransit AS IsTransferTransit,
                                                        iserial.IsIssued AS IsIssued,
                                                        iserial.IsSold AS IsSold,
                                                        iserial.IsMissing AS IsMissing
                                                    FROM a_item_serial iserial
                                                    INNER JOIN a_item_master sku 
                                                        ON iserial.ItemMasterId = sku.ItemMasterId
                                                    INNER JOIN a_item_uom uom 
                                                        ON iserial.ItemUomId = uom.ItemUomId
                                                    WHERE iserial.ParentSerialId = @ParentSerialId AND iserial.IsActive 
                    ";

                    // When no active children exist the list is empty, yet Success is still set to
                    // true.
                    resp.Serials = (await connection.QueryAsync<JsonOrderSerial>(query, new { ParentSerialId = resp.Serial.ItemSerialId }).ConfigureAwait(false)).ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // The same message covers a serial that is absent, inactive, or excluded by
                    // the joins in the first query.
                    resp.Message = palletSerial + " is inactive or does not exist in the system";
                }
            }

            return resp;
        }

        #endregion
    }
}
