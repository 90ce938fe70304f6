/*
 * Pairs and unpairs scanned serials with the details of one receiving order. Pairing creates an
 * active item serial in the warehouse's staging bin for each scanned entry, links it to a
 * receiving detail and posts PairingIn transactions. Unpairing deactivates validated serials and
 * their links and posts UnlinkIn transactions. After each change, the order is reloaded, each
 * detail's GeneratedQty is reset to the sum of its active receiving serial quantities, and the
 * order is bulk updated. Both methods run in their own ReadCommitted transaction scope with a
 * one-minute timeout, and the Dapper calls and the inventory helper share one connection.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using IsolationLevel = System.Transactions.IsolationLevel;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
		/// <summary>
		/// Rejects the whole batch if any scanned serial already exists as an active item serial.
		/// Otherwise it inserts every entry, recomputes the order's detail quantities and records
		/// one PairingIn transaction per new serial.
		/// </summary>
		public static async Task<JsonBatchResponse> UpdateDorvanixPairingSerials_V2(
			a_company company,
			int userId,
			string userName,
			string ipAddress,
			JsonItemSerialList receivingList)
		{
			// RequiresNew starts a transaction separate from any ambient one. Async flow must be
			// enabled so the scope carries across the await below; without it, disposing the scope
			// after an await throws.
			using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew,
			   new TransactionOptions
			   {
				   Timeout = TimeSpan.FromMinutes(1),
				   IsolationLevel = IsolationLevel.ReadCommitted
			   }, TransactionScopeAsyncFlowOption.Enabled))
			{
				// Query, bulk insert, bulk update and the inventory helper all use this
				// connection, so their writes commit or roll back together.
				using (var connection = new CyrivelDataEntities().Database.Connection)
				{
					using (var context = new DapperPlusContext(connection))
					{
						List<a_item_serial> serials = new List<a_item_serial>();
						List<TransactionModel> transactionModels = new List<TransactionModel>();

						JsonBatchResponse resp = new JsonBatchResponse();

						// The staging bin is created if the warehouse has none. Its bin, zone and
						// warehouse become the origin on every transaction written below.
						var receivingBin = Cyrivel.Core.V2.Helpers.StandardHelper.GetStagingBinLocationWithConn(warehouseId: receivingList.Warehouse.WarehouseId, createIfNothing: true, validateItemTransaction: false, validateStockCount: false);

						//added 11-8-2025: set identity
						context.Entity<a_receiving_serial>().Identity(y => y.ReceivingSerialId);
						// Mapping the identity columns makes the bulk insert write the generated
						// keys back into the entities; the child key copy in ThenForEach depends
						// on this.
						context.Entity<a_item_serial>().Identity(y => y.ItemSerialId);

						if (receivingBin != null)
						{
							// check is any of the active item serial
							var itemSerialExisting = connection.Query<a_item_serial>(@"select * from a_item_serial a where a.EncodedEPC in @Serials and IsActive", new
							{
								Serials = receivingList.ItemSerialList.Select(x => x.SerialNo),
							}).ToList();

							// The check covers the whole list, so a single active match leaves
							// every serial uninserted.
							if (itemSerialExisting.Count > 0)
							{
								resp.Success = false;
								resp.Message = $"Some of the scanned serials are active";
							}
							else
							{
								foreach (var serial in receivingList.ItemSerialList)
								{
									// Serial and EncodedEPC both take the scanned number. The
									// single child receiving serial carries the same Qty and
									// points at the scanned entry's DetailId.
									a_item_serial itemSerial = new a_item_serial()
									{
										Serial = serial.SerialNo,
										EncodedEPC = serial.SerialNo,
										Qty = serial.Qty,
										BinId = receivingBin.BinId,
										ItemMasterId = serial.ItemMasterId,
										ItemUomId = serial.ItemUomId,
										CreatedBy = userId,
										CreatedDate = DateTime.Now,
										PrintedCount = 0,
										IsActive = true,
										a_receiving_serial = new List<a_receiving_serial>()
										{
											new a_receiving_serial()
											{
												ReceivingDetailId = serial.DetailId,
												Qty = serial.Qty,
												IsActive = true,
												IsPrinted = true,
												CreatedBy = userId,
												CreatedDate = DateTime.Now,
											}
										},
									};

									serials.Add(itemSerial);
								}


								//bulk insert serial
								context.BulkInsert(serials)
									.ThenForEach(x =>
									{
										// Runs after each parent row is inserted and copies its
										// new ItemSerialId into the child links, so ThenBulkInsert
										// writes the correct foreign key.
										x.a_receiving_serial.ToList().ForEach(r => r.ItemSerialId = x.ItemSerialId);
									})
									.ThenBulkInsert(y => y.a_receiving_serial);

								// get header
								var query = @"select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid where a.receivingid = @OrderId and b.IsActive";

								// Each result row is split at ReceivingDetailId and
								// ReceivingSerialId. Dapper builds fresh objects per row, so every
								// returned header holds exactly one detail with at most one
								// serial; the left join yields a null serial for details without
								// links. The serials inserted above are read back in the same
								// transaction.
								var lst = connection.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(query,
									(header, detail, serial) =>
									{
										header.a_receiving_detail = (header.a_receiving_detail ?? new List<a_receiving_detail>());
										header.a_receiving_detail.Add(detail);

										if (serial != null)
										{
											detail.a_receiving_serial = (detail.a_receiving_serial ?? new List<a_receiving_serial>());
											detail.a_receiving_serial.Add(serial);
										}

										return header;
									},
									new
									{
										OrderId = receivingList.OrderId,
									},
									splitOn: $"{nameof(a_receiving_detail.ReceivingDetailId)}, {nameof(a_receiving_serial.ReceivingSerialId)}"
									).ToList();

								// Merges the per-row copies. For example, detail 5 with serials 10
								// and 11 arrives as two headers; grouping keeps the first header
								// and one detail 5 whose list becomes [10, 11]. FirstOrDefault
								// takes the single order matching OrderId.
								var order = lst
									.GroupBy(x => x.ReceivingId)
									.Select(g =>
									{
										var header = g.First();

										// Single holds because the mapper added exactly one detail
										// to each header copy.
										header.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single())
										.GroupBy(a => a.ReceivingDetailId)
										.Select(v =>
										{
											var detail = v.First();

											// Only a detail whose first row carried a serial gets
											// its list replaced with one serial per grouped row.
											if(detail.a_receiving_serial.Count > 0)
											{
												detail.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
											}
											

											return detail;
										}).ToList();

										return header;
									})
									.FirstOrDefault();

								// update qty
								order.a_receiving_detail.ToList().ForEach(x =>
								{
									// Inactive links are excluded. For example, active quantities
									// 2 and 3 plus an inactive 4 give GeneratedQty 5.
									var qty = x.a_receiving_serial.Where(b => b.IsActive).Sum(s => s.Qty);

									//update detail qty with active
									x.GeneratedQty = qty;
								});

								// update order
								context.BulkUpdate(order).AlsoBulkUpdate(x => x.a_receiving_detail);

								// add in transaction
								var transactions = serials.Select(x => x.a_receiving_serial.FirstOrDefault()).ToList().Select(y =>
									new TransactionModel()
									{
										ItemSerialId = y.ItemSerialId,
										ItemMasterId = order.a_receiving_detail.FirstOrDefault(x => x.ReceivingDetailId == y.ReceivingDetailId).ItemMasterId,
										Qty = y.Qty,
										IsReceivingSerial = true,
										WarehouseId = receivingList.Warehouse.WarehouseId,
										OriginBin = receivingBin.BinId,
										OriginZone = receivingBin.ZoneId,
										OriginWarehouse = receivingBin.a_zone.WarehouseId,
										TransactionId = y.ReceivingSerialId,
										TransactionType = TransactionType.PairingIn,
									}).ToList();

								// Each transaction comes from a new serial's only receiving link.
								// It takes TransactionId from the generated ReceivingSerialId and
								// ItemMasterId from the reloaded detail that the link points to.
								transactionModels.AddRange(transactions);

								//add into transaction
								await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSerialTransactionWithConnAsync(
									DateTime.Now.ToString("yyyyMMddHHmmssfff"), transactions, userId, userName, ipAddress, company.CompanyId, type: TransactionType.PairingIn, connection: connection);

								resp.Success = true;
								resp.Message = $"Scanned serials paired successfully";

							}
						}
						else
						{
							resp.Success = false;
							resp.Message = $"Receiving bin not found";
						}

						// Complete is reached on rejection paths too, where this method has
						// written nothing. An exception before this line disposes the scope
						// without completing it, which rolls back the inserts and updates.
						scope.Complete();

						return resp;
					}
				}
			}
		}

		/// <summary>
		/// Unpairs only when every scanned serial matches an active, unused item serial that is
		/// linked to one of the requested details of an active detail in the requested order. It
		/// then deactivates those serials and their links, recomputes quantities and records
		/// UnlinkIn transactions.
		/// </summary>
		public static async Task<JsonBatchResponse> UpdateDorvanixUnPairSerials_V2(
			a_company company,
			int userId,
			string userName,
			string ipAddress,
			JsonItemSerialList receivingList)
		{
			using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew,
			   new TransactionOptions
			   {
				   Timeout = TimeSpan.FromMinutes(1),
				   IsolationLevel = IsolationLevel.ReadCommitted
			   }, TransactionScopeAsyncFlowOption.Enabled))
			{
				// Without a DapperPlusContext, the bulk update below uses the connection extension
				// directly.
				using (var connection = new CyrivelDataEntities().Database.Connection)
				{
					List<TransactionModel> transactionModels = new List<TransactionModel>();

					JsonBatchResponse resp = new JsonBatchResponse();

					// The staging bin supplies only the origin fields of the UnlinkIn
					// transactions; the serials themselves are not moved.
					var receivingBin = Cyrivel.Core.V2.Helpers.StandardHelper.GetStagingBinLocationWithConn(warehouseId: receivingList.Warehouse.WarehouseId, createIfNothing: true, validateItemTransaction: false, validateStockCount: false);

					if (receivingBin != null)
					{
						// check is any of the active item serial
						// check is any of the used
						var itemSerialExisting = connection.Query<a_item_serial>(@"select a.* from a_item_serial a inner join a_receiving_serial b on b.ItemSerialId = a.ItemSerialId inner join a_receiving_detail c on c.ReceivingDetailId = b.ReceivingDetailId where a.EncodedEPC in @Serials and a.IsActive and !a.IsReceived and !a.IsPicked and !a.IsIssued and !a.IsTransferTransit and !a.IsMissing and !a.IsWriteOff and !a.IsSold and b.ReceivingDetailId in @Detail and c.ReceivingId = @Order and c.IsActive", new
						{
							Serials = receivingList.ItemSerialList.Select(x => x.SerialNo),
							Detail = receivingList.ItemSerialList.Select(x => x.DetailId).Distinct(),
							Order = receivingList.OrderId,
						}).ToList();

						// Equal counts are required: a serial that is missing, already used,
						// inactive, or linked to a detail outside the request or its order lowers the count and
						// rejects the batch.
						if (itemSerialExisting.Count != receivingList.ItemSerialList.Count )
						{
							resp.Success = false;
							resp.Message = $"Scanned serials doesn't match selected detail / serials are in used";
						}
						else
						{
							// Uses MySQL bit literals. The second statement deactivates every
							// receiving link of the matched item serials and stamps the user and
							// the server time.
							var query = @"
update a_item_serial set IsActive = b'0' where ItemSerialId in @Serials;
update a_receiving_serial set IsActive = b'0', DeactivatedBy = @User, DeactivatedDate = now() where ItemSerialId in @Serials";

							// Keys come from the validated rows, not from the scanned strings.
							connection.Execute(query,
								new
								{
									Serials = itemSerialExisting.Select(x => x.ItemSerialId),
									User = userId,
								});

							// get header
							var query2 = @"select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid where a.receivingid = @Order and b.IsActive";

							// The order is reloaded after deactivation, so the sum below leaves
							// the unpaired links out. For example, a detail with active quantities
							// 2 and 3 falls to 2 when the 3 is unpaired.
							var lst = connection.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(query2,
								(header, detail, serial) =>
								{
									header.a_receiving_detail = (header.a_receiving_detail ?? new List<a_receiving_detail>());
									header.a_receiving_detail.Add(detail);

									if (serial != null)
									{
										detail.a_receiving_serial = (detail.a_receiving_serial ?? new List<a_receiving_serial>());
										detail.a_receiving_serial.Add(serial);
									}

									return header;
								},
								new
								{
									Order = receivingList.OrderId,
								},
								splitOn: $"{nameof(a_receiving_detail.ReceivingDetailId)}, {nameof(a_receiving_serial.ReceivingSerialId)}"
								).ToList();

							var order = lst
								.GroupBy(x => x.ReceivingId)
								.Select(g =>
								{
									var header = g.First();

									// Same merge as in pairing: every header copy carries one
									// detail, and the copies are regrouped by ReceivingDetailId.
									header.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single())
									.GroupBy(a => a.ReceivingDetailId)
									.Select(v =>
									{
										var detail = v.First();

										if (detail.a_receiving_serial.Count > 0)
										{
											detail.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
										}


										return detail;
									}).ToList();

									return header;
								})
								.FirstOrDefault();

							// update qty
							order.a_receiving_detail.ToList().ForEach(x =>
							{
								var qty = x.a_receiving_serial.Where(b => b.IsActive).Sum(s => s.Qty);

								//update detail qty with active
								x.GeneratedQty = qty;
							});

							// update order w qty
							connection.BulkUpdate(order).AlsoBulkUpdate(x => x.a_receiving_detail);

							// add in transaction
							var transactions = itemSerialExisting.Select(x =>
								new TransactionModel()
								{
									ItemSerialId = x.ItemSerialId,
									ItemMasterId = x.ItemMasterId ,
									Qty = x.Qty,
									WarehouseId = receivingList.Warehouse.WarehouseId,
									IsReceivingSerial = true,
									OriginBin = receivingBin.BinId,
									OriginZone = receivingBin.ZoneId,
									OriginWarehouse = receivingBin.a_zone.WarehouseId,
									TransactionId = order.a_receiving_detail.SelectMany(d => d.a_receiving_serial).FirstOrDefault(i => i.ItemSerialId == x.ItemSerialId).ReceivingSerialId,
									TransactionType = TransactionType.UnlinkIn,
								}).ToList();

							// ItemMasterId and Qty come from the item serial itself. TransactionId
							// is the first reloaded link whose ItemSerialId matches, now inactive
							// but still returned by the left join.
							transactionModels.AddRange(transactions);

							//add into transaction
							await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSerialTransactionWithConnAsync(
								DateTime.Now.ToString("yyyyMMddHHmmssfff"), transactions, userId, userName, ipAddress, company.CompanyId, type: TransactionType.UnlinkIn, connection: connection);

							resp.Success = true;
							resp.Message = $"Scanned serials un-paired successfully";

						}
					}
					else
					{
						resp.Success = false;
						resp.Message = $"Receiving bin not found";
					}

					// As in pairing, the scope is completed on every path that returns normally.
					scope.Complete();

					return resp;
				}
			}
		}
	}
}
