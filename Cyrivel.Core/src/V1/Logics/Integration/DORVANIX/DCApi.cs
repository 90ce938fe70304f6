/*
 * Marks an inbound order as received from an RFID goods-receipt message. It validates the header,
 * matches each detail line's EPC to an item serial and to a line of the order, and then writes
 * everything in one bulk transaction. Validation collects errors into the response instead of
 * stopping at the first bad line, and any error at all means nothing is written. Entities are
 * loaded through an Entity Framework context and changed in memory. They are then saved with
 * Dapper Plus bulk operations on a separate connection, followed by a rebuild of bin, zone and
 * warehouse stock summaries for the touched bins.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Dorvanix.DC;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
	public partial class DCApi
	{
		/// <summary>
		/// Returns a response whose responseDetail holds one entry per problem, or a single success
		/// entry. Callers should read the Success flags rather than expect an exception, since both
		/// catch blocks turn failures into response entries.
		/// </summary>
		public async Task<JsonDetailedResponse> UpdateDCReceiving(int compId, int userId, DorvanixDcInboundJson record, LogHelper logger)
		{
			// Loads the warehouse and the order. SaveChanges is never called on this context, so
			// its tracked edits reach the database only through the bulk operations further down.
			CyrivelDataEntities db = new CyrivelDataEntities();
			JsonDetailedResponse resp = new JsonDetailedResponse();
			// Acts as a "something went wrong" marker: the checks below test its Message to decide
			// whether to stop, and the success path fills this same object.
			DetailedResponseFormat new_response = new DetailedResponseFormat();
			// Acquired before any work; the finally at the end releases it on every exit,
			// including each early return during validation.
			await _semaphoreForUpdateDCReceiving.WaitAsync();
			try
			{
				try
				{
					if (record == null)
					{
						new_response = new DetailedResponseFormat();
						new_response.Success = false;
						new_response.Message = "No data!";
						resp.responseDetail.Add(new_response);
						await logger.LogAsync(compId, "UpdateDCReceiving", new_response.Message);
						return resp;
					}
					// Both header checks run before returning, so a message missing both keys gets
					// both errors.
					if (string.IsNullOrEmpty(record.ExternPOKey))
					{
						new_response.Identifier = "Header";
						new_response.Success = false;
						new_response.Message = "Error! ExternPOKey cannot be empty!";
						resp.responseDetail.Add(new_response);
					}
					if (string.IsNullOrEmpty(record.StorerKey))
					{
						new_response.Identifier = "Header";
						new_response.Success = false;
						new_response.Message = "Error! StorerKey cannot be empty!";
						resp.responseDetail.Add(new_response);
					}
					// Header errors stop here, before any database query runs.
					if (resp.responseDetail.Count > 0 || new_response.Message != null)
					{
						return resp;
					}
					// The storer key is matched against the warehouse code without regard to case.
					a_warehouse existWarehouse = await db.a_warehouse.FirstOrDefaultAsync((a_warehouse s) => s.Code.Equals(record.StorerKey, StringComparison.OrdinalIgnoreCase));
					if (existWarehouse == null)
					{
						new_response = new DetailedResponseFormat();
						new_response.Identifier = "Header";
						new_response.Success = false;
						new_response.Message = "Error! Invalid StorerKey!";
						resp.responseDetail.Add(new_response);
						return resp;
					}
					// Details is not null-checked; a null list throws here and is reported by the
					// outer catch.
					if (!record.Details.Any())
					{
						new_response = new DetailedResponseFormat();
						new_response.Identifier = "Header";
						new_response.Success = false;
						new_response.Message = "Error! Details is empty!";
						resp.responseDetail.Add(new_response);
					}
					if (resp.responseDetail.Count > 0 || new_response.Message != null)
					{
						return resp;
					}
					// The order is looked up by its reference number within the resolved warehouse
					// only, so the same number in another warehouse is not matched.
					a_receiving existReceiving = await db.a_receiving.Where((a_receiving s) => s.ReceivingRefNo == record.ExternPOKey && s.WarehouseId == existWarehouse.WarehouseId).FirstOrDefaultAsync();
					if (existReceiving == null)
					{
						new_response = new DetailedResponseFormat();
						new_response.Identifier = "Header";
						new_response.Success = false;
						new_response.Message = "Error! Order [" + record.ExternPOKey + "] not found!";
						resp.responseDetail.Add(new_response);
						return resp;
					}
					// A fully received order is rejected as a whole; serials that are already
					// received are handled per line below.
					if (existReceiving.IsReceived)
					{
						new_response = new DetailedResponseFormat();
						new_response.Identifier = "Header";
						new_response.Success = false;
						new_response.Message = "Error! Order [" + record.ExternPOKey + "] already received!";
						resp.responseDetail.Add(new_response);
						return resp;
					}
					// Dapper Plus and the inventory helpers share this connection. It is taken
					// from a fresh context and disposed when this block ends.
					using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
					{
						// These lists collect the serials to update, the distinct bin/article/UOM
						// keys whose summaries must be recomputed, and the stock transactions to
						// record. All of them are flushed only in the commit block.
						List<a_item_serial> dapperItemSerial = new List<a_item_serial>();
						List<SummaryModelSimple> dapperBinSummaries = new List<SummaryModelSimple>();
						List<TransactionModel> dapperSerialTransactions = new List<TransactionModel>();
						// Every accepted serial is moved to this staging bin; its zone is read
						// later to build the summary keys.
						a_bin receivingBin = await StandardHelper.GetStagingBinLocationWithConnAsync(existWarehouse.WarehouseId, true, false, false, false);
						// One call fetches serials for every EPC in the message, rather than one
						// lookup per line.
						List<a_item_serial> itemSerials = await GetItemSerialByEPC(record.Details.Select((GRNDetails s) => s.EPC).ToList(), false, false);
						Dictionary<string, a_item_serial> IS_dict = new Dictionary<string, a_item_serial>();
						// Skips null serials, inactive serials and serials with a blank EPC. When
						// two active serials share an EPC, the first one returned wins.
						foreach (a_item_serial itemSerial in itemSerials)
						{
							if (itemSerial != null && itemSerial.IsActive && !string.IsNullOrEmpty(itemSerial.EncodedEPC) && !IS_dict.ContainsKey(itemSerial.EncodedEPC))
							{
								IS_dict.Add(itemSerial.EncodedEPC, itemSerial);
							}
						}
						// One-based counter used in every "Detail Line n" identifier, so errors
						// point at the line's position in the incoming list.
						int i = 0;
						using (List<GRNDetails>.Enumerator detailEnumerator = record.Details.GetEnumerator())
						{
							while (detailEnumerator.MoveNext())
							{
								GRNDetails item = detailEnumerator.Current;
								i++;
								// Line numbers arrive as text and are parsed to match the integer
								// LineNo on the order's detail rows.
								int externLineNo = 9999;
								if (string.IsNullOrEmpty(item.ExternLineNo))
								{
									new_response = new DetailedResponseFormat();
									new_response.Identifier = "Detail Line " + i;
									new_response.Success = false;
									new_response.Message = "Error! ExternLineNo cannot be empty! (EPC: " + item.EPC + ", Carton: " + item.CartonId + ")";
									resp.responseDetail.Add(new_response);
								}
								else if (!int.TryParse(item.ExternLineNo, out externLineNo))
								{
									new_response = new DetailedResponseFormat();
									new_response.Identifier = "Detail Line " + i;
									new_response.Success = false;
									new_response.Message = "Error! Invalid ExternLineNo! (EPC: " + item.EPC + ", Carton: " + item.CartonId + ")";
									resp.responseDetail.Add(new_response);
								}
								// The match is made only against this order's own detail rows.
								a_receiving_detail existRD = existReceiving.a_receiving_detail.FirstOrDefault((a_receiving_detail s) => s.LineNo == externLineNo);
								if (existRD == null)
								{
									new_response = new DetailedResponseFormat();
									new_response.Identifier = "Detail Line " + i;
									new_response.Success = false;
									new_response.Message = "Error! ExternLineNo does not exist in specified PO! (EPC: " + item.EPC + ", Carton: " + item.CartonId + ")";
									resp.responseDetail.Add(new_response);
								}
								else
								{
									// The lookup upper-cases the incoming EPC. An EPC that has no
									// active serial falls back to any serial read for it.
									if (!IS_dict.TryGetValue(item.EPC.ToUpper(), out var existSerial))
									{
										existSerial = itemSerials.FirstOrDefault((a_item_serial s) => s != null && string.Equals(s.EncodedEPC, item.EPC, StringComparison.OrdinalIgnoreCase));
									}
									// The status checks run in this fixed order and report only
									// the first state that applies. For example, a serial that is
									// both received and picked is reported as already received.
									if (existSerial == null)
									{
										new_response = new DetailedResponseFormat();
										new_response.Identifier = "Detail Line " + i;
										new_response.Success = false;
										new_response.Message = "Error! EPC not found! (EPC: " + item.EPC + ", Carton: " + item.CartonId + ")";
										resp.responseDetail.Add(new_response);
									}
									else if (!existSerial.IsActive)
									{
										new_response = new DetailedResponseFormat();
										new_response.Identifier = "Detail Line " + i;
										new_response.Success = false;
										new_response.Message = "Error! EPC is deactivated! (EPC: " + item.EPC + ", Carton: " + item.CartonId + ")";
										resp.responseDetail.Add(new_response);
									}
									else if (existSerial.IsReceived)
									{
										new_response = new DetailedResponseFormat();
										new_response.Identifier = "Detail Line " + i;
										new_response.Success = false;
										new_response.Message = "Error! EPC has already been received! (EPC: " + item.EPC + ", Carton: " + item.CartonId + ")";
										resp.responseDetail.Add(new_response);
									}
									else if (existSerial.IsPicked)
									{
										new_response = new DetailedResponseFormat();
										new_response.Identifier = "Detail Line " + i;
										new_response.Success = false;
										new_response.Message = "Error! EPC is picked for delivery! (EPC: " + item.EPC + ", Carton: " + item.CartonId + ")";
										resp.responseDetail.Add(new_response);
									}
									else if (existSerial.IsIssued)
									{
										new_response = new DetailedResponseFormat();
										new_response.Identifier = "Detail Line " + i;
										new_response.Success = false;
										new_response.Message = "Error! EPC has already been issued! (EPC: " + item.EPC + ", Carton: " + item.CartonId + ")";
										resp.responseDetail.Add(new_response);
									}
									else if (existSerial.IsTransferTransit)
									{
										new_response = new DetailedResponseFormat();
										new_response.Identifier = "Detail Line " + i;
										new_response.Success = false;
										new_response.Message = "Error! EPC is being transferred in transit! (EPC: " + item.EPC + ", Carton: " + item.CartonId + ")";
										resp.responseDetail.Add(new_response);
									}
									else if (existSerial.IsDisposalTransit)
									{
										new_response = new DetailedResponseFormat();
										new_response.Identifier = "Detail Line " + i;
										new_response.Success = false;
										new_response.Message = "Error! EPC is being disposed in transit! (EPC: " + item.EPC + ", Carton: " + item.CartonId + ")";
										resp.responseDetail.Add(new_response);
									}
									else if (existSerial.IsDisposed)
									{
										new_response = new DetailedResponseFormat();
										new_response.Identifier = "Detail Line " + i;
										new_response.Success = false;
										new_response.Message = "Error! EPC is disposed! (EPC: " + item.EPC + ", Carton: " + item.CartonId + ")";
										resp.responseDetail.Add(new_response);
									}
									else if (existSerial.IsWriteOffTransit)
									{
										new_response = new DetailedResponseFormat();
										new_response.Identifier = "Detail Line " + i;
										new_response.Success = false;
										new_response.Message = "Error! EPC is being written off in transit! (EPC: " + item.EPC + ", Carton: " + item.CartonId + ")";
										resp.responseDetail.Add(new_response);
									}
									else if (existSerial.IsWriteOff)
									{
										new_response = new DetailedResponseFormat();
										new_response.Identifier = "Detail Line " + i;
										new_response.Success = false;
										new_response.Message = "Error! EPC is written-off! (EPC: " + item.EPC + ", Carton: " + item.CartonId + ")";
										resp.responseDetail.Add(new_response);
									}
									else
									{
										int? itemMasterId = existSerial.ItemMasterId;
										int lineItemMasterId = existRD.ItemMasterId;
										if (!(itemMasterId.GetValueOrDefault() == lineItemMasterId && itemMasterId.HasValue))
										{
											new_response = new DetailedResponseFormat();
											new_response.Identifier = "Detail Line " + i;
											new_response.Success = false;
											new_response.Message = "Error! EPC's article no. does not match with PO line's article no.! (EPC: " + item.EPC + ", Carton: " + item.CartonId + ")";
											resp.responseDetail.Add(new_response);
											// A mismatched article skips every quantity and state
											// change for this line.
											continue;
										}
										// This match compares the EPC without regard to case, so
										// an existing receiving serial is reused.
										a_receiving_serial existRS = existRD.a_receiving_serial.FirstOrDefault((a_receiving_serial s) => string.Equals(s.a_item_serial.EncodedEPC, item.EPC, StringComparison.OrdinalIgnoreCase) && s.IsActive);
										// A receiving serial already planned on the line and not
										// yet received is flipped to received. Otherwise a new
										// received row is attached to the line, with the carton id
										// kept in Remarks.
										if (existRS != null)
										{
											if (existRS.IsReceived)
											{
												new_response = new DetailedResponseFormat();
												new_response.Identifier = "Detail Line " + i;
												new_response.Success = false;
												new_response.Message = "Error! EPC already received! (EPC: " + item.EPC + ", Carton: " + item.CartonId + ")";
												resp.responseDetail.Add(new_response);
											}
											else
											{
												existRS.IsReceived = true;
												existRS.ReceivedBy = userId;
												existRS.ReceivedDate = DateTime.Now;
											}
										}
										else
										{
											// The new row carries both the serial's key and its
											// navigation property; the bulk merge later inserts it
											// along with the line.
											existRD.a_receiving_serial.Add(new a_receiving_serial
											{
												ReceivingDetailId = existRD.ReceivingDetailId,
												ItemSerialId = existSerial.ItemSerialId,
												Qty = existSerial.Qty,
												IsActive = true,
												CreatedBy = userId,
												CreatedDate = DateTime.Now,
												IsReceived = true,
												ReceivedBy = userId,
												ReceivedDate = DateTime.Now,
												Remarks = item.CartonId,
												a_item_serial = existSerial
											});
										}
										// Both counters grow by the serial's own quantity, not by
										// one. Example: line Qty 10, ReceivedQty 8 and serial Qty
										// 3 give 11, which exceeds 10 and records an error.
										existRD.GeneratedQty += existSerial.Qty;
										existRD.ReceivedQty += existSerial.Qty;
										// The counter changes stay in memory, but the error now in
										// the list means the commit block is skipped and nothing
										// is written.
										if (existRD.ReceivedQty > existRD.Qty)
										{
											resp.responseDetail.Add(new DetailedResponseFormat
											{
												Identifier = "Detail Line " + i,
												Success = false,
												Message = "Error! The qty of EPC exceeds the allowed inbound order qty. (EPC: " + item.EPC + ", Carton: " + item.CartonId + ")"
											});
										}
										existRD.UpdatedBy = userId;
										existRD.UpdatedDate = DateTime.Now;
										// Moves the serial to the staging bin and stamps it as
										// received; these edits are saved by the BulkUpdate of
										// dapperItemSerial.
										existSerial.BinId = receivingBin.BinId;
										existSerial.IsReceived = true;
										existSerial.ReceivedBy = userId;
										existSerial.ReceivedDate = DateTime.Now;
										existSerial.ReservedDatetime3 = DateTime.Now;
										dapperItemSerial.Add(existSerial);
										// Keeps one summary key per bin, article and UOM, so ten
										// serials of one article in one bin produce one key and
										// one recomputation.
										if (dapperBinSummaries.Find((SummaryModelSimple s) => s.BinDetail.BinId == receivingBin.BinId && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId) == null)
										{
											SummaryModelSimple binSummaryKey = new SummaryModelSimple
											{
												BinDetail = new BinDetailSimple
												{
													BinId = receivingBin.BinId,
													ZoneId = receivingBin.a_zone.ZoneId,
													WarehouseId = receivingBin.a_zone.WarehouseId
												}
											};
											int? itemMasterId3 = existSerial.ItemMasterId;
											// ItemMasterId has a value here because the article
											// check above passed.
											binSummaryKey.ItemMasterId = itemMasterId3.Value;
											itemMasterId3 = existSerial.ItemUomId;
											binSummaryKey.ItemUomId = itemMasterId3.Value;
											dapperBinSummaries.Add(binSummaryKey);
										}
										// TransactionId is left unset here. It is filled from the
										// generated receiving serial id during the bulk merge.
										dapperSerialTransactions.Add(new TransactionModel
										{
											ItemSerialId = existSerial.ItemSerialId,
											ItemMasterId = existSerial.ItemMasterId,
											Qty = existSerial.Qty,
											WarehouseId = existWarehouse.WarehouseId,
											TransactionType = TransactionType.Receiving,
											Remark = existReceiving.ReceivingRefNo,
											IsReceivingSerial = true
										});
									}
								}
							}
						}
						// Commits only when no line produced an error and the marker object is
						// still unused.
						if (resp.responseDetail.Count == 0 && new_response.Message == null)
						{
							// The order header is flagged as received and generated here, however
							// many of its lines the message covered.
							existReceiving.IsReceived = true;
							existReceiving.ReceivedBy = userId;
							existReceiving.ReceivedDate = DateTime.Now;
							existReceiving.IsGenerated = true;
							existReceiving.GeneratedBy = userId;
							existReceiving.GeneratedDate = DateTime.Now;
							try
							{
								// Opens a new, independent transaction at read-committed isolation
								// with a five-minute timeout. Async flow is enabled because the
								// block awaits helper calls inside the scope.
								TransactionOptions opts = new TransactionOptions
								{
									Timeout = TimeSpan.FromMinutes(5.0),
									IsolationLevel = IsolationLevel.ReadCommitted
								};
								using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew, opts, TransactionScopeAsyncFlowOption.Enabled))
								{
									// The mappings below must be set before the bulk calls.
									// Identity names the generated key column so inserted ids are
									// read back, and Ignore keeps the log collection from being
									// mapped as a column.
									using (DapperPlusContext context = new DapperPlusContext(connection))
									{
										context.Entity<a_receiving_serial>().Identity((a_receiving_serial s) => s.ReceivingSerialId);
										context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity((a_warehouse_summary_log x) => x.WarehouseSummaryLogId);
										context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity((a_warehouse_summary x) => x.WarehouseSummaryId)
											.Ignore((a_warehouse_summary x) => x.a_warehouse_summary_log)
											.AfterAction(delegate(DapperPlusActionKind ActionType, a_warehouse_summary x)
											{
												// After a warehouse summary row is inserted or
												// merged, its new id is copied into each child log,
												// so AlsoBulkMerge saves the logs with a valid
												// parent key.
												if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
												{
													x.a_warehouse_summary_log.ToList().ForEach(delegate(a_warehouse_summary_log s)
													{
														s.WarehouseSummaryId = x.WarehouseSummaryId;
													});
												}
											});
										context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity((a_zone_summary_log x) => x.ZoneSummaryLogId);
										context.Entity<a_zone_summary>().Table("a_zone_summary").Identity((a_zone_summary x) => x.ZoneSummaryId)
											.Ignore((a_zone_summary x) => x.a_zone_summary_log)
											.AfterAction(delegate(DapperPlusActionKind ActionType, a_zone_summary x)
											{
												// Same id hand-off for zone summaries and their
												// logs.
												if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
												{
													x.a_zone_summary_log.ToList().ForEach(delegate(a_zone_summary_log s)
													{
														s.ZoneSummaryId = x.ZoneSummaryId;
													});
												}
											});
										context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity((a_bin_summary_log x) => x.BinSummaryLogId);
										context.Entity<a_bin_summary>().Table("a_bin_summary").Identity((a_bin_summary x) => x.BinSummaryId)
											.Ignore((a_bin_summary x) => x.a_bin_summary_log)
											.AfterAction(delegate(DapperPlusActionKind ActionType, a_bin_summary x)
											{
												// Same id hand-off for bin summaries and their logs.
												if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
												{
													x.a_bin_summary_log.ToList().ForEach(delegate(a_bin_summary_log s)
													{
														s.BinSummaryId = x.BinSummaryId;
													});
												}
											});
										// Allows up to three attempts. The wait is 1 to 4 times
										// 500 ms, so 500 to 2000 ms, and the third failure is
										// rethrown to the catch below.
										int retryCount = 3;
										while (retryCount > 0)
										{
											try
											{
												// Saves the order, its details and their serials in
												// one chain. ThenForEach runs after the serial
												// merge, when the generated ReceivingSerialId values
												// exist, and copies each one into the transaction
												// for the same serial.
												context.BulkUpdate(existReceiving).ThenBulkUpdate((a_receiving s) => s.a_receiving_detail)
													.ThenBulkMerge((a_receiving_detail s) => s.a_receiving_serial)
													.ThenForEach(delegate(a_receiving_serial s)
													{
														TransactionModel serialTransaction = dapperSerialTransactions.Find((TransactionModel d) => d.ItemSerialId == s.ItemSerialId);
														if (serialTransaction != null)
														{
															serialTransaction.TransactionId = s.ReceivingSerialId;
														}
													});
												context.BulkUpdate(dapperItemSerial);
												// Runs after the chain above so each transaction
												// already carries its receiving serial id. The batch
												// key is the current time to the millisecond, 17
												// digits long.
												InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactions, userId, connection, context);
												InventorySummary inventorySumary = new InventorySummary();
												// Summaries are rebuilt bottom-up: bin, then zone,
												// then warehouse. Each helper gets the same bin keys
												// and the shared connection, and each level is
												// merged only when its helper returns rows.
												inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(dapperBinSummaries, connection);
												if (inventorySumary.BinSummaryList.Any())
												{
													context.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge((a_bin_summary summary) => summary.a_bin_summary_log);
												}
												inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(dapperBinSummaries, connection).ConfigureAwait(continueOnCapturedContext: false);
												if (inventorySumary.ZoneSummaryList.Any())
												{
													context.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge((a_zone_summary summary) => summary.a_zone_summary_log);
												}
												inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(dapperBinSummaries, connection).ConfigureAwait(continueOnCapturedContext: false);
												if (inventorySumary.WarehouseSummaryList.Any())
												{
													context.BulkMerge(inventorySumary.WarehouseSummaryList).AlsoBulkMerge((a_warehouse_summary summary) => summary.a_warehouse_summary_log);
												}
												// Setting the counter to zero ends the loop after a
												// successful pass.
												retryCount = 0;
											}
											catch (Exception)
											{
												retryCount--;
												if (retryCount > 0)
												{
													int delayMs = 500;
													await Task.Delay(new Random().Next(1, 5) * delayMs);
												}
												else
												{
													throw;
												}
											}
										}
									}
									// Reached only after the bulk writes succeed; the success
									// entry reuses the marker object.
									new_response.Success = true;
									new_response.Message = "GRN for document [" + record.ExternPOKey + "] updated successfully!";
									resp.responseDetail.Add(new_response);
									// Without Complete, disposing the scope rolls back every bulk
									// write made above.
									scope.Complete();
								}
								// Logged after the scope is disposed, so it reflects a committed
								// transaction.
								await logger.LogAsync(compId, "UpdateDCReceiving", "Dorvanix DC GRN Updated Successfully [" + record.ExternPOKey + "]");
							}
							catch (Exception ex)
							{
								// Catches the final retry failure and any other error in the
								// commit block. The scope was left without Complete, so nothing
								// was saved.
								logger.ExceptionLog(compId, "UpdateDCReceiving", ex);
								Serilog.Log.ForContext("ExceptionMessage", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(ex)).ForContext("ExceptionMessage2", ex, true).Error(ex, "GRN: {RefNo1} hit an exception error", record.ExternPOKey);
								new_response.Success = false;
								new_response.Message = "Error! GRN for document [" + record.ExternPOKey + "] could not be updated!";
								resp.responseDetail.Add(new_response);
								return resp;
							}
						}
						return resp;
					}
				}
				catch (Exception ex)
				{
					// Errors outside the commit block, such as query failures, end up here. Unlike
					// the inner catch it does not return; execution falls through to the final
					// return after the semaphore is released.
					Serilog.Log.ForContext("ExceptionMessage", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(ex)).ForContext("ExceptionMessage2", ex, true).Error(ex, "GRN: {RefNo1} hit an exception error", record.ExternPOKey);
					new_response = new DetailedResponseFormat();
					new_response.Success = false;
					new_response.Message = "Error! GRN for document " + record.ExternPOKey + " could not be updated!";
					resp.responseDetail.Add(new_response);
					await logger.LogAsync(compId, "UpdateDCReceiving", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(ex));
				}
			}
			finally
			{
				_semaphoreForUpdateDCReceiving.Release();
			}
			return resp;
		}
	}
}
