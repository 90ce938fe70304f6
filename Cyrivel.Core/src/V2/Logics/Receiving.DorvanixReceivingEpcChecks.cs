/*
 * Three receiving checks that each open their own connection from a new CyrivelDataEntities, run
 * one raw SQL query through Dapper and shape the rows into a reply. The container check finds the
 * latest receiving order whose serial rows carry the container value in Remarks, and fails when
 * that order differs from the caller's order. The two EPC checks look up active item serials by
 * encoded EPC and attach each serial's latest receiving serial row. They then split each row into
 * a JsonSKU and one JsonOrderSerial and group the rows so each item and UOM pair carries all of
 * its scanned serials. The methods share no state and can be called in any order.
 */
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JsonResponse = JsonDataClass.Dorvanix.V2.JsonResponse;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        
        /// <summary>
        /// Returns a failed reply only when the container is already tied to another order. For
        /// example, if the latest order using the container is 42, an orderId of 42 succeeds, while
        /// 43 fails with a message naming order 42's reference number. An unused container also
        /// succeeds.
        /// </summary>
        public static async Task<JsonResponse> CheckDorvanixReceivingContainer(string containerId, ulong orderId)
        {
            JsonResponse resp = new JsonResponse();

            // The using block disposes the connection when the query is done. Dapper opens it if
            // it is closed.
            using (var dbConn = new CyrivelDataEntities().Database.Connection)
            {
                // The container is matched against the Remarks column of receiving serial rows.
                // GROUP BY folds the many serials of one order into one row, and ORDER BY with
                // LIMIT 1 keeps only the order with the highest ReceivingId.
                var sqlQueryString = @"
                                                SELECT
                                                    rcv.ReceivingId AS OrderId,
                                                    rcv.ReceivingRefNo AS OrderNo
                                                FROM a_receiving_serial rserial
                                                INNER JOIN a_receiving_detail rdtl
                                                    ON rserial.ReceivingDetailId = rdtl.ReceivingDetailId
                                                INNER JOIN a_receiving rcv
                                                    ON rdtl.ReceivingId = rcv.ReceivingId
                                                WHERE rserial.Remarks = @Container
                                                GROUP BY rcv.ReceivingId
                                                ORDER BY rcv.ReceivingId DESC
                                                LIMIT 1
                ";

                // This untyped QueryAsync yields dynamic rows, so OrderId and OrderNo below are
                // read by their SQL aliases.
                var queryResults = await dbConn.QueryAsync(sqlQueryString, new
                { 
                    Container = containerId
                }).ConfigureAwait(false);

                if (queryResults.Any())
                {
                    var lastScan = queryResults.FirstOrDefault();
                    // An OrderId that is zero or less is treated as not in use, so the container
                    // passes as if free.
                    if (lastScan.OrderId > 0 && lastScan.OrderId != (long)orderId)
                    {
                        resp.Success = false;
                        resp.Message = string.Format("Container ID has been used by order {0}", lastScan.OrderNo);
                    }
                    else
                        resp.Success = true;
                }
                else
                    resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Builds the SKU list for a return receiving scan. An EPC with no active item serial, or
        /// whose serial has no bin and zone row (inner joins), adds nothing. OrderId is filled only
        /// when the serial's latest active receiving serial row belongs to an open order of the
        /// given docType; otherwise it is null.
        /// </summary>
        public static async Task<List<JsonSKU>> CheckDorvanixReturnReceivingEpc(List<string> epcList, string docType)
        {
            List<JsonSKU> listJson = new List<JsonSKU>();

            using (var dbConn = new CyrivelDataEntities().Database.Connection)
            {
                // The derived table picks MAX(ReceivingSerialId) per item serial among active
                // receiving serial rows for these EPCs. Each serial therefore joins at most one
                // receiving row and yields one result row. For example, a serial with active rows
                // 10 and 15 joins only row 15.
                string epcQueryString = @"
                                    SELECT
	                                    sku.ItemMasterId AS ItemMasterId, 
	                                    sku.Code AS ItemMasterCode, 
	                                    CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
	                                    uom.ItemUomId AS ItemUomId, 
	                                    uom.Code AS ItemUomCode,
	                                    iserial.ItemSerialId AS ItemSerialId,
	                                    iserial.Serial AS Serial,
	                                    iserial.EncodedEPC AS EPC,
	                                    iserial.Qty AS BaseQty,
	                                    sku.Code AS Remark,
	                                    rserial.Remarks AS Remark2,
	                                    true AS IsScan,
	                                    iserial.IsReceived AS IsReceived,
                                        iserial.IsPicked AS IsPicked,
                                        iserial.IsTransferTransit AS IsTransferTransit,
                                        iserial.IsIssued AS IsIssued,
                                        iserial.IsSold AS IsSold,
                                        iserial.IsMissing AS IsMissing,
                                        zone.WarehouseId AS WarehouseId,
                                        rcvord.ReceivingId AS OrderId
                                    FROM a_item_serial iserial
                                    INNER JOIN a_item_master sku
	                                    ON iserial.ItemMasterId = sku.ItemMasterId
                                    INNER JOIN a_item_uom uom
	                                    ON iserial.ItemUomId = uom.ItemUomId
                                    LEFT JOIN a_item_color color
	                                    ON sku.ItemColorId = color.ItemColorId
                                    LEFT JOIN a_item_size size
	                                    ON sku.ItemSizeId = size.ItemSizeId
                                    LEFT JOIN 
									    (
                                            SELECT 
                                                a.ReceivingSerialId,
                                                a.ReceivingDetailId,
                                                a.Remarks,
                                                a.ItemSerialId
                                            FROM
                                                a_receiving_serial a
                                                    INNER JOIN
                                                (SELECT 
                                                    MAX(ReceivingSerialId) AS MaxId
                                                FROM
                                                    a_receiving_serial a
                                                INNER JOIN a_item_serial b ON a.ItemSerialId = b.ItemSerialId
                                                WHERE
                                                    b.EncodedEPC IN @Epc
                                                    AND a.IsActive
                                                GROUP BY a.ItemSerialId) b ON a.ReceivingSerialId = b.MaxId) rserial
                                        ON rserial.ItemSerialId = iserial.ItemSerialId
									LEFT JOIN a_receiving_detail rcvdtl
										ON rcvdtl.ReceivingDetailId = rserial.ReceivingDetailId
									LEFT JOIN a_receiving rcvord
										ON rcvord.ReceivingId = rcvdtl.ReceivingId
										AND !rcvord.IsClosed
                                        AND rcvord.DocType = @DocType
                                    INNER JOIN a_bin bin
                                        ON iserial.BinId = bin.BinId
                                    INNER JOIN a_zone zone
                                        ON bin.ZoneId = zone.ZoneId
                                    WHERE iserial.EncodedEPC IN @Epc AND iserial.IsActive 
                ";

                // Dapper multi-mapping fills JsonSKU with the columns before ItemSerialId and
                // JsonOrderSerial with ItemSerialId onward. The SELECT order must keep
                // ItemSerialId as the first serial column. Each row gets a fresh list holding
                // exactly its one serial.
                var queryResults = await dbConn.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(epcQueryString, (orderDetail, orderSerial) =>
                {
                    orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                    orderDetail.OrderSerialList.Add(orderSerial);
                    return orderDetail;

                }, new
                {
                    Epc = epcList,
                    DocType = docType
                }, splitOn: "ItemSerialId").ConfigureAwait(false);

                // Rows are grouped by ItemMasterId and ItemUomId. The first row of each group is
                // kept as the SKU, and its list is replaced by every row's single serial. Single()
                // relies on the mapping above giving one serial per row. For example, EPCs for
                // A/UOM1, A/UOM1 and B/UOM1 give two entries, with A holding two serials.
                listJson = queryResults.GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId })
                            .Select(detailGroup =>
                            {
                                JsonSKU result = detailGroup.First();
                                result.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();
                                return result;
                            }).ToList();
            }

            // Empty when no EPC matched.
            return listJson;
        }

        /// <summary>
        /// Builds the SKU list for a factory receiving scan. Unlike the return check, it has no
        /// docType or open-order filter, no warehouse or order columns, and no bin join, so serials
        /// without a bin are still returned. Receiving serial rows are also not filtered on
        /// IsActive.
        /// </summary>
        public static async Task<List<JsonSKU>> CheckDorvanixFactoryReceivingEpc(List<string> epcList)
        {
            List<JsonSKU> listJson = new List<JsonSKU>();

            using (var dbConn = new CyrivelDataEntities().Database.Connection)
            {
                // IsReceived is true when either ReservedFlag2 or IsReceived is set, with a null
                // flag read as false. The WHERE keeps a serial that has no receiving rows (rserial
                // is null), or else only its joined row with the highest ReceivingSerialId. For
                // example, rows 10 and 15 leave just 15, so each serial still appears once.
                string epcQueryString = @"
                                    SELECT
	                                    sku.ItemMasterId AS ItemMasterId, 
	                                    sku.Code AS ItemMasterCode, 
	                                    CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
	                                    uom.ItemUomId AS ItemUomId, 
	                                    uom.Code AS ItemUomCode,
	                                    iserial.ItemSerialId AS ItemSerialId,
	                                    iserial.Serial AS Serial,
	                                    iserial.EncodedEPC AS EPC,
	                                    iserial.Qty AS BaseQty,
	                                    sku.Code AS Remark,
	                                    rserial.Remarks AS Remark2,
	                                    true AS IsScan,
	                                    (IFNULL(iserial.ReservedFlag2, FALSE) OR iserial.IsReceived) AS IsReceived,
                                        iserial.IsPicked AS IsPicked,
                                        iserial.IsTransferTransit AS IsTransferTransit,
                                        iserial.IsIssued AS IsIssued,
                                        iserial.IsSold AS IsSold
                                    FROM a_item_serial iserial
                                    INNER JOIN a_item_master sku
	                                    ON iserial.ItemMasterId = sku.ItemMasterId
                                    INNER JOIN a_item_uom uom
	                                    ON iserial.ItemUomId = uom.ItemUomId
                                    LEFT JOIN a_item_color color
	                                    ON sku.ItemColorId = color.ItemColorId
                                    LEFT JOIN a_item_size size
	                                    ON sku.ItemSizeId = size.ItemSizeId
                                    LEFT JOIN a_receiving_serial rserial
	                                    ON iserial.ItemSerialId = rserial.ItemSerialId
                                    WHERE iserial.EncodedEPC IN @Epc AND iserial.IsActive AND (rserial.ReceivingSerialId IS NULL OR 
                                        rserial.ReceivingSerialId IN 
	                                    (
		                                    SELECT 
			                                    MAX(rserial.ReceivingSerialId) 
		                                    FROM a_receiving_serial rserial
		                                    LEFT JOIN a_item_serial iserial
			                                    ON rserial.ItemSerialId = iserial.ItemSerialId
		                                    WHERE iserial.EncodedEPC IN @Epc 
                                            GROUP BY iserial.ItemSerialId
	                                    ))
                ";

                // Same split as the return check: ItemSerialId through IsSold fill the
                // JsonOrderSerial, and the earlier columns fill the JsonSKU.
                var queryResults = await dbConn.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(epcQueryString, (orderDetail, orderSerial) =>
                {
                    orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                    orderDetail.OrderSerialList.Add(orderSerial);
                    return orderDetail;

                }, new { Epc = epcList }, splitOn: "ItemSerialId").ConfigureAwait(false);

                // Same grouping by item and UOM as the return check, with the first row of each
                // group standing for the SKU.
                listJson = queryResults.GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId })
                            .Select(detailGroup =>
                            {
                                JsonSKU result = detailGroup.First();
                                result.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();
                                return result;
                            }).ToList();
            }

            return listJson;
        }
    }
}
