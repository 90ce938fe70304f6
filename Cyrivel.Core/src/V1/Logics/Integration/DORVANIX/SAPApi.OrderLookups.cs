/*
 * Loads receiving, order, picking and delivery order records together with their child rows
 * through Dapper. It also inserts a_item_brand rows for two-character item-code prefixes that have
 * no active brand. Each loader creates its own CyrivelDataEntities and queries through its
 * connection. The receiving loader reads headers and details in one multi-result query, fetches
 * serials separately, and links the levels through id-to-index dictionaries. The other three
 * loaders left-join header to detail, multi-map each row, and regroup the rows by header id. The
 * brand routine instead works on a connection and DapperPlusContext supplied and owned by the
 * caller.
 */
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using MySql.Data.MySqlClient;
using NPOI.XSSF.UserModel;
using RestSharp;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class SAPApi
    {
        private static async Task CreateMissingItemBrandFromItemInfo(int compId, int userId, DbConnection connection, DapperPlusContext context)
        {
            // Each item's brand is taken as the first two characters of its code, with DISTINCT
            // listing each prefix once. For example, items ABX1, ABY2 and CD01 yield the prefixes
            // AB and CD.
            List<string> itemBrandCodeList = (await connection.QueryAsync<string>(@"SELECT DISTINCT LEFT(Code, 2) AS ItemBrandCode FROM a_item_info;")).AsList();
            // Only active brands count as existing, so a prefix whose only brand row is inactive
            // gets a new active row.
            List<string> itemBrandList = (await connection.QueryAsync<string>(@"SELECT Code FROM a_item_brand WHERE IsActive;")).AsList();
            //Create missing Item Brand
            List<a_item_brand> insertItemBrandCode = itemBrandCodeList.Except(itemBrandList)
                    .Select(s => new a_item_brand
                    {
                        CompanyId = compId,
                        Code = s,
                        Description = s,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        IsActive = true
                    })
                    .ToList();
            // Continuing the example, if AB is already active, only CD is inserted, with its
            // Description set to the code. Except uses ordinal string equality, so prefixes
            // differing only in case are treated as different brands.
            if (insertItemBrandCode.Count > 0)
            {
                // Insertion goes through the caller's context, and this method never disposes it
                // or the connection.
                context.BulkInsert(insertItemBrandCode);
            }
        }


        public static async Task<a_receiving> GetReceiving(Int64 id)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                IDbConnection connection = db.Database.Connection;
                // Both statements run in one round trip, and the grid must be read in statement
                // order: headers first, then details.
                SqlMapper.GridReader res = await connection.QueryMultipleAsync(@"SELECT * FROM a_receiving WHERE ReceivingId = @ReceivingId;SELECT * FROM a_receiving_detail WHERE ReceivingId = @ReceivingId",
                    new { ReceivingId = id });
                List<a_receiving> receivings = (await res.ReadAsync<a_receiving>()).AsList();
                List<a_receiving_detail> receivingDetails = (await res.ReadAsync<a_receiving_detail>()).AsList();
                List<a_receiving_serial> receivingSerials = new List<a_receiving_serial>();
                // When there are no details, no serial query is issued and receivingSerials stays
                // as the empty list created above.
                if (receivingDetails.Count > 0)
                {
                    // Dapper expands the Ids sequence into the IN list, and Distinct stops a
                    // repeated detail id from appearing twice.
                    receivingSerials = (await connection.QueryAsync<a_receiving_serial>(@"SELECT * FROM a_receiving_serial WHERE ReceivingDetailId IN @Ids;",
                        new { Ids = receivingDetails.Select(s => s.ReceivingDetailId).Distinct() })).AsList();
                }

                // These dictionaries map each id to its list position, so every child is attached
                // with one lookup instead of a scan. Add throws if the same id appears twice.
                Dictionary<Int64, int> receivingIdLookup = new Dictionary<Int64, int>();
                Dictionary<Int64, int> receivingDetailIdLookup = new Dictionary<Int64, int>();
                for (int i = 0; i < receivings.Count; i++)
                {
                    receivingIdLookup.Add(receivings[i].ReceivingId, i);
                }
                for (int i = 0; i < receivingDetails.Count; i++)
                {
                    receivingDetailIdLookup.Add(receivingDetails[i].ReceivingDetailId, i);
                }

                foreach (var receivingSerial in receivingSerials)
                {

                    // A serial whose detail id is not in the loaded details is skipped.
                    if (receivingDetailIdLookup.TryGetValue(receivingSerial.ReceivingDetailId, out int receivingDetailIndex))
                    {
                        receivingDetails[receivingDetailIndex].a_receiving_serial.Add(receivingSerial);
                    }
                }
                // Details are linked to headers by object reference, so serials already attached
                // above travel with them.
                foreach (var receivingDetail in receivingDetails)
                {
                    if (receivingIdLookup.TryGetValue(receivingDetail.ReceivingId, out int receivingIndex))
                    {
                        receivings[receivingIndex].a_receiving_detail.Add(receivingDetail);
                    }
                }

                // Returns null when no receiving row carries the requested id.
                return receivings.Find(s => s.ReceivingId == id);
            }
        }

        public static async Task<a_order> GetOrder(Int64 id)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                IDbConnection connection = db.Database.Connection;
                // The LEFT JOIN keeps an order that has no details; its detail columns then come
                // back as nulls. Because splitOn is OrderDetailId, every column from OrderDetailId
                // onward is mapped into a_order_detail.
                string sql = @"SELECT * FROM a_order o LEFT JOIN a_order_detail od ON od.OrderId = o.OrderId WHERE o.OrderId = @OrderId";
                // Dapper builds a new header object for every joined row, so each mapped header
                // holds at most its own one detail. The grouping below merges these copies.
                Func<a_order, a_order_detail, a_order> map = (a_order_headr, a_order_detail) =>
                {
                    a_order_headr.a_order_detail = a_order_headr.a_order_detail ?? new List<a_order_detail>();
                    // When all detail columns are null, as for an order without details, Dapper
                    // passes null here, so the header keeps an empty list.
                    if (a_order_detail != null)
                    {
                        a_order_headr.a_order_detail.Add(a_order_detail);
                    }
                    return a_order_headr;
                };

                // Fetch and process data
                var result = (await connection.QueryAsync<a_order, a_order_detail, a_order>(
                    sql,
                    map,
                    param: new { OrderId = id },
                    splitOn: "OrderDetailId"
                ))
                .GroupBy(s => s.OrderId)
                .Select(group =>
                {
                    // The first row of the group supplies the header fields. For example, order 5
                    // with three details gives three header copies with one detail each, which
                    // merge into one header holding all three. An order with no details gives one
                    // row and an empty list.
                    var o = group.First();
                    o.a_order_detail = group
                        .Where(s => s.a_order_detail != null)
                        .SelectMany(d => d.a_order_detail)
                        .ToList();
                    return o;
                })
                .FirstOrDefault();
                // Null when the order id does not exist.
                return result;
            }
        }

        public static async Task<a_picking> GetPickingOrder(Int64 id)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                IDbConnection connection = db.Database.Connection;
                // Follows the same join-and-regroup scheme as GetOrder, with columns from
                // PickingDetailId onward mapped into a_picking_detail.
                string sql = @"SELECT * FROM a_picking p LEFT JOIN a_picking_detail pd ON pd.PickingId = p.PickingId WHERE p.PickingId = @PickingId";
                Func<a_picking, a_picking_detail, a_picking> map = (a_picking, a_picking_detail) =>
                {
                    a_picking.a_picking_detail = a_picking.a_picking_detail ?? new List<a_picking_detail>();
                    if (a_picking_detail != null)
                    {
                        a_picking.a_picking_detail.Add(a_picking_detail);
                    }
                    return a_picking;
                };

                // Fetch and process data
                var result = (await connection.QueryAsync<a_picking, a_picking_detail, a_picking>(
                    sql,
                    map,
                    param: new { PickingId = id },
                    splitOn: "PickingDetailId"
                ))
                .GroupBy(s => s.PickingId)
                .Select(group =>
                {
                    // Merges the one-detail copies of the picking header into a single header with
                    // the full detail list.
                    var o = group.First();
                    o.a_picking_detail = group
                        .Where(s => s.a_picking_detail != null)
                        .SelectMany(s => s.a_picking_detail)
                        .ToList();
                    return o;
                })
                .FirstOrDefault();
                // Null when the picking id does not exist.
                return result;
            }
        }

        public static async Task<a_delivery_order> GetDeliveryOrder(Int64 id)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                IDbConnection connection = db.Database.Connection;
                // Follows the same scheme again, with the split at DeliveryOrderDetailId. A
                // delivery order without details still returns one row, because of the LEFT JOIN.
                string sql = @"SELECT * FROM a_delivery_order dord LEFT JOIN a_delivery_order_detail ddtl ON ddtl.DeliveryOrderId = dord.DeliveryOrderId WHERE dord.DeliveryOrderId = @DeliveryOrderId";
                Func<a_delivery_order, a_delivery_order_detail, a_delivery_order> map = (a_delivery_order_headr, a_delivery_order_detail) =>
                {
                    a_delivery_order_headr.a_delivery_order_detail = a_delivery_order_headr.a_delivery_order_detail ?? new List<a_delivery_order_detail>();
                    if (a_delivery_order_detail != null)
                    {
                        a_delivery_order_headr.a_delivery_order_detail.Add(a_delivery_order_detail);
                    }
                    return a_delivery_order_headr;
                };

                // Fetch and process data
                var result = (await connection.QueryAsync<a_delivery_order, a_delivery_order_detail, a_delivery_order>(
                    sql,
                    map,
                    param: new { DeliveryOrderId = id },
                    splitOn: "DeliveryOrderDetailId"
                ))
                .GroupBy(s => s.DeliveryOrderId)
                .Select(group =>
                {
                    // The copies that share a DeliveryOrderId collapse into this first one, and
                    // the null-detail filter leaves its list empty when no details exist.
                    var o = group.First();
                    o.a_delivery_order_detail = group
                        .Where(s => s.a_delivery_order_detail != null)
                        .SelectMany(d => d.a_delivery_order_detail)
                        .ToList();
                    return o;
                })
                .FirstOrDefault();
                // Null when the delivery order id does not exist.
                return result;
            }
        }
    }
}
