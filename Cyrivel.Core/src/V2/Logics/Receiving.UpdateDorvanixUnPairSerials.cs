/*
 * Unpairs scanned serials from a receiving order. Each scanned encoded EPC must match an active
 * item serial that is not received, picked, issued, in transfer, missing, written off or sold, and
 * that is linked to one of the chosen details of the order. Matching item serials and their
 * receiving-serial links are deactivated in one transaction. The order is then reloaded so each
 * detail's GeneratedQty can be recomputed from its still-active serials and bulk-saved in a second
 * transaction. The recompute has to follow the first commit, because the reload must already see
 * the deactivated rows.
 */
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrivel.Data.Model;
using System.Transactions;
using Dapper;
using Z.Dapper.Plus;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Core.V2.Helpers;
using System.Dynamic;
using System.Data;
using Newtonsoft.Json;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        public static JsonBatchResponse UpdateDorvanixUnPairSerials(a_company company, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            var tpOption = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(5)
            };
            
            var eLog = new Helpers.LogHelper()
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateDorvanixUnPairSerials",
                CompId = company.CompanyId
            };

            var eLogs = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateDorvanixUnPairSerials"
            };

            // The connection from the entity context is used directly by Dapper and Dapper Plus,
            // and the using block disposes it on every return path.
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                var start = DateTime.Now;
                var timer = start.ToString("yyyyMMddHHmmssfff");
                var today = DateTime.Today;

                List<a_receiving> allReceiving;
                List<TransactionModel> trxs;
                JsonBatchResponse response;

                #region Initialization
                allReceiving = new List<a_receiving>();
                var allReceivingSerial = new List<a_receiving_serial>();
                trxs = new List<TransactionModel>();
                var allSyslog = new List<a_system_log>();

                response = new JsonBatchResponse();
                #endregion

                conn.Open();

                // Dapper Plus mappings are registered globally, so they affect any later bulk call
                // on these entity types, not only this method.
                DapperPlusManager.Entity<a_receiving_serial>()
                    .Identity(x => x.ReceivingSerialId);
                // After an insert or upsert of item serials, the database-generated ItemSerialId
                // is copied onto each child receiving-serial row. This lets the children be saved
                // afterwards with a valid foreign key.
                DapperPlusManager.Entity<a_item_serial>()
                    .Identity(x => x.ItemSerialId)
                    .Ignore(x => x.a_receiving_serial)
                    .AfterAction((actionType, x) =>
                    {
                        if(actionType == DapperPlusActionKind.Insert || actionType == DapperPlusActionKind.Upsert)
                        {
                            x.a_receiving_serial.ToList().ForEach(s =>
                            {
                                s.ItemSerialId = x.ItemSerialId;
                            });
                        }
                    });


                // When no staging bin exists for the warehouse, the whole operation stops with a
                // failure response and writes nothing.
                var receivingBin = StandardHelper.GetStagingBinLocationWithConn(receivingList.Warehouse.WarehouseId, true);

                // In debug mode the whole incoming payload is logged as JSON. This connection is
                // closed around the log call and reopened before any query runs.
                if (company.EnableDebugMode)
                {
                    conn.Close();
                    eLogs.Log(company.CompanyId, TransactionType.ShortCut.ToString(), "Dorvanix Incoming Pairing " + JsonConvert.SerializeObject(receivingList));
                    conn.Open();
                }

                if (receivingBin != null)
                {
                    // Dapper expands each enumerable parameter into an IN list. Only serials whose
                    // receiving detail belongs to the given order and is still active qualify.
                    var availableSerial = conn.Query<a_item_serial>(@"select * from a_item_serial a inner join a_receiving_serial b on b.ItemSerialId = a.ItemSerialId 
                                                                        inner join a_receiving_detail c on c.ReceivingDetailId = b.ReceivingDetailId where a.EncodedEPC in @Serials 
                                                                        and a.IsActive and !a.IsReceived and !a.IsPicked and !a.IsIssued and !a.IsTransferTransit and !a.IsMissing 
                                                                        and !a.IsWriteOff and !a.IsSold and b.ReceivingDetailId in @Detail and c.ReceivingId = @Order and c.IsActive", 
                                                                        new {
                                                                            Serials = receivingList.ItemSerialList.Select(x => x.SerialNo),
                                                                            Detail = receivingList.ItemSerialList.Select(x => x.DetailId).Distinct(),
                                                                            Order = receivingList.OrderId
                                                                        }).ToList();
                    // Every scanned serial must yield exactly one row. For example, 5 scans with
                    // only 4 qualifying rows fail the request before any data is changed.
                    if(availableSerial.Count != receivingList.ItemSerialList.Count)
                    {
                        response.Success = false;
                        response.Message = "Scanned serials doesn't match selected detail / serials are in used";
                    } else
                    {
                        using (var dbTran = conn.BeginTransaction())
                        {
                            try
                            {
                                // Both statements are keyed by the validated ItemSerialIds rather
                                // than the raw EPCs. This way item serials and their receiving
                                // links are deactivated together in the same transaction.
                                var query1 = @"update a_item_serial set IsActive = b'0' where ItemSerialId in @Serials;
                                        update a_receiving_serial set IsActive = b'0', DeactivatedBy = @User, DeactivatedDate = now() where ItemSerialId in @Serials";
                                conn.Execute(query1, new { Serials = availableSerial.Select(x => x.ItemSerialId), User = userId });
                                dbTran.Commit();
                            }
                            catch (Exception ex)
                            {
                                response.Success = false;
                                response.Message = "Error occured. Please try again.";
                                // A rollback followed by an early return skips the quantity
                                // recompute, which leaves order data exactly as it was before the
                                // call.
                                dbTran.Rollback();
                                conn.Close();
                                eLogs.Log(company.CompanyId, TransactionType.ShortCut.ToString(), "Error: " + Helpers.LogHelper.GetExceptionMessage(ex));
                                conn.Open();
                                return response;
                            }
                        }

                        // The left join keeps active details that have no serial rows. Deactivated
                        // serial rows are still returned and are filtered later by IsActive.
                        var query2 = @"select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid where a.receivingid = @Order and b.IsActive";
                        // Dapper makes new header, detail and serial objects for each row,
                        // splitting the columns at ReceivingDetailId and ReceivingSerialId. As a
                        // result, each returned header holds exactly one detail, plus at most one
                        // serial.
                        var result = conn.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(query2
                        , (header, detail, serial) =>
                        {
                            header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                            
                            header.a_receiving_detail.Add(detail);

                            if (serial != null)
                            {
                                detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();

                                detail.a_receiving_serial.Add(serial);
                            }
                            return header;
                        }, new
                        {
                            Order = receivingList.OrderId
                        }, splitOn: "ReceivingDetailId, ReceivingSerialId").ToList();

                        // Per-row objects are merged into one order: rows are grouped by detail,
                        // and each detail's single serials are gathered into its list. Single()
                        // depends on each row carrying exactly one detail and one serial.
                        var order = result.GroupBy(x => x.ReceivingId).Select(g =>
                        {
                            var rec = g.First();
                            rec.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).GroupBy(a => a.ReceivingDetailId).Select(v =>
                            {
                                var detail = v.First();
                                if (detail.a_receiving_serial.Count > 0)
                                    detail.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();

                                return detail;
                            }).ToList();

                            return rec;
                        }).FirstOrDefault();

                        // GeneratedQty becomes the sum of Qty over active serials only. For
                        // example, a detail with three serials of Qty 1, two of them just
                        // unpaired, ends with GeneratedQty 1.
                        order.a_receiving_detail.ToList().ForEach(x =>
                        {
                            x.GeneratedQty = x.a_receiving_serial.Where(b => b.IsActive).Sum(s => s.Qty);
                        });

                        using (var dbTran = conn.BeginTransaction())
                        {
                            try
                            {
                                // The header and all its details are written back in bulk, which
                                // persists the recomputed GeneratedQty values. This runs inside a
                                // new transaction because the first one has already committed.
                                dbTran.BulkUpdate(order).AlsoBulkUpdate(x => x.a_receiving_detail);

                                dbTran.Commit();
                            }
                            catch (Exception ex)
                            {
                                response.Success = false;
                                response.Message = "Error occured. Please try again.";
                                dbTran.Rollback();
                                conn.Close();
                                eLogs.Log(company.CompanyId, TransactionType.ShortCut.ToString(), "Error: " + Helpers.LogHelper.GetExceptionMessage(ex));
                                conn.Open();
                                return response;
                            }
                        }

                        // One ShortCut transaction record is built per unpaired serial, with the
                        // staging bin, zone and warehouse as origin. Its TransactionId is the
                        // ReceivingSerialId of the matching serial row in the reloaded order.
                        var newTrxs = availableSerial.Select(x => new TransactionModel
                        {
                            ItemSerialId = x.ItemSerialId,
                            ItemMasterId = x.ItemMasterId,
                            Qty = x.Qty,
                            WarehouseId = receivingList.Warehouse.WarehouseId,
                            OriginBin = receivingBin.BinId,
                            OriginZone = receivingBin.ZoneId,
                            OriginWarehouse = receivingBin.a_zone.WarehouseId,
                            TransactionId = order.a_receiving_detail.SelectMany(d => d.a_receiving_serial).FirstOrDefault(i => i.ItemSerialId == x.ItemSerialId).ReceivingSerialId,
                            TransactionType = TransactionType.ShortCut
                        }).ToList();

                        trxs.AddRange(newTrxs);

                        // Success is reported only after both transactions have committed and the
                        // transaction records are built.
                        response.Success = true;
                        response.Message = "Scanned serials un-paired successfully";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Receiving bin not found";
                }
                return response;
            }
        }
    }
}
