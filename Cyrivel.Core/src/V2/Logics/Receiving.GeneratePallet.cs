/*
 * Groups a request's loose item serials under a newly created pallet serial inside one transaction
 * and queues a pallet label print. Control runs from a receiving staging bin lookup and the
 * loading of non-pallet serials to a check for an active pallet printer. It then numbers the
 * pallet from the count of existing pallets, bulk-inserts the pallet with its print queue row, and
 * re-parents the children. Finally it either hands a receiving document to the ERP caller or
 * writes an a_system_log row, and commits only on that path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Cyrivel.Core.V1.Logics.Integration.APS;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using Z.Dapper.Plus;
using JsonDataClass.HHT;
using Cyrivel.Core.Helpers;
using JsonDataClass.APS;
using System.Transactions;
using System.Data.SqlClient;
using Cyrivel.Sync;
using System.Linq;
using System.Net.Http;
using IntegrationHelper = Cyrivel.Core.V2.Helpers.IntegrationHelper;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns a JsonResponse whose Success, Serial and Message describe the outcome, and
        /// reports failures through the response rather than by throwing.
        /// </summary>
        public static async Task<JsonResponse> GeneratePallet(JsonPalletizePosting requestBody, int userId, int compId)
        {
            var resp = new JsonResponse();
                
            // Every write below enlists in this scope and is committed only when Complete is
            // reached near the end. Any earlier return or exception disposes the scope without
            // committing.
            using (TransactionScope scope = new TransactionScope()) {

                using (IDbConnection conn = new Data.Model.CyrivelDataEntities().Database.Connection)
           
                    using (DapperPlusContext context = new DapperPlusContext(conn))
                    {   

                        string receivingStagingBinQuery = $@"
                                            SELECT 
	                                            bin.BinId,
                                                bin.Description AS BinCode,
	                                            zone.ZoneId,
	                                            warehouse.WarehouseId,
                                                warehouse.Code AS WarehouseCode
                                            FROM a_bin bin
                                            INNER JOIN a_zone zone
	                                            ON bin.ZoneId = zone.ZoneId
                                            INNER JOIN a_warehouse warehouse
	                                            ON zone.WarehouseId = warehouse.WarehouseId
                                            WHERE bin.IsReceivingStaging AND bin.IsActive
                ";

                        // Only the first active receiving staging bin is used. Null here sends
                        // control to the branch that logs a missing staging bin, and the pallet is
                        // still created.
                        BinDetailSimple receivingStagingBin = await conn.QueryFirstOrDefaultAsync<BinDetailSimple>(receivingStagingBinQuery).ConfigureAwait(false);

                        // Dapper expands the SerialList into the IN list. Rows already flagged as
                        // pallets are excluded so a pallet is never nested under another.
                        var serialQuery = conn.QueryAsync<a_item_serial>(@"
                                                        SELECT 
                                                            *
                                                        FROM
                                                            a_item_serial
                                                        WHERE
                                                            ItemSerialId IN @Serials AND !IsPallet", new { Serials = requestBody.SerialList });

                        // No match leaves resp as constructed and the scope uncompleted.
                        var serials = (await serialQuery).ToList();

                        if (serials != null && serials.Count > 0)
                        {
                            // After each bulk action on a serial, this sets HasChild to true on
                            // rows whose ParentSerial is that row's Serial, and sets it to false
                            // on the row itself. After an insert or merge it also copies the
                            // generated ItemSerialId onto the serial's printing queue rows.
                            context.Entity<a_item_serial>()
                                .Identity(x => x.ItemSerialId)
                                .AfterAction((kind, data) => { conn.Execute(@"UPDATE a_item_serial SET HasChild = TRUE WHERE ParentSerial = @Serial AND ItemSerialId <> @Id;UPDATE a_item_serial SET 
                                HasChild = FALSE WHERE Serial = @Serial AND ItemSerialId = @Id", new { Serial = data.Serial, Id = data.ItemSerialId });
                                    // For the pallet insert, this copies the generated identity
                                    // onto the pallet's queue row, so the row written through
                                    // AlsoBulkInsert references the new pallet.
                                    if (kind == DapperPlusActionKind.Insert || kind == DapperPlusActionKind.Merge)
                                    {
                                        data.a_printing_queue.ToList().ForEach(queue => queue.ItemSerialId = data.ItemSerialId);
                                    }
                                });

                            string printerPalletQuery = @"SELECT PrinterId FROM a_printer WHERE Type = 'Pallet' AND IsActive";

                            // QueryFirstOrDefault<int> yields 0 when no row matches, which is why
                            // the check below tests for a value of zero or less.
                            int printerId = await conn.QueryFirstOrDefaultAsync<int>(printerPalletQuery).ConfigureAwait(false);

                            // Returning here happens before any insert or update has run.
                            if (printerId <= 0)
                            {
                                resp.Success = false;
                                resp.Message = "Printer for pallet serial is inactive or does not exist in the system";
                                return resp;
                            }

                            // The next pallet number is this count plus one, so numbering depends
                            // on how many pallet rows already exist.
                            int lastpallet = await conn.ExecuteScalarAsync<int>(@"
                                                        SELECT 
                                                            COUNT(ItemSerialId)
                                                        FROM
                                                            a_item_serial
                                                        WHERE
                                                            IsPallet
                        ");

                            string defaultPalletTypeQuery = @"SELECT PalletTypeId FROM a_pallet_type WHERE IsActive LIMIT 1";

                            // Takes the first active pallet type, or 0 when none is active.
                            int palletTypeId = await conn.QueryFirstOrDefaultAsync<int>(defaultPalletTypeQuery).ConfigureAwait(false);

                            // With printerId 3 and 41 existing pallets, Serial becomes
                            // "PL0300000042" and EncodedEPC becomes "FFFF03000000000000000042".
                            // The BinId is copied from the first child serial.
                            var palletserial = new a_item_serial()
                            {
                                Serial = "PL" + printerId.ToString().PadLeft(2, '0') + (lastpallet + 1).ToString().PadLeft(8, '0') ,
                                EncodedEPC = "FFFF" + printerId.ToString().PadLeft(2, '0') + (lastpallet + 1).ToString().PadLeft(18, '0'),
                                Qty = 1,
                                BinId = serials.FirstOrDefault().BinId,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                PrintedCount = 1,
                                IsActive = true,
                                UpdatedDate = DateTime.Now,
                                IsPallet = true,
                                PalletTypeId = palletTypeId,
                                HasChild = true
                            };



                            // One queue row per pallet, created unprinted and tied to the pallet
                            // printer found above.
                            var printerQueue = new a_printing_queue()
                            {
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                PrinterId = printerId,
                                IsPrinted = false
                            };

                            // Attaching the row to the pallet's collection lets AlsoBulkInsert
                            // write it after the pallet.
                            palletserial.a_printing_queue.Add(printerQueue);

                            // The pallet's Serial string is set before insert, so children can
                            // point at it in memory first.
                            serials.ForEach(x => x.ParentSerial = palletserial.Serial);
                            // The anonymous selector limits the child update to the ParentSerial
                            // column. The AfterAction hook also runs for each updated child.
                            context.BulkInsert(palletserial).AlsoBulkInsert(x => x.a_printing_queue).BulkUpdate(serials, x =>
                            {
                                return new
                                {
                                    x.ParentSerial
                                };
                            });

                            // Per-company switch for the "ErpReceivingEndpoint" integration; it
                            // decides between posting to the ERP and writing a log row.
                            bool isEnableIntegrationRcv = await IntegrationHelper.EnableIntegrationAps(compId, "ErpReceivingEndpoint").ConfigureAwait(false);

                            string queryApsMovement = @"
                                                        SELECT 
	                                                        sku.Code AS Product__Code,
                                                            uom.Code AS Unit__Code,
                                                            SUM(iserial.Qty) AS Quantity,
                                                            iserial.UnitCost AS Rate,
                                                            SUM(iserial.Qty)*iserial.UnitCost AS Gross
                                                        FROM a_item_serial iserial
                                                        INNER JOIN a_item_master sku
	                                                        ON iserial.ItemMasterId = sku.ItemMasterId
                                                        INNER JOIN a_item_uom uom
	                                                        ON iserial.ItemUomId = uom.ItemUomId
                                                        WHERE iserial.ItemSerialId IN @Serial
                                                        GROUP BY iserial.ItemMasterId, iserial.ItemUomId, iserial.UnitCost
                    ";

                            // Groups the re-parented children by item, UOM and unit cost. Two
                            // serials of one item with cost 5 and quantities 2 and 3 give Quantity
                            // 5 and Gross 25.
                            List<ApsReceivingDetailJson> apsreceivingDetail = (await conn.QueryAsync<ApsReceivingDetailJson>(queryApsMovement, new { Serial = serials.Select(x => x.ItemSerialId) }).ConfigureAwait(false)).ToList();

                            // The staging bin supplies the branch and warehouse codes for the ERP
                            // header, so without it only a log row is written.
                            if(receivingStagingBin != null && receivingStagingBin.BinId != 0)
                            {
                                if (isEnableIntegrationRcv)
                                {

                                    var erpCaller = new ApsErpCaller(compId, userId);

                                    // DocNo is "RCV" followed by this moment's Unix seconds.
                                    var timestamp = new DateTimeOffset(DateTime.Now);

                                    var integrationDetails = new
                                    {
                                        Data = new[] {
                                            new
                                            {
                                                // Branch__Code takes the warehouse code and
                                                // Warehouse__Code takes the bin description.
                                                HeaderMDNE = new ApsReceivingJson
                                                {
                                                    DocNo = string.Format("RCV{0}", timestamp.ToUnixTimeSeconds()),
                                                    Date = UtilitiesHelper.EncodeToIntegerDate(DateTime.Now).ToString(),
                                                    Branch__Code = receivingStagingBin.WarehouseCode,
                                                    Warehouse__Code = receivingStagingBin.BinCode

                                                },
                                                DetailMDNE = apsreceivingDetail
                                            }
                                        }
                                    };

                                    // The post runs on a discarded task, so completing the scope
                                    // and returning the response do not wait for it, and its
                                    // result is not observed here.
                                    _ = Task.Run(async () =>
                                    {
                                        

                                        return await erpCaller.PostReceiving(compId, userId, integrationDetails).ConfigureAwait(false);

                                    }).ConfigureAwait(false);

                                }
                                else
                                {
                                    var jsonFailedQSQuery = "INSERT INTO a_system_log SET Operation = @Operation, Description = @Description, TransactedDate = @UpdatedDate";
                                    // Only the first grouped detail row is described; the quantity
                                    // field carries the number of child serials, not a summed Qty.
                                    var jsonFailedQSDescription = string.Format("Tag Registration Integration Disabled | Warehouse: {0} | Item Master: {1} | UOM: {2} | Unit Cost: {3} | Quantity: {4}", receivingStagingBin.WarehouseCode, apsreceivingDetail.FirstOrDefault().Product__Code, apsreceivingDetail.FirstOrDefault().Unit__Code, apsreceivingDetail.FirstOrDefault().Gross, serials.Count);

                                    await conn.ExecuteAsync(jsonFailedQSQuery, new { Operation = "Tag Registration", Description = jsonFailedQSDescription, UpdatedDate = DateTime.Now }).ConfigureAwait(false);
                                }
                            }
                            else {

                                // Missing staging bin: the pallet still commits, and this row
                                // records that no ERP receiving was sent.
                                var jsonFailedQSQuery = "INSERT INTO a_system_log SET Operation = @Operation, Description = @Description, TransactedDate = @UpdatedDate";
                                var jsonFailedQSDescription = "Auto Pairing Station Integration Unsuccessful: Receiving Staging Bin does not exist";

                                await conn.ExecuteAsync(jsonFailedQSQuery, new { Operation = "Create Pallet", Description = jsonFailedQSDescription, UpdatedDate = DateTime.Now }).ConfigureAwait(false);
                            }

                            // Commits the pallet insert, child updates, queue row and any log row
                            // together.
                            scope.Complete();

                            resp.Success = true;
                            // The caller receives the generated pallet serial.
                            resp.Serial = palletserial.Serial;
                            resp.ReceivedDate = DateTime.Now;
                            resp.Message = "Pallet created!";
                        }
                    }
            }
            // Reached both on success and when no matching non-pallet serials were found.
            return resp;
        }
    }
}
