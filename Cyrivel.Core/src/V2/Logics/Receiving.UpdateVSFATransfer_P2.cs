/*
 * Receives a batch of scanned serials into a warehouse's staging bin. It loads the company's
 * received serial rows, adds non-RFID scan quantities to rows with the same serial, and moves
 * matched RFID rows into the staging bin. It then loads the delivery orders those rows point to,
 * adds the scanned quantities to their details and flags fully covered orders as received. Wrong
 * scans become invalid-scan rows and an email; otherwise the serial rows are bulk-updated.
 * Confirmation emails, optional Pelvilix integration and completion notifications follow. All
 * database work shares one connection, and every statement runs through pipeline.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Cyrivel.Data.Model;
using Dapper;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using JsonDataClass;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.V2.DeadlockResilience;
using static Cyrivel.Core.V2.DeadlockResilience.DapperExtensions;
using RestSharp;
using Newtonsoft.Json;
using Cyrivel.Core.Models.Pelvilix;
using InvalidItem = Cyrivel.Core.Models.Pelvilix.InvalidItem;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns a JsonBatchResponse whose Success and Message give one of three outcomes:
        /// "Serials not found", "Order/ orders not found", or success. Preconditions:
        /// receivingList.Warehouse must be non-null and ItemSerialList must hold at least one
        /// entry, because element [0] is indexed. Nothing here catches exceptions, so a failing
        /// query or email call propagates to the caller.
        /// </summary>
        public static JsonBatchResponse UpdateVSFATransfer_P2(int compId, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            var response = new JsonBatchResponse();
            var Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateVSFATransfer",
                CompId = compId
            };

            // The company record is read only for its EnableIntegration flag near the end, which
            // decides whether Pelvilix is called.
            var company = StandardHelper.GetCompany(compId);

            // The connection comes from a new CyrivelDataEntities context and is disposed by this
            // using block. Every query and transaction below runs on this one connection.
            using (var connection = new Data.Model.CyrivelDataEntities().Database.Connection)
            {
                pipeline.Execute(() =>
                {
                    // Opens only when closed, so running this delegate again through pipeline does
                    // not try to reopen an open connection.
                    if (connection.State == System.Data.ConnectionState.Closed)
                        connection.Open();
                });

                // A 17-digit timestamp from year to milliseconds. It is stamped on every
                // invalid-scan row of this call as TranId, so those rows share one transaction id.
                string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                DateTime transactionDate = DateTime.Today;
                List<string> logDescription = new List<string>();

                List<SummaryModel> summaries = new List<SummaryModel>();
                List<a_receiving> dapper_recv = new List<a_receiving>();
                List<a_item_serial> dapper_serial = new List<a_item_serial>();
                List<a_receiving_serial> dapper_rserial = new List<a_receiving_serial>();
                List<TransactionModel> transactions = new List<TransactionModel>();
                List<a_system_log> mssLog = new List<a_system_log>();
                List<a_invalid_scan> dapper_invalid_scan = new List<a_invalid_scan>();
                // Stays null until the query below fills it. The null check further down picks the
                // "Serials not found" outcome.
                List<a_item_serial> result = null;

                // The staging bin of the target warehouse. Its BinId is given to every new or
                // moved serial and is the bin compared against in the RFID branch, so it must not
                // be null.
                var receivingBin = StandardHelper.GetStagingBinLocation(receivingList.Warehouse.WarehouseId, true, false, false);
                // The sub-warehouse is looked up by the code "M1APRV" for this warehouse. It may
                // be null, which is why SubWarehouseId is copied with ?. below.
                a_sub_warehouse subWarehouse = StandardHelper.GetSubWarehouse("M1APRV", receivingList.Warehouse.WarehouseId, connection);

                using (var trans = connection.BeginTransaction())
                {
                    pipeline.Execute(() =>
                    {
                        var x = connection.Query<a_item_serial>(string.Format(@"SELECT S.*, UOM.Abbrev ItemUomAbbrev, UOM.Name ItemUomName, UOM.Description ItemUom, UOM.ConversionValue ItemUomQty, B.*
                                                                                                FROM {0} S 
                                                                                                INNER JOIN a_bin B ON B.BinId = S.BinId
                                                                                                INNER JOIN a_item_master I ON S.ItemMasterId = I.ItemMasterId
                                                                                                INNER JOIN a_item_master_uom UOM ON S.ItemUomId = UOM.ItemMasterUomId
                                                                                                WHERE S.IsReceived = 1 and B.CompanyId = @CompId AND S.Qty > @Qty AND {1}
                                                                                                ", GeneralQuery.SerialTableName(compId), GeneralQuery.SerialStatus("S"), receivingList.ItemSerialList[0].ItemMasterId),
                            new
                            {
                                CompId = compId,
                                Qty = decimal.Zero
                            }).ToList();
                    });
                    trans.Commit();
                }

                pipeline.Execute(() =>
                {
                    // Loads every received serial of the company with Qty above zero. The table
                    // comes from GeneralQuery.SerialTableName(compId) and an extra filter on alias
                    // S from GeneralQuery.SerialStatus. UOM columns are aliased onto the ItemUom*
                    // properties. This list is the working set that all later merging, moving and
                    // updating acts on.
                    result = connection.Query<a_item_serial>(string.Format(@"SELECT S.*, UOM.Abbrev ItemUomAbbrev, UOM.Name ItemUomName, UOM.Description ItemUom, UOM.ConversionValue ItemUomQty, B.*
                                                                                                FROM {0} S 
                                                                                                INNER JOIN a_bin B ON B.BinId = S.BinId
                                                                                                INNER JOIN a_item_master I ON S.ItemMasterId = I.ItemMasterId
                                                                                                INNER JOIN a_item_master_uom UOM ON S.ItemUomId = UOM.ItemMasterUomId
                                                                                                WHERE S.IsReceived = 1 and B.CompanyId = @CompId AND S.Qty > @Qty AND {1}
                                                                                                ", GeneralQuery.SerialTableName(compId), GeneralQuery.SerialStatus("S")),
                        new
                        {
                            CompId = compId,
                            Qty = decimal.Zero
                        }).ToList();
                });

                if (result != null)
                {
                    // Non-RFID scans are matched by SerialNo against Serial. A match has the
                    // scan's quantity added; for example, a row with Qty 5 and a scan with Qty 3
                    // end at 8. A scan with no match becomes a new in-memory row in the staging
                    // bin.
                    List<JsonItemSerial> nonRfidSerials = receivingList.ItemSerialList.Where(x => x.IsRfid == false).ToList();
                    if (nonRfidSerials != null && nonRfidSerials.Count != 0)
                    {
                        foreach (var nonRfidSerial in nonRfidSerials)
                        {
                            var duplicate = result.FirstOrDefault(x => x.Serial == nonRfidSerial.SerialNo);

                            if (duplicate != null)
                            {
                                duplicate.Qty = duplicate.Qty + nonRfidSerial.Qty;
                            }
                            else
                            {
                                // A new row uses the scanned SerialNo as both Serial and
                                // EncodedEPC. It is stamped as received and created by userId,
                                // with PrintedCount 0.
                                var serial = new a_item_serial
                                {
                                    Serial = nonRfidSerial.SerialNo,
                                    EncodedEPC = nonRfidSerial.SerialNo,
                                    Qty = nonRfidSerial.Qty,
                                    IsReceived = true,
                                    ReceivedBy = userId,
                                    ReceivedDate = DateTime.Now,
                                    BinId = receivingBin.BinId,
                                    ItemMasterId = nonRfidSerial.ItemMasterId,
                                    ItemUomId = nonRfidSerial.ItemUomId,
                                    SubWarehouseId = subWarehouse?.SubWarehouseId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 0,
                                    IsActive = true,
                                    a_bin = receivingBin,
                                    UpdatedDate = DateTime.Now
                                };

                                result.Add(serial);
                            }
                        }
                    }

                    // Each RFID scan is matched against the working set by encoded EPC or by
                    // UPC11, taking the first row the predicate accepts.
                    List<JsonItemSerial> rfidSerials = receivingList.ItemSerialList.Where(x => x.IsRfid == true).ToList();
                    if (rfidSerials != null && rfidSerials.Count != 0)
                    {
                        foreach (var rfidSerial in rfidSerials)
                        {
                            var serial = result.FirstOrDefault(x => x.Serial == "" || x.EncodedEPC == rfidSerial.EpcNo || x.UPC11 == rfidSerial.Upc11);
                            // A match is only moved when it sits outside the staging bin. It is
                            // then flagged as received, not picked, not issued and not in transit,
                            // reserved, and placed in the staging bin. A scan with no match, or
                            // whose match is already in staging, goes to the else branch.
                            if (serial != null && serial.BinId != receivingBin.BinId)
                            {
                                serial.IsReceived = true;
                                serial.IsPicked = false;
                                serial.IsIssued = false;
                                serial.IsTransferTransit = false;
                                serial.BinId = receivingBin.BinId;
                                serial.ReservedFlag = true;

                                // Looks for a row of the same item already in the staging bin. If
                                // one is found, the moved row's Qty is added to it, and Remove
                                // followed by Add moves it to the end of the list. If none is
                                // found, a new per-item row is created.
                                var duplicate = result.FirstOrDefault(x => x.ItemMasterId == serial.ItemMasterId && x.BinId == receivingBin.BinId);
                                if (duplicate != null)
                                {
                                    duplicate.Qty = duplicate.Qty + serial.Qty;
                                    result.Remove(duplicate);
                                    result.Add(duplicate);
                                }
                                else
                                {
                                    // The new per-item row takes the item master's Code as its
                                    // Serial and EncodedEPC, so serial.a_item_master must be
                                    // loaded here.
                                    var itmSerial = new a_item_serial()
                                    {
                                        Serial = serial.a_item_master.Code,
                                        EncodedEPC = serial.a_item_master.Code,
                                        Qty = serial.Qty,
                                        IsReceived = true,
                                        ReceivedBy = userId,
                                        ReceivedDate = DateTime.Now,
                                        BinId = receivingBin.BinId,
                                        ItemMasterId = serial.ItemMasterId,
                                        ItemUomId = serial.ItemUomId,
                                        SubWarehouseId = subWarehouse?.SubWarehouseId,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        PrintedCount = 0,
                                        IsActive = true,
                                        a_bin = receivingBin,
                                        UpdatedDate = DateTime.Now
                                    };

                                    duplicate = itmSerial;
                                    result.Add(duplicate);
                                }
                            }
                            else
                            {
                                // The scan is flagged IsDuplicate, which keeps it out of the
                                // Pelvilix payload built below. When a row did match, the regrade
                                // user and time are stamped on it.
                                rfidSerial.IsDuplicate = true;

                                if (serial != null)
                                {
                                    serial.RegradedBy = userId;
                                    serial.RegradedDate = DateTime.Now;
                                }
                            }
                        }
                    }

                    // Every row in the working set, changed or not, gets the current time. This is
                    // the UpdatedDate value the bulk update writes later.
                    result.ForEach(x => x.UpdatedDate = DateTime.Now);

                    List<a_delivery_order> dlvry_header = null;

                    pipeline.Execute(() =>
                    {
                        // The delivery orders are the distinct non-null RefHeadId values of the
                        // working set. Dapper multi-mapping splits each joined row at
                        // DeliveryOrderDetailId and DeliveryOrderSerialId. The map builds a
                        // separate header per row holding exactly one detail with exactly one
                        // serial, so the same order appears once per joined row until it is
                        // regrouped below.
                        dlvry_header = connection.Query<a_delivery_order, a_delivery_order_detail, a_delivery_order_serial, a_delivery_order>(@"SELECT H.*, D.*, S.*, O.* FROM a_delivery_order H
                                                                                                            INNER JOIN a_delivery_order_detail D ON D.DeliveryOrderId = H.DeliveryOrderId
                                                                                                            INNER JOIN a_delivery_order_serial S ON S.DeliveryOrderDetailId = D.DeliveryOrderDetailId
                                                                                                            INNER JOIN a_order O ON O.OrderId = D.OrderId
                                                                                                            WHERE H.DeliveryOrderId IN @DOs",
                        map: (dlvry, item, serial) =>
                        {
                            dlvry.a_delivery_order_detail = new List<a_delivery_order_detail>();
                            dlvry.a_delivery_order_detail.Add(item);

                            dlvry.a_delivery_order_detail.First().a_delivery_order_serial = new List<a_delivery_order_serial>();
                            dlvry.a_delivery_order_detail.First().a_delivery_order_serial.Add(serial);

                            return dlvry;
                        }, new { DOs = result.Where(x => x.RefHeadId != null).Select(x => x.RefHeadId).Distinct().ToList() }, splitOn: "DeliveryOrderDetailId, DeliveryOrderSerialId").ToList();

                    });

                    if (dlvry_header != null)
                    {
                        // Joined rows are merged back into one header per DeliveryOrderId, keeping
                        // the first object. Its details are regrouped by DeliveryOrderDetailId,
                        // each collecting its serials. For example, order 7 with detail 20 and
                        // serials 100 and 101 arrives as two rows and leaves as one header with
                        // one detail holding two serials. Order details are deduplicated by
                        // OrderDetailId.
                        List<a_delivery_order> orders = (from x in dlvry_header
                                                         group x by x.DeliveryOrderId into g
                                                         select g).Select(g =>
                                                         {
                                                             var header = g.First();
                                                             header.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).ToList()
                                                                 .GroupBy(a => a.DeliveryOrderDetailId)
                                                                 .Select(v =>
                                                                 {
                                                                     var a = v.First();
                                                                     a.a_delivery_order_serial = v.Select(b => b.a_delivery_order_serial.Single()).ToList();
                                                                     return a;
                                                                 }).ToList();

                                                             header.a_order.a_order_detail = g.Select(o => o.a_order.a_order_detail.Single()).ToList()
                                                                 .GroupBy(n => n.OrderDetailId)
                                                                 .Select(s => s.First()).ToList();
                                                             return header;
                                                         }).ToList();

                        foreach (var order in orders)
                        {
                            foreach (var detail in order.a_delivery_order_detail.ToList())
                            {
                                // Adds the quantities of all scans tagged with this detail's id,
                                // RFID or not and duplicate or not. For example, Qty 10 with
                                // ReceivedQty 4, plus scans of 3 and 3, gives ReceivedQty 10.
                                detail.ReceivedQty += receivingList.ItemSerialList.Where(x => x.DetailId == detail.DeliveryOrderDetailId).Sum(d => d.Qty);
                            }

                            // An order counts as complete only when every detail has Qty -
                            // ReceivedQty at or below zero, so over-receipt also completes it. The
                            // flags are set on the in-memory objects, and a log line is collected.
                            if (order.a_delivery_order_detail.All(s => ((s.Qty - s.ReceivedQty) <= 0)))
                            {
                                order.IsReceived = true;
                                order.ReceivedBy = userId;
                                order.ReceivedDate = DateTime.Now;

                                logDescription.Add("Receiving order [" + order.DeliveryRefNo + "] received by " + userName + "!");
                            }
                        }
                        #region wrong serials
                        if (receivingList.WrongSerialList != null && receivingList.WrongSerialList.Count != 0)
                        {
                            // Item masters are loaded for the distinct wrong-scan codes. A code
                            // that is not found leaves ItemMasterId null on its invalid-scan rows.
                            var itemmaster = connection.Query<a_item_master>("select * from a_item_master where Code in @Codes", new { Codes = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => d.FirstOrDefault().ItemMasterCode) }).ToList();

                            foreach (var wrongserial in receivingList.WrongSerialList.ToList())
                            {
                                if (wrongserial.IsRfid == false)
                                {
                                    // A non-RFID wrong scan produces one invalid-scan row per
                                    // unit, because the loop runs while i < Qty; a Qty of 3 gives
                                    // three identical rows. An RFID wrong scan produces one row
                                    // per entry.
                                    for (int i = 0; i < wrongserial.Qty; i++)
                                    {
                                        dapper_invalid_scan.Add(new a_invalid_scan()
                                        {
                                            TranId = TransactionId,
                                            TranType = "VSFA Receiving",
                                            WarehouseId = receivingList.Warehouse.WarehouseId,
                                            ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode) == null ? null : itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode).ItemMasterId,
                                            ItemMasterCode = wrongserial.ItemMasterCode,
                                            Serial = wrongserial.EpcNo,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            ReceivingId = wrongserial.OrderId,
                                            IsNotified = false
                                        });
                                    }
                                }
                                else
                                {
                                    dapper_invalid_scan.Add(new a_invalid_scan()
                                    {
                                        TranId = TransactionId,
                                        TranType = "VSFA Receiving",
                                        WarehouseId = receivingList.Warehouse.WarehouseId,
                                        ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode) == null ? null : itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode).ItemMasterId,
                                        ItemMasterCode = wrongserial.ItemMasterCode,
                                        Serial = wrongserial.EpcNo,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        ReceivingId = wrongserial.OrderId,
                                        IsNotified = false
                                    });
                                }
                            }

                            List<InvalidScanModel> lstInvScans = new List<InvalidScanModel>();
                            // A single email model uses the OrderId of the first wrong scan. It
                            // lists one line per item code, with the quantities summed and cast to
                            // int, and uses "Invalid SKU" as the description when the code has no
                            // item master. The email is sent synchronously, before any database
                            // write below.
                            lstInvScans.Add(new InvalidScanModel()
                            {
                                OrderId = receivingList.WrongSerialList.FirstOrDefault().OrderId,
                                Listing = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => new InvalidItem()
                                {
                                    SKU = d.FirstOrDefault().ItemMasterCode,
                                    Description = itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode) != null ? itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode).Description : "Invalid SKU",
                                    Qty = (int)(d.Sum(f => f.Qty)),
                                    ScannedDate = DateTime.Now
                                }).ToList(),
                            });
                            EmailHelper.SendInvalidScanEmail(compId, false, lstInvScans);
                        }

                        // The two branches exclude each other. With no invalid scans, the serial
                        // rows are updated. With any invalid scan, only the invalid-scan rows are
                        // inserted and the serial rows are left as they are.
                        if (dapper_invalid_scan.Count == 0)
                        {
                            using (var transSerial = connection.BeginTransaction())
                            {
                                pipeline.Execute(() =>
                                {
                                    // Dapper runs the statement once for each element of result,
                                    // binding that element's ItemSerialId, UpdatedDate and
                                    // ReceivedDate.
                                    Dapper.SqlMapper.Execute(connection, "Update a_item_serial set IsReceived = 1, UpdatedDate = @UpdatedDate, ReceivedDate = @ReceivedDate where ItemSerialId = @ItemSerialId", result);
                                });
                                transSerial.Commit();
                            }
                        }
                        else
                        {
                            using (var transSerial = connection.BeginTransaction())
                            {
                                pipeline.Execute(() =>
                                {
                                    string query_invalidScan = @"insert into a_invalid_scan (TranId, TranType, WarehouseId, ItemMasterId, ItemMasterCode, Serial, CreatedBy, CreatedDate, ReceivingId ) values (@TranId, @TranType, @WarehouseId, @ItemMasterId, @ItemMasterCode, @Serial, @CreatedBy, @CreatedDate, @ReceivingId );";

                                    // Inserts one row per element of dapper_invalid_scan, in the
                                    // order they were built above.
                                    Dapper.SqlMapper.Execute(connection, query_invalidScan, dapper_invalid_scan);
                                });
                                transSerial.Commit();
                            }
                        }
                        #endregion

                        // Success is reported on both branches above, including the one that
                        // stores only invalid scans.
                        response.Success = true;
                        response.Message = "Serials have done receiving";

                        // Only scans that were not flagged as duplicates in the RFID branch are
                        // sent to the integration.
                        List<JsonItemSerial> nonDuplicateSerials = receivingList.ItemSerialList.Where(x => x.IsDuplicate == false).ToList();
                        // Task.Run fires the email on the thread pool and is never awaited. The
                        // response returns without waiting, and an exception there does not reach
                        // the caller.
                        _ = Task.Run(async () =>
                          {

                              #region Email
                              EmailHelper.SendDOReceivingEmail(compId, orders, false);
                              #endregion
                          });

                        #region Pelvilix
                        // The integration call runs only for companies with EnableIntegration set.
                        // It is also fire-and-forget, so its outcome does not change the response.
                        if (company.EnableIntegration)
                        {
                            _ = Task.Run(async () =>
                            {
                                await IntegrationHelper.SendPelvilixSerialReceivingStatusAsync(compId, userId, userName, nonDuplicateSerials);
                            });
                        }

                        // For each order completed in this call, an active notification named
                        // "Transfer In (Completed)" is looked up for the company on the shared
                        // connection. The mapped email is sent only when that notification is
                        // configured, and it runs synchronously.
                        foreach (var recvorder in orders)
                        {
                            if (recvorder.IsReceived == true)
                            {
                                var cnNotifyOption = "Transfer In (Completed)";
                                var exNotify = Dapper.SqlMapper.QueryFirstOrDefault(connection, "select NotificationId from a_notification where Name = @Type and CompanyId = @compId and IsActive",
                                            new
                                            {
                                                Type = cnNotifyOption,
                                                compId = compId
                                            });

                                if (exNotify != null)
                                {
                                    EmailHelper.SendDODNMappedEmail(compId, recvorder.DeliveryOrderId, false, cnNotifyOption);
                                }
                            }
                        }

                        #endregion
                    }
                    else
                    {
                        // Failure outcome when the delivery-order lookup yields null.
                        response.Success = false;
                        response.Message = "Order/ orders not found";
                    }
                }
                else
                {
                    // Failure outcome when the serial working set is null.
                    response.Success = false;
                    response.Message = "Serials not found";
                }
            }

            // The connection is disposed before this return, while the email and integration tasks
            // may still be running.
            return response;
        }

    }
}
