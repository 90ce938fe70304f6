/*
 * Records a completed transfer pick in a single call. Scanned serials are loaded with their item
 * masters, their flags or quantities are changed, and an order graph is built around them: an
 * order with one picking, one delivery order, and their details and serials. The order is then
 * inserted with Dapper Plus and the changed serials are bulk-updated inside one transaction.
 * Identity hooks registered first copy each generated key into the child rows. After commit, the
 * transaction log and an optional CSV export run as background tasks without delaying the
 * response.
 */
#region Namespace Imports

using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using LicenseManager;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using V2 = Cyrivel.Core.V2;

#endregion Namespace Imports

namespace Cyrivel.Core.V2.Logics
{
	#region Picking

	public static partial class Picking
	{
		#region CreatePelvilixTransferPicking

		/// <summary>
		/// Both branches report Success true; the message tells a completed pick from the case
		/// where the serial query left result null.
		/// </summary>
		public static JsonBatchResponse CreatePelvilixTransferPicking(int userId, int compId, string ipAddress, string userName, JsonItemSerialList pickingList)
		{
			var resp = new JsonBatchResponse();

			var Logger = new Helpers.LogHelper()
			{
				Controller = "Picking",
				ClientIP = ipAddress,
				Username = userName,
				Action = "CreatePelvilixTransferPicking",
				CompId = compId,
			};

			var LoggerV1 = new Core.Helpers.LogHelper()
			{
				Controller = "Picking",
				ClientIP = ipAddress,
				Username = userName,
				Action = "CreatePelvilixTransferPicking",
			};

			// The company is read up front because its EnableIntegration flag decides at the end
			// whether the CSV export runs.
			var company = StandardHelper.GetCompany(compId);

			// The connection comes from the Entity Framework context, so the Dapper query,
			// SaveChanges and Dapper Plus all share it, and it is disposed with the context.
			using (var context = new CyrivelDataEntities())
			using (var connection = context.Database.Connection)
			{
				// The connection is opened explicitly because Dapper Plus and BeginTransaction
				// below use it directly.
				DapperExtensions.pipeline.Execute(() => connection.Open());
				// The format gives seventeen digits, from year down to milliseconds; the value is
				// handed only to the CSV export.
				var batchCode = DateTime.Now.ToString("yyyyMMddHHmmssfff");

				var logDescription = new List<string>();

				var transactions = new List<TransactionModel>();
				var summaries = new List<SummaryModel>();
				var serials = new List<a_picking_serial>();
				var orders = new List<a_order>();

				List<a_item_serial> result = null;
				a_delivery_order out_put_do = new a_delivery_order();

				// These entity mappings belong only to this context instance, bound to the shared
				// connection.
				var DapperPlusContext = new Z.Dapper.Plus.DapperPlusContext(connection);
				// Each mapping reads back the generated key and, after an Insert or Merge, writes
				// it into the rows of the child collection. A delivery order serial gets one key
				// here from its picking serial and another from its delivery detail.
				DapperPlusContext.Entity<a_picking_serial>().Identity(x => x.PickingSerialId).AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_picking_serial x) =>
				{
					// Save identity back to related entities
					if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
					{
						// 1-to-many
						(x.a_delivery_order_serial.ToList()).ForEach(s =>
						{
							s.PickingSerialId = x.PickingSerialId;
						});
					}
				});
				DapperPlusContext.Entity<a_delivery_order_detail>().Identity(x => x.DeliveryOrderDetailId).AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_delivery_order_detail x) =>
				{
					// Save identity back to related entities
					if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
					{
						// 1-to-many
						(x.a_delivery_order_serial.ToList()).ForEach(s =>
						{
							s.DeliveryOrderDetailId = x.DeliveryOrderDetailId;
						});
					}
				});
				DapperPlusContext.Entity<a_delivery_order>().Identity(x => x.DeliveryOrderId).AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_delivery_order x) =>
				{
					// Save identity back to related entities
					if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
					{
						// 1-to-many
						(x.a_delivery_order_detail.ToList()).ForEach(s =>
						{
							s.DeliveryOrderId = x.DeliveryOrderId;
						});
					}
				});
				DapperPlusContext.Entity<a_picking_detail>().Identity(x => x.PickingDetailId).AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_picking_detail x) =>
				{
					// Save identity back to related entities
					if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
					{
						// 1-to-many
						(x.a_picking_serial.ToList()).ForEach(s =>
						{
							s.PickingDetailId = x.PickingDetailId;
						});
					}
				});
				DapperPlusContext.Entity<a_order_detail>().Identity(x => x.OrderDetailId).AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_order_detail x) =>
				{
					// Save identity back to related entities
					if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
					{
						// 1-to-many
						(x.a_picking_detail.ToList()).ForEach(s =>
						{
							s.OrderDetailId = x.OrderDetailId;
						});
					}
				});
				DapperPlusContext.Entity<a_picking>().Identity(x => x.PickingId).AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_picking x) =>
				{
					// Save identity back to related entities
					if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
					{
						// 1-to-many
						(x.a_picking_detail.ToList()).ForEach(s =>
						{
							s.PickingId = x.PickingId;
						});
					}
				});
				// The order is the root of the graph, so its key is pushed into three collections:
				// pickings, order details and delivery orders.
				DapperPlusContext.Entity<a_order>().Identity(x => x.OrderId).AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_order x) =>
				{
					// Save identity back to related entities
					if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
					{
						// 1-to-many
						(x.a_picking.ToList()).ForEach(s =>
						{
							s.OrderId = x.OrderId;
						});
						// 1-to-many
						(x.a_order_detail.ToList()).ForEach(s =>
						{
							s.OrderId = x.OrderId;
						});
						// 1-to-many
						(x.a_delivery_order.ToList()).ForEach(s =>
						{
							s.OrderId = x.OrderId;
						});
					}
				});

				// The pipeline retries the serial load (each scanned serial with its item master),
				// this save and the connection open on deadlock, per its namespace.
				DapperExtensions.pipeline.Execute(() => result = connection.Query<a_item_serial, a_item_master, a_item_serial>("select * from a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId where a.ItemSerialId in @ItemSerialId", (s, m) => { s.a_item_master = m; return s; }, new { ItemSerialId = pickingList.ItemSerialList.Select(x => x.ItemSerialId).Distinct().ToList() }, splitOn: "ItemMasterId").ToList());
				DapperExtensions.pipeline.Execute(() => context.SaveChanges());

				if (result != null)
				{
					var exec_item_result = pickingList.ItemSerialList.ToList();

					foreach (var srl in exec_item_result)
					{
						// Every requested ItemSerialId must be among the loaded rows and must have
						// TrackByRFID set; otherwise serial or the nullable Value throws here.
						var serial = result.FirstOrDefault(x => x.ItemSerialId == srl.ItemSerialId);
						if (serial.a_item_master.TrackByRFID.Value)
						{
							// Only RFID serials at least 24 characters long are flagged as issued
							// and picked; shorter ones skip to the LPN adjustment below.
							if (serial.Serial.Length >= 24)
							{
								serial.IsIssued = true;
								serial.IsPicked = true;
								serial.UpdatedDate = DateTime.Now;

								// A VSFA destination leaves the serial in transit and not
								// received; any other destination receives it at once into the
								// goods-receive staging bin of the destination warehouse.
								if (pickingList.DestinationLocation.IsVSFA)
								{
									serial.IsTransferTransit = true;
									serial.IsReceived = false;
								}
								else
								{
									var bin = StandardHelper.GetStagingBinLocation(pickingList.DestinationLocation.WarehouseId, isGoodReceive: true, isTransfer: false, isLoan: false);

									serial.BinId = bin.BinId;
									serial.ReceivedDate = DateTime.Now;
								}
							}

							// The LPN is the loaded row whose Serial equals the item master Code.
							// Its Qty drops by this serial's Qty, for example 10 - 1 = 9. Remove
							// and Add only move the same object to the end of the list, so
							// BulkUpdate still writes it.
							var LPN = result.FirstOrDefault(x => x.Serial == serial.a_item_master.Code);

							if (LPN != null)
							{
								LPN.Qty -= serial.Qty;
								result.Remove(LPN);
								result.Add(LPN);
							}
						}
						else
						{
							// Non-RFID stock is reduced by the quantity requested for the first
							// list entry with this id. For example, 50 on hand and 5 requested
							// leaves 45; an id listed twice is reduced twice by that first entry's
							// quantity.
							serial.Qty -= pickingList.ItemSerialList.FirstOrDefault(x => x.ItemSerialId == serial.ItemSerialId).Qty;
							serial.UpdatedDate = DateTime.Now;
						}
					}

					// One reference number is shared by the order, the picking and the delivery
					// order.
					var orderRefNo = StandardHelper.GetOrderNumber(true, false, false);

					var order = new a_order()
					{
						RefNo = orderRefNo,
						CompanyId = compId,
						WarehouseId = pickingList.Warehouse.WarehouseId,
						IsTransfer = pickingList.DestinationLocation.IsVSFA,
						IsLoan = false,
						IsApproved = true,
						IsRejected = false,
						DestinationWarehouseId = pickingList.DestinationLocation.WarehouseId,
						DocType = "DODN",
						IsActive = true,
						IsReserved = false,
						IsPicked = true,
						IsIssuedDO = true,
						IsIssued = true,
						IsCancelled = false,
						CreatedBy = userId,
						CreatedDate = DateTime.Now,
						PickedBy = userId,
						PickedDate = DateTime.Now,
						IssuedBy = userId,
						IssuedDate = DateTime.Now,
						UpdatedBy = userId,
						UpdatedDate = DateTime.Now,
					};

					// OrderId is still zero here because the order is not yet inserted; the real
					// key arrives through the a_order hook. The same holds for the delivery order
					// below.
					var pckorder = new a_picking()
					{
						RefNo = orderRefNo,
						WarehouseId = pickingList.Warehouse.WarehouseId,
						DocType = "DODN",
						IsActive = true,
						IsPicked = true,
						IsIssuedDO = true,
						IsIssued = true,
						IsClosed = false,
						IsCancelled = false,
						CreatedBy = userId,
						CreatedDate = DateTime.Now,
						PickedBy = userId,
						PickedDate = DateTime.Now,
						IssuedBy = userId,
						IssuedDate = DateTime.Now,
						OrderId = order.OrderId,
						UpdatedBy = userId,
						UpdatedDate = DateTime.Now,
					};

					var deliveryorder = new a_delivery_order()
					{
						DeliveryRefNo = orderRefNo,
						IsTransfer = order.IsTransfer,
						IsActive = true,
						IsIssued = true,
						IsReceived = order.IsTransfer == true ? false : true,
						IsPutaway = false,
						IsLoan = false,
						IsReturn = false,
						IsClosed = false,
						CreatedBy = userId,
						CreatedDate = DateTime.Now,
						IssuedBy = userId,
						IssuedDate = DateTime.Now,
						OrderId = order.OrderId,
						SyncUpdatedDate = DateTime.Now,
					};

					// One order detail is made per ItemMasterId and ItemUomId pair. The four
					// quantity fields all take the summed Qty, truncated by decimal.ToInt32, for
					// example 2.5 + 1 = 3.5 becomes 3. A null item or UOM id throws at Value.
					var order_details = exec_item_result.GroupBy(x => new { x.ItemMasterId, x.ItemUomId })
							.Select((g, index) =>
							{
								return new a_order_detail()
								{
									ItemMasterId = g.FirstOrDefault().ItemMasterId.Value,
									ItemUomId = g.FirstOrDefault().ItemUomId.Value,
									Qty = decimal.ToInt32(g.Sum(x => x.Qty)),
									PickedQty = decimal.ToInt32(g.Sum(x => x.Qty)),
									IssuedDOQty = decimal.ToInt32(g.Sum(x => x.Qty)),
									IssuedQty = decimal.ToInt32(g.Sum(x => x.Qty)),
									IsActive = true,
									CreatedBy = userId,
									CreatedDate = DateTime.Now,
								};
							}).ToList();

					foreach (var detail in order_details)
					{
						// Each order detail gets one picking detail, linked both to it and to the
						// picking header.
						detail.a_picking_detail.Add(new a_picking_detail()
						{
							Qty = detail.Qty,
							PickedQty = detail.PickedQty,
							IssuedDOQty = detail.IssuedDOQty,
							IssuedQty = detail.IssuedQty,
							IsActive = true,
							CreatedBy = userId,
							CreatedDate = DateTime.Now,
							a_order_detail = detail,
							a_picking = pckorder,
							UpdatedDate = DateTime.Now,
							UpdatedBy = userId,
						});
					}

					var pickorder_details = order_details.SelectMany(x => x.a_picking_detail)
										.Distinct().ToList();

					foreach (var dtl in pickorder_details)
					{
						// Serials are matched on ItemMasterId alone. When one item appears under
						// two UOMs, each of its two picking details receives the serials of both.
						var order_serials = (from x in exec_item_result where x.ItemMasterId == dtl.a_order_detail.ItemMasterId select x);

						var pick_serials = order_serials.Select(x => new a_picking_serial()
						{
							ItemSerialId = x.ItemSerialId,
							Qty = x.Qty,
							CreatedBy = userId,
							CreatedDate = DateTime.Now,
							a_picking_detail = dtl,
						}).ToList();

						foreach (var pickserial in pick_serials)
						{
							// Every picking serial gets exactly one delivery order serial, which
							// takes its picking serial key and its delivery detail key from the
							// hooks.
							pickserial.a_delivery_order_serial.Add(new a_delivery_order_serial()
							{
								a_picking_serial = pickserial,
								LastSyncedDate = DateTime.Now,
							});
						}

						dtl.a_picking_serial = pick_serials.ToList();
					}

					pckorder.a_picking_detail = pickorder_details.ToList();

					// Flattens the delivery serials of all picking details, so the loop below can
					// share them out among delivery details.
					var delivery_serials = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial.SelectMany(v => v.a_delivery_order_serial)).ToList();

					// Delivery details are built in the same order as order_details, so position i
					// in one list pairs with position i in the other; the IndexOf lookup below
					// depends on this. They carry no UOM.
					var delivery_details = order_details.Select(x => new a_delivery_order_detail()
					{
						ItemMasterId = x.ItemMasterId,
						Qty = x.Qty,
						SyncUpdatedDate = DateTime.Now,
					}).ToList();

					foreach (var dtl in delivery_details)
					{
						// Each delivery detail takes the delivery serials of its own order detail
						// (item and UOM).
						dtl.a_delivery_order_serial = delivery_serials.Where(x => x.a_picking_serial.a_picking_detail.a_order_detail == order_details[delivery_details.IndexOf(dtl)]).ToList();
					}

					deliveryorder.a_delivery_order_detail = delivery_details.ToList();

					// The whole graph now hangs from order, and Insert is given only this root;
					// the hooks above push each generated key down to the children attached here.
					order.a_order_detail = order_details;

					order.a_picking.Add(pckorder);
					order.a_delivery_order.Add(deliveryorder);

					// Commit is reached only if both the insert and the serial update return; an
					// exception leaves the using block without it.
					using (DbTransaction transaction = connection.BeginTransaction())
					{
						DapperExtensions.pipeline.Execute(() => DapperPlusContext.Insert(order));
						// Writes every changed serial row back, including any LPN rows whose Qty
						// was reduced.
						DapperExtensions.pipeline.Execute(() => DapperPlusContext.BulkUpdate(result));
						transaction.Commit();
					}

					resp.Success = true;
					resp.Message = "Successfully picked for transfer";

					// Runs without being awaited, so the response does not wait for it and the
					// caller never sees its exceptions; the log is written only when transactions
					// is non-empty.
					_ = Task.Run(async () =>
					{
						var transactionmodel = new TransactionModel()
						{
							ClientIP = ipAddress,
							CompanyId = compId,
							CreatedBy = userId,
							CreatedDate = DateTime.Now,
							Username = userName,
							Transactions = transactions,
							Invoice = false
						};

						if (transactionmodel.Transactions.Count > 0)
						{
							await StandardHelper.CreateTransactionLog(transactionmodel);
						}
					});

					// Only companies with integration enabled export, under the batch code made
					// when the connection opened.
					if (company.EnableIntegration)
					{
						_ = Task.Run(async () =>
						{
							await StandardHelper.ExportAndGenerateCSVFile(batchCode);
						});
					}
				}
				else
				{
					// Reached only when the serial query left result null.
					resp.Success = true;
					resp.Message = "Serials not found";
				}

				return resp;
			}
		}

		#endregion CreatePelvilixTransferPicking
	}

	#endregion Picking
}
