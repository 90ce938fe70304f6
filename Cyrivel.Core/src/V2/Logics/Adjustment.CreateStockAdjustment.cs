/*
 * Records a stock adjustment for a batch of item serials. It builds an a_adjustment header with
 * one child row per submitted serial and one grandchild row per attached image, then writes them
 * with Z.Dapper.Plus on the Entity Framework context's connection. If the adjustment type has no
 * approval levels, the header is approved at once, the submitted serials are looked up, and a
 * background task updates their stock. Otherwise the header is inserted first and waits for
 * approval. The AfterAction hooks, registered before any insert, copy generated identities from
 * parent to child rows; afterwards the method logs the activity and may fire an integration
 * callback and a notification email.
 */
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        /// <summary>
        /// Warehouse, SubWarehouse and Type on adjustmentList must all be set, since a null one
        /// throws NullReferenceException while the header is being built.
        /// </summary>
        public static async Task<JsonBatchResponse> CreateStockAdjustment(JsonItemSerialList adjustmentList, int userId, string userName, string ipAddress, int compId)
        {
            JsonBatchResponse response = new JsonBatchResponse();
            LogHelper Logger = new LogHelper { Controller = "Adjustment", ClientIP = ipAddress, Username = userName, Action = "CreateStockAdjustment", CompId = compId };
            Cyrivel.Core.Helpers.LogHelper LoggerV1 = new Cyrivel.Core.Helpers.LogHelper { Controller = "Adjustment", ClientIP = ipAddress, Username = userName, Action = "CreateStockAdjustment" };
            // Only the company's EnableIntegration flag is used, near the end of the method.
            a_company company = StandardHelper.GetCompany(compId);

            List<a_item_serial> adjustserials = new List<a_item_serial>();

            #region Data Process

            // This connection comes from a new CyrivelDataEntities and is disposed when the block
            // ends. The Dapper query, the header insert and the transaction below all share it.
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // The connection is opened only if it is not already open, and the call goes
                // through the shared DapperExtensions pipeline like the other writes.
                DapperExtensions.pipeline.Execute(() => { if (connection.State != System.Data.ConnectionState.Open) { connection.Open(); } });

                List<string> logDescription = new List<string>();

                // Context Setup
                DapperPlusContext context = new DapperPlusContext(connection);

                // a_adjustment
                context.Entity<a_adjustment>().Identity(x => x.AdjustmentId).Ignore(x => x.a_adjustment_serial).AfterAction((ActionType, x) =>
                {
                    // After the header is inserted or merged, its generated AdjustmentId is copied
                    // to every child serial so the chained ThenBulkInsert writes them with the
                    // right foreign key. Ignore keeps the navigation collection out of the column
                    // mapping.
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_adjustment_serial.ToList().ForEach(s => s.AdjustmentId = x.AdjustmentId);
                    }
                });

                // a_adjustment_serial
                context.Entity<a_adjustment_serial>().Identity(x => x.AdjustmentSerialId).Ignore(x => x.a_adjustment_serial_image).AfterAction((ActionType, x) =>
                {
                    // Works the same way one level down: each image receives the
                    // AdjustmentSerialId generated for its parent serial row.
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_adjustment_serial_image.ToList().ForEach(s => s.AdjustmentSerialId = x.AdjustmentSerialId);
                    }
                });

                // Adjustment
                a_adjustment adjustment = new a_adjustment
                {
                    RefNo = StandardHelper.GetOrderNumber(false, true, false),
                    WarehouseId = adjustmentList.Warehouse.WarehouseId,
                    AdjustmentTypeId = adjustmentList.Type.TypeId,
                    Remark = adjustmentList.Remark,
                    CurrentApprovalLevel = 0,
                    TotalApprovalLevel = adjustmentList.Type.ApprovalLevel,
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now,
                    SubWarehouseId = adjustmentList.SubWarehouse.WarehouseId,

                    UpdatedBy = userId,
                    UpdatedDate = DateTime.Now,
                };

                // If the Total Approval Level is 0, means no need for approval
                if (adjustment.TotalApprovalLevel == 0)
                {
                    // With no approval levels, the adjustment counts as approved by its creator at
                    // the moment it is created.
                    adjustment.IsApproved = true;
                    adjustment.ApprovedDate = adjustment.CreatedDate;
                    adjustment.ApprovedBy = userId;
                }

                // As an example, Qty 10 with AdjustedQty 3 gives NewQty 13 for an adjust-in type
                // and 7 for an adjust-out type. A serial listed twice gets two adjustment serial
                // rows.
                foreach (JsonItemSerial itemserial in adjustmentList.ItemSerialList)
                {
                    // Adjustment Serial
                    a_adjustment_serial adjust = new a_adjustment_serial
                    {
                        ItemSerialId = itemserial.ItemSerialId,
                        OriginalQty = itemserial.Qty,
                        // Calculate new quantity by remaining quantity +/- adjusted quantity
                        NewQty = adjustmentList.Type.IsAdjustIn ?
                            itemserial.Qty + itemserial.AdjustedQty :
                            itemserial.Qty - itemserial.AdjustedQty,
                        Remark = itemserial.Remarks,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,

                        LastSyncedDate = DateTime.Now,
                    };

                    // Images are optional. Each string must be base64, and a bad one makes
                    // Convert.FromBase64String throw FormatException before anything has been
                    // written.
                    if (itemserial.Images != null && itemserial.Images.Count > 0)
                    {
                        foreach (string image in itemserial.Images)
                        {
                            a_adjustment_serial_image _image = new a_adjustment_serial_image
                            {
                                Image = Convert.FromBase64String(image),
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                            };

                            adjust.a_adjustment_serial_image.Add(_image);
                        }
                    }

                    adjustment.a_adjustment_serial.Add(adjust);

                    // These lines are joined with " , " into a single activity log entry after the
                    // insert.
                    logDescription.Add($"Serial {itemserial.SerialNo} added for adjustment");
                }

                // If it doesn't require approval, otherwise is pending to approve
                if (adjustment.TotalApprovalLevel == 0)
                {
                    // Dapper expands the @Serials list into an IN list, and only active serials
                    // are returned, each with its bin and zone.
                    string raw_query = $"select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId where a.ItemSerialId in @Serials and a.IsActive";
                    // splitOn starts a new object at the BinId and ZoneId columns, and the map
                    // links serial to bin and bin to zone.
                    List<a_item_serial> result = connection.Query<a_item_serial, a_bin, a_zone, a_item_serial>(raw_query, (header, bin, zone) =>
                    {
                        header.a_bin = bin;
                        bin.a_zone = zone;
                        return header;
                    }, new { Serials = adjustmentList.ItemSerialList.Select(x => x.ItemSerialId).ToList() }, splitOn: "BinId, ZoneId").ToList();

                    if (result != null)
                    {
                        // Duplicate serials are merged into one entry with a summed AdjustedQty.
                        // For example, two lines for serial 5 adjusting 2 and 3 become one line
                        // adjusting 5.
                        List<JsonItemSerial> adjsgroupedserials = adjustmentList.ItemSerialList.GroupBy(x => x.ItemSerialId).Select(grp =>
                        new JsonItemSerial
                        {
                            ItemSerialId = grp.FirstOrDefault().ItemSerialId,
                            AdjustedQty = grp.Sum(d => d.AdjustedQty)
                        }).ToList();
                        // Each loaded item serial is paired with every new adjustment serial that
                        // has the same ItemSerialId, and those rows are attached to its
                        // collection.
                        adjustserials = result.Join(adjustment.a_adjustment_serial, itemserial => itemserial.ItemSerialId, adjserial => adjserial.ItemSerialId, (itemserial, adjserial) => { itemserial.a_adjustment_serial.Add(adjserial); return itemserial; }).ToList();
                        // The stock update runs on a separate task that is not awaited, so the
                        // inserts below proceed without waiting for it.
                        Task task = Task.Run(() => { return StandardHelper.UpdateItemSerialStock(adjsgroupedserials, adjustmentList.Warehouse.WarehouseId, adjustmentList.Type.TypeId, userId, Logger, compId); });
                    }
                    else
                    {
                        response.Success = false;
                        response.Message = "Serials not found!";

                        // Returning here ends the method before any row has been inserted.
                        return response;
                    }

                }
                else
                {
                    // Needing approval, the header is inserted here. The bulk insert below then adds
                    // only its serial and image rows for this path.
                    DapperExtensions.pipeline.Execute(() => { context.Insert(adjustment); });
                }


                // Start Transaction to overcome issue (Z.Dapper.Plus is not supporting DapperTransaction)
                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    // The bulk insert runs inside an explicit transaction on the same connection,
                    // and the rows it inserts commit together.
                    DapperExtensions.pipeline.Execute(() =>
                    {
                        // An AdjustmentId still at 0 means the header was not inserted above (the
                        // no-approval path), so the header goes in together with its serials and
                        // images. Otherwise only the children are inserted, and they already carry
                        // the header's id.
                        if (adjustment.AdjustmentId == 0) { context.BulkInsert(adjustment).ThenBulkInsert(x => x.a_adjustment_serial).ThenBulkInsert(x => x.a_adjustment_serial_image); }
                        else { context.BulkInsert(adjustment.a_adjustment_serial).ThenBulkInsert(x => x.a_adjustment_serial_image); }
                    });

                    transaction.Commit();
                }

                logDescription.Add($"Adjustment order {adjustment.RefNo} created by {userName}");

                // The activity log uses the AdjustmentId produced by the insert and runs on a task
                // that is not awaited.
                Task task1 = Task.Run(() => { return LogHelper.Insert(adjustment.AdjustmentId, ActivityTable.a_adjustment.ToString(), string.Join(" , ", logDescription), DbEvent.Insert, userId, compId); });

                response.Success = true;
                response.Message = "Successfully posted";

                #region Adjustment Auto Approval & Integration
                // CurrentApprovalLevel stays 0 in this method, so the condition holds only when
                // TotalApprovalLevel is 0. A type with ApprovalLevel 2, for example, skips the
                // integration callback.
                if (adjustment.CurrentApprovalLevel == adjustment.TotalApprovalLevel && company.EnableIntegration)
                {
                    Cyrivel.Data.Models.IntegrationModel integrationModel = new Cyrivel.Data.Models.IntegrationModel
                    {
                        CompId = compId,
                        UserId = userId,

                        WarehouseId = adjustmentList.Warehouse.WarehouseId,
                        AdjustmentId = adjustment.AdjustmentId,

                        TransactionType = TransactionType.Adjustment,
                    };

                    // The integration callback is started and not awaited, so the response does
                    // not depend on its outcome.
                    Task.Run(async () => { await Integration.Instances.CallBack(integrationModel); });
                }
                #endregion
                #region Send Email
                using (CyrivelDataEntities cyrivelDataEntities = new CyrivelDataEntities())
                {
                    string typeadj = "Adjustment Request";
                    // An email goes out only when the company has an active notification named
                    // "Adjustment Request".
                    if (cyrivelDataEntities.a_notification.FirstOrDefault(s => s.Name == typeadj && s.CompanyId == compId && s.IsActive) != null)
                    {
                        string culture = Core.Helpers.StandardHelper.GetSystemParameter<string>(compId, SystemParameter.DefaultLanguage);
                        if (culture != null && !string.IsNullOrEmpty(culture))
                        {
                            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture(culture);
                            // This assignment replaces the one on the previous line, so the thread
                            // is left with new CultureInfo(culture) as its UI culture, and that
                            // setting stays on the current thread.
                            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(culture);
                        }

                        V2.Helpers.EmailHelper.SendAdjustmentEmail(compId, adjustment.AdjustmentId, typeadj);
                    }
                }
                #endregion

                // Success is reported even though the stock update, log and callback tasks may
                // still be running.
                return response;
            }

            #endregion
        }
    }
}
