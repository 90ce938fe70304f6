/*
 * Serves serial lookups for the data controller. Each action first checks API read access for the
 * current user, company and client IP, then queries item serial records and shapes any match into
 * a JsonItemSerialResponse. GetSerial and CheckSerial look up one serial through Entity Framework.
 * GetSerialByLoc narrows one serial to a warehouse and a caller-chosen set of status flags. The
 * two EPC-list actions resolve many tags at once: one through a Dapper multi-mapping SQL query,
 * the other by filtering every serial row in memory. Outcomes are reported through Success and
 * Message, not HTTP status codes.
 */
using Cyrivel.Api.Middleware;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using LogHelperV2 = Cyrivel.Core.V2.Helpers.LogHelper;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Data.Model;
using Newtonsoft.Json;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V2.Dorvanix
{
	public partial class DataController : ControllerBase
	{
		/// <summary>
		/// Finds one serial whose Serial or EncodedEPC equals serialNo, but only if it is active,
		/// received and in none of the disposed, missing, disposal, write-off, loan-transit or
		/// issued states. A match that is in transfer transit or reserved returns Success true with
		/// no SerialNo payload, so callers must check both fields. That path also returns before
		/// the outgoing log entry is written.
		/// </summary>
		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetSerial")]
		[HttpGet]
		public async Task<JsonResult> GetSerial(string serialNo)
		{
			JsonItemSerialResponse resp = new JsonItemSerialResponse();
			// LoggerV2 carries the company id and writes through its own connection, so log
			// entries do not depend on the data context opened below.
			LogHelperV2 LoggerV2 = new LogHelperV2()
			{
				Controller = "Data",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetSerial",
				CompId = _userService.GetUserCompanyId()
			};
			LogHelper Logger = new LogHelper()
			{
				Controller = "Data",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetSerial"
			};

			// Access is checked as a Read on the Data controller for this user, company and remote
			// IP. A denial becomes the "Not authenticated!" message rather than an HTTP error
			// status.
			if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
			{
				LoggerV2.LogWithNewConn("GetSerial", new List<string>()
				{
					"Incoming Get Serial: " + serialNo
				});

				using (CyrivelDataEntities db = new CyrivelDataEntities())
				{
					// There is no ordering, so if several qualifying rows share this serial or
					// EPC, which one is returned is not specified.
					a_item_serial serial = await db.a_item_serial.FirstOrDefaultAsync(x => (x.Serial == serialNo || x.EncodedEPC == serialNo) && x.IsActive && !x.IsDisposed && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit && !x.IsLoanTransit && !x.IsIssued && x.IsReceived);
					if (serial != null)
					{
						// Returns here with SerialNo left unset; the Success flag alone does not
						// tell the caller whether details were found.
						if (serial.IsTransferTransit || serial.IsReserved)
						{
							resp.Success = true;
							return new JsonResult(resp);
						}
						else
						{
							// ItemUomCode is read through the UOM navigation only when ItemUomId
							// is set, because the related row would otherwise be absent.
							JsonItemSerial jsonSerial = new JsonItemSerial()
							{
								SerialNo = serial.Serial,
								Qty = serial.Qty,
								ItemMasterCode = serial.a_item_master.Code,
								Description = serial.a_item_master.Description,
								ItemUomCode = serial.ItemUomId != null ? serial.a_item_uom.Code : null,
							};

							resp.SerialNo = jsonSerial;
							resp.Success = true;
						}
					}
					else
					{
						resp.Success = false;
						resp.Message = "Serial: " + serialNo + " not found";
						// The not-found message is written to the log only when the user's company
						// has debug mode enabled; the response carries it either way.
						if (_userService.GetUserCompany().EnableDebugMode)
						{
							LoggerV2.LogWithNewConn("GetSerial", new List<string>()
							{
								"Data", "Error: " + resp.Message
							});
						}
					}
				}
			}
			else
			{
				resp.Success = false;
				resp.Message = "Not authenticated!";
				if (_userService.GetUserCompany().EnableDebugMode)
				{
					LoggerV2.LogWithNewConn("GetSerial", new List<string>()
					{
						"Data", "Error: " + resp.Message
					});
				}
			}
			// The whole response, including failure messages, is serialized with Newtonsoft for
			// the outgoing log entry.
			LoggerV2.LogWithNewConn("GetSerial", new List<string>()
			{
				"Outgoing Get Serial: " + JsonConvert.SerializeObject(resp)
			});
			return new JsonResult(resp);
		}

		/// <summary>
		/// Unlike GetSerial, matches only on Serial (not EncodedEPC) and requires only IsActive. A
		/// disposed, issued or reserved serial therefore still comes back with Success true and its
		/// details.
		/// </summary>
		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("CheckSerial")]
		[HttpGet]
		public async Task<JsonResult> CheckSerial(string serialNo)
		{
			JsonItemSerialResponse resp = new JsonItemSerialResponse();
			LogHelperV2 LoggerV2 = new LogHelperV2()
			{
				Controller = "Data",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "CheckSerial",
				CompId = _userService.GetUserCompanyId()
			};
			LogHelper Logger = new LogHelper()
			{
				Controller = "Data",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "CheckSerial"
			};


			if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
			{
				LoggerV2.LogWithNewConn("CheckSerial", new List<string>()
				{
					"Incoming Serial Check: " + serialNo
				});

				using (CyrivelDataEntities db = new CyrivelDataEntities())
				{
					// For example, an active serial that is in loan transit is found here, even
					// though GetSerial would report it as not found.
					a_item_serial serial = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == serialNo && x.IsActive);
					if (serial != null)
					{
						JsonItemSerial jsonSerial = new JsonItemSerial()
						{
							SerialNo = serial.Serial,
							Qty = serial.Qty,
							ItemMasterCode = serial.a_item_master.Code,
							Description = serial.a_item_master.Description,
							ItemUomCode = serial.ItemUomId != null ? serial.a_item_uom.Code : null,
						};

						resp.SerialNo = jsonSerial;
						resp.Success = true;
					}
					else
					{
						resp.Success = false;
						resp.Message = "Serial: " + serialNo + " not found";
						if (_userService.GetUserCompany().EnableDebugMode)
						{
							LoggerV2.LogWithNewConn("CheckSerial", new List<string>()
							{
								"Data", "Error: " + resp.Message
							});
						}
					}
				}
			}
			else
			{
				resp.Success = false;
				resp.Message = "Not authenticated!";
				if (_userService.GetUserCompany().EnableDebugMode)
				{
					LoggerV2.LogWithNewConn("CheckSerial", new List<string>()
					{
						"Data", "Error: " + resp.Message
					});
				}
			}
			LoggerV2.LogWithNewConn("CheckSerial", new List<string>()
			{
				"Outgoing Serial Check: " + JsonConvert.SerializeObject(resp)
			});
			return new JsonResult(resp);
		}

		/// <summary>
		/// Resolves the query's warehouse, then looks for a serial in it whose received, issued,
		/// pallet and picked flags equal the ones the caller sent. Disposal, missing, reserved and
		/// write-off states must all be false. A UOM list is added when the company enables UOM
		/// conversion.
		/// </summary>
		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetSerialByLoc")]
		[HttpPut]
		public async Task<JsonResult> GetSerialByLoc(JsonOrderQuery query)
		{
			JsonItemSerialResponse resp = new JsonItemSerialResponse();
			LogHelper Logger = new LogHelper()
			{
				Controller = "Data",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetSerialByLoc"
			};

			if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
			{
				using (CyrivelDataEntities db = new CyrivelDataEntities())
				{
					a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
					// Every UOM row is loaded up front, so the per-item filtering further down
					// runs in memory against this list.
					List<a_item_uom> uomListing = await db.a_item_uom.ToListAsync();

					if (wareHouse == null)
					{
						resp.Success = false;
						resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
						if (_userService.GetUserCompany().EnableDebugMode)
						{
							Logger.Log(_userService.GetUserCompanyId(), ControllerType.Data.ToString(), "Error: [" + resp.Message + "]", null);
						}
						return new JsonResult(resp);
					}

					// The warehouse is reached through the serial's bin and zone. For example, a
					// query with IsReceived true and IsIssued, IsPallet and IsPicked false matches
					// only a received, unissued, unpicked loose serial.
					var serial = await db.a_item_serial.FirstOrDefaultAsync(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.Serial == query.SerialNo && x.IsReceived == query.IsReceived && x.IsActive && !x.IsDisposed && x.IsIssued == query.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsReserved && !x.IsWriteOff && !x.IsWriteOffTransit && x.IsPallet == query.IsPallet && x.IsPicked == query.IsPicked);
					if (serial != null)
					{
						// For merge or split requests, a serial that has a parent (one sitting
						// inside a pallet) is rejected before any payload is built.
						if (query.IsMergeSplit)
						{
							if (serial.ParentSerialId.HasValue)
							{
								resp.Success = false;
								resp.Message = "Serial: " + query.SerialNo + " is in pallet";
								if (_userService.GetUserCompany().EnableDebugMode)
								{
									Logger.Log(_userService.GetUserCompanyId(), ControllerType.Data.ToString(), "Error: [" + resp.Message + "]", null);
								}
								return new JsonResult(resp);
							}
						}
						List<JsonUomModel> UomList = null;

						// The conversion setting comes from the company above the warehouse's
						// entity and entity group. Without it, ItemUomList stays null.
						if (wareHouse.a_entity.a_entity_group.a_company.EnableUOMConversion)
						{
							// Keeps active UOMs whose item master code equals the serial's item
							// code and returns each as a Code and Multiplier pair.
							UomList = uomListing.Where(x => x.a_item_master.Code == serial.a_item_master.Code && x.IsActive).ToList().Select(y => new JsonUomModel()
							{
								Code = y.Code,
								Multiplier = y.Multiplier
							}).ToList();
						}

						JsonItemSerial jsonSerial = new JsonItemSerial()
						{
							SerialNo = serial.Serial,
							Qty = serial.Qty,
							ItemMasterCode = serial.a_item_master.Code,
							Description = serial.a_item_master.Description,
							ItemUomCode = serial.ItemUomId != null ? serial.a_item_uom.Code : null,
							ItemUomList = UomList
						};

						resp.SerialNo = jsonSerial;
						resp.Success = true;

					}
					else
					{
						resp.Success = false;
						resp.Message = "Serial: " + query.SerialNo + " not found";
						if (_userService.GetUserCompany().EnableDebugMode)
						{
							Logger.Log(_userService.GetUserCompanyId(), ControllerType.Data.ToString(), "Error: [" + resp.Message + "]", null);
						}
					}
				}
			}
			else
			{
				resp.Success = false;
				resp.Message = "Not authenticated!";
				if (_userService.GetUserCompany().EnableDebugMode)
				{
					Logger.Log(_userService.GetUserCompanyId(), ControllerType.Data.ToString(), "Error: [" + resp.Message + "]", null);
				}
			}

			return new JsonResult(resp);
		}

		/// <summary>
		/// Takes a comma-separated EPC list plus flags that pick the warehouse and the per-serial
		/// checks. The first serial that fails a check aborts the whole request with that serial's
		/// message. If nothing matches, neither Success nor Message is set by this method.
		/// </summary>
		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetSerialByEpcList")]
		[HttpGet]
		public async Task<JsonResult> GetSerialByEpcList(string serials, int warehouseId, int destinationWarehouseId, bool isReceived, bool isPicked, bool isIssued, bool isMerge, bool isPalletize, bool isDePalletize, bool isPicking, bool isDisposal, bool isLoanTransit, bool isTransferTransit, bool isMarkSold)
		{
			JsonItemSerialResponse resp = new JsonItemSerialResponse();
			LogHelper Logger = new LogHelper()
			{
				Controller = "Data",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetSerialByEpcList"
			};

			if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
			{
				// Dapper runs its query on the underlying database connection taken from a new
				// Entity Framework context.
				using (var dbConn = new CyrivelDataEntities().Database.Connection)
				{
					int ToWarehouse = 0;
					a_warehouse wareHouse = null;
					// Loan-transit lookups search the destination warehouse. ToWarehouse feeds the
					// @Warehouse parameter, and wareHouse supplies the company settings read in
					// the disposal check.
					if (isLoanTransit)
					{
						wareHouse = StandardHelper.GetWarehouse(destinationWarehouseId);
						ToWarehouse = destinationWarehouseId;
					}
					else
					{
						wareHouse = StandardHelper.GetWarehouse(warehouseId);
						ToWarehouse = warehouseId;
					}

					// Splits on commas without trimming, so "A, B" yields " B" with a leading
					// space, which will not match an EncodedEPC value.
					List<string> serialList = serials.Split(",").ToList();

					// Serials need an item master, a UOM, a bin and a zone to appear, because
					// every join here is an inner join.
					string query = "select * from a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId inner join a_item_uom c on c.ItemUomId = a.ItemUomId inner join a_bin d on d.BinId = a.BinId inner join a_zone e on e.ZoneId = d.ZoneId where EncodedEPC in @Serials and e.WarehouseId = @Warehouse and a.IsReceived = @IsReceived and a.IsPicked = @IsPicked and a.IsIssued = @IsIssued and a.IsLoanTransit = @IsLoanTransit and a.IsTransferTransit= @IsTransferTransit and !a.IsDisposed and !a.IsDisposalTransit and !a.IsMissing and !a.IsWriteOff and !a.IsWriteOffTransit and !a.IsReserved ";

					// Dapper hands the map one object per joined table, in select order. The map
					// attaches the item master, UOM and bin to the serial and the zone to the bin,
					// so later code can read those navigations without further queries.
					var mapSerial = ((Func<a_item_serial, a_item_master, a_item_uom, a_bin, a_zone, a_item_serial>)((header, itemmaster, itemuom, bin, zone) =>
					{
						header.a_item_master = itemmaster;
						header.a_item_uom = itemuom;
						header.a_bin = bin;
						header.a_bin.a_zone = zone;
						return header;
					}));

					// Dapper expands the Serials list into one parameter per element for the "in
					// @Serials" clause.
					var queryParams = new
					{
						Serials = serialList,
						Warehouse = ToWarehouse,
						isReceived = isReceived,
						isPicked = isPicked,
						isIssued = isIssued,
						isLoanTransit = isLoanTransit,
						isTransferTransit = isTransferTransit
					};

					bool buffered = true;
					// The split columns mark where each next object starts in the result row and
					// must follow the join order: item master, UOM, bin, zone.
					string spKeys = "ItemMasterId, ItemUomId, BinId, ZoneId";
					// With buffered true, all matching rows are read into memory before the loop
					// runs.
					List<a_item_serial> serialItem = dbConn.Query(query, mapSerial, queryParams, buffered: buffered, splitOn: spKeys).ToList();

					if (serialItem != null && serialItem.Count > 0)
					{
						List<JsonItemSerial> serialNos = new List<JsonItemSerial>();
						foreach (var item in serialItem)
						{
							// Checks run in priority order: palletize, picking or mark-sold reject
							// serials already inside a pallet; otherwise de-palletize rejects
							// loose serials; otherwise disposal or loan transit apply the checks
							// below.
							if (isPalletize || isPicking || isMarkSold)
							{
								if (item.ParentSerialId.HasValue)
								{
									resp.Success = false;
									resp.Message = "Serial: " + item.Serial + " already palletized";
									return new JsonResult(resp);
								}
							}
							else if (isDePalletize)
							{
								if (!item.ParentSerialId.HasValue)
								{
									resp.Success = false;
									resp.Message = "Serial: " + item.Serial + " not palletized";
									return new JsonResult(resp);
								}
							}
							else if (isDisposal || isLoanTransit)
							{
								// With EnableNoQtyDisposal on, a disposal of a serial with Qty 5
								// fails with "quantity is more than 0". Loan transit skips the
								// quantity test and checks only the pallet and parent conditions.
								if (wareHouse.a_entity.a_entity_group.a_company.EnableNoQtyDisposal && item.Qty != 0 && isDisposal)
								{
									resp.Success = false;
									resp.Message = "Serial: " + item.Serial + " quantity is more than 0";
									return new JsonResult(resp);
								}
								else if (item.IsPallet)
								{
									resp.Success = false;
									resp.Message = "Serial: " + item.Serial + " is a pallet";
									return new JsonResult(resp);
								}
								else if (item.ParentSerialId.HasValue)
								{
									resp.Success = false;
									resp.Message = "Serial: " + item.Serial + " already palletized";
									return new JsonResult(resp);
								}
							}

							// The list payload also carries database ids and the EPC, so later
							// calls can act on these rows directly.
							JsonItemSerial jsonSerial = new JsonItemSerial()
							{
								BinId = item.BinId,
								ItemSerialId = item.ItemSerialId,
								ItemMasterId = item.ItemMasterId,
								ItemUomId = item.ItemUomId,
								SerialNo = item.Serial,
								EpcNo = item.EncodedEPC,
								Qty = item.Qty,
								DisplayQty = item.Qty / item.a_item_uom.Multiplier,
								ItemMasterCode = item.a_item_master.Code,
								Description = item.a_item_master.Description,
								ItemUomCode = item.ItemUomId != null ? item.a_item_uom.Code : null,
							};

							serialNos.Add(jsonSerial);
						}

						resp.Success = true;
						resp.SerialNos = serialNos;
					}
				}

			}
			else
			{
				resp.Success = false;
				resp.Message = "Not authenticated!";
				if (_userService.GetUserCompany().EnableDebugMode)
				{
					Logger.Log(_userService.GetUserCompanyId(), ControllerType.Data.ToString(), "Error: [" + resp.Message + "]", null);
				}
			}
			return new JsonResult(resp);
		}

		/// <summary>
		/// Validates the warehouse and bin, then resolves each EPC to an available serial anywhere
		/// in that warehouse, matching on Serial or EncodedEPC. If the bin already holds an
		/// available serial, every resolved EPC must share its item master. Unresolved EPCs are
		/// returned as invalid entries instead of failing the request.
		/// </summary>
		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetSerialByEpcList2")]
		[HttpPut]
		public async Task<JsonResult> GetSerialByEpcList2(JsonItemSerialQuery query)
		{
			JsonItemSerialResponse resp = new JsonItemSerialResponse();
			LogHelper Logger = new LogHelper()
			{
				Controller = "Data",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetSerialByEpcList"
			};

			if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
			{
				using (CyrivelDataEntities db = new CyrivelDataEntities())
				{
					if (query != null)
					{
						// Every serial row is loaded, and all the lookups below run in memory
						// against this list.
						List<a_item_serial> dbSerialItem = await db.a_item_serial.ToListAsync();
						a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

						int warehouseId = 0;
						if (wareHouse == null)
						{
							resp.Success = false;
							resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
							if (_userService.GetUserCompany().EnableDebugMode)
							{
								// Warehouse and bin errors are logged under the Receiving
								// controller type, while the later query errors use Data.
								Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]", null);
							}
							return new JsonResult(resp);
						}
						a_bin bin = StandardHelper.GetBinLocationByWarehouse(query.BinCode, wareHouse.WarehouseId);
						if (bin == null)
						{
							resp.Success = false;
							resp.Message = "Bin: " + query.BinCode + " not found";
							if (_userService.GetUserCompany().EnableDebugMode)
							{
								Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]", null);
							}
							return new JsonResult(resp);
						}

						if (query.EpcList != null)
						{
							List<JsonItemSerial> serialItemList = new List<JsonItemSerial>();
							List<JsonItemSerial> invalidSerialItemList = new List<JsonItemSerial>();
							// The first available serial already in the bin fixes the SKU the bin
							// holds. When the bin has none, scanned EPCs are accepted without any
							// item-master comparison, even against each other.
							a_item_serial firstSerial = dbSerialItem.FirstOrDefault(x => x.BinId == bin.BinId && x.IsActive && x.IsReceived && !x.IsPicked && !x.IsIssued && !x.IsLoanTransit && !x.IsTransferTransit && !x.IsDisposed && !x.IsDisposalTransit && !x.IsMissing && !x.IsWriteOff && !x.IsWriteOffTransit && !x.IsReserved);
							foreach (var epc in query.EpcList)
							{
								// Also requires a non-null ItemMasterId, since the payload reads
								// the item master's code and description.
								a_item_serial dbItemSerial = dbSerialItem.FirstOrDefault(x => x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && ((x.Serial == epc || x.EncodedEPC == epc) && x.IsReceived && !x.IsPicked && !x.IsIssued && !x.IsLoanTransit && !x.IsTransferTransit && !x.IsDisposed && !x.IsDisposalTransit && !x.IsMissing && !x.IsWriteOff && !x.IsWriteOffTransit && !x.IsReserved) && x.ItemMasterId != null);
								if (dbItemSerial != null)
								{
									if (firstSerial == null)
									{
										JsonItemSerial jsonSerial = new JsonItemSerial()
										{
											SerialNo = dbItemSerial.Serial,
											Qty = dbItemSerial.Qty,
											ItemMasterCode = dbItemSerial.a_item_master.Code,
											Description = dbItemSerial.a_item_master.Description,
											ItemUomCode = dbItemSerial.ItemUomId != null ? dbItemSerial.a_item_uom.Code : null,
										};

										serialItemList.Add(jsonSerial);
									}
									else
									{
										// For example, if the bin holds serials of item master 10,
										// a scanned EPC for item master 11 ends the request with
										// the SKU mismatch message.
										if (firstSerial.ItemMasterId != dbItemSerial.ItemMasterId)
										{
											resp.Success = false;
											resp.Message = "Bin SKU doesn't match " + dbItemSerial.Serial + "'s SKU";
											if (_userService.GetUserCompany().EnableDebugMode)
											{
												Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]", null);
											}
											return new JsonResult(resp);
										}

										JsonItemSerial jsonSerial = new JsonItemSerial()
										{
											SerialNo = dbItemSerial.Serial,
											Qty = dbItemSerial.Qty,
											ItemMasterCode = dbItemSerial.a_item_master.Code,
											Description = dbItemSerial.a_item_master.Description,
											ItemUomCode = dbItemSerial.ItemUomId != null ? dbItemSerial.a_item_uom.Code : null,
										};

										serialItemList.Add(jsonSerial);
									}
								}
								else
								{
									// Unresolved EPCs get a placeholder entry with Qty 0 and
									// "Invalid" codes in place of real item data.
									JsonItemSerial jsonSerial = new JsonItemSerial()
									{
										SerialNo = epc,
										Qty = 0,
										ItemMasterCode = "Invalid",
										ItemUomCode = "Invalid",
									};

									invalidSerialItemList.Add(jsonSerial);
								}
							}

							// Success is true even when every EPC is invalid and the valid list is
							// empty.
							resp.Success = true;
							resp.SerialNos = serialItemList;
							resp.InvalidSerialNos = invalidSerialItemList;
						}
						else
						{
							// Only a null EpcList reaches this branch; an empty list gives Success
							// true with two empty lists.
							resp.Success = false;
							resp.Message = "No items found";
							if (_userService.GetUserCompany().EnableDebugMode)
							{
								Logger.Log(_userService.GetUserCompanyId(), ControllerType.Data.ToString(), "Error: [" + resp.Message + "]", null);
							}
						}
					}
					else
					{
						// A missing or unparsable request body leaves query null and ends here.
						resp.Success = false;
						resp.Message = "Query is empty";
						if (_userService.GetUserCompany().EnableDebugMode)
						{
							Logger.Log(_userService.GetUserCompanyId(), ControllerType.Data.ToString(), "Error: [" + resp.Message + "]", null);
						}
					}
				}
			}
			else
			{
				resp.Success = false;
				resp.Message = "Not authenticated!";
				if (_userService.GetUserCompany().EnableDebugMode)
				{
					Logger.Log(_userService.GetUserCompanyId(), ControllerType.Data.ToString(), "Error: [" + resp.Message + "]", null);
				}
			}
			return new JsonResult(resp);
		}
	}
}
