/*
 * Returns the receiving lines of one order that still have quantity left to receive. One raw SQL
 * query runs through Dapper on the Entity Framework context's connection, and each row is mapped
 * into a JsonItemDetail.
 */
namespace Cyrivel.Core.V2.Logics
{
    using Cyrivel.Data;
    using Cyrivel.Data.Model;
    using Dapper;
    using JsonDataClass;
    using JsonDataClass.HHT;
    using MySql.Data.MySqlClient;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Common;
    using System.Data.Entity;
    using System.Data.Entity.Core.Objects;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    public static class Pairing
    {
        public static async Task<List<JsonItemDetail>> GetPairingDetailsHHT(ulong orderId)
        {
            var pairingDetails = new List<JsonItemDetail>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Build your query string
                var sb = new StringBuilder();

                sb.Append("SELECT a.ReceivingId AS OrderId, a.ReceivingRefNo AS OrderNo, ");
                // The aliases must match JsonItemDetail property names for Dapper to fill them.
                // PendingQty is Qty minus ReceivedQty, so 10 ordered and 4 received gives 6.
                sb.Append("b.ReceivingDetailId AS OrderDetailId, b.ItemMasterId AS ItemMasterId, c.Code AS ItemMasterCode, c.Description AS ItemMasterDesc, b.ItemUomId AS ItemUomId, d.Code AS ItemUomCode, (b.Qty - b.ReceivedQty) AS PendingQty ");
                sb.Append("FROM a_receiving a ");
                sb.Append("INNER JOIN a_receiving_detail b ON a.ReceivingId = b.ReceivingId ");
                sb.Append("INNER JOIN a_item_master c ON b.ItemMasterId = c.ItemMasterId ");
                sb.Append("INNER JOIN a_item_uom d ON b.ItemUomId = d.ItemUomId ");
                sb.Append("WHERE a.ReceivingId = @OrderId ");
                // A line is skipped when its order is closed or cancelled, or when the order,
                // line, item or unit row is inactive.
                sb.Append("AND a.IsActive AND NOT a.IsClosed AND NOT a.IsCancelled AND b.IsActive AND c.IsActive AND d.IsActive ");
                // Fully received lines are dropped, so PendingQty is always above zero.
                sb.Append("AND b.Qty > 0 AND (b.Qty > b.ReceivedQty)");

                // Execute query
                var result = await connection.QueryAsync<JsonItemDetail>(sb.ToString(), new { OrderId = orderId }).ConfigureAwait(false);

                // Convert to List
                pairingDetails = result.AsList();
            }

            // No matching rows give an empty list, not null.
            return (pairingDetails);
        }
    }
}
