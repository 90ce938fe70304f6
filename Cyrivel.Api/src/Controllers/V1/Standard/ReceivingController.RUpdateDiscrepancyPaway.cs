/*
 * Records the after-state of discrepancy lines touched by a putaway, then refreshes item
 * summaries. Discrepancy headers and details for the putaway's order ids are loaded over one
 * connection and regrouped per header. Each detail is serialized into the matching pending
 * transaction detail so that changes are flagged before InventoryHelper saves the transactions.
 * Failures in that stage are only logged, and the bin lookup and summary update run afterwards
 * either way.
 */
using System;
using System.Collections.Generic;
using JsonDataClass;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.V2.Helpers;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using System.Data.Common;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using System.Data;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Core.Helpers;
using System.Net.NetworkInformation;
using Microsoft.AspNetCore.Authorization;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        [NonAction]
        private async Task RUpdateDiscrepancyPaway(JsonItemSerialList putawayList, LogHelper Logger, List<OrderTransactionModel> orderTran, int userId, string userName, string ipAddress, int compId, a_bin bin)
        {
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                try
                {
                    var sqlt = "select * from a_discrepancy a inner join a_discrepancy_detail b on a.discrepancyid = b.discrepancyid where a.discrepancyid in @Orders";
                    // Dapper yields one header object per joined row, and each holds a list with
                    // only that row's detail; splitOn marks the column where the
                    // a_discrepancy_detail fields begin.
                    var orders = connection.Query<a_discrepancy, a_discrepancy_detail, a_discrepancy>(sqlt, (header, detail) => { header.a_discrepancy_detail = header.a_discrepancy_detail ?? new List<a_discrepancy_detail>(); header.a_discrepancy_detail.Add(detail); return header; }, new { Orders = putawayList.ItemSerialList.Select(x=> x.OrderId) }, splitOn: "DiscrepancyDetailId").ToList();
                    if (orders != null)
                    {
                        // Rebuilds one header per DiscrepancyId. For example, rows (D1,d10),
                        // (D1,d11) and (D2,d20) give D1 with [d10,d11] and D2 with [d20]. Single
                        // succeeds because each row's header holds exactly one detail, and the
                        // inner grouping drops repeated detail ids.
                        var mapLi = orders.GroupBy(x => x.DiscrepancyId).Select(g => { var p = g.First<a_discrepancy>(); p.a_discrepancy_detail = g.Select(p => p.a_discrepancy_detail.Single()).GroupBy(a => a.DiscrepancyDetailId).Select(v => { var a = v.First<a_discrepancy_detail>(); return a; }).ToList(); return p; }).ToList();
                        if (mapLi.Count > 0)
                        {
                            foreach (var order in mapLi)
                            {
                                // Transactions are matched by TransactionId against the
                                // discrepancy id, and headers with no pending transaction are
                                // skipped.
                                var tranOrder = orderTran.FirstOrDefault(x => x.TransactionId == order.DiscrepancyId);
                                if (tranOrder != null)
                                {
                                    var ordDetails = order.a_discrepancy_detail.ToList();
                                    foreach (var detail in ordDetails)
                                    {
                                        var tranData = tranOrder.TransactionDetail.FirstOrDefault(x => x.DetailId == detail.DiscrepancyDetailId);
                                        if(tranData !=null)
                                        {
                                            tranData.JsonNewValue = JsonConvert.SerializeObject(detail);
                                            // IsEdited becomes true only when the new JSON text
                                            // differs from the captured old value.
                                            tranData.IsEdited = tranData.JsonOldValue.Equals(tranData.JsonNewValue) ? false : true;
                                        }
                                    }
                                }
                            }
                        }

                        if (orderTran.Count > 0)
                        {
                            // Saves the whole supplied list as edits, including transactions that
                            // matched no loaded discrepancy.
                            await InventoryHelper.UpdateOrderTransactionWithConnAsync(orderTran, userId, userName, ipAddress, compId, OperationType.Edit);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and swallowed, so the summary update below still runs.
                    Logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(ex));
                }

                var summary = new List<SummaryModel>();
                var sqlBH = "select * from a_bin a inner join a_zone b on a.zoneid = b.zoneid where a.BinId in @BinIds";
                var bins = connection.Query<a_bin, a_zone, a_bin>(sqlBH, (bin, zone) => { bin.a_zone = zone; return bin; }, new { BinIds = putawayList.ItemSerialList.Select(x => x.BinId) }, splitOn: "ZoneId").ToList();
                // Adds one entry per distinct item and bin pair, with the bin loaded together with
                // its zone; a bin id the query did not return leaves Bin null.
                summary.AddRange(putawayList.ItemSerialList.GroupBy(x => new { x.ItemMasterId, x.BinId }).Select(f => new SummaryModel { Bin = bins.FirstOrDefault(x => x.BinId == f.FirstOrDefault().BinId), ItemMasterId = f.FirstOrDefault().ItemMasterId }).ToList());
                
                // Adds one entry per distinct item against the bin argument, so an item put away
                // into bins 5 and 6 gets three entries in total.
                summary.AddRange(putawayList.ItemSerialList.GroupBy(x => new { x.ItemMasterId }).Select(f => new SummaryModel {  Bin = bin, ItemMasterId = f.FirstOrDefault().ItemMasterId }).ToList());
                if (summary != null && summary.Count > 0)
                {
                    InventoryHelper.UpdateSummary2(summary, compId);
                }
            }
        }
    }

}
