/*
 * Reads delivery orders and their picked serials for issuance through Dapper queries run on the
 * connection of a CyrivelDataEntities context. GetAPSDeliveryOrders and GetAPSDeliveryOrders_V2
 * return one JsonOrder per vehicle for every active, open, uncancelled and unissued delivery
 * order. They differ only in how a vehicle is linked to an order. GetAPSDeliveryOrderSerials takes
 * delivery order ids, which the vehicle queries expose as OrderIds, and returns the order issue
 * flags and the pallet serials grouped with their child serials. Each call opens its own
 * connection and disposes it before returning.
 */
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.V2;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Issuance
    {
        public static async Task<JsonOrderResponse> GetAPSDeliveryOrders()
        {
            // Dapper opens the connection itself if it is closed, so no explicit Open call comes
            // before the query.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                var resp = new JsonOrderResponse();

                // The inner joins down to a_item_serial yield one row per picked serial, so a
                // delivery order with no picked serials, or with no vehicle or order row, is left
                // out.
                string query = $@"
                               SELECT 
                                    dord.DeliveryRefNo AS OrderNo,
                                    ord.RefNo AS ReservationNo,
                                    vehicle.Code AS VehicleNo,
                                    vehicle.Description AS VehicleDescription,
                                    dord.DeliveryOrderId AS OrderId,
                                    srl.ParentSerialId AS PalletSerial
                                FROM a_delivery_order dord
                                INNER JOIN a_delivery_order_detail ddtl 
                                    ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                INNER JOIN a_delivery_order_serial dsrl 
                                    ON ddtl.DeliveryOrderDetailId = dsrl.DeliveryOrderDetailId
                                INNER JOIN a_picking_serial psrl 
                                    ON dsrl.PickingSerialId = psrl.PickingSerialId
                                INNER JOIN a_item_serial srl 
                                    ON srl.ItemSerialId = psrl.ItemSerialId
                                INNER JOIN a_order ord 
                                    ON dord.OrderId = ord.OrderId
                                INNER JOIN a_vehicle vehicle 
                                    ON dord.VehicleId = vehicle.VehicleId
                                WHERE dord.IsActive AND NOT dord.IsClosed AND NOT dord.IsCancelled AND NOT dord.IsIssued
                ";
                // Dapper maps each flat row by column alias onto JsonOrder, so the aliases must
                // match its property names.
                var result = (await connection.QueryAsync<JsonOrder>(query).ConfigureAwait(false)).ToList();
                if (result.Count > 0)
                {
                    // Rows are grouped by vehicle code. For example, rows (V1, order 10, pallet
                    // P1), (V1, 10, P1) and (V1, 11, P2) become one entry with OrderIds [10, 11]
                    // and PalletSerials [P1, P2].
                    resp.Orders = result.GroupBy(x=> x.VehicleNo).Select(i=> new JsonOrder
                    {
                        Vehicle = new JsonVehicle { VehicleNo = i.Key, VehicleEpc = JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(i.FirstOrDefault().VehicleDescription) },
                        OrderIds = i.Select(d=>d.OrderId).Distinct().ToList(),
                        OrderNos = i.Select(d=> d.OrderNo).Distinct().ToList(),
                        ReservationNos = string.Join(",", i.Select(x=> x.ReservationNo).Distinct()),
                        PalletSerials = i.GroupBy(d=>d.PalletSerial).Select(x=>x.Key).ToList()
                    }).ToList();
                }
                
                // Success is set even when no rows matched, in which case Orders keeps the value
                // JsonOrderResponse gives it by default.
                resp.Success = true;
                return resp;
            }
        }

        public static async Task<JsonOrderResponse> GetAPSDeliveryOrders_V2()
        {
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                var resp = new JsonOrderResponse();

                // The vehicle here comes from the a_delivery_order_vehicle link rather than from
                // dord.VehicleId. A delivery order linked to two vehicles yields rows under both,
                // so it shows up in both vehicles' groups.
                string query = $@"
                                SELECT 
                                    dord.DeliveryRefNo AS OrderNo,
                                    ord.RefNo AS ReservationNo,
                                    vehicle.Code AS VehicleNo,
                                    vehicle.Description AS VehicleDescription,
                                    dord.DeliveryOrderId AS OrderId,
                                    srl.ParentSerialId AS PalletSerial
                                FROM
                                    a_delivery_order_vehicle dvhl
                                        INNER JOIN
                                    a_delivery_order dord ON dvhl.DeliveryOrderId = dord.DeliveryOrderId
                                        INNER JOIN
                                    a_delivery_order_detail ddtl ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                        INNER JOIN
                                    a_delivery_order_serial dsrl ON ddtl.DeliveryOrderDetailId = dsrl.DeliveryOrderDetailId
                                        INNER JOIN
                                    a_picking_serial psrl ON dsrl.PickingSerialId = psrl.PickingSerialId
                                        INNER JOIN
                                    a_item_serial srl ON srl.ItemSerialId = psrl.ItemSerialId
                                        INNER JOIN
                                    a_order ord ON dord.OrderId = ord.OrderId
                                        INNER JOIN
                                    a_vehicle vehicle ON dvhl.VehicleId = vehicle.VehicleId
                                WHERE
                                    dord.IsActive AND NOT dord.IsClosed
                                        AND NOT dord.IsCancelled
                                        AND NOT dord.IsIssued
                ";
                var result = (await connection.QueryAsync<JsonOrder>(query).ConfigureAwait(false)).ToList();
                if (result.Count > 0)
                {
                    // The grouping and projection are the same as in GetAPSDeliveryOrders, so a
                    // change to the output shape has to be made in both methods.
                    resp.Orders = result.GroupBy(x => x.VehicleNo).Select(i => new JsonOrder
                    {
                        Vehicle = new JsonVehicle { VehicleNo = i.Key, VehicleEpc = JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(i.FirstOrDefault().VehicleDescription) },
                        OrderIds = i.Select(d => d.OrderId).Distinct().ToList(),
                        OrderNos = i.Select(d => d.OrderNo).Distinct().ToList(),
                        ReservationNos = string.Join(",", i.Select(x => x.ReservationNo).Distinct()),
                        PalletSerials = i.GroupBy(d => d.PalletSerial).Select(x => x.Key).ToList()
                    }).ToList();
                }

                resp.Success = true;
                return resp;
            }
        }

        /// <summary>
        /// Runs synchronously, unlike the two vehicle queries.
        /// </summary>
        public static JsonSerialResponse GetAPSDeliveryOrderSerials(System.Collections.Generic.List<long> orderIds)
        {
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                var resp = new JsonSerialResponse();

                // a_item_serial is joined twice: srl is the picked child serial and parentsrl is
                // its parent, the pallet. A picked serial without a parent therefore returns no
                // row.
                string query = $@"
                                SELECT 
                                    srl.ItemSerialId AS ItemSerialId,
                                    srl.IsIssued AS IsIssued,
                                    srl.Serial AS ChildSerial,
                                    pckdtl.PickingId AS PickingId,
                                    dsrl.DeliveryOrderSerialId AS DeliveryOrderSerialId,
                                    parentsrl.Serial AS SerialNo,
								    parentsrl.EncodedEPC AS EpcNo,
                                    parentsrl.ItemSerialId AS ParentSerialId,
                                    dord.DeliveryRefNo AS OrderNo,
                                    dord.IsIssued AS OrderIsIssued
                                FROM
                                    a_delivery_order_detail dtl
                                        INNER JOIN
                                    a_delivery_order dord on dord.DeliveryOrderId = dtl.DeliveryOrderId
                                        INNER JOIN
                                    a_delivery_order_serial dsrl ON dtl.DeliveryOrderDetailId = dsrl.DeliveryOrderDetailId
                                        INNER JOIN
                                    a_picking_serial pcksrl ON dsrl.PickingSerialId = pcksrl.PickingSerialId
		                                INNER JOIN
                                    a_picking_detail pckdtl ON pcksrl.PickingDetailId = pckdtl.PickingDetailId
                                        INNER JOIN 
	                                a_item_serial srl ON pcksrl.ItemSerialId = srl.ItemSerialId
                                        INNER JOIN
                                    a_item_serial parentsrl ON srl.ParentSerialId = parentsrl.ItemSerialId
                                WHERE
                                    dtl.DeliveryOrderId IN @Orders
                ";
                // Dapper expands the list bound to @Orders into one parameter per id for the IN
                // clause.
                var result = connection.Query<JsonSerial>(query, new { Orders = orderIds}).ToList();
                // When nothing matches, Success, Orders and SerialNos are all left at their
                // defaults, so a caller sees an unsuccessful response rather than empty lists.
                if(result.Count > 0)
                {
                    resp.Success = true;
                    // Issue status is read from the first row of each order. That is sound because
                    // OrderIsIssued comes from the delivery order and is the same on all of its
                    // rows.
                    resp.Orders = result.GroupBy(x => x.OrderNo).Select(x => new JsonOrder
                    {
                        OrderNo = x.Key,
                        IsIssued = x.FirstOrDefault().OrderIsIssued
                    }).ToList();
                    // Groups child rows under their parent serial number. EpcNo and ItemSerialId
                    // are the parent's own values, and ChildEpcs holds the child Serial strings.
                    resp.SerialNos = result.GroupBy(x => x.SerialNo).Select(x => new JsonSerial
                    {
                        SerialNo = x.Key,
                        EpcNo = x.FirstOrDefault().EpcNo,
                        ChildEpcs = x.Select(i=> i.ChildSerial).ToList(),
                        ItemSerialId = x.FirstOrDefault().ParentSerialId,
                        IsIssued = x.FirstOrDefault().IsIssued,
                        DeliveryOrderSerialIds = x.Select(i=>i.DeliveryOrderSerialId).ToList(),
                        PickingIds = x.Select(i=>i.PickingId).Distinct().ToList()
                    }).ToList();
                }
                return resp;
            }
        }
    }
    
}
