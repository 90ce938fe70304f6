/*
 * Registers a batch of scanned EPC tags against a warehouse's open migration receiving document.
 * The EPCs are decoded, and the warehouse's open migration receiving is loaded with its details
 * and serial links, or a new one is built if none exists. Each decoded serial not already in the
 * staging bin adds an item serial, a receiving-serial link, and either a new detail line or an
 * increment on an existing one. A code-level item serial is also created per item code when
 * missing. Everything is saved through a DapperPlusContext whose identity hooks copy generated
 * keys from parents to children, and a JsonBatchResponse reports the outcome.
 */
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using MySqlX.XDevAPI.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    //! MIGRATION BATCH REGISTRATION
    public static partial class Receiving
    {

        /// <summary>
        /// Nothing is saved unless the decode step returns at least one serial; otherwise the
        /// response carries Success false.
        /// </summary>
        public static JsonBatchResponse RegisterSerialIxrovel_Dev(int compId, int userId, string userName, string ipAddress, JsonItemSerialList serialList)
        {
            JsonBatchResponse response = new JsonBatchResponse();

            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "RegisterSerial",
                CompId = compId
            };

            var company = StandardHelper.GetCompany(compId);

            // Dapper queries, StandardHelper lookups and the final bulk save all share this one
            // connection, which is disposed when the block ends.
            using (var connection = new Data.Model.CyrivelDataEntities().Database.Connection)
            {
                using (var context = new DapperPlusContext(connection))
                {
                    // Opening the connection runs through the same pipeline that later wraps the
                    // bulk save.
                    DapperExtensions.pipeline.Execute(() =>
                    {
                        connection.EnsureOpen();
                    });

                    string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    var date = DateTime.Today;

                    var logDescription = new List<string>();

                    var transactions = new List<TransactionModel>();
                    var summaries = new List<SummaryModel>();

                    var dapper_item_serial = new List<a_item_serial>();
                    a_receiving order = null;

                    // Identity makes Dapper Plus read back the generated ReceivingId. After an
                    // insert or merge, the hook stamps that ID onto every detail in the header's
                    // collection, so the details carry a valid foreign key when they are saved.
                    // These mappings must be registered before BulkSave runs.
                    context.Entity<a_receiving>().Identity(x => x.ReceivingId).AfterAction((DapperPlusActionKind ActionType, a_receiving x) => {
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_receiving_detail.ToList().ForEach(s => s.ReceivingId = x.ReceivingId); ;
                        }
                    });
                    context.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId);
                    // After a detail is inserted or merged, its new ReceivingDetailId is copied
                    // onto each receiving-serial link in its collection.
                    context.Entity<a_receiving_detail>().Identity(x => x.ReceivingDetailId).AfterAction((DapperPlusActionKind ActionType, a_receiving_detail x) => {
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_receiving_serial.ToList().ForEach(s => s.ReceivingDetailId = x.ReceivingDetailId); ;
                        }
                    });

                    // A receiving-serial link needs keys from two parents, so this hook supplies
                    // the ItemSerialId half once the item serial is inserted or merged.
                    context.Entity<a_item_serial>().Identity(x => x.ItemSerialId).AfterAction((DapperPlusActionKind ActionType, a_item_serial x) => {
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_receiving_serial.ToList().ForEach(s => s.ItemSerialId = x.ItemSerialId); ;
                        }
                    });

                    // The staging bin serves twice: it scopes the duplicate checks, and it becomes
                    // the BinId of every new serial. The sub-warehouse is always the one with code
                    // "M1APRV".
                    var receivingBin = StandardHelper.GetStagingBinLocation(serialList.Warehouse.WarehouseId, connection);
                    var receivingSub = StandardHelper.GetSubWarehouse("M1APRV", serialList.Warehouse.WarehouseId, connection);
                    var brand = StandardHelper.GetWarehouseBrand(serialList.Warehouse.WarehouseId, connection);

                    // The flag passed to the decoder is true when the warehouse brand's
                    // Description is "VSF" or "VCS", or its Code is "VCS".
                    var decodedSerials = DecodeHelper.DecodeEpc(serialList.ItemSerialList.Select(x => x.EpcNo).ToList(), brand.Description == "VSF" || brand.Description == "VCS" || brand.Code == "VCS", connection);
                    if (decodedSerials != null && decodedSerials.Count > 0)
                    {
                        // Invalids are the input entries that decodedSerials.Contains does not
                        // match, so the result depends on equality between the two element types.
                        // For example, 10 scanned with 8 matched gives 2 invalids, which are
                        // logged and counted in the message.
                        var invalids = serialList.ItemSerialList.Where(x => !decodedSerials.Contains(x)).ToList();

                        if (invalids.Count > 0)
                        {
                            logDescription.Add($"Invalid Serials: {JsonConvert.SerializeObject(invalids)}");
                        }

                        // The query yields one row per detail/serial pair. The inner join drops
                        // headers without details, and a detail with no serials yields a single
                        // row whose serial columns are null. The splitOn columns mark where each
                        // entity's columns begin.
                        var data = connection.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_item_serial, a_receiving>(@"
                            SELECT 
                                *
                            FROM
                                a_receiving a
                                    INNER JOIN
                                a_receiving_detail b ON a.ReceivingId = b.ReceivingId
                                    LEFT JOIN
                                a_receiving_serial c ON c.ReceivingDetailId = b.ReceivingDetailId
                                    LEFT JOIN 
                                a_item_serial d ON d.ItemSerialId = c.ItemSerialId
                            WHERE
                                DocType = 'Migration' AND !a.IsClosed
                                    AND WarehouseId = @Warehouse 
                    ", (header, detail, rcvserial, serial) =>
                    {
                        // Dapper materialises fresh objects for every row, so each returned header
                        // holds exactly one detail; the regrouping below relies on this when it
                        // calls Single().
                        header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                        header.a_receiving_detail.Add(detail);

                        detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();

                        // When the left join finds no serial, rcvserial is null and the detail
                        // keeps an empty list.
                        if (rcvserial != null)
                        {
                            rcvserial.a_receiving_detail = detail;
                            rcvserial.a_item_serial = serial;
                            detail.a_receiving_serial.Add(rcvserial);
                        }

                        return header;
                    }, new { Warehouse = serialList.Warehouse.WarehouseId }, splitOn: "ReceivingDetailId, ReceivingSerialId, ItemSerialId").ToList();

                        if (data != null && data.Count > 0)
                        {
                            // Rows are regrouped by ReceivingId, but FirstOrDefault keeps only the
                            // first group. If several open migration receivings exist for the
                            // warehouse, the serials go to the one whose rows come first.
                            order = data.GroupBy(x => x.ReceivingId).Select(g =>
                            {
                                var ordermodel = g.First();
                                ordermodel.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single())
                                                                        .ToList()
                                                                        .GroupBy(a => a.ReceivingDetailId)
                                                                        .Select(v =>
                                                                        {
                                                                            var detail = v.First();

                                                                            // For example, detail 7 with serials A and B arrives
                                                                            // as two rows. The first row's detail object is kept
                                                                            // and its list is replaced with [A, B]. A detail
                                                                            // whose first row has no serial came from a single
                                                                            // null row, so it stays empty.
                                                                            if (detail.a_receiving_serial.Count > 0)
                                                                            {
                                                                                detail.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single())
                                                                                                                        .ToList();
                                                                            }

                                                                            return detail;
                                                                        }).ToList();
                                return ordermodel;
                            }).FirstOrDefault();
                        }
                        else
                        {
                            // The reference number uses the count of all receivings of every
                            // DocType. With 41 rows, for example, the reference is "Migration 41".
                            var docNumber = connection.ExecuteScalar<int>("select count(receivingid) from a_receiving");
                            order = new a_receiving
                            {
                                ReceivingRefNo = $"Migration {docNumber}",
                                WarehouseId = serialList.Warehouse.WarehouseId,
                                DocType = "Migration",
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                IsActive = true,
                                CompanyId = compId,
                                UpdatedDate = DateTime.Now,
                                UpdatedBy = userId
                            };
                        }

                        // Only base UOMs are loaded. An item with no base UOM gets a null
                        // ItemUomId on both its detail and its serials.
                        var itemUoms = connection.Query<a_item_uom>("select * from a_item_uom where ItemMasterId in @Ids and IsBase", new { Ids = decodedSerials.Select(x => x.ItemMasterId).Distinct().ToList() }).ToList();

                        foreach (var serial in decodedSerials)
                        {
                            // Duplicate detection matches on EPC within the staging bin. A serial
                            // that is found is only logged, and nothing is added for it.
                            var exists = StandardHelper.GetSerial(serial.EpcNo, receivingBin.BinId, connection);
                            if (exists == null)
                            {
                                // Details are keyed by ItemMasterId, so the order holds one line
                                // per item.
                                var detail = order.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == serial.ItemMasterId);

                                if (detail == null)
                                {
                                    // A new line is numbered after the current lines; with 2
                                    // details it gets LineNo 3. For a newly built order,
                                    // ReceivingId is still unset here, and the header hook fills
                                    // it after insert.
                                    detail = new a_receiving_detail
                                    {
                                        ItemMasterId = serial.ItemMasterId.Value,
                                        ItemUomId = itemUoms.FirstOrDefault(u => u.ItemMasterId == serial.ItemMasterId)?.ItemUomId,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        IsActive = true,
                                        LineNo = order.a_receiving_detail.Count + 1,
                                        ReceivedQty = 1,
                                        GeneratedQty = 1,
                                        UpdatedDate = DateTime.Now,
                                        UpdatedBy = userId,
                                        ReceivingId = order.ReceivingId
                                    };

                                    order.a_receiving_detail.Add(detail);
                                }
                                else
                                {
                                    // Both quantities rise by one per serial, whatever serial.Qty
                                    // holds.
                                    detail.GeneratedQty += 1;
                                    detail.ReceivedQty += 1;
                                }

                                // The per-EPC serial is created received, placed in the staging
                                // bin and marked reserved.
                                var newSerial = new a_item_serial
                                {
                                    Serial = serial.EpcNo,
                                    EncodedEPC = serial.EpcNo,
                                    Qty = serial.Qty,
                                    IsReceived = true,
                                    ReceivedBy = userId,
                                    ReceivedDate = DateTime.Now,
                                    BinId = receivingBin.BinId,
                                    ItemMasterId = serial.ItemMasterId,
                                    ItemUomId = itemUoms.FirstOrDefault(u => u.ItemMasterId == serial.ItemMasterId)?.ItemUomId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 0,
                                    IsActive = true,
                                    UpdatedDate = DateTime.Now,
                                    ReservedFlag = true,
                                    SubWarehouseId = receivingSub.SubWarehouseId
                                };

                                // The link gets no key values here. The ReceivingDetailId and
                                // ItemSerialId come from the AfterAction hooks once its parents
                                // are inserted.
                                var newRSerial = new a_receiving_serial
                                {
                                    Qty = serial.Qty,
                                    IsActive = true,
                                    IsPrinted = true,
                                    IsReceived = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    ReceivedDate = newSerial.ReceivedDate,
                                    ReceivedBy = userId,
                                    a_item_serial = newSerial,
                                    a_receiving_detail = detail,
                                    LastSyncedDate = DateTime.Now
                                };

                                // The link is added to both parent collections so that each
                                // parent's hook can reach it and fill its key.
                                newSerial.a_receiving_serial.Add(newRSerial);
                                detail.a_receiving_serial.Add(newRSerial);
                            }
                            else
                            {
                                logDescription.Add($"Serial: [{serial.SerialNo}] already registered!");
                            }
                        }

                        // One entry per ItemMasterCode, taking the ItemMasterId of the first
                        // decoded serial with that code. Codes whose EPC serials were all already
                        // registered are still included.
                        var groupResources = decodedSerials.GroupBy(x => x.ItemMasterCode)
                                                           .Select(x => new { Code = x.FirstOrDefault().ItemMasterCode, ItemMasterId = x.FirstOrDefault().ItemMasterId })
                                                           .ToList();

                        if (groupResources != null && groupResources.Count > 0)
                        {
                            foreach (var resource in groupResources)
                            {
                                // This looks for a serial whose number equals the item code itself
                                // within the staging bin.
                                var exists = StandardHelper.GetSerial(resource.Code, receivingBin.BinId, connection);
                                if (exists == null)
                                {
                                    // This code-level serial has Qty 100, no ReservedFlag and no
                                    // receiving link, so it is saved on its own rather than
                                    // through the order.
                                    a_item_serial newSerial = new a_item_serial
                                    {
                                        Serial = resource.Code,
                                        EncodedEPC = resource.Code,
                                        Qty = 100,
                                        IsReceived = true,
                                        ReceivedBy = userId,
                                        ReceivedDate = DateTime.Now,
                                        BinId = receivingBin.BinId,
                                        ItemMasterId = resource.ItemMasterId,
                                        ItemUomId = itemUoms.FirstOrDefault(u => u.ItemMasterId == resource.ItemMasterId)?.ItemUomId,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        PrintedCount = 0,
                                        IsActive = true,
                                        UpdatedDate = DateTime.Now,
                                        SubWarehouseId = receivingSub.SubWarehouseId
                                    };

                                    dapper_item_serial.Add(newSerial);
                                }
                            }
                        }

                        // The header is saved first so the identity hooks can propagate its key.
                        // The standalone code-level serials are saved afterwards, only if any were
                        // created.
                        DapperExtensions.pipeline.Execute(() =>
                        {
                            context.Connection.EnsureOpen();
                            context.BulkSave(order);
                            if (dapper_item_serial.Count > 0) context.BulkSave(dapper_item_serial);
                        });

                        response.Success = true;
                        // With 3 invalids, for example, the message ends in "Total invalid: 3" on
                        // a new line. Serials skipped as already registered are not counted.
                        if (invalids.Count > 0)
                        {
                            response.Message = $"Serials succesfully registered\nTotal invalid: {invalids.Count()}";
                        }
                        else
                        {
                            response.Message = $"Serials succesfully registered";
                        }

                    }
                    else
                    {
                        // This branch covers a decode result that is null or empty.
                        response.Success = false;
                        response.Message = $"Failed to decode scanned items";
                    }
                }

                // The response is returned inside the using, so the connection is disposed after
                // the return value is set.
                return response;
            }
        }
    }
}
