/*
 * Provides two read-only Dapper queries that drive truck loading at one warehouse. The first lists
 * vehicles linked to open delivery orders, shaped as orders whose id and number are the vehicle's
 * id and code. The second takes one of those ids as vehicleId and returns the parent serials of
 * the picked items loaded on that vehicle. Each method opens its own connection from a new
 * CyrivelDataEntities context and sets Success only after its query returns, so an exception
 * propagates instead of producing a response.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using JsonDataClass;
using System.Net.Http;
using System.Net.Http.Headers;
using Cyrivel.Data.Model;
using Cyrivel.Core.Helpers;
using System.Threading.Tasks;
using Serilog;
using Serilog.Events;
using Z.Dapper.Plus;
using System.Transactions;
using NPOI.Util;
using JsonDataClass.HHT;
using Dapper;
using output = JsonDataClass.HHT;
using System.Data.Common;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Issuance
    {
        public async static Task<JsonOrdersResponse> GetPendingDeliveryOrderTruckAps(int warehouseId)
        {
            var resp = new JsonOrdersResponse();
            // The using block disposes the connection when the method ends; Dapper opens a closed
            // connection itself for the query and closes it afterwards.
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // Orders must be active, picked and DO-issued but not issued, closed or cancelled,
                // and their delivery orders open; vehicles with a null Description drop out. GROUP
                // BY collapses a vehicle on three qualifying delivery orders into one row, and
                // Remark2 is always the literal '-'.
                var sql = @"
                                SELECT 
	                                vehicle.VehicleId AS OrderId,
                                    vehicle.Code AS OrderNo,
                                    vehicle.Description AS Remark,
                                    '-' AS Remark2
                                FROM a_order rsv
                                INNER JOIN a_delivery_order dord
	                                ON rsv.OrderId = dord.OrderId
                                INNER JOIN a_delivery_order_vehicle dvmap
	                                ON dord.DeliveryOrderId = dvmap.DeliveryOrderId
                                INNER JOIN a_vehicle vehicle
	                                ON dvmap.VehicleId = vehicle.VehicleId
                                WHERE vehicle.Description IS NOT NULL 
	                                AND rsv.WarehouseId = @WarehouseId AND rsv.IsActive AND rsv.IsPicked AND rsv.IsIssuedDO 
	                                AND NOT rsv.IsIssued AND NOT rsv.IsClosed AND NOT rsv.IsCancelled
	                                AND dord.IsActive AND NOT dord.IsIssued AND NOT dord.IsClosed AND NOT dord.IsCancelled
                                    AND vehicle.IsActive
                                GROUP BY vehicle.VehicleId
                ";
                // No matches gives an empty list, still with Success true.
                resp.Orders = (await connection.QueryAsync<JsonOrder>(sql, new { WarehouseId = warehouseId }).ConfigureAwait(false)).ToList();
                resp.Success = true;
            }
            return resp;
        }

        public async static Task<JsonSerialResponse> GetTruckLoadingDetailsAps(int vehicleId, int warehouseId)
        {
            var resp = new JsonSerialResponse();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // The inner joins go from delivery order serial to picking serial, then item
                // serial, then that item serial's parent, so items with no ParentSerialId are
                // excluded. GROUP BY turns 40 picked items under 2 parents into 2 rows.
                var sql = @"
                                SELECT 
	                                pltserial.ItemSerialId AS ItemSerialId,
                                    pltserial.Serial AS Serial,
                                    pltserial.EncodedEPC AS EPC,
                                    pltserial.IsIssued AS IsIssued
                                FROM a_vehicle vehicle
                                INNER JOIN a_delivery_order_vehicle dvmap
                                    ON vehicle.VehicleId = dvmap.VehicleId 
                                INNER JOIN a_delivery_order dord
	                                ON dvmap.DeliveryOrderId = dord.DeliveryOrderId
                                INNER JOIN a_order ord
	                                ON dord.OrderId = ord.OrderId
                                INNER JOIN a_delivery_order_detail ddtl
	                                ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                INNER JOIN a_delivery_order_serial dserial
	                                ON ddtl.DeliveryOrderDetailId = dserial.DeliveryOrderDetailId
                                INNER JOIN a_picking_serial pserial
	                                ON dserial.PickingSerialId = pserial.PickingSerialId
                                INNER JOIN a_item_serial iserial
	                                ON pserial.ItemSerialId = iserial.ItemSerialId
                                INNER JOIN a_item_serial pltserial
	                                ON iserial.ParentSerialId = pltserial.ItemSerialId
                                WHERE vehicle.VehicleId = @VehicleId AND ord.WarehouseId = @WarehouseId AND dord.IsActive 
                                    AND NOT dord.IsIssued AND NOT dord.IsClosed AND NOT dord.IsCancelled
	                                AND pserial.IsActive AND NOT pserial.IsIssued AND NOT pserial.IsClosed
                                GROUP BY pltserial.ItemSerialId
                ";
                // The anonymous object binds @VehicleId and @WarehouseId by property name, and an
                // empty result still yields Success true.
                resp.Serials = (await connection.QueryAsync<JsonOrderSerial>(sql, new { VehicleId = vehicleId, WarehouseId = warehouseId }).ConfigureAwait(false)).ToList();
                resp.Success = true;
            }
            return resp;
        }
    }
}
