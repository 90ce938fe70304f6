/*
 * Creates and cancels picking orders received from an external integration, writing orders,
 * pickings, their detail lines and per-serial picking rows through CyrivelDataEntities.
 * CreatePickingOrder handles a batch. Each order is validated and written as an a_order with an
 * a_picking beneath it. Each detail serial is checked against its item serial state before being
 * added as an a_picking_serial, and its quantity is summed into the matching order and picking
 * detail lines. The whole batch runs in one database transaction, so a single bad order or serial
 * undoes every order in the call. CancelPickingOrder finds one active picking by reference number
 * and trip ID and, if its order has no active delivery order, marks the picking, order, detail
 * lines and picking serials inactive and clears the picked flag on their item serials.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass.PRILENOR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.V1.Logics.Integration.PRILENOR
{
	public partial class PetabytesApi
	{
		/// <summary>
		/// The method contains no await, so the work runs synchronously on the caller's thread and
		/// the returned task is already complete. A null items returns a failure at once. A null
		/// Orders list throws inside the try and comes back as the general error, while an empty
		/// list commits nothing and reports success.
		/// </summary>
		public static async Task<JsonResponse<JsonPostPickingOrderBody>> CreatePickingOrder(JsonPostPickingOrderBody items, int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
		{
			JsonResponse<JsonPostPickingOrderBody> response = new JsonResponse<JsonPostPickingOrderBody>();
			if (items != null)
			{
				using (CyrivelDataEntities context = new CyrivelDataEntities())
				{
					// One transaction spans every order in the batch, so the intermediate
					// SaveChanges calls below stay uncommitted until Commit, and every early
					// return also rolls back orders already written earlier in the same call.
					using (var transaction = context.Database.BeginTransaction())
					{
						try
						{
							foreach (PickingOrder order in items.Orders)
							{
								// Checks run in a fixed order and stop at the first failure, so
								// the response names only that one problem; this first check
								// leaves Identifier empty because there is no reference number to
								// report.
								if (string.IsNullOrEmpty(order.RefNo))
								{
									transaction.Rollback();

									response.Success = false;
									response.Identifier = "";
									response.Message = "Reference Number is missing.";
									Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
									return response;
								}

								if (order.TripID <= 0)
								{
									transaction.Rollback();

									response.Success = false;
									response.Identifier = order.RefNo;
									response.Message = "Trip ID is missing or invalid.";
									Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
									return response;
								}

								if (string.IsNullOrEmpty(order.EntityCode))
								{
									transaction.Rollback();

									response.Success = false;
									response.Identifier = order.RefNo;
									response.Message = "Entity Code is missing.";
									Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
									return response;
								}

								if (string.IsNullOrEmpty(order.WarehouseCode))
								{
									transaction.Rollback();

									response.Success = false;
									response.Identifier = order.RefNo;
									response.Message = "Warehouse Code is missing.";
									Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
									return response;
								}

								// A reference number may not appear on any picking or order,
								// active or not. Earlier orders of this batch are already saved on
								// the same context, so a RefNo repeated inside one request is also
								// rejected here.
								if (context.a_picking.Any(r => r.RefNo == order.RefNo) || context.a_order.Any(r => r.RefNo == order.RefNo))
								{
									transaction.Rollback();

									response.Success = false;
									response.Identifier = order.RefNo;
									response.Message = "Reference Number already exists.";
									Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
									return response;
								}

								// The trip ID is stored as the order's IntegrationKey and must be
								// unique across orders, again including orders saved earlier in
								// this batch.
								if (context.a_order.Any(s => s.IntegrationKey == order.TripID))
								{
									transaction.Rollback();

									response.Success = false;
									response.Identifier = order.RefNo;
									response.Message = "Trip ID already exists.";
									Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
									return response;
								}

								a_warehouse existWarehouse = context.a_warehouse.FirstOrDefault(s => s.Code == order.WarehouseCode);
								if (existWarehouse == null)
								{
									transaction.Rollback();

									response.Success = false;
									response.Identifier = order.RefNo;
									response.Message = "Warehouse is invalid.";
									Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
									return response;
								}

								a_order newOrder = new a_order
								{
									CompanyId = compId,
									WarehouseId = existWarehouse.WarehouseId,
									RefNo = order.RefNo,
									IntegrationKey = order.TripID,
									IsActive = true,
									CreatedBy = userId,
									CreatedDate = DateTime.Now
								};
								context.a_order.Add(newOrder);
								// Saved immediately so the database assigns newOrder.OrderId,
								// which the picking and order detail rows below need as their
								// foreign key.
								context.SaveChanges();

								Logger.Log(compId, "PrilenorPetabytesApiAccess", "Order[" + newOrder.RefNo + "] successfully created!", null);

								a_picking newPick = new a_picking
								{
									OrderId = newOrder.OrderId,
									WarehouseId = existWarehouse.WarehouseId,
									RefNo = order.RefNo,
									Transporter = order.Transporter,

									IsActive = true,
									CreatedBy = userId,
									CreatedDate = DateTime.Now
								};
								context.a_picking.Add(newPick);
								context.SaveChanges();

								Logger.Log(compId, "PrilenorPetabytesApiAccess", "Picking Order[" + newPick.RefNo + "] successfully created!", null);

								int runningLineNo = 0;
								List<string> pickingProcessError = new List<string>();
								// Detail errors are collected rather than returned at once, so one
								// response lists every bad serial of the order. Valid serials are
								// still written, but the rollback below discards them if any error
								// was recorded.
								foreach (PickingOrderDetail detail in order.Details)
								{
									// Each error entry reads "[serial, reason]"; when the serial
									// itself is missing, the serial part is left empty.
									if (string.IsNullOrEmpty(detail.Serial))
									{
										pickingProcessError.Add("[, Serial number is missing]");
										continue;
									}

									if (string.IsNullOrEmpty(detail.EPC))
									{
										pickingProcessError.Add("[" + detail.Serial + ", EPC is missing]");
										continue;
									}

									if (string.IsNullOrEmpty(detail.ItemType))
									{
										pickingProcessError.Add("[" + detail.Serial + ", Item Type is missing]");
										continue;
									}

									// A serial is refused if its active item serial row is already
									// flagged as picked.
									if (context.a_item_serial.Any(s => s.Serial == detail.Serial && s.IsActive && s.IsPicked))
									{
										pickingProcessError.Add("[" + detail.Serial + ", Serial Number already picked]");
										continue;
									}

									// A serial is also refused if an active picking serial already
									// points at it, unless the first delivery order serial linked
									// to that picking serial is a return, which lets a returned
									// serial be picked again.
									if (context.a_picking_serial.Any(r => r.a_item_serial.Serial == detail.Serial && r.IsActive && !(r.a_delivery_order_serial.Any() && r.a_delivery_order_serial.FirstOrDefault().IsReturn)))
									{
										pickingProcessError.Add("[" + detail.Serial + ", Picking Serial Number already exists]");
										continue;
									}

									// Only a serial that is active, received, not picked and not
									// issued can be picked; anything else, including an unknown
									// serial, is reported as invalid.
									a_item_serial existSerial = context.a_item_serial.FirstOrDefault(s => s.Serial == detail.Serial && s.IsActive && s.IsReceived && !s.IsPicked && !s.IsIssued);
									if (existSerial == null)
									{
										pickingProcessError.Add("[" + detail.Serial + ", Invalid Serial]");
										continue;
									}

									a_item_master existMaster = existSerial.a_item_master;
									if (existMaster == null)
									{
										pickingProcessError.Add("[" + detail.Serial + ", Invalid Code]");
										continue;
									}

									a_item_uom existUom = existSerial.a_item_uom;
									if (existUom == null)
									{
										pickingProcessError.Add("[" + detail.Serial + ", Invalid Uom]");
										continue;
									}

									// Serials of the same item and uom in one order share one
									// active order detail line, which is either found here or
									// created below.
									a_order_detail existOrderDetail = context.a_order_detail.FirstOrDefault(r => r.OrderId == newOrder.OrderId && r.ItemMasterId == existMaster.ItemMasterId && r.ItemUomId == existUom.ItemUomId && r.IsActive == true);
									if (existOrderDetail == null)
									{
										runningLineNo++;

										a_order_detail newOrderDetail = new a_order_detail
										{
											OrderId = newOrder.OrderId,
											LineNo = runningLineNo,
											ItemMasterId = existMaster.ItemMasterId,
											ItemUomId = existUom.ItemUomId,
											IsActive = true,
											CreatedBy = userId,
											CreatedDate = DateTime.Now
										};
										context.a_order_detail.Add(newOrderDetail);
										context.SaveChanges();

										existOrderDetail = newOrderDetail;

										Logger.Log(compId, "PrilenorPetabytesApiAccess", $"Order Detail[{newOrder.RefNo}, LineNo: {runningLineNo}] successfully created!", null);
									}

									// The picking detail is matched by its order detail, so each
									// order detail line has one active picking detail that
									// collects all its serials.
									a_picking_detail PickingDetail = context.a_picking_detail.FirstOrDefault(r => r.OrderDetailId == existOrderDetail.OrderDetailId && r.IsActive);
									if (PickingDetail == null)
									{
										a_picking_detail newPicDetail = new a_picking_detail
										{
											PickingId = newPick.PickingId,
											OrderDetailId = existOrderDetail.OrderDetailId,

											IsActive = true,
											CreatedBy = userId,
											CreatedDate = DateTime.Now
										};
										context.a_picking_detail.Add(newPicDetail);
										context.SaveChanges();

										PickingDetail = newPicDetail;

										Logger.Log(compId, "PrilenorPetabytesApiAccess", "Picking Order Detail[Order: " + newPick.RefNo + "] successfully created!", null);
									}

									// The quantity is copied from the item serial row, not from
									// the request, and the request's ItemType is stored in
									// ReceivingContainer.
									a_picking_serial newPicSerial = new a_picking_serial
									{
										PickingDetailId = PickingDetail.PickingDetailId,
										ItemSerialId = existSerial.ItemSerialId,
										Qty = existSerial.Qty,
										ReceivingContainer = detail.ItemType,

										IsActive = true,
										CreatedBy = userId,
										CreatedDate = DateTime.Now
									};
									context.a_picking_serial.Add(newPicSerial);
									context.SaveChanges();

									Logger.Log(compId, "PrilenorPetabytesApiAccess", "Picking Order Serial[Order: " + newPick.RefNo + ", Serial: " + detail.Serial + "] successfully created!", null);

									// Update Order Detail Qty
									existOrderDetail.Qty = existOrderDetail.Qty + newPicSerial.Qty;
									existOrderDetail.UpdatedBy = userId;
									existOrderDetail.UpdatedDate = DateTime.Now;

									// Update Picking Detail Qty
									PickingDetail.Qty = PickingDetail.Qty + newPicSerial.Qty;
									PickingDetail.UpdatedBy = userId;
									PickingDetail.UpdatedDate = DateTime.Now;

									// Each serial adds its own Qty to both the order detail and
									// the picking detail; two serials of quantity 5 and 3 on the
									// same line leave both at 8.
									context.SaveChanges();

									Logger.Log(compId, "PrilenorPetabytesApiAccess", "Order Detail[Order: " + newOrder.RefNo + "] qty successfully updated!", null);
									Logger.Log(compId, "PrilenorPetabytesApiAccess", "Picking Order Detail[Order: " + newPick.RefNo + "] qty successfully updated!", null);
								}

								// Any collected error discards this order and all earlier orders
								// of the batch. The message joins the entries, giving text such as
								// "[S1, EPC is missing], [S2, Invalid Serial]".
								if (pickingProcessError.Any())
								{
									transaction.Rollback();

									response.Success = false;
									response.Identifier = order.RefNo;
									response.Message = string.Join(", ", pickingProcessError);
									Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
									return response;
								}
							}

							// Reached only when every order and every serial passed, so the batch
							// is committed as a whole; Identifier is left unset on success.
							transaction.Commit();

							response.Success = true;
							response.Message = "Picking Order created successfully.";
							Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
							return response;
						}
						catch (Exception ex)
						{
							// Rolls back everything written in the call, whichever order or serial
							// was being processed when the exception was thrown.
							transaction.Rollback();
							response.Success = false;
							// The full exception text, stack included, goes into the log only; the
							// response carries a general message.
							response.Message = "An error occurred while processing the request.";
							Logger.Log(compId, "PrilenorPetabytesApiAccess", "An error occurred while processing the request, " + ex, null);
							return response;
						}
					}
				}
			}
			else
			{
				// A null body returns before any database context is opened.
				response.Success = false;
				response.Message = "Input Json Body is empty!";
				Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
				return response;
			}
		}

		/// <summary>
		/// Unlike creation, no explicit transaction is opened: all changes are tracked in memory
		/// and written by the single SaveChanges call below. Like creation, it contains no await
		/// and completes synchronously.
		/// </summary>
		public static async Task<JsonResponse<JsonDeletePickingOrderBody>> CancelPickingOrder(JsonDeletePickingOrderBody items, int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
		{
			JsonResponse<JsonDeletePickingOrderBody> response = new JsonResponse<JsonDeletePickingOrderBody>();
			if (items != null)
			{
				using (CyrivelDataEntities context = new CyrivelDataEntities())
				{
					try
					{
						if (string.IsNullOrEmpty(items.RefNo))
						{
							response.Success = false;
							response.Identifier = "";
							response.Message = "Reference Number is missing.";
							Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
							return response;
						}

						if (items.TripID <= 0)
						{
							response.Success = false;
							response.Identifier = items.RefNo;
							response.Message = "Trip ID is missing or invalid.";
							Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
							return response;
						}

						// The picking must be active, and its order's IntegrationKey must equal
						// the trip ID. A reference number paired with a different trip, or a
						// picking that is already cancelled, gets the not-found response.
						a_picking exist = context.a_picking.FirstOrDefault(r => r.RefNo == items.RefNo && r.a_order.IntegrationKey == items.TripID && r.IsActive);
						if (exist != null)
						{
							// The lifted comparison is true only when the delivery order
							// collection exists and holds no active entry. A null collection
							// yields null, which is not false, so it falls to the refusal branch.
							// For example, an order whose only delivery order is cancelled can be
							// cancelled, while one with an active delivery order cannot.
							if (exist.a_order.a_delivery_order?.Any(d => d.IsActive) == false)
							{
								exist.IsActive = false;
								exist.IsCancelled = true;
								exist.CancelledBy = userId;
								exist.CancelledDate = DateTime.Now;

								exist.UpdatedBy = userId;
								exist.UpdatedDate = DateTime.Now;

								exist.a_order.IsActive = false;
								exist.a_order.IsCancelled = true;
								exist.a_order.CancelledBy = userId;
								exist.a_order.CancelledDate = DateTime.Now;

								exist.a_order.UpdatedBy = userId;
								exist.a_order.UpdatedDate = DateTime.Now;

								// Rows are flagged inactive rather than removed. The IsActive
								// filters in creation then ignore these picking serials and order
								// lines, but the reference number stays taken because the
								// duplicate check in creation does not filter on IsActive.
								foreach (a_picking_detail pickDetail in exist.a_picking_detail)
								{
									pickDetail.IsActive = false;
									pickDetail.DeactivatedBy = userId;
									pickDetail.DeactivatedDate = DateTime.Now;
									pickDetail.UpdatedBy = userId;
									pickDetail.UpdatedDate = DateTime.Now;

									pickDetail.a_order_detail.IsActive = false;
									pickDetail.a_order_detail.DeactivatedBy = userId;
									pickDetail.a_order_detail.DeactivatedDate = DateTime.Now;
									pickDetail.a_order_detail.UpdatedBy = userId;
									pickDetail.a_order_detail.UpdatedDate = DateTime.Now;

									foreach (a_picking_serial pickSerial in pickDetail.a_picking_serial)
									{
										pickSerial.IsActive = false;
										pickSerial.DeactivatedBy = userId;
										pickSerial.DeactivatedDate = DateTime.Now;

										// Clearing IsPicked returns the item serial to the set
										// that creation accepts, provided it is still received and
										// not issued.
										if (pickSerial.a_item_serial.IsPicked == true)
										{
											pickSerial.a_item_serial.IsPicked = false;
											pickSerial.a_item_serial.UpdatedDate = DateTime.Now;
										}
									}
								}

								// All flag changes on the picking, order, details, serials and
								// item serials are written together here, so an exception before
								// this point leaves the database unchanged.
								context.SaveChanges();

								response.Success = true;
								response.Message = "Picking order[" + items.RefNo + "] successfully cancelled.";
								Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
								return response;
							}
							else
							{
								response.Success = false;
								response.Identifier = items.RefNo;
								response.Message = "Existing Delivery Order for this order is not cancelled yet";
								Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
								return response;
							}
						}
						else
						{
							response.Success = false;
							response.Identifier = items.RefNo;
							response.Message = "No matching picking order with trip id found.";
							Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
							return response;
						}
					}
					catch (Exception ex)
					{
						// There is no explicit transaction to roll back; the full exception goes
						// only to the log, and the caller gets the general message.
						response.Success = false;
						response.Message = "An error occurred while processing the request.";
						Logger.Log(compId, "PrilenorPetabytesApiAccess", "An error occurred while processing the request, " + ex, null);
						return response;
					}
				}
			}
			else
			{
				response.Success = false;
				response.Message = "Input Json Body is empty!";
				Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
				return response;
			}
		}
	}
}
