/*
 * Exposes an integration API over receiving orders held in an Entity Framework context: two reads
 * turn a_receiving rows with their detail and serial rows into JSON order objects, and four writes
 * create, upsert, update, close, cancel or post those orders. Every action follows the same path:
 * it builds a LogHelper for the caller, checks API access through AclHelper, validates the request
 * step by step, and fills a response object whose Success and Message fields carry the outcome in
 * place of an HTTP status. The writes resolve the warehouse by code first and take the company id
 * from it. The create and update writes then match request lines to item masters and UOMs by code
 * before saving through the shared context field.
 */
using Cyrivel.Core.Models;
using Cyrivel.Data.Model;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Core.Helpers;
using System.Data.Entity;

namespace Cyrivel.Api.Controllers.V1.Integration
{
	/// <summary>
	/// ApiExplorerSettings with IgnoreApi set keeps these actions out of generated API descriptions
	/// such as Swagger, so the SwaggerOperation summaries below are not published.
	/// </summary>
	[ApiController, Route("api/v1/integration/[controller]"), ApiExplorerSettings(IgnoreApi = true)]
	public class ReceivingIntegrationController : ControllerBase
    {
		/// <summary>
		/// Supplies the caller's username, user id, company id and company settings; each action
		/// calls it again wherever it needs one of these values.
		/// </summary>
		private readonly IUserService _userService;
		/// <summary>
		/// One context is created with the controller instance, and every action reads and saves
		/// through it. Entity changes stay tracked in it until SaveChangesAsync is called, so an
		/// early return before that call leaves nothing written.
		/// </summary>
		private CyrivelDataEntities db = new CyrivelDataEntities();

		public ReceivingIntegrationController(IUserService userService)
		{
			_userService = userService;
		}

		/// <summary>
		/// Get all receiving completed orders
		/// </summary>
		/// <returns>Response with list of Receiving orders</returns>
		/// <response code="201">Response with success state and message</response>
		/// <response code="400">Request invalid</response>
		[Authorize, HttpGet, Route("GetAllReceivingOrdersIntg"), SwaggerOperation(Summary = "Returns authentication token after successful login")]
		public async Task<JsonResult> GetAllCompletedReceivingOrders()
		{
			// Starts empty; each branch below sets Success and, in most cases, Message before the
			// single return at the end.
			JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
			// Carries the controller name, client IP, username and action name for every Log call
			// in this request; each call adds a company id, an area and the text.
			LogHelper Logger = new LogHelper
			{
				Controller = ControllerType.Receiving.ToString(),
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetAllReceivingOrders"
			};
			// The access check and all queries sit inside this try, so any exception, including
			// one from a missing navigation row, becomes a failed response carrying the exception
			// message.
			try
			{
				// Access is checked with the Create action type for the Receiving controller,
				// using the caller's username, company and IP. A refusal produces the "Not
				// authenticated!" response.
				if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
				{
					// Scoped to the caller's own company, unlike the write actions, which take the
					// company from the warehouse.
					var companyId = _userService.GetUserCompanyId();
					// Selects orders that are active, received and generated but not closed,
					// cancelled or posted. These are the same flags UpdateReceivingOrderPosting
					// requires, plus not yet posted, so this list is the set still waiting to be
					// posted.
					List<a_receiving> orders = await db.a_receiving.Where(x => x.CompanyId == companyId && x.IsActive && x.IsReceived && x.IsGenerated && !x.IsClosed && !x.IsCancelled && !x.IsPosted).ToListAsync();
					if (orders != null)
					{
						List<JsonItemOrder> orderList = new List<JsonItemOrder>();
						foreach (a_receiving order in orders)
						{
							// DeliveryDate falls back to the current time when ReceivedDate is
							// empty, and SupplierCode becomes "DEFAULT" when the order has no
							// VendorId. The warehouse code is read through the navigation property
							// and needs a linked warehouse row.
							JsonItemOrder orderProp = new JsonItemOrder
							{
								OrderNo = order.ReceivingRefNo,
								DeliveryDate = order.ReceivedDate.HasValue ? order.ReceivedDate.GetValueOrDefault() : DateTime.Now,
								CreatedDate = order.CreatedDate,
								Remark = order.Remark,
								WarehouseCode = order.a_warehouse.Code,
								SupplierCode = order.VendorId.HasValue ? order.a_vendor.Code : "DEFAULT",
							};

							List<JsonItemOrderDetails> orderDetailsList = new List<JsonItemOrderDetails>();
							// The details are copied to a list first and mapped one by one,
							// keeping their stored order.
							List<a_receiving_detail> receivingDetails = order.a_receiving_detail.ToList();
							foreach (a_receiving_detail receivingDetail in receivingDetails)
							{
								// Collects the supplier serials of the line into one string. Only
								// serial rows with ItemSerialId above 0 count, and each adds its
								// SupplierSerial followed by a semicolon and two spaces, so
								// serials S1 and S2 give "S1;  S2;  ". A line with no such serial
								// gets an empty string.
								string serials = "";
								foreach (a_receiving_serial serial in receivingDetail.a_receiving_serial)
								{
									if (serial.ItemSerialId > 0)
									{
										serials += serial.a_item_serial.SupplierSerial + ";  ";
									}
								}

								// OrderQty is the quantity still outstanding, Qty minus
								// ReceivedQty: Qty 10 with ReceivedQty 4 gives 6. Remark carries
								// the serial string built above, not the line's own remark, and
								// ItemUomCode is empty when the line has no UOM.
								JsonItemOrderDetails orderDetail = new JsonItemOrderDetails
								{
									OrderNo = order.ReceivingRefNo,
									OrderQty = receivingDetail.Qty - receivingDetail.ReceivedQty,
									GeneratedQty = receivingDetail.GeneratedQty,
									ReceivedQty = receivingDetail.ReceivedQty,
									DiscrepancyQty = receivingDetail.DiscrepancyQty,
									ItemMasterCode = receivingDetail.a_item_master.Code,
									Description = receivingDetail.a_item_master.Description,
									ItemUomCode = receivingDetail.a_item_uom != null ? receivingDetail.a_item_uom.Code : "",
									Remark = serials,
									LineNo = receivingDetail.LineNo,
								};
								orderDetailsList.Add(orderDetail);
							}
							orderProp.OrderDetails = orderDetailsList;
							orderList.Add(orderProp);
						}
						// Success is set only once every order and line has been mapped; an
						// exception partway leaves Orders unset and goes to the catch.
						resp.Orders = orderList;
						resp.Success = true;
					}
					else
					{
						resp.Success = false;
						resp.Message = "No orders found";
						// Error logging in every branch of this controller happens only when the
						// caller's company has EnableDebugMode switched on.
						if(_userService.GetUserCompany().EnableDebugMode)
							Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
					}
				}
				else
				{
					resp.Success = false;
					resp.Message = "Not authenticated!";
					if (_userService.GetUserCompany().EnableDebugMode)
						Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
				}
			}
			catch (Exception ex)
			{
				// GetUserCompany is called again here, so the debug flag is read after the
				// failure.
				resp.Success = false;
				resp.Message = ex.Message;

				if (_userService.GetUserCompany().EnableDebugMode)
					Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
			}

			return new JsonResult(resp);
		}

		/// <summary>
		/// Get receiving order
		/// </summary>
		/// <returns>Response with Receiving order</returns>
		/// <response code="201">Response with success state and message</response>
		/// <response code="400">Request invalid</response>
		[Authorize, HttpGet, Route("GetReceivingOrderIntg"), SwaggerOperation(Summary = "API to login and retrieve token")]
		public async Task<JsonResult> GetReceivingOrder(string orderNo)
		{
			JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
			LogHelper Logger = new LogHelper
			{
				Controller = ControllerType.Receiving.ToString(),
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetReceivingOrder"
			};
			try
			{
				// Uses the same Create-type access check as the other actions, even though this
				// action only reads.
				if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
				{
					// Finds the first active order with this reference that is not yet received,
					// closed or cancelled. The lookup has no company or warehouse filter, so the
					// opposite received state from the list action is what sets the two apart.
					a_receiving order = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsReceived && !x.IsClosed && !x.IsCancelled);
					if (order != null)
					{
						// Only the order number, created date and remark are filled at header
						// level; warehouse, supplier and delivery date are left unset here.
						JsonItemOrder orderProp = new JsonItemOrder
						{
							OrderNo = order.ReceivingRefNo,
							CreatedDate = order.CreatedDate,
							Remark = order.Remark
						};
						List<JsonItemOrderDetails> orderDetailsList = new List<JsonItemOrderDetails>();
						List<a_receiving_detail> receivingDetails = order.a_receiving_detail.ToList();
						foreach (a_receiving_detail receivingDetail in receivingDetails)
						{
							// OrderQty is computed as in the list action, Qty minus ReceivedQty,
							// while Remark here is the detail line's own remark.
							JsonItemOrderDetails orderDetail = new JsonItemOrderDetails
							{
								OrderNo = order.ReceivingRefNo,
								OrderQty = receivingDetail.Qty - receivingDetail.ReceivedQty,
								GeneratedQty = receivingDetail.GeneratedQty,
								ReceivedQty = receivingDetail.ReceivedQty,
								DiscrepancyQty = receivingDetail.DiscrepancyQty,
								ItemMasterCode = receivingDetail.a_item_master.Code,
								Description = receivingDetail.a_item_master.Description,
								ItemUomCode = receivingDetail.a_item_uom.Code,
								Remark = receivingDetail.Remark,
								LineNo = receivingDetail.LineNo,
							};
							orderDetailsList.Add(orderDetail);
						}
						orderProp.OrderDetails = orderDetailsList;
						// The single result goes into Order, not Orders, on the same response type
						// the list action uses.
						resp.Order = orderProp;
						resp.Success = true;
					}
					else
					{
						resp.Success = false;
						resp.Message = "No order found";
						if (_userService.GetUserCompany().EnableDebugMode)
							Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
					}
				}
				else
				{
					resp.Success = false;
					if (_userService.GetUserCompany().EnableDebugMode)
						Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
				}
			}
			catch (Exception ex)
			{
				resp.Success = false;
				resp.Message = ex.Message;

				if (_userService.GetUserCompany().EnableDebugMode)
					Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
			}

			return new JsonResult(resp);
		}

		/// <summary>
		/// Create multiple receiving orders
		/// </summary>
		/// <returns>Response with success state and message</returns>
		/// <response code="201">Response with success state and message</response>
		/// <response code="400">Request invalid</response>
		[Authorize, HttpPost, Route("CreateMultiReceivingOrderDoc"), SwaggerOperation(Summary = "API to login and retrieve token")]
		public async Task<JsonResult> CreateMultiReceivingOrderDoc(JsonIntegrationOrderList orderList)
		{
			// One response object serves the whole batch, so its final Success and Message reflect
			// how the orders below ran in sequence.
			JsonDefaultResponse resp = new JsonDefaultResponse();
			LogHelper Logger = new LogHelper
			{
				Controller = ControllerType.Receiving.ToString(),
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "CreateReceivingOrderDoc"
			};
			try
			{
				// Access is checked once for the batch, not once per order.
				if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
				{
					// A body whose Orders list is null passes this check and throws at the
					// foreach, which the catch reports as a failure.
					if (orderList != null)
					{
						// Each order is validated and saved on its own. A failing check sets
						// Success false, overwrites Message and moves on with continue, so the
						// response names only the last failure. An exception stops the loop, and
						// the orders saved before it stay saved.
						foreach (JsonIntegrationOrder order in orderList.Orders)
						{
							// An order without an order number is rejected by the else branch at
							// the end of this block.
							if (!string.IsNullOrEmpty(order.OrderNo))
							{
								// The warehouse is found by code. Its entity group's company
								// becomes compId, which scopes the vendor lookup and is stored on
								// a new order, instead of the caller's company.
								a_warehouse wareHouse = StandardHelper.GetWarehouse(order.WarehouseCode);
								if (wareHouse == null)
								{
									resp.Success = false;
									resp.Message = "Warehouse: " + order.WarehouseCode + " not found";
									if (_userService.GetUserCompany().EnableDebugMode)
										Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
									continue;
								}
								int compId = wareHouse.a_entity.a_entity_group.CompanyId;

								// The vendor must be active in the warehouse's company and match
								// the request's vendor code.
								a_vendor vendor = db.a_vendor.FirstOrDefault(x => x.CompanyId == compId && x.IsActive && x.Code == order.Vendor);
								if (vendor == null)
								{
									resp.Success = false;
									resp.Message = "Warehouse: " + order.WarehouseCode + " not found";
									if (_userService.GetUserCompany().EnableDebugMode)
										Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
									continue;
								}

								// Only the GR and GRN document types are accepted; the type is
								// later stored as its enum name.
								if (order.DocType != ReceivingDocType.GR && order.DocType != ReceivingDocType.GRN)
								{
									resp.Success = false;
									resp.Message = $"Document type: {order.DocType} not found";
									if (_userService.GetUserCompany().EnableDebugMode)
										Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
									continue;
								}

								// Without detail lines, the order is rejected; with them, the full
								// item master and UOM tables are loaded once per order and matched
								// in memory.
								if (order.OrderDetails != null)
								{
									// Item master
									List<a_item_master> itemMasterList = await db.a_item_master.ToListAsync();

									// Item uom
									List<a_item_uom> uomMasterList = await db.a_item_uom.ToListAsync();

									// check if order no is existing
									a_receiving receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo && x.IsActive);
									// The existing-order check matches on reference number and
									// IsActive only, with no company or warehouse filter; a match
									// goes to the update branch and none to the insert branch.
									if (receivingOrder == null)
									{
										receivingOrder = new a_receiving
										{
											ReceivingRefNo = order.OrderNo,
											CompanyId = wareHouse.a_entity.a_entity_group.CompanyId,
											WarehouseId = wareHouse.WarehouseId,
											DocType = order.DocType.ToString(),
											IsActive = true,
											CreatedDate = DateTime.Now,
											CreatedBy = _userService.GetUserId(),
											Remark = order.Remark,
											IsAutoGenerated = true,
											IsSynced = true,
											SyncCount = 1,
											SyncedDate = DateTime.Now,
											SyncUpdatedDate = DateTime.Now,
											VendorId = vendor.VendorId,
											IsCancelled = order.Cancelled
										};
										// Cancellation stamps are set only for a cancelled order
										// and cleared otherwise, so CancelledBy and CancelledDate
										// always agree with IsCancelled.
										if (receivingOrder.IsCancelled)
										{
											receivingOrder.CancelledBy = _userService.GetUserId();
											receivingOrder.CancelledDate = DateTime.Now;
										}
										else
										{
											receivingOrder.CancelledBy = null;
											receivingOrder.CancelledDate = null;
										}

										// INSERT
										db.a_receiving.Add(receivingOrder);
										// Each request line needs an active item master with its
										// code, and a UOM with its code that belongs to that same
										// item; lines without both are skipped with no message.
										foreach(JsonIntegationOrderDetails orderDetail in order.OrderDetails)
										{
											a_item_master itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);
											a_item_uom uomMaster = itemMaster == null ? null : uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);
											if (itemMaster != null && uomMaster != null)
											{
												// New lines are added to the order's own collection,
												// so a later request line with the same item and UOM
												// finds the earlier one and overwrites it: lines
												// X/EA qty 3 then X/EA qty 5 leave one line with Qty
												// 5.
												a_receiving_detail receivingDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);
												if (receivingDetail == null)
												{
													// LineNo is the count of active lines already in the
													// collection plus one, so a new order's distinct
													// lines get 1, 2, 3 in request order. The order has
													// no key yet, and adding the line to its collection
													// is what links the two when saved.
													receivingDetail = new a_receiving_detail
													{
														ReceivingId = receivingOrder.ReceivingId,
														ItemMasterId = itemMaster.ItemMasterId,
														Qty = orderDetail.OrderQty,
														LineNo = receivingOrder.a_receiving_detail.Where(x => x.IsActive).ToList().Count + 1,
														IsActive = true,
														CreatedDate = DateTime.Now,
														CreatedBy = _userService.GetUserId(),
														ItemUomId = uomMaster.ItemUomId,
														Remark = orderDetail.Remarks
													};
													receivingOrder.a_receiving_detail.Add(receivingDetail);
												}
												else
												{
													receivingDetail.Qty = orderDetail.OrderQty;
													receivingDetail.ItemUomId = uomMaster.ItemUomId;
													receivingDetail.Remark = orderDetail.Remarks;
												}
											}
										}
										// One save per order writes the new header and all its
										// lines together.
										await db.SaveChangesAsync();
										Logger.Log(compId, "Receiving", "Order Creared [Order No: " + receivingOrder.ReceivingRefNo + "]");
									}
									else
									{
										// For an existing order, only the cancelled flag, vendor
										// and remark change; its warehouse, document type and
										// company stay as stored.
										receivingOrder.IsCancelled = order.Cancelled;
										receivingOrder.VendorId = vendor.VendorId;
										if (receivingOrder.IsCancelled)
										{
											receivingOrder.CancelledBy = _userService.GetUserId();
											receivingOrder.CancelledDate = DateTime.Now;
										}
										else
										{
											receivingOrder.CancelledBy = null;
											receivingOrder.CancelledDate = null;
										}

										receivingOrder.Remark = order.Remark;
										// Marking the entity Modified makes the save write all of
										// its columns.
										db.Entry(receivingOrder).State = EntityState.Modified;
										foreach (JsonIntegationOrderDetails orderDetail in order.OrderDetails)
										{
											a_item_master itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);
											a_item_uom uomMaster = itemMaster == null ? null : uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);
											if (itemMaster != null && uomMaster != null)
											{
												// Matching on item and UOM ignores IsActive, so a
												// deactivated line for the same pair is updated
												// rather than a new line being added. Lines already
												// stored but absent from the request are left
												// untouched.
												a_receiving_detail receivingDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);
												if (receivingDetail == null)
												{
													// Here the order already has a key, so ReceivingId
													// links the new line, which is added through the
													// detail set rather than the order's collection.
													receivingDetail = new a_receiving_detail
													{
														ReceivingId = receivingOrder.ReceivingId,
														ItemMasterId = itemMaster.ItemMasterId,
														Qty = orderDetail.OrderQty,
														LineNo = receivingOrder.a_receiving_detail.Where(x => x.IsActive).ToList().Count + 1,
														IsActive = true,
														CreatedDate = DateTime.Now,
														CreatedBy = _userService.GetUserId(),
														ItemUomId = uomMaster.ItemUomId,
														Remark = orderDetail.Remarks
													};
													db.a_receiving_detail.Add(receivingDetail);
												}
												else
												{
													receivingDetail.Qty = orderDetail.OrderQty;
													receivingDetail.ItemUomId = uomMaster.ItemUomId;
													receivingDetail.Remark = orderDetail.Remarks;
													db.Entry(receivingDetail).State = EntityState.Modified;
												}
											}
										}
										// One save writes the header changes and every changed or
										// added line of this order.
										await db.SaveChangesAsync();
										Logger.Log(compId, "Receiving", "Order Updated [Order No: " + receivingOrder.ReceivingRefNo + "]");
									}
									// After any failure, Success is false and Message is
									// non-empty, so a later successful order does not overwrite
									// it: orders A ok, B with an unknown warehouse, C ok end with
									// Success false and B's message.
									if (resp.Success || string.IsNullOrEmpty(resp.Message))
									{
										resp.Success = true;
										resp.Message = $" Order created";
									}
									// This entry is logged whether or not debug mode is on, after
									// either the insert or the update branch.
									Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Receiving Order Created: [" + order.OrderNo + "]");
								}
								else
								{
									resp.Success = false;
									resp.Message = "Order details not found";
									if (_userService.GetUserCompany().EnableDebugMode)
										Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
									continue;
								}
							}
							else
							{
								resp.Success = false;
								resp.Message = "Order number not found";
								if (_userService.GetUserCompany().EnableDebugMode)
									Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
								continue;
							}
						}
					}
					else
					{
						resp.Success = false;
						resp.Message = "Order information not found";
						if (_userService.GetUserCompany().EnableDebugMode)
							Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
					}
				}
				else
				{
					resp.Success = false;
					resp.Message = "Not authenticated!";
					if (_userService.GetUserCompany().EnableDebugMode)
						Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
				}
			}
			catch (Exception ex)
			{
				resp.Success = false;
				resp.Message = ex.Message;

				if (_userService.GetUserCompany().EnableDebugMode)
					Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
			}

			return new JsonResult(resp);
		}

		/// <summary>
		/// Create receiving order
		/// </summary>
		/// <returns>Response with success state and message</returns>
		/// <response code="201">Response with success state and message</response>
		/// <response code="400">Request invalid</response>
		[Authorize, HttpPost, Route("CreateReceivingOrderDocIntg"), SwaggerOperation(Summary = "API to login and retrieve token")]
		public async Task<JsonResult> CreateReceivingOrderDoc(JsonIntegrationOrder order)
		{
			// Handles a single order that must not exist yet; every failed check returns at once
			// instead of continuing.
			JsonBatchResponse resp = new JsonBatchResponse();
			LogHelper Logger = new LogHelper
			{
				Controller = ControllerType.Receiving.ToString(),
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "CreateReceivingOrderDoc"
			};
			try
			{
				if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
				{
					if (order != null)
					{
						if (!string.IsNullOrEmpty(order.OrderNo))
						{
							// As in the batch action, the company used below comes from the
							// warehouse found by code.
							a_warehouse wareHouse = StandardHelper.GetWarehouse(order.WarehouseCode);
							if (wareHouse == null)
							{
								resp.Success = false;
								resp.Message = "Warehouse: " + order.WarehouseCode + " not found";
								if (_userService.GetUserCompany().EnableDebugMode)
									Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
								return new JsonResult(resp);
							}
							int compId = wareHouse.a_entity.a_entity_group.CompanyId;

							a_vendor vendor = db.a_vendor.FirstOrDefault(x => x.CompanyId == compId && x.IsActive && x.Code == order.Vendor);
							if (vendor == null)
							{
								resp.Success = false;
								resp.Message = "Warehouse: " + order.WarehouseCode + " not found";
								if (_userService.GetUserCompany().EnableDebugMode)
									Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
								return new JsonResult(resp);
							}

							// An unsupported document type returns without writing a debug log,
							// unlike the other checks here.
							if (order.DocType != ReceivingDocType.GR && order.DocType != ReceivingDocType.GRN)
							{
								resp.Success = false;
								resp.Message = $"Document type: {order.DocType} not found";
								return new JsonResult(resp);
							}

							if (order.OrderDetails != null)
							{
								// Item master
								List<a_item_master> itemMasterList = await db.a_item_master.ToListAsync();

								// Item uom
								List<a_item_uom> uomMasterList = await db.a_item_uom.ToListAsync();

								// check if order no is existing
								a_receiving receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo && x.IsActive);
								// An active order with the same reference blocks creation; this
								// action never updates an existing order.
								if (receivingOrder != null)
								{
									resp.Success = false;
									resp.Message = "Receiving order: " + order.OrderNo + " already created";
									return new JsonResult(resp);
								}

								receivingOrder = new a_receiving
								{
									ReceivingRefNo = order.OrderNo,
									CompanyId = wareHouse.a_entity.a_entity_group.CompanyId,
									WarehouseId = wareHouse.WarehouseId,
									DocType = order.DocType.ToString(),
									IsActive = true,
									CreatedDate = DateTime.Now,
									CreatedBy = _userService.GetUserId(),
									Remark = order.Remark,
									IsAutoGenerated = true,
									IsSynced = true,
									SyncCount  = 1,
									SyncedDate = DateTime.Now,
									SyncUpdatedDate = DateTime.Now,
									VendorId = vendor.VendorId,
									IsCancelled = order.Cancelled
								};
								if (receivingOrder.IsCancelled)
								{
									receivingOrder.CancelledBy = _userService.GetUserId();
									receivingOrder.CancelledDate = DateTime.Now;
								}
								else
								{
									receivingOrder.CancelledBy = null;
									receivingOrder.CancelledDate = null;
								}

								// INSERT
								db.a_receiving.Add(receivingOrder);
								// Line matching follows the batch insert branch: lines with an
								// unknown item or UOM are skipped silently, and repeated item and
								// UOM pairs collapse into one line holding the last quantity and
								// remark.
								foreach (JsonIntegationOrderDetails orderDetail in order.OrderDetails)
								{
									a_item_master itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);
									a_item_uom uomMaster = itemMaster == null ? null : uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);
									if (itemMaster != null && uomMaster != null)
									{
										a_receiving_detail receivingDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);
										if (receivingDetail == null)
										{
											receivingDetail = new a_receiving_detail
											{
												ReceivingId = receivingOrder.ReceivingId,
												ItemMasterId = itemMaster.ItemMasterId,
												Qty = orderDetail.OrderQty,
												LineNo = receivingOrder.a_receiving_detail.Where(x => x.IsActive).ToList().Count + 1,
												IsActive = true,
												CreatedDate = DateTime.Now,
												CreatedBy = _userService.GetUserId(),
												ItemUomId = uomMaster.ItemUomId,
												Remark = orderDetail.Remarks
											};
											receivingOrder.a_receiving_detail.Add(receivingDetail);
										} else
                                        {
											receivingDetail.ItemUomId = uomMaster.ItemUomId;
											receivingDetail.Remark = orderDetail.Remarks;
											receivingDetail.Qty = orderDetail.OrderQty;
										}
									}
								}
								// Header and lines are written in one save.
								await db.SaveChangesAsync();
								Logger.Log(compId, "Receiving", "Order Creared [Order No: " + receivingOrder.ReceivingRefNo + "]");
							}
							else
							{
								resp.Success = false;
								resp.Message = "Order details not found";
								if (_userService.GetUserCompany().EnableDebugMode)
									Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
								return new JsonResult(resp);
							}
						}
						else
						{
							resp.Success = false;
							resp.Message = "Order number not found";
							if (_userService.GetUserCompany().EnableDebugMode)
								Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
							return new JsonResult(resp);
						}
						// This point is reached only after the save, since every failing check
						// above returns early.
						resp.Success = true;
						resp.Message = $" Order created";
						if (_userService.GetUserCompany().EnableDebugMode)
							Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
					}
					else
					{
						resp.Success = false;
						resp.Message = "Order information not found";
						if (_userService.GetUserCompany().EnableDebugMode)
							Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
					}
				}
				else
				{
					resp.Success = false;
					resp.Message = "Not authenticated!";
					if (_userService.GetUserCompany().EnableDebugMode)
						Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
				}
			}
			catch (Exception ex)
			{
				resp.Success = false;
				resp.Message = ex.Message;

				if (_userService.GetUserCompany().EnableDebugMode)
					Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
			}

			return new JsonResult(resp);
		}


		/// <summary>
		/// Update receiving order
		/// </summary>
		/// <returns>Response with success state and message</returns>
		/// <response code="201">Response with success state and message</response>
		/// <response code="400">Request invalid</response>
		[Authorize, HttpPost, Route("UpdateReceivingOrderDocIntg"), SwaggerOperation(Summary = "API to login and retrieve token")]
		public async Task<JsonResult> UpdateReceivingOrderDoc(JsonIntegrationOrder order)
		{
			// Changes an existing, not yet generated order in one of three ways chosen by
			// UpdateType: update lines, close, or cancel.
			JsonBatchResponse resp = new JsonBatchResponse();
			LogHelper Logger = new LogHelper
			{
				Controller = ControllerType.Receiving.ToString(),
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "UpdateReceivingOrderDoc"
			};
			try
			{
				if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
				{
					if (order != null)
					{
						a_warehouse wareHouse = StandardHelper.GetWarehouse(order.WarehouseCode);
						if (wareHouse == null)
						{
							resp.Success = false;
							resp.Message = "Warehouse: " + order.WarehouseCode + " not found";
							if (_userService.GetUserCompany().EnableDebugMode)
								Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
							return new JsonResult(resp);
						}
						// The company id from the warehouse is used only to tag the log entries in
						// this action.
						int compId = wareHouse.a_entity.a_entity_group.CompanyId;

						if (order.DocType != ReceivingDocType.GR && order.DocType != ReceivingDocType.GRN)
						{
							resp.Success = false;
							resp.Message = $"Document type: {order.DocType} not found";
							if (_userService.GetUserCompany().EnableDebugMode)
								Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
							return new JsonResult(resp);
						}

						// check if order no is existing
						a_receiving receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo && x.DocType == order.DocType.ToString() && !x.IsCancelled && x.IsActive && !x.IsGenerated && x.WarehouseId == wareHouse.WarehouseId && !x.IsClosed);
						if (receivingOrder == null)
						{
							resp.Success = false;
							resp.Message = "Receiving order: " + order.OrderNo + " not found";
							if (_userService.GetUserCompany().EnableDebugMode)
								Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
							return new JsonResult(resp);
						}

						if (!string.IsNullOrEmpty(order.OrderNo))
						{
							// Any UpdateType other than Update, Close or Cancel reaches the final
							// else and is rejected without saving.
							if (order.UpdateType == UpdateType.Update)
							{
								receivingOrder.Remark = order.Remark;
								receivingOrder.UpdatedDate = DateTime.Now;
								receivingOrder.UpdatedBy = _userService.GetUserId();
								// SyncCount grows by one per update, and the null-coalescing keeps
								// the first sync time: a null SyncedDate becomes now, an existing
								// one is unchanged.
								receivingOrder.SyncCount = receivingOrder.SyncCount + 1;
								receivingOrder.IsSynced = true;
								receivingOrder.SyncUpdatedDate = DateTime.Now;
								receivingOrder.SyncedDate = receivingOrder.SyncedDate ?? DateTime.Now;
								db.Entry(receivingOrder).State = EntityState.Modified;

								if (order.OrderDetails != null)
								{
									// Item master
									List<a_item_master> itemMasterList = await db.a_item_master.ToListAsync();

									// Item uom
									List<a_item_uom> uomMasterList = await db.a_item_uom.ToListAsync();

									// Unlike the create actions, an unknown SKU or UOM aborts the
									// whole request. Because the save only runs after this loop,
									// the header and any lines already changed in this request are
									// not written.
									foreach (JsonIntegationOrderDetails orderDetail in order.OrderDetails)
									{
										a_item_master itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);
										if (itemMaster == null)
										{
											resp.Success = false;
											resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";
											return new JsonResult(resp);
										}
										a_item_uom uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);
										if (uomMaster == null)
										{
											resp.Success = false;
											resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";
											return new JsonResult(resp);
										}

										// Matching ignores IsActive as in the batch action. A
										// line's IsCancelled flag only acts on lines that already
										// exist; a new line is always created active.
										a_receiving_detail receivingDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);
										if (receivingDetail == null)
										{
											receivingDetail = new a_receiving_detail
											{
												ReceivingId = receivingOrder.ReceivingId,
												ItemMasterId = itemMaster.ItemMasterId,
												Qty = orderDetail.OrderQty,
												LineNo = receivingOrder.a_receiving_detail.Where(x => x.IsActive).ToList().Count + 1,
												IsActive = true,
												CreatedDate = DateTime.Now,
												CreatedBy = _userService.GetUserId(),
												ItemUomId = uomMaster.ItemUomId,
												Remark = orderDetail.Remarks
											};
											db.a_receiving_detail.Add(receivingDetail);
										}
										else
										{
											receivingDetail.ItemUomId = uomMaster.ItemUomId;
											receivingDetail.Remark = orderDetail.Remarks;
											receivingDetail.Qty = orderDetail.OrderQty;
											// A cancelled line still gets its quantity, UOM and
											// remark overwritten before being deactivated, so the
											// stored row keeps the request's values.
											if (orderDetail.IsCancelled)
											{
												receivingDetail.IsActive = false;
												receivingDetail.DeactivatedBy = _userService.GetUserId();
												receivingDetail.DeactivatedDate = DateTime.Now;
											}

											db.Entry(receivingDetail).State = EntityState.Modified;
										}
									}
								}
								// Header and line changes from the Update branch are written in
								// one save.
								await db.SaveChangesAsync();
								Logger.Log(compId, "Receiving", "Order Updated [Order No: " + receivingOrder.ReceivingRefNo + "]");
							} else if (order.UpdateType == UpdateType.Close)
							{
								// Closing stamps the header and then trims lines and serials that
								// were never received.
								receivingOrder.IsClosed = true;
								receivingOrder.ClosedBy = _userService.GetUserId();
								receivingOrder.ClosedDate = DateTime.Now;
								db.Entry(receivingOrder).State = EntityState.Modified;

								foreach (a_receiving_detail detail in receivingOrder.a_receiving_detail.ToList())
								{
									// The left side equals GeneratedQty exactly when ReceivedQty
									// is 0, so only lines with nothing received are deactivated:
									// GeneratedQty 5 with ReceivedQty 0 gives 5 == 5 and the line
									// goes, while ReceivedQty 2 gives 3 and the line stays.
									if(detail.GeneratedQty- detail.ReceivedQty == detail.GeneratedQty)
									{
										detail.IsActive = false;
										detail.DeactivatedBy = _userService.GetUserId();
										detail.DeactivatedDate = DateTime.Now;
										db.Entry(detail).State = EntityState.Modified;
									}

									if(detail.a_receiving_serial != null)
									{
										// Serials not yet received are deactivated together with
										// their linked item serial record; received serials stay
										// active.
										foreach(a_receiving_serial serial in detail.a_receiving_serial.Where(x => !x.IsReceived).ToList())
                                        {
											serial.IsActive = false;
											serial.DeactivatedBy = _userService.GetUserId();
											serial.DeactivatedDate = DateTime.Now;
											serial.a_item_serial.IsActive = false;
											db.Entry(serial).State = EntityState.Modified;
										}
									}

									// Saving and logging run inside the loop, once per detail
									// line; the first pass also writes the header's closed state.
									await db.SaveChangesAsync();
									Logger.Log(compId, "Receiving", "Order Closed [Order No: " + receivingOrder.ReceivingRefNo + "]");
								}
							}
							else if(order.UpdateType == UpdateType.Cancel)
                            {
								// Cancelling deactivates every line and every serial, received or
								// not, and writes them all in one save after the loop.
								receivingOrder.IsCancelled = true;
								receivingOrder.CancelledBy = _userService.GetUserId();
								receivingOrder.CancelledDate = DateTime.Now;
								db.Entry(receivingOrder).State = EntityState.Modified;

								foreach (a_receiving_detail detail in receivingOrder.a_receiving_detail.ToList())
								{
									detail.IsActive = false;
									detail.DeactivatedBy = _userService.GetUserId();
									detail.DeactivatedDate = DateTime.Now;
									db.Entry(detail).State = EntityState.Modified;

									if (detail.a_receiving_serial != null)
									{
										foreach (a_receiving_serial serial in detail.a_receiving_serial.ToList())
										{
											serial.IsActive = false;
											serial.DeactivatedBy = _userService.GetUserId();
											serial.DeactivatedDate = DateTime.Now;
											serial.a_item_serial.IsActive = false;
											db.Entry(serial).State = EntityState.Modified;
										}
									}
								}

								await db.SaveChangesAsync();
								Logger.Log(compId, "Receiving", "Order Cancelled [Order No: " + receivingOrder.ReceivingRefNo + "]");
							}
							else
							{
								resp.Success = false;
								resp.Message = "Update type: " + order.UpdateType + " not found";
								return new JsonResult(resp);
							}
						}
						else
						{
							resp.Success = false;
							resp.Message = "Order number not found";
							if (_userService.GetUserCompany().EnableDebugMode)
								Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
							return new JsonResult(resp);
						}
						// Reached after any of the three update types has saved; the same success
						// message is used for each of them.
						resp.Success = true;
						resp.Message = $" Order created";
						if (_userService.GetUserCompany().EnableDebugMode)
							Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
					}
					else
					{
						resp.Success = false;
						resp.Message = "Order information not found";
						if (_userService.GetUserCompany().EnableDebugMode)
							Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
					}
				}
				else
				{
					resp.Success = false;
					resp.Message = "Not authenticated!";
					if (_userService.GetUserCompany().EnableDebugMode)
						Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
				}
			}
			catch (Exception ex)
			{
				resp.Success = false;
				resp.Message = ex.Message;

				if (_userService.GetUserCompany().EnableDebugMode)
					Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
			}

			return new JsonResult(resp);
		}


		/// <summary>
		/// Update receiving order posting
		/// </summary>
		/// <returns>Response with success state and message</returns>
		/// <response code="201">Response with success state and message</response>
		/// <response code="400">Request invalid</response>
		[Authorize, HttpPost, Route("UpdateReceivingOrderPosting"), SwaggerOperation(Summary = "API to login and retrieve token")]
		public async Task<JsonResult> UpdateReceivingOrderPosting(JsonIntegrationOrder order)
		{
			// Marks a received and generated order as posted; the only UpdateType accepted is
			// Post.
			JsonBatchResponse resp = new JsonBatchResponse();
			LogHelper Logger = new LogHelper
			{
				Controller = ControllerType.Receiving.ToString(),
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "UpdateReceivingOrderDoc"
			};
			try
			{
				if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
				{
					if (order != null)
					{
						a_warehouse wareHouse = StandardHelper.GetWarehouse(order.WarehouseCode);
						if (wareHouse == null)
						{
							resp.Success = false;
							resp.Message = "Warehouse: " + order.WarehouseCode + " not found";
							if (_userService.GetUserCompany().EnableDebugMode)
								Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
							return new JsonResult(resp);
						}
						// As in the update action, this company id only tags the log entries.
						int compId = wareHouse.a_entity.a_entity_group.CompanyId;

						// The document type is checked but not used in the lookup below, so any GR
						// or GRN value passes for either kind of order.
						if (order.DocType != ReceivingDocType.GR && order.DocType != ReceivingDocType.GRN)
						{
							resp.Success = false;
							resp.Message = $"Document type: {order.DocType} not found";
							if (_userService.GetUserCompany().EnableDebugMode)
								Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
							return new JsonResult(resp);
						}

						// check if order no is existing
						a_receiving receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo && !x.IsCancelled && x.IsActive && x.IsReceived && x.IsGenerated && x.WarehouseId == wareHouse.WarehouseId && !x.IsClosed);
						if (receivingOrder == null)
						{
							resp.Success = false;
							resp.Message = "Receiving order: " + order.OrderNo + " not found or unable to post";
							if (_userService.GetUserCompany().EnableDebugMode)
								Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
							return new JsonResult(resp);
						}

						if (!string.IsNullOrEmpty(order.OrderNo))
						{
							if (order.UpdateType == UpdateType.Post)
							{
								// IsPosted comes from the request, so a false value clears posting
								// while still stamping the date and user. PostedCount counts every
								// call, posting or not: 1 becomes 2.
								receivingOrder.IsPosted = order.IsPosted;
								receivingOrder.PostedDate = DateTime.Now;
								receivingOrder.PostedBy = _userService.GetUserId();
								receivingOrder.PostedCount = receivingOrder.PostedCount + 1;
								db.Entry(receivingOrder).State = EntityState.Modified;
								await db.SaveChangesAsync();
								Logger.Log(compId, "Receiving", "Order Posteed [Order No: " + receivingOrder.ReceivingRefNo + "]");
							}
							else
							{
								// Any UpdateType other than Post is rejected here without changing
								// the order.
								resp.Success = false;
								resp.Message = "Receiving order: " + order.OrderNo + " invalid posting request";
								if (_userService.GetUserCompany().EnableDebugMode)
									Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
								return new JsonResult(resp);
							}
						}
						else
						{
							resp.Success = false;
							resp.Message = "Order number not found";
							if (_userService.GetUserCompany().EnableDebugMode)
								Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
							return new JsonResult(resp);
						}
						// Reached only after a Post request has saved; every other path returns
						// earlier.
						resp.Success = true;
						resp.Message = $" Order created";
						if (_userService.GetUserCompany().EnableDebugMode)
							Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
					}
					else
					{
						resp.Success = false;
						resp.Message = "Order information not found";
						if (_userService.GetUserCompany().EnableDebugMode)
							Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
					}
				}
				else
				{
					resp.Success = false;
					resp.Message = "Not authenticated!";
					if (_userService.GetUserCompany().EnableDebugMode)
						Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
				}
			}
			catch (Exception ex)
			{
				resp.Success = false;
				resp.Message = ex.Message;

				if (_userService.GetUserCompany().EnableDebugMode)
					Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
			}

			return new JsonResult(resp);
		}

	}
}
