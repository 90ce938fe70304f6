/*
 * Records the picking of a posted list of item serials against one picking and its order, inside
 * one ambient transaction. The serials are loaded with their bin chain, marked picked and moved to
 * the warehouse staging bin. New picking-serial rows are merged in, and picked quantities are
 * rolled up from serials to picking details and from picking details to order details, and both
 * graphs are bulk written. Stock transactions, bin summaries and log lines are collected along the
 * way but written only after commit, from a background task.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;
using static Dapper.SqlMapper;


namespace Cyrivel.Core.V2.Logics
{
	public static partial class Picking

	{

		public static void UpdatePickingOrderPairing_Lannedor(int userId, int compId, int warehouseId, string ipAddress, string userName, JsonItemSerialList pickingList)

		{

			// The five-minute timeout covers every read and bulk write below; if it is exceeded
			// the scope aborts and nothing is committed.
			TransactionOptions TransactionOptions = new TransactionOptions { Timeout = TimeSpan.FromMinutes(5) };

			LogHelper Logger = new LogHelper { Controller = "Picking", ClientIP = ipAddress, Username = userName, Action = "UpdatePickingOrderPairing", CompId = compId };

			// Required joins an ambient transaction if one exists, otherwise starts one; the
			// connection opened inside enlists in it.
			using (var transaction = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required, TransactionOptions))

			{

				using (IDbConnection db = GetConnection())

				using (var context = new DapperPlusContext(db))

				{

					// Millisecond-resolution local timestamp, shared by every stock transaction
					// record this call produces.
					string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

					List<string> logDescription = new List<string>();

					List<TransactionModel> transactions = new List<TransactionModel>();

					List<SummaryModel> summaries = new List<SummaryModel>();

					List<a_order> completedorders = new List<a_order>();

					// Mapping PickingSerialId as identity lets the merge write generated keys back
					// onto the new picking-serial objects, which the stock transaction records
					// built after the merge read.
					context.Entity<a_picking_serial>().Identity(x => x.PickingSerialId);

					var DestBin = StandardHelper.GetStagingBinLocation(warehouseId);

					// Multi-mapping splits each row at the listed key columns and links bin, zone,
					// warehouse, entity and entity group onto the serial, so origin bin, zone and
					// warehouse are known later; ids not found are simply absent.
					List<a_item_serial> Serials = db.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_item_serial>("select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid where itemserialid in @Serial"

						, (header, bin, zone, warehouse, entity, entitygroup) => { header.a_bin = bin; bin.a_zone = zone; zone.a_warehouse = warehouse; warehouse.a_entity = entity; entity.a_entity_group = entitygroup; return header; }, param: new { Serial = pickingList.ItemSerialList.Select(x => x.ItemSerialId) }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId").ToList();

					var SerialIds = Serials.Select(s => s.ItemSerialId).ToList();

					// Update serial item

					db.Execute(@"update a_item_serial set IsPicked = true, BinId = @BinId where ItemSerialId in @Serial", param: new { BinId = DestBin.BinId, Serial = SerialIds });

					Serials.ForEach(y => { logDescription.Add("Serial [" + y.Serial + "] picked by " + userName); });

					// Serials still holds the pre-update BinId, so this negates the quantity
					// leaving each origin bin per item; e.g. two serials of one item in one bin
					// with Qty 2 and 5 give -7.
					summaries.AddRange(Serials.GroupBy(x => new { x.BinId, x.ItemMasterId }).Select(s => new SummaryModel

					{

						Bin = s.FirstOrDefault().a_bin,

						ItemMasterId = s.FirstOrDefault().ItemMasterId,

						TotalQty = s.Sum(a => a.Qty) * -1,

					}).ToList());

					// The key uses the fixed staging bin, so this is per item only; the same
					// example gives +7 for the staging bin.
					summaries.AddRange(Serials.GroupBy(x => new { DestBin.BinId, x.ItemMasterId }).Select(s => new SummaryModel

					{

						Bin = DestBin,

						ItemMasterId = s.FirstOrDefault().ItemMasterId,

						TotalQty = s.Sum(a => a.Qty),

					}).ToList());

					// The value of pickingList.OrderId is matched against PickingId; the left join
					// keeps picking details that have no serials yet.
					var sql = @"select * from a_picking a inner join a_picking_detail b on a.PickingId = b.PickingId inner join a_order_detail c on c.OrderDetailId = b.OrderDetailId left join a_picking_serial d on d.PickingDetailId = b.PickingDetailId where a.PickingId = @OrderId";

					// Dapper yields a fresh header per joined row, holding one detail and at most
					// one serial; the regrouping below merges them.
					var Dbpickingorders = db.Query<a_picking, a_picking_detail, a_order_detail, a_picking_serial, a_picking>(sql,

									(header, detail, orddtl, pckserial) => {

										header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();

										header.a_picking_detail.Add(detail);

										detail.a_picking_serial = detail.a_picking_serial ?? new List<a_picking_serial>();

										// A row without a joined serial maps to null, leaving that
										// detail's list empty.
										if (pckserial != null)

											detail.a_picking_serial.Add(pckserial);

										detail.a_order_detail = orddtl;

										return header;

									},

									param: new { OrderId = pickingList.OrderId }, splitOn: "PickingDetailId, OrderDetailId, PickingSerialId").ToList();

					// Rows are collapsed by PickingId, then by PickingDetailId, gathering each
					// row's single serial onto the first detail instance; a detail whose first row
					// has no serial keeps an empty list, and only the first picking is kept.
					var pckorder = Dbpickingorders.GroupBy(x => x.PickingId).Select(g => { var dd = g.First(); dd.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).ToList().GroupBy(a => a.PickingDetailId).Select(v => { var a = v.First(); if (a.a_picking_serial.Any()) a.a_picking_serial = v.Select(b => b.a_picking_serial.Single()).ToList(); return a; }).ToList(); return dd; }).FirstOrDefault();

					foreach (var pckserial in pickingList.ItemSerialList.ToList())

					{

						// The new row has no key yet, so the merge inserts it under the detail
						// named by DetailId.
						pckorder.a_picking_detail.FirstOrDefault(x => x.PickingDetailId == pckserial.DetailId).a_picking_serial.Add(new a_picking_serial

						{

							ItemSerialId = pckserial.ItemSerialId,

							Qty = pckserial.Qty,

							IsActive = true,

							IsPicked = true,

							PickedBy = userId,

							PickedDate = DateTime.Now,

							PickingDetailId = pckserial.DetailId,

							CreatedBy = userId,

							CreatedDate = DateTime.Now

						});

						logDescription.Add("Serial Picked [Serial: " + pckserial.SerialNo + "; Qty: " + pckserial.Qty.ToString());

					}

					foreach (var pckdtl in pckorder.a_picking_detail.ToList())

					{

						// Counts existing and newly added serials alike; e.g. an existing serial
						// of Qty 4 plus a new one of 3 gives 7.
						pckdtl.PickedQty = pckdtl.a_picking_serial.Where(x => x.IsPicked && x.IsActive).Sum(s => s.Qty);

					}

					// Updates the picking header and merges its details, their order details and
					// their serials in one call.
					context.BulkUpdate(pckorder).AlsoBulkMerge(x => x.a_picking_detail, x => x.a_picking_detail.Select(s => s.a_order_detail), x => x.a_picking_detail.Select(s => s.a_picking_serial));

					// Each serial's TransactionId is the PickingSerialId of the first picking
					// serial with the same ItemSerialId, filled in by the merge for new rows.
					transactions.AddRange(Serials.Select(y => new TransactionModel { ItemSerialId = y.ItemSerialId, ItemMasterId = y.ItemMasterId, Qty = y.Qty, WarehouseId = warehouseId, TransactionId = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).PickingSerialId, OriginBin = y.a_bin.BinId, DestinationBin = DestBin.BinId, OriginZone = y.a_bin.ZoneId, DestinationZone = DestBin.ZoneId, OriginWarehouse = y.a_bin.a_zone.WarehouseId, TransactionType = TransactionType.StockOut1 }).ToList());

					// Read after the merge inside the same transaction, so the picking details'
					// PickedQty values are the ones just written.
					sql = @"select * from a_order a inner join a_order_detail b on a.OrderId = b.OrderId inner join a_picking_detail c on b.OrderDetailId = c.OrderDetailId where b.OrderId = @OrderId";

					var orders = db.Query<a_order, a_order_detail, a_picking_detail, a_order>(sql,

									(header, detail, pckdetail) => {

										header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();

										detail.a_picking_detail.Add(pckdetail);

										header.a_order_detail.Add(detail);

										return header;

									},

									param: new { OrderId = pckorder.OrderId }, splitOn: "OrderDetailId, PickingDetailId").ToList()

									.GroupBy(x => x.OrderId).Select(g => { var dd = g.First(); dd.a_order_detail = g.Select(p => p.a_order_detail.Single()).ToList().GroupBy(a => a.OrderDetailId).Select(v => { var a = v.First(); a.a_picking_detail = v.Select(i => i.a_picking_detail.Single()).ToList(); return a; }).ToList(); return dd; }).ToList();

					foreach (var order in orders)

					{

						foreach (var item in order.a_order_detail.Where(x => x.IsActive))

						{

							// Inactive order details keep their loaded PickedQty.
							item.PickedQty = item.a_picking_detail.Where(x => x.IsActive).Sum(x => x.PickedQty);

						}

						completedorders.Add(order);

					}

					// This work runs on a pool thread outside the ambient transaction scope, and
					// only once the scope has committed.
					Transaction.Current.TransactionCompleted += (sender, e) =>

					{

						// Aborted or in-doubt outcomes skip the stock, summary and log writes
						// entirely.
						if (e.Transaction.TransactionInformation.Status != TransactionStatus.Committed)

							return;

						// Not awaited; a fault in any step skips the remaining steps and is logged
						// by the continuation.
						Task.Run(() =>

						{

							InventoryHelper.UpdateSerialTransaction(TransactionId, transactions, userId);

							InventoryHelper.UpdateSummary2(summaries, compId);

							Logger.Log(nameof(TransactionType.StockOut1), logDescription);

						}).ContinueWith(t => Logger.Log(nameof(TransactionType.StockOut1), new List<String> { t.Exception.GetBaseException().Message }), TaskContinuationOptions.OnlyOnFaulted);

					};

					// Writes only order headers and order details; the picking details loaded with
					// them are not written here.
					db.BulkUpdate(completedorders).AlsoBulkUpdate(x => x.a_order_detail);

				}

				// If any step above throws, this is never reached and the scope rolls back when
				// disposed.
				transaction.Complete();

			}

		}

	}

}
