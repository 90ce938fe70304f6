/*
 * Serves three receiving endpoints that return the serials of receiving orders as JsonItemSerial
 * lists inside a JsonItemSerialResponse. Each endpoint first checks View access on Receiving
 * through AclHelper.hasApiAccess. It then opens its own CyrivelDataEntities context, finds orders
 * of the caller's company, walks their details to receiving serials, and copies item serial, item
 * master and UOM fields into the response. The single-order endpoint lists serials still waiting
 * to be received. The multi-order endpoint switches between receiving and putaway filters and can
 * attach a suggested bin. The by-code endpoint narrows details to requested item and UOM codes.
 */
using Cyrivel.Api.Hubs;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Models;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Services;
using Cyrivel.Data.Model;
using JsonDataClass;
using MiniProfiler.Integrations;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class ReceivingController : ControllerBase
    {

		/// <summary>
		/// Returns the serials still to be received for one order, looked up by ReceivingRefNo from
		/// the query string. Success is true with an empty list when the order exists but nothing
		/// qualifies, and false only when access is denied or no matching order is found.
		/// </summary>
		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetReceivingOrderSerials")]
		[HttpGet]
		public async Task<JsonResult> GetReceivingOrderSerials(string orderNo)
		{
			var resp = new JsonItemSerialResponse();
			var log = new LogHelper
			{
				Controller = "Receiving",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetReceivingOrderSerials"
			};

			// Checks View permission on Receiving for the user, company and client IP; only a true
			// result lets the method reach the database.
			if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
			{
				using (CyrivelDataEntities db = new CyrivelDataEntities())
				{
					var userCompanyId = _userService.GetUserCompanyId();
					// Only an active order of the caller's company that is neither received nor
					// cancelled matches; if several orders share the ref no, only one of them is
					// used.
					var order = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.CompanyId == userCompanyId && x.IsActive && !x.IsReceived && !x.IsCancelled);
					if (order != null)
					{
						// Keeps details with quantity still outstanding: Qty 10 with ReceivedQty 7
						// leaves 3 and is kept, while Qty 10 with ReceivedQty 10 is dropped.
						var orderDetailList = order.a_receiving_detail.Where(x => x.IsActive && x.Qty - x.ReceivedQty > 0).ToList();
						if (orderDetailList != null)
						{
							var jsonSerialNos = new List<JsonItemSerial>();

							foreach (var orderDetail in orderDetailList)
							{
								// A serial qualifies once its label is printed, provided it is
								// active, not flagged as a discrepancy, not put away and not yet
								// received.
								var receivingSerials = orderDetail.a_receiving_serial
								.Where(x => x.IsActive
											&& !x.IsDiscrepancy
											&& !x.IsPutaway
											&& !x.IsReceived
											&& x.IsPrinted).ToList();

								if (receivingSerials != null)
								{
									foreach (var receivingSerial in receivingSerials)
									{
										// Ids, serial, EPC and codes come from the linked item
										// serial and its item master and UOM, while Qty comes from
										// the receiving serial row itself.
										var jsonSerial = new JsonItemSerial
										{
											ItemSerialId = receivingSerial.a_item_serial.ItemSerialId,
											ReceivingSerialId = receivingSerial.ReceivingSerialId,
											BinId = receivingSerial.a_item_serial.BinId,
											ItemMasterId = receivingSerial.a_item_serial.ItemMasterId,
											ItemUomId = receivingSerial.a_item_serial.ItemUomId,
											SerialNo = receivingSerial.a_item_serial.Serial,
											EpcNo = receivingSerial.a_item_serial.EncodedEPC,
											Qty = receivingSerial.Qty,
											ItemMasterCode = receivingSerial.a_item_serial.a_item_master.Code,
											Description = receivingSerial.a_item_serial.a_item_master.Description,
											ItemUomCode = receivingSerial.a_item_serial.a_item_uom.Code,
										};

										jsonSerialNos.Add(jsonSerial);
									}
								}
							}

							// Serials from all qualifying details are flattened into one list in
							// detail order.
							resp.Success = true;
							resp.SerialNos = jsonSerialNos;
						}
					}
					else
					{
						// A missing ref no, another company's order, or one that is inactive,
						// received or cancelled are all reported the same way.
						resp.Success = false;
						resp.Message = "Order not found";
						if (_userService.GetUserCompany().EnableDebugMode)
						{
						}
					}
				}
			}
			else
			{
				// Reached when the access check fails; no database context is opened on this path.
				resp.Success = false;
				resp.Message = "Not authenticated!";
				if (_userService.GetUserCompany().EnableDebugMode)
				{
				}
			}

			return new JsonResult(resp);
		}

		/// <summary>
		/// Collects serials across several orders for either receiving or putaway, chosen by
		/// IsReceiving, and when IsPutaway is set also fills SuggestedLocations with a bin code.
		/// Order numbers that match nothing are skipped, but an already received order in receiving
		/// mode ends the request with a failure and drops serials gathered so far.
		/// </summary>
		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetMultiReceivingOrderSerials")]
		[HttpPut]
		public async Task<JsonResult> GetMultiReceivingOrderSerials(JsonOrderQuery orderQuery)
		{
			var resp = new JsonItemSerialResponse();
			var log = new LogHelper
			{
				Controller = "Receiving",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetMultiReceivingOrderSerials"
			};

			if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
			{
				using (CyrivelDataEntities db = new CyrivelDataEntities())
				{
					var userCompanyId = _userService.GetUserCompanyId();
					// All of the company's receiving orders are loaded once and matched in memory
					// for each requested ref no; the bin tables are loaded whole and filtered per
					// serial in the bin suggestion below.
					var orderListing = await db.a_receiving.Where(x => x.CompanyId == userCompanyId).ToListAsync();
					var masterBinListing = await db.a_item_master_bin.ToListAsync();
					var binListing = await db.a_bin.ToListAsync();
					var summaryListing = await db.a_bin_summary.ToListAsync();

					var jsonSerialNos = new List<JsonItemSerial>();
					// Declared once for the request, so a serial for which no bin qualifies keeps
					// the code picked for an earlier serial.
					var preferredLocation = string.Empty;

					// Order numbers are processed in list order; a number given twice adds its
					// serials twice.
					foreach (var orderNo in orderQuery.OrderList)
					{
						// Get order matching ref no.
						var order = orderListing.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsCancelled);
						// Receiving mode also excludes closed orders, putaway mode accepts them;
						// both exclude orders already put away or cancelled.
						if(orderQuery.IsReceiving)
                        {
							order = orderListing.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsPutaway && !x.IsClosed && !x.IsCancelled);
						}
						else
                        {
							order = orderListing.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsPutaway && !x.IsCancelled);
						}
						
						if (order != null)
						{
							if(orderQuery.IsReceiving)
                            {
								// Any requested order that has finished receiving stops the whole
								// request, even if other orders would qualify.
								if(order.IsReceived)
								{
									resp.Success = false;
									resp.Message = "Selected order/orders completed receiving";

									return new JsonResult(resp);
								}
							}
							else
                            {
								if (order.IsPutaway)
								{
									resp.Success = false;
									resp.Message = "Selected order/orders completed putaway";

									return new JsonResult(resp);
								}
							}

							List<a_receiving_detail> orderDetailList = null;

							// Receiving mode keeps details with Qty above ReceivedQty, putaway
							// mode keeps details with ReceivedQty above PutawayQty; for Qty 10,
							// ReceivedQty 10 and PutawayQty 4 only putaway mode keeps the detail,
							// with 6 left to store.
							if (orderQuery.IsReceiving)
								orderDetailList = order.a_receiving_detail.Where(x => x.IsActive && x.Qty - x.ReceivedQty > 0).ToList();
							else
                            {
								orderDetailList = order.a_receiving_detail.Where(x => x.IsActive && x.ReceivedQty - x.PutawayQty > 0).ToList();
							}
							
							if (orderDetailList != null)
							{
								foreach (var orderDetail in orderDetailList)
								{
									List<a_receiving_serial> receivingSerials = null;

									// Receiving mode takes printed serials not yet received;
									// putaway mode takes printed serials already received but not
									// put away whose item serial is not marked missing.
									if (orderQuery.IsReceiving)
										receivingSerials = orderDetail.a_receiving_serial
									.Where(x => x.IsActive
												&& !x.IsDiscrepancy
												&& !x.IsPutaway
												&& !x.IsReceived
												&& x.IsPrinted).ToList();
									else
									{
										receivingSerials = orderDetail.a_receiving_serial
									.Where(x => x.IsActive
												&& !x.IsDiscrepancy
												&& !x.IsPutaway
												&& x.IsReceived
												&& x.IsPrinted
												&& !x.a_item_serial.IsMissing).ToList();
									}

									if (receivingSerials != null)
									{
										foreach (var receivingSerial in receivingSerials)
										{
											// IsPutaway is a separate flag from IsReceiving, so a
											// suggestion is computed only when the caller sets it,
											// once per serial.
											if (orderQuery.IsPutaway)
											{
												// Candidate bins are those linked to the detail's
												// item master in the order's warehouse, matched by
												// warehouse code, then grouped by bin code in order
												// of first appearance.
												var masterList = masterBinListing
												.Where(x => x.ItemMasterId == receivingSerial.a_receiving_detail.ItemMasterId && x.a_bin.a_zone.a_warehouse.Code == order.a_warehouse.Code)
											   .GroupBy(y => y.a_bin.Code)
											   .Select(s =>
											   {
												   var binModel = new BinModel { Code = s.FirstOrDefault().a_bin.Code };
												   // Sums over every link in the group, so a bin linked
												   // twice to the item adds its summary count twice.
												   binModel.TotalCount = s.Sum(c => c.a_bin.a_bin_summary.Count);
												   // A bin without MaxQty is treated as holding one
												   // unit.
												   binModel.MaxQty = s.FirstOrDefault().a_bin.MaxQty == null ? 1 : s.FirstOrDefault().a_bin.MaxQty.Value;
												   return binModel;
											   }).ToList();

												if (masterList != null && masterList.Count > 0)
												{
													foreach (var binData in masterList)
													{
														// The first bin that is empty or below capacity
														// wins: bin A with MaxQty 5 and TotalCount 5 is
														// skipped, then bin B with no MaxQty (1) and
														// TotalCount 0 is chosen. If none qualifies,
														// preferredLocation is left unchanged.
														if (binData.TotalCount == 0)
														{
															preferredLocation = binData.Code;
															break;
														}
														else if (binData.MaxQty > binData.TotalCount)
														{
															preferredLocation = binData.Code;
															break;
														}
													}
												}
												else
												{
													// Fallback when the item has no linked bins in this
													// warehouse: active bins there that are not
													// receiving, picking or issuance staging bins are
													// tried with the same first-fit rule.
													if (binListing != null)
													{
														var defaultList = binListing
															.Where(x => x.IsActive && x.a_zone.a_warehouse.Code == order.a_warehouse.Code
														 && x.IsReceivingStaging == false && x.IsPickingStaging == false && x.IsIssuanceStaging == false)
															.GroupBy(y => y.Code)
															.Select(s =>
															{
																var binModel = new BinModel { Code = s.FirstOrDefault().Code };
																binModel.TotalCount = s.Sum(c => c.a_bin_summary.Count);
																binModel.MaxQty = s.FirstOrDefault().MaxQty == null ? 1 : s.FirstOrDefault().MaxQty.Value;
																return binModel;
															}).ToList();

														foreach (var binData in defaultList)
														{
															if (binData.TotalCount == 0)
															{
																preferredLocation = binData.Code;
																break;
															}
															else if (binData.MaxQty > binData.TotalCount)
															{
																preferredLocation = binData.Code;
																break;
															}
														}
													}
												}
											}

											// Adds weight, remark, the suggested bin and the
											// owning order's id to the fields returned by the
											// single-order endpoint.
											var jsonSerial = new JsonItemSerial
											{
												SerialNo = receivingSerial.a_item_serial.Serial,
												ItemSerialId = receivingSerial.a_item_serial.ItemSerialId,
												ReceivingSerialId = receivingSerial.ReceivingSerialId,
												BinId = receivingSerial.a_item_serial.BinId,
												ItemMasterId = receivingSerial.a_item_serial.ItemMasterId,
												ItemUomId = receivingSerial.a_item_serial.ItemUomId,
												EpcNo = receivingSerial.a_item_serial.EncodedEPC,
												Qty = receivingSerial.Qty,
												ItemMasterCode = receivingSerial.a_item_serial.a_item_master.Code,
												Description = receivingSerial.a_item_serial.a_item_master.Description,
												ItemUomCode = receivingSerial.a_item_serial.a_item_uom.Code,
												Weight = receivingSerial.a_item_serial.Weight,
												Remarks = receivingSerial.a_item_serial.Remark,
												SuggestedLocations = preferredLocation,
												OrderId = order.ReceivingId,
											};

											jsonSerialNos.Add(jsonSerial);
										}
									}
								}
							}
						}
					}

					// Success is true even when no order matched and the list is empty.
					resp.SerialNos = jsonSerialNos;
					resp.Success = true;
				}
			}
			else
			{
				resp.Success = false;
				resp.Message = "Not authenticated!";
				if (_userService.GetUserCompany().EnableDebugMode)
				{
				}
			}

			return new JsonResult(resp);
		}

		/// <summary>
		/// Returns serials still to be received only for details whose item master and UOM codes
		/// match an entry in DetailList, across the listed orders. Unlike the multi-order endpoint,
		/// an unknown order number ends the request with a failure instead of being skipped.
		/// </summary>
		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetMultiReceivingOrderSerialsByCode")]
		[HttpPut]
		public async Task<JsonResult> GetMultiReceivingOrderSerialsByCode(JsonOrderQuery orderQuery)
		{
			var resp = new JsonItemSerialResponse();
			var log = new LogHelper
			{
				Controller = "Receiving",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetMultiReceivingOrderSerialsByCode"
			};

			if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
			{
				using (CyrivelDataEntities db = new CyrivelDataEntities())
				{
					var userCompanyId = _userService.GetUserCompanyId();
					// Matching is done in memory against all orders of the caller's company;
					// inactive, closed and cancelled orders count as not found.
					var orderListing = await db.a_receiving.Where(x => x.CompanyId == userCompanyId).ToListAsync();
					var jsonSerialNos = new List<JsonItemSerial>();

					foreach (var orderNo in orderQuery.OrderList)
					{
						// Get order matching ref no.
						var order = orderListing.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);
						if (order != null)
						{
							if (!order.IsReceived)
							{
								// Each DetailList entry is matched on its own, so an entry
								// repeated in the list returns its serials again.
								foreach (var detail in orderQuery.DetailList)
								{
									// Both the item master code and the UOM code must equal the
									// entry's, and the detail must still have quantity
									// outstanding.
									var orderDetailList = order.a_receiving_detail.Where(x => x.IsActive && x.Qty - x.ReceivedQty > 0 && x.a_item_master.Code == detail.ItemMasterCode && x.a_item_uom.Code == detail.ItemUomCode).ToList();
									if (orderDetailList != null)
									{
										foreach (var orderDetail in orderDetailList)
										{
											var receivingSerials = orderDetail.a_receiving_serial
												.Where(x => x.IsActive
															&& !x.IsDiscrepancy
															&& !x.IsPutaway
															&& !x.IsReceived
															&& x.IsPrinted).ToList();


											if (receivingSerials != null)
											{
												foreach (var receivingSerial in receivingSerials)
												{
													// DisplayQty divides Qty by the detail UOM's
													// Multiplier when the company enables UOM
													// conversion, so Qty 24 with Multiplier 12 shows 2;
													// otherwise it repeats Qty. Batch is returned here
													// as well.
													var jsonSerial = new JsonItemSerial
													{
														ItemSerialId = receivingSerial.a_item_serial.ItemSerialId,
														ReceivingSerialId = receivingSerial.ReceivingSerialId,
														BinId = receivingSerial.a_item_serial.BinId,
														ItemMasterId = receivingSerial.a_item_serial.ItemMasterId,
														ItemUomId = receivingSerial.a_item_serial.ItemUomId,
														SerialNo = receivingSerial.a_item_serial.Serial,
														Batch = receivingSerial.a_item_serial.Batch,
														EpcNo = receivingSerial.a_item_serial.EncodedEPC,
														Qty = receivingSerial.Qty,
														DisplayQty = _userService.GetUserCompany().EnableUOMConversion ? receivingSerial.Qty / receivingSerial.a_receiving_detail.a_item_uom.Multiplier : receivingSerial.Qty,
														ItemMasterCode = receivingSerial.a_item_serial.a_item_master.Code,
														Description = receivingSerial.a_item_serial.a_item_master.Description,
														ItemUomCode = receivingSerial.a_item_serial.a_item_uom.Code,
														OrderId = order.ReceivingId,
													};
													jsonSerialNos.Add(jsonSerial);
												}
											}
										}
									}
								}
							}
							else
							{
								// A received order fails the whole request and drops serials
								// already gathered for earlier orders.
								resp.Success = false;
								resp.Message = "Selected order/orders compeleted receiving";
								if (_userService.GetUserCompany().EnableDebugMode)
								{
								}

								return new JsonResult(resp);
							}
						}
						else
						{
							// A missing order takes the same early exit, so a successful response
							// never covers only part of the listed orders.
							resp.Success = false;
							resp.Message = "Order not found";
							if (_userService.GetUserCompany().EnableDebugMode)
							{
							}

							return new JsonResult(resp);
						}
					}

					// Reached only after every listed order was found and not yet received; an
					// empty OrderList gives success with an empty list.
					resp.Success = true;
					resp.SerialNos = jsonSerialNos;
				}
			}
			else
			{
				resp.Success = false;
				resp.Message = "Not authenticated!";
				if (_userService.GetUserCompany().EnableDebugMode)
				{
				}
			}

			return new JsonResult(resp);
		}
	}
}
