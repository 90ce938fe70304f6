/*
 * Loads item serials and purchase receivings with Dapper multi-mapping, writes object graphs back
 * with bulk merge and update, posts inventory transactions and bin summaries, and sends one
 * goods-receiving request per order to an external integration. The nested classes reach each
 * other through reference fields: apv reaches apu through sae, apu reaches apr through saa, and
 * apr reaches app through rzs. app in turn reaches the connection and the request data through rzh
 * and rzh.rzf. Lists on app such as dapper_item_serial, transactions, summary and logDescription
 * are shared state that sac finally flushes. Exceptions in sad are logged and not rethrown.
 */
using Cyrivel.Core.V1.Logics.Integration.PELVILIX;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using Cyrivel.Core.V2.Comparer;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        private sealed partial class app
        {
            /// <summary>
            /// Fills result with the active item serials in the request's warehouse whose Serial
            /// column matches either a scanned serial number or an item master code, each with its
            /// bin, zone, warehouse, entity and group chain.
            /// </summary>
            internal void rzl()
            {
                var dbConnection = rzh.connection;
                // The left join on a_receiving_serial keeps serials that have never been received.
                // Dapper expands the @Serials and @ItemMasterCode sequences into IN lists.
                string query = "select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid left join a_receiving_serial g on g.ItemSerialId = a.ItemSerialId where d.WarehouseId = @WarehouseId and ( a.Serial in @Serials or a.Serial in @ItemMasterCode ) and a.IsActive";

                // Dapper builds fresh objects for every row and this map does not merge them. A
                // serial with two receiving-serial rows therefore yields two a_item_serial
                // instances, each holding a one-element list.
                var func = new Func<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_receiving_serial, a_item_serial>((header, bin, zone, warehouse, entity, entitygroup, rcvserial) =>
                {
                    header.a_bin = bin;

                    // A null here means the left join found no receiving row, so the list is left
                    // unset rather than given a null entry.
                    if (rcvserial is not null)
                    {
                        header.a_receiving_serial = header.a_receiving_serial ?? new List<a_receiving_serial>();
                        header.a_receiving_serial.Add(rcvserial);
                    }

                    bin.a_zone = zone;
                    zone.a_warehouse = warehouse;
                    warehouse.a_entity = entity;
                    entity.a_entity_group = entitygroup;

                    return header;
                });

                // splitOn names the first column of each following object in column order, so it
                // must match the seven map parameters from a_bin through a_receiving_serial.
                result = dbConnection.Query(sql: query, map: func, param: new
                {
                    WarehouseId = rzh.rzf.receivingList.Warehouse.WarehouseId,
                    Serials = rzh.rzf.receivingList.ItemSerialList.Select(x => x.SerialNo),
                    ItemMasterCode = rzh.rzf.receivingList.ItemSerialList.Select(x => x.ItemMasterCode)
                },
                splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ReceivingSerialId").ToList();
            }

            /// <summary>
            /// Flags TrackByRfid and stamps UpdatedDate on every item master whose Code appears
            /// among rfidSerials' ItemMasterCode values.
            /// </summary>
            internal void rzm()
            {
                var dbConnection = rzh.connection;
                string updateRfidQuery = "update a_item_master set TrackByRfid = b'1', UpdatedDate = now() where Code in @Masters and ItemMasterId > 0";
                dbConnection.Execute(sql: updateRfidQuery, param: new
                {
                    Masters = rfidSerials.Select(x => x.ItemMasterCode).ToList()
                });
            }

            /// <summary>
            /// Queues one log line per received serial; sac writes the accumulated lines in a
            /// single logger call.
            /// </summary>
            internal void rzn(a_item_serial y)
            {
                logDescription.Add($"Serial [{y.Serial}] received by {rzh.rzf.userName}!");
            }

            /// <summary>
            /// Merges the item serials first and then their child receiving serials, so the parents
            /// exist before the children are merged.
            /// </summary>
            internal void rzo()
            {
                // Duplicates are removed with ItemSerialComparer before merging. The child step
                // flattens every remaining serial's a_receiving_serial list into one list.
                context.BulkMerge(dapper_item_serial.Distinct(new ItemSerialComparer()).ToList())
                .ThenBulkMerge(new Func<List<a_item_serial>, List<a_receiving_serial>>[]
                {
                    x => x.SelectMany(a => a.a_receiving_serial).ToList()
                });
            }
        }

        /// <summary>
        /// Loads the receivings named in the request's OrderNos and keeps them in rcv_header.
        /// </summary>
        private sealed class apr
        {
            /// <summary>
            /// Filled by rzt with one a_receiving per ReceivingId, each carrying its vendor,
            /// details, item masters and serials.
            /// </summary>
            public List<a_receiving> rcv_header;
            public app rzs;

            internal void rzt()
            {
                var dbConnection = rzs.rzh.connection;
                // Joins run receiving, then detail, then serial, vendor and item master; the left
                // join lets details without serials still appear.
                string query = "select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid inner join a_vendor d on d.vendorid = a.vendorid inner join a_item_master e on e.itemmasterid = b.itemmasterid where a.receivingid in @Orders";

                // Collects the distinct header instances seen so far, so that later rows for the
                // same ReceivingId reuse the first object.
                var headers = new List<a_receiving>();
                var func = new Func<a_receiving, a_receiving_detail, a_receiving_serial, a_vendor, a_item_master, a_receiving>((header, detail, serial, vendor, itemmaster) =>
                {
                    var knownHeader = headers.FirstOrDefault(h => h.ReceivingId == header.ReceivingId);
                    // For example, rows (R1,D1,S1), (R1,D1,S2) and (R1,D2,null) give one R1 with
                    // D1 holding [S1,S2] and D2 holding an empty list.
                    if (knownHeader is null) { headers.Add(header); } else { header = knownHeader; }
                    header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                    var knownDetail = header.a_receiving_detail.FirstOrDefault(d => d.ReceivingDetailId == detail.ReceivingDetailId);
                    if (knownDetail is null) { header.a_receiving_detail.Add(detail); } else { detail = knownDetail; }
                    header.a_vendor = vendor;
                    detail.a_item_master = itemmaster;

                    // The list is created even when the serial is null, so callers such as saf can
                    // sum over it and get 0 for a detail with no serials.
                    detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();

                    if (serial is not null)
                    {
                        detail.a_receiving_serial.Add(serial);
                    }

                    return header;
                });

                // Rows of the same receiving and detail are merged into one header and one detail
                // instance, so each receiving appears once.
                rcv_header = dbConnection.Query(sql: query, map: func, param: new
                {
                    Orders = rzs.rzh.rzf.receivingList.OrderNos
                },
                splitOn: "ReceivingDetailId, ReceivingSerialId, VendorId, ItemMasterId").Distinct().ToList();
            }
        }

        /// <summary>
        /// Persists the receiving changes and runs the follow-up inventory, summary, log and
        /// integration steps for them.
        /// </summary>
        private sealed class apu
        {
            public List<a_receiving> orders;
            /// <summary>
            /// The scanned serials that sac and sad act on; sad groups them by OrderId and
            /// DetailId.
            /// </summary>
            public List<JsonItemSerial> nonDuplicateSerials;
            public apr saa;

            internal void sab()
            {
                // Updates the order headers and then the detail rows reachable through
                // a_receiving_detail.
                saa.rzs.context.BulkUpdate(orders).AlsoBulkUpdate(x => x.a_receiving_detail);

                if (saa.rzs.dapper_invalid_scan.Count != 0)
                {
                    saa.rzs.context.BulkInsert(saa.rzs.dapper_invalid_scan);
                }
            }

            /// <summary>
            /// Builds transactions and a bin summary from the loaded state, then sends them and the
            /// queued log lines through InventoryHelper and the logger, one call after another.
            /// </summary>
            internal async Task sac()
            {
                if (nonDuplicateSerials is not null && nonDuplicateSerials.Count != 0)
                {
                    // Sums quantity per ItemMasterId across the whole ItemSerialList into
                    // receivingBin. For example, three serials of item 10 with Qty 1, 1 and 3 give
                    // one entry with TotalQty 5.
                    saa.rzs.summary = saa.rzs.rzh.rzf.receivingList.ItemSerialList.GroupBy(x => new
                    {
                        x.ItemMasterId
                    })
                    .Select(s => new SummaryModel
                    {
                        ItemMasterId = s.FirstOrDefault().ItemMasterId,
                        Bin = saa.rzs.receivingBin,
                        TotalQty = s.Sum(a => a.Qty)
                    }).ToList();
                }

                // Candidate receiving serials are those with a linked a_item_serial that has no
                // RegradedDate; any others get no validated transaction.
                var serials = saa.rzs.dapper_item_serial.SelectMany(x => x.a_receiving_serial.Where(d => d.a_item_serial is not null && !d.a_item_serial.RegradedDate.HasValue)).ToList();

                if (saa.rzs.rcvSerialIds is not null && saa.rzs.rcvSerialIds.Count != 0)
                {
                    // Each ReceivingSerialId is taken once, so repeated ids do not produce
                    // duplicate POrcv_Validated transactions.
                    foreach (var id in saa.rzs.rcvSerialIds.Distinct().ToList())
                    {
                        var serial = serials.FirstOrDefault(x => x.ReceivingSerialId == id);

                        if (serial is not null)
                        {
                            saa.rzs.transactions.Add(new TransactionModel
                            {
                                ItemSerialId = serial.ItemSerialId,
                                ItemMasterId = serial.a_item_serial.ItemMasterId,
                                Qty = serial.Qty,
                                WarehouseId = saa.rzs.rzh.rzf.receivingList.Warehouse.WarehouseId,
                                TransactionId = id,
                                TransactionType = TransactionType.POrcv_Validated
                            });
                        }
                    }
                }

                // Non-RFID admin scans are matched to loaded serials by serial number and get a
                // PO_rcv_adminScan transaction with no TransactionId.
                var adminSerials = saa.rzs.rzh.rzf.receivingList.ItemSerialList.Where(x => !x.IsRfid && x.IsAdmin).ToList();
                if (adminSerials is not null && adminSerials.Count > 0)
                {
                    foreach (var adminSerial in adminSerials)
                    {
                        var serial = saa.rzs.dapper_item_serial.FirstOrDefault(x => x.Serial == adminSerial.SerialNo);

                        if (serial is not null)
                        {
                            saa.rzs.transactions.Add(new TransactionModel
                            {
                                ItemSerialId = serial.ItemSerialId,
                                ItemMasterId = serial.ItemMasterId,
                                Qty = serial.Qty,
                                WarehouseId = saa.rzs.rzh.rzf.receivingList.Warehouse.WarehouseId,
                                TransactionType = TransactionType.PO_rcv_adminScan
                            });
                        }
                    }
                }

                if (saa.rzs.transactions.Count != 0)
                {
                    // Every queued transaction, admin scans included, goes in one call with
                    // POrcv_Validated passed as the call's type argument.
                    await InventoryHelper.UpdateSerialTransactionWithConnAsync(saa.rzs.TransactionId, saa.rzs.transactions, saa.rzs.rzh.rzf.userId, saa.rzs.rzh.rzf.userName, saa.rzs.rzh.rzf.ipAddress, saa.rzs.rzh.rzf.compId, TransactionType.POrcv_Validated);
                }

                if (saa.rzs.summary.Count != 0)
                {
                    await InventoryHelper.UpdateBinSummaryWithConnAsync(saa.rzs.summary, saa.rzs.rzh.rzf.compId);
                }

                if (saa.rzs.logDescription.Count != 0)
                {
                    await saa.rzs.rzh.rzf.Logger.LogWithConnAsync($"{TransactionType.POrcv_Validated}", saa.rzs.logDescription);
                }
            }

            /// <summary>
            /// Sends one goods-receiving request per distinct OrderId among nonDuplicateSerials,
            /// built from the matching order in orders.
            /// </summary>
            internal async Task sad()
            {
                try
                {
                    var orderids = nonDuplicateSerials.Select(x => x.OrderId).Distinct();
                    if (orderids is not null && orderids.Count() > 0)
                    {
                        foreach (var orderid in orderids)
                        {
                            // Lines are grouped by DetailId. Line number, item code, supplier
                            // reference and carton number come from the matching detail, and QTY
                            // sums the group.
                            var vm = new Cyrivel.Core.Models.Pelvilix.GoodsReceivingModel
                            {
                                WHLO = orders.FirstOrDefault(x => x.ReceivingId == orderid).WarehouseId.GetWarehouse().Code,
                                SUDO = orders.FirstOrDefault(x => x.ReceivingId == orderid).ReceivingRefNo,
                                WHSL = "M1APRV",
                                SUNO = orders.FirstOrDefault(x => x.ReceivingId == orderid).a_vendor.Code,
                                BRE2 = "",
                                GoodsReceivingDetails = nonDuplicateSerials
                                .Where(o => o.OrderId == orders.FirstOrDefault(x => x.ReceivingId == orderid).ReceivingId)
                                .GroupBy(x => x.DetailId)
                                .Select(grp => new Cyrivel.Core.Models.Pelvilix.GoodsReceivingDetails
                                {
                                    RIDL = orders.FirstOrDefault(x => x.ReceivingId == orderid).a_receiving_detail.FirstOrDefault(d => d.ReceivingDetailId == grp.FirstOrDefault().DetailId).LineNo.ToString(),
                                    ITNO = orders.FirstOrDefault(x => x.ReceivingId == orderid).a_receiving_detail.FirstOrDefault(d => d.ReceivingDetailId == grp.FirstOrDefault().DetailId).a_item_master.Code,
                                    RIDN = orders.FirstOrDefault(x => x.ReceivingId == orderid).a_receiving_detail.FirstOrDefault(d => d.ReceivingDetailId == grp.FirstOrDefault().DetailId).SupplierRefNo,
                                    QTY = grp.Sum(x => (int)x.Qty).ToString(),
                                    PACN = orders.FirstOrDefault(x => x.ReceivingId == orderid).a_receiving_detail.FirstOrDefault(d => d.ReceivingDetailId == grp.FirstOrDefault().DetailId).CtnNumber,
                                    GEDT = DateTime.Today.ToString("yyyyMMdd"),
                                    OEND = (orders.FirstOrDefault(x => x.ReceivingId == orderid).a_receiving_detail.FirstOrDefault(d => d.ReceivingDetailId == grp.FirstOrDefault().DetailId).Qty - orders.FirstOrDefault(x => x.ReceivingId == orderid).a_receiving_detail.FirstOrDefault(d => d.ReceivingDetailId == grp.FirstOrDefault().DetailId).ReceivedQty) <= 0 ? "1" : "0",
                                })
                                .ToList()
                            };

                            saa.rzs.rzh.rzf.Logger.LogWithConnAsync($"{TransactionType.POrcv_Validated}", new List<string>() { "PO/ASN receiving integration initiated" });
                            // Orders are sent one at a time; an exception leaves the loop, so
                            // remaining orders are not sent.
                            await PelvilixAPI.GoodsReceiving(saa.rzs.rzh.rzf.compId, saa.rzs.rzh.rzf.userId, saa.rzs.rzh.rzf.userName, vm, true, nameof(Integration.POASNReceiving), orderid);
                        }
                    }
                    else
                    {
                        saa.rzs.rzh.rzf.Logger.LogWithConnAsync($"{TransactionType.POrcv_Validated}", new List<string>() { "PO/ASN receiving integration not initiated" });
                    }
                }
                catch (Exception ex)
                {
                    // The exception is reduced to a message and logged; it does not reach the
                    // caller.
                    var exc = LogHelper.GetExceptionMessage(ex);
                    saa.rzs.rzh.rzf.Logger.LogWithConnAsync($"{TransactionType.POrcv_Validated}", new List<string>() { $"PO/ASN receiving integration exception occured: {exc}" });
                }
            }
        }

        /// <summary>
        /// Recomputes one detail's received quantity and stamps the owning order when the current
        /// receiving date is among its serials.
        /// </summary>
        private sealed class apv
        {
            public a_receiving order;
            public apu sae;

            internal void saf(a_receiving_detail x)
            {
                // The total covers every serial on the detail, not just this run's scans; an empty
                // list gives 0.
                x.ReceivedQty = x.a_receiving_serial.Sum(s => s.Qty);

                // The match compares ReceivedDate.ToString() with rcvDate as text, so it holds
                // only when both are formatted identically.
                if (x.a_receiving_serial.Any(r => r.ReceivedDate.ToString().Equals(sae.saa.rzs.rcvDate.ToString())))
                {
                    // rcvDate is a string, so it is parsed back to a DateTime for UpdatedDate.
                    order.UpdatedDate = DateTime.Parse(sae.saa.rzs.rcvDate);
                    order.UpdatedBy = sae.saa.rzs.rzh.rzf.userId;
                }
            }
        }

        private sealed partial class aqf
        {
            /// <summary>
            /// Carries the request: the receiving list with warehouse, order numbers and scanned
            /// serials, plus user, address, company and logger used by the other classes.
            /// </summary>
            public JsonItemSerialList receivingList;
            public string userName;
            public int userId;
            public string ipAddress;
            public int compId;
            public LogHelper Logger;
        }
    }
}
