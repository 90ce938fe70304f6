/*
 * Reads and changes warehouse stock records through the Entity Framework context
 * CyrivelDataEntities, with a few bulk queries and updates run through Dapper on the same database
 * connection. The four summary Read overloads serve stock counts at company, warehouse, zone and
 * bin level, and a fifth overload lists individual serials with their status flags. Each read
 * loads a whole table into memory, resolves the optional codes to ids, filters in LINQ, pages and
 * then maps rows to view formats. Every method catches its own exceptions and reports failure
 * through Success and Message on the returned response instead of throwing.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Standard;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Logics
{
	/// <summary>
	/// Stateless static class: each method creates its own CyrivelDataEntities, so no tracked
	/// entities or connections carry over between calls.
	/// </summary>
	public static class Inventory
	{
		/// <summary>
		/// Item-master-level summary read. Overloads are chosen by how many strings come before the
		/// bool?: two gives this level, three gives warehouse, four gives zone and five gives bin,
		/// so a positional call with an extra code lands on a different table.
		/// </summary>
		public static async Task<JsonInventorySummaryListing> Read(string itemmastercode, string itemuomcode, bool? isactive, int offset = 0, int limit = 0)
		{
			CyrivelDataEntities db = new CyrivelDataEntities();
			JsonInventorySummaryListing response = new JsonInventorySummaryListing();
			try
			{
				// The ids start at 0 and stay 0 when their code is empty, which means "no filter
				// on this key".
				int itemMasterId = 0; int itemUomId = 0;
				// The whole summary table is fetched before any filter, so every filter below runs
				// in memory on the loaded list.
				List<a_item_master_summary> summaries = await db.a_item_master_summary.ToListAsync();
				if (summaries != null)
				{
					// Filter header
					if (!string.IsNullOrEmpty(itemmastercode))
					{
						// Only an active SKU matches the code; an unknown or inactive code ends
						// the call at once with a not-found response.
						a_item_master itemmaster = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == itemmastercode && x.IsActive);
						if (itemmaster == null) { response.Success = false; response.Message = "SKU [" + itemmastercode + "] not found"; return response; }
						itemMasterId = itemmaster.ItemMasterId;
						summaries = summaries.Where(x => x.ItemMasterId == itemMasterId).ToList();
						// The UOM filter is nested inside the SKU branch, so a UOM code passed
						// without a SKU code is ignored. The UOM lookup also requires the UOM to
						// belong to the resolved SKU.
						if (!string.IsNullOrEmpty(itemuomcode))
						{
							a_item_uom uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == itemuomcode && x.ItemMasterId == itemMasterId && x.IsActive);
							if (uom == null) { response.Success = false; response.Message = "UOM [" + itemuomcode + "] not found"; return response; }
							itemUomId = uom.ItemUomId;
							summaries = summaries.Where(x => x.ItemUomId == itemUomId).ToList();
						}
					}
					// Filter detail
					if (isactive.HasValue) { summaries = summaries.Where(s => s.IsActive == isactive.Value).ToList(); }
					// Paging is applied after filtering: offset skips first, then limit caps, so
					// 100 rows with offset 20 and limit 10 leave rows 21 to 30. Zero or negative
					// values turn each step off.
					if (offset > 0) { summaries = summaries.Skip(offset).ToList(); }
					if (limit > 0) { summaries = summaries.Take(limit).ToList(); }
					// Paging has already run, so limit counts raw summary rows, not merged output
					// entries; merging can return fewer entries than limit.
					foreach (a_item_master_summary summary in summaries)
					{
						// Rows that share both the SKU code and the UOM code are merged into one
						// entry whose Count is the sum. For example, two rows for the same SKU and
						// UOM with counts 5 and 3 give a single entry with Count 8.
						InventorySummaryViewFormat format = response.Summaries.FirstOrDefault(x => x.ItemMasterCode == summary.a_item_master.Code && x.ItemUomCode == summary.a_item_uom.Code);
						if (format == null) { format = new InventorySummaryViewFormat { Count = summary.Count, ItemMasterCode = summary.a_item_master.Code, ItemUomCode = summary.a_item_uom.Code }; response.Summaries.Add(format); }
						else { format.Count += summary.Count; }
					}
					// Success is set even when the filters leave no rows; an empty Summaries list
					// is a valid result.
					response.Success = true; response.Message = "Data successfully retrieved!";
				}
				else { response.Success = false; response.Message = "Error! Summary not found"; }
			}
			catch (Exception ex) { response.Success = false; response.Message = "Exception error encountered during data retrieval - " + ex.GetExceptionMessage(); }
			return response;
		}

		/// <summary>
		/// Bin-level summary read. Location filters narrow from warehouse to zone to bin, and each
		/// resolved id limits the lookup of the next code.
		/// </summary>
		public static async Task<JsonInventorySummaryListing> Read(string itemmastercode, string itemuomcode, string warehousecode, string zonecode, string bincode, bool? isactive, int offset = 0, int limit = 0)
		{
			CyrivelDataEntities db = new CyrivelDataEntities();
			JsonInventorySummaryListing response = new JsonInventorySummaryListing();
			try
			{
				int itemMasterId = 0; int itemUomId = 0; int warehouseId = 0; int zoneId = 0;
				// Location filters below walk the a_bin and a_zone navigation properties of each
				// loaded row in memory.
				List<a_bin_summary> summaries = await db.a_bin_summary.ToListAsync();
				if (summaries != null)
				{
					// Filter header
					if (!string.IsNullOrEmpty(itemmastercode))
					{
						a_item_master itemmaster = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == itemmastercode && x.IsActive);
						if (itemmaster == null) { response.Success = false; response.Message = "SKU [" + itemmastercode + "] not found"; return response; }
						itemMasterId = itemmaster.ItemMasterId;
						summaries = summaries.Where(x => x.ItemMasterId == itemMasterId).ToList();
						if (!string.IsNullOrEmpty(itemuomcode))
						{
							a_item_uom uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == itemuomcode && x.ItemMasterId == itemMasterId && x.IsActive);
							if (uom == null) { response.Success = false; response.Message = "UOM [" + itemuomcode + "] not found"; return response; }
							itemUomId = uom.ItemUomId;
							summaries = summaries.Where(x => x.ItemUomId == itemUomId).ToList();
						}
					}
					// A warehouse code keeps only rows whose bin sits in a zone of that warehouse;
					// the resolved id is kept so the zone lookup can be limited to it.
					if (!string.IsNullOrEmpty(warehousecode))
					{
						a_warehouse warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == warehousecode && x.IsActive);
						if (warehouse == null) { response.Success = false; response.Message = "Error! Warehouse [" + warehousecode + "] not found"; return response; }
						warehouseId = warehouse.WarehouseId;
						summaries = summaries.Where(x => x.a_bin.a_zone.WarehouseId == warehouse.WarehouseId).ToList();
					}
					// With a warehouse resolved, the zone must belong to it; without one, the
					// first active zone with that code in any warehouse is used, so a code shared
					// across warehouses resolves to only one of them.
					if (!string.IsNullOrEmpty(zonecode))
					{
						a_zone zone = null;
						if (warehouseId != 0) { zone = await db.a_zone.FirstOrDefaultAsync(x => x.Code == zonecode && x.WarehouseId == warehouseId && x.IsActive); }
						else { zone = await db.a_zone.FirstOrDefaultAsync(x => x.Code == zonecode && x.IsActive); }
						if (zone == null) { response.Success = false; response.Message = "Error! Zone [" + zonecode + "] not found"; return response; }
						zoneId = zone.ZoneId;
						summaries = summaries.Where(x => x.a_bin.ZoneId == zone.ZoneId).ToList();
					}
					// Same rule as the zone: the bin is looked up inside the resolved zone when
					// there is one, otherwise across all active bins with that code.
					if (!string.IsNullOrEmpty(bincode))
					{
						a_bin bin = null;
						if (zoneId != 0) { bin = await db.a_bin.FirstOrDefaultAsync(x => x.Code == bincode && x.ZoneId == zoneId && x.IsActive); }
						else { bin = await db.a_bin.FirstOrDefaultAsync(x => x.Code == bincode && x.IsActive); }
						if (bin == null) { response.Success = false; response.Message = "Error! Bin [" + bincode + "] not found"; return response; }
						int binId = bin.BinId;
						summaries = summaries.Where(x => x.BinId == bin.BinId).ToList();
					}
					// Filter detail
					if (isactive.HasValue) { summaries = summaries.Where(s => s.IsActive == isactive.Value).ToList(); }
					if (offset > 0) { summaries = summaries.Skip(offset).ToList(); }
					if (limit > 0) { summaries = summaries.Take(limit).ToList(); }
					// Bin rows are not merged; each filtered row becomes its own entry carrying
					// the full bin, zone and warehouse codes taken through the navigation chain.
					foreach (a_bin_summary summary in summaries)
					{
						InventorySummaryViewFormat format = new InventorySummaryViewFormat { Count = summary.Count, ItemMasterCode = summary.a_item_master.Code, ItemUomCode = summary.a_item_uom.Code, BinCode = summary.a_bin.Code, ZoneCode = summary.a_bin.a_zone.Code, WarehouseCode = summary.a_bin.a_zone.a_warehouse.Code };
						response.Summaries.Add(format);
					}
					response.Success = true; response.Message = "Data successfully retrieved!";
				}
				else { response.Success = false; response.Message = "Error! Summary not found"; }
			}
			catch (Exception ex) { response.Success = false; response.Message = "Exception error encountered during data retrieval - " + ex.GetExceptionMessage(); }
			return response;
		}

		/// <summary>
		/// Zone-level summary read. It works like the bin read without the bin step, and its rows
		/// link to their zone directly instead of through a bin.
		/// </summary>
		public static async Task<JsonInventorySummaryListing> Read(string itemmastercode, string itemuomcode, string warehousecode, string zonecode, bool? isactive, int offset = 0, int limit = 0)
		{
			CyrivelDataEntities db = new CyrivelDataEntities();
			JsonInventorySummaryListing response = new JsonInventorySummaryListing();
			try
			{
				int itemMasterId = 0; int itemUomId = 0; int warehouseId = 0;
				// Warehouse filtering here uses the row's own a_zone.WarehouseId, and the zone
				// filter compares the row's ZoneId.
				List<a_zone_summary> summaries = await db.a_zone_summary.ToListAsync();
				if (summaries != null)
				{
					// Filter header
					if (!string.IsNullOrEmpty(itemmastercode))
					{
						a_item_master itemmaster = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == itemmastercode && x.IsActive);
						if (itemmaster == null) { response.Success = false; response.Message = "SKU [" + itemmastercode + "] not found"; return response; }
						itemMasterId = itemmaster.ItemMasterId;
						summaries = summaries.Where(x => x.ItemMasterId == itemMasterId).ToList();
						if (!string.IsNullOrEmpty(itemuomcode))
						{
							a_item_uom uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == itemuomcode && x.ItemMasterId == itemMasterId && x.IsActive);
							if (uom == null) { response.Success = false; response.Message = "UOM [" + itemuomcode + "] not found"; return response; }
							itemUomId = uom.ItemUomId;
							summaries = summaries.Where(x => x.ItemUomId == itemUomId).ToList();
						}
					}
					if (!string.IsNullOrEmpty(warehousecode))
					{
						a_warehouse warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == warehousecode && x.IsActive);
						if (warehouse == null) { response.Success = false; response.Message = "Error! Warehouse [" + warehousecode + "] not found"; return response; }
						warehouseId = warehouse.WarehouseId;
						summaries = summaries.Where(x => x.a_zone.WarehouseId == warehouse.WarehouseId).ToList();
					}
					if (!string.IsNullOrEmpty(zonecode))
					{
						a_zone zone = null;
						if (warehouseId != 0) { zone = await db.a_zone.FirstOrDefaultAsync(x => x.Code == zonecode && x.WarehouseId == warehouseId && x.IsActive); }
						else { zone = await db.a_zone.FirstOrDefaultAsync(x => x.Code == zonecode && x.IsActive); }
						if (zone == null) { response.Success = false; response.Message = "Error! Zone [" + zonecode + "] not found"; return response; }
						int zoneId = zone.ZoneId;
						summaries = summaries.Where(x => x.ZoneId == zone.ZoneId).ToList();
					}
					// Filter detail
					if (isactive.HasValue) { summaries = summaries.Where(s => s.IsActive == isactive.Value).ToList(); }
					if (offset > 0) { summaries = summaries.Skip(offset).ToList(); }
					if (limit > 0) { summaries = summaries.Take(limit).ToList(); }
					foreach (a_zone_summary summary in summaries)
					{
						InventorySummaryViewFormat format = new InventorySummaryViewFormat { Count = summary.Count, ItemMasterCode = summary.a_item_master.Code, ItemUomCode = summary.a_item_uom.Code, ZoneCode = summary.a_zone.Code, WarehouseCode = summary.a_zone.a_warehouse.Code };
						response.Summaries.Add(format);
					}
					response.Success = true; response.Message = "Data successfully retrieved!";
				}
				else { response.Success = false; response.Message = "Error! Summary not found"; }
			}
			catch (Exception ex) { response.Success = false; response.Message = "Exception error encountered during data retrieval - " + ex.GetExceptionMessage(); }
			return response;
		}

		/// <summary>
		/// Warehouse-level summary read: only the SKU, UOM and warehouse codes apply, and each row
		/// already carries its WarehouseId, so no navigation is needed to filter.
		/// </summary>
		public static async Task<JsonInventorySummaryListing> Read(string itemmastercode, string itemuomcode, string warehousecode, bool? isactive, int offset = 0, int limit = 0)
		{
			CyrivelDataEntities db = new CyrivelDataEntities();
			JsonInventorySummaryListing response = new JsonInventorySummaryListing();
			try
			{
				int itemMasterId = 0; int itemUomId = 0;
				// Each row is emitted as-is with only the warehouse code for location; zone and
				// bin codes are left unset in the view format.
				List<a_warehouse_summary> summaries = await db.a_warehouse_summary.ToListAsync();
				if (summaries != null)
				{
					// Filter header
					if (!string.IsNullOrEmpty(itemmastercode))
					{
						a_item_master itemmaster = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == itemmastercode && x.IsActive);
						if (itemmaster == null) { response.Success = false; response.Message = "SKU [" + itemmastercode + "] not found"; return response; }
						itemMasterId = itemmaster.ItemMasterId;
						summaries = summaries.Where(x => x.ItemMasterId == itemMasterId).ToList();
						if (!string.IsNullOrEmpty(itemuomcode))
						{
							a_item_uom uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == itemuomcode && x.ItemMasterId == itemMasterId && x.IsActive);
							if (uom == null) { response.Success = false; response.Message = "UOM [" + itemuomcode + "] not found"; return response; }
							itemUomId = uom.ItemUomId;
							summaries = summaries.Where(x => x.ItemUomId == itemUomId).ToList();
						}
					}
					if (!string.IsNullOrEmpty(warehousecode))
					{ 
						a_warehouse warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == warehousecode && x.IsActive);
						if (warehouse == null) { response.Success = false; response.Message = "Error! Warehouse [" + warehousecode + "] not found"; return response; }
						int warehouseId = warehouse.WarehouseId;
						summaries = summaries.Where(x => x.WarehouseId == warehouse.WarehouseId).ToList();
					}
					// Filter detail
					if (isactive.HasValue) { summaries = summaries.Where(s => s.IsActive == isactive.Value).ToList(); }
					if (offset > 0) { summaries = summaries.Skip(offset).ToList(); }
					if (limit > 0) { summaries = summaries.Take(limit).ToList(); }
					foreach (a_warehouse_summary summary in summaries)
					{
						InventorySummaryViewFormat format = new InventorySummaryViewFormat { Count = summary.Count, ItemMasterCode = summary.a_item_master.Code, ItemUomCode = summary.a_item_uom.Code, WarehouseCode = summary.a_warehouse.Code };
						response.Summaries.Add(format);
					}
					response.Success = true; response.Message = "Data successfully retrieved!";
				}
				else { response.Success = false; response.Message = "Error! Summary not found"; }
			}
			catch (Exception ex) { response.Success = false; response.Message = "Exception error encountered during data retrieval - " + ex.GetExceptionMessage(); }
			return response;
		}

		/// <summary>
		/// Serial listing with one optional filter per status flag. In this overload limit comes
		/// before offset, which is the reverse of the other reads, so positional callers must pass
		/// them in that order.
		/// </summary>
		public static async Task<JsonInventorySerialListing> Read(string serialno, string itemmastercode, string itemuomcode, string bincode, string zonecode, string warehousecode, bool? ispallet, bool? isreceived, bool? isqc, bool? isreserved, bool? ispicked, bool? isissued, bool? istransfertransit, bool? ismissing, bool? isdisposaltransit, bool? isdisposed, bool? iswriteofftransit, bool? iswriteoff, bool? isloantransit, bool? isactive, int limit = 0, int offset = 0)
		{
			CyrivelDataEntities db = new CyrivelDataEntities();
			JsonInventorySerialListing response = new JsonInventorySerialListing();
			try
			{
				int itemMasterId = 0; int itemUomId = 0; int warehouseId = 0; int zoneId = 0;
				// The whole serial table is loaded, then narrowed by SKU/UOM, then by location,
				// then by serial number, then by flags, in that order.
				List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
				if (serials != null)
				{
					// Filter serial detail details
					if (!string.IsNullOrEmpty(itemmastercode))
					{
						a_item_master itemmaster = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == itemmastercode && x.IsActive);
						if (itemmaster == null) { response.Success = false; response.Message = "SKU [" + itemmastercode + "] not found"; return response; }
						itemMasterId = itemmaster.ItemMasterId;
						serials = serials.Where(x => x.ItemMasterId == itemMasterId).ToList();
						if (!string.IsNullOrEmpty(itemuomcode))
						{
							a_item_uom uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == itemuomcode && x.ItemMasterId == itemMasterId && x.IsActive);
							if (uom == null) { response.Success = false; response.Message = "UOM [" + itemuomcode + "] not found"; return response; }
							itemUomId = uom.ItemUomId;
							serials = serials.Where(x => x.ItemUomId == itemUomId).ToList();
						}
					}
					if (!string.IsNullOrEmpty(warehousecode))
					{
						a_warehouse warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == warehousecode && x.IsActive);
						if (warehouse == null) { response.Success = false; response.Message = "Error! Warehouse [" + warehousecode + "] not found"; return response; }
						warehouseId = warehouse.WarehouseId;
						// Location filters reach the warehouse and zone through each serial's bin,
						// using the same warehouse-to-zone-to-bin scoping as the bin summary read.
						serials = serials.Where(x => x.a_bin.a_zone.WarehouseId == warehouse.WarehouseId).ToList();
					}
					if (!string.IsNullOrEmpty(zonecode))
					{
						a_zone zone = null;
						if (warehouseId != 0) { zone = await db.a_zone.FirstOrDefaultAsync(x => x.Code == zonecode && x.WarehouseId == warehouseId && x.IsActive); }
						else { zone = await db.a_zone.FirstOrDefaultAsync(x => x.Code == zonecode && x.IsActive); }
						if (zone == null) { response.Success = false; response.Message = "Error! Zone [" + zonecode + "] not found"; return response; }
						zoneId = zone.ZoneId;
						serials = serials.Where(x => x.a_bin.ZoneId == zone.ZoneId).ToList();
					}
					if (!string.IsNullOrEmpty(bincode))
					{
						a_bin bin = null;
						if (zoneId != 0) { bin = await db.a_bin.FirstOrDefaultAsync(x => x.Code == bincode && x.ZoneId == zoneId && x.IsActive); }
						else { bin = await db.a_bin.FirstOrDefaultAsync(x => x.Code == bincode && x.IsActive); }
						if (bin == null) { response.Success = false; response.Message = "Error! Bin [" + bincode + "] not found"; return response; }
						int binId = bin.BinId;
						serials = serials.Where(x => x.BinId == bin.BinId).ToList();
					}
					// The serial number is matched after the location filters, so a serial that
					// exists but sits outside the chosen SKU or location is reported as not found.
					if (!string.IsNullOrEmpty(serialno))
					{
						serials = serials.Where(x => x.Serial == serialno).ToList();
						if (serials != null) { if (serials.Count <= 0) { response.Success = false; response.Message = "Error! Serial [" + serialno + "] not found"; return response; } }
					}
					// Each nullable flag is a tri-state filter: null ignores it, while true or
					// false keeps only serials with that exact value. Flags combine with AND, so
					// passing isreceived true and ispicked false keeps received serials not yet
					// picked.
					if (ispallet != null) { serials = serials.Where(s => s.IsPallet == ispallet.Value).ToList(); }
					if (isreceived != null) { serials = serials.Where(s => s.IsReceived == isreceived.Value).ToList(); }
					if (ispicked != null) { serials = serials.Where(s => s.IsPicked == ispicked.Value).ToList(); }
					if (isreserved != null) { serials = serials.Where(s => s.IsReserved == isreserved.Value).ToList(); }
					if (isissued != null) { serials = serials.Where(s => s.IsIssued == isissued.Value).ToList(); }
					if (isqc != null) { serials = serials.Where(s => s.IsQC == isqc.Value).ToList(); }
					if (ismissing != null) { serials = serials.Where(s => s.IsMissing == ismissing.Value).ToList(); }
					if (isdisposaltransit != null) { serials = serials.Where(s => s.IsDisposalTransit == isdisposaltransit.Value).ToList(); }
					if (isdisposed != null) { serials = serials.Where(s => s.IsDisposed == isdisposed.Value).ToList(); }
					if (istransfertransit != null) { serials = serials.Where(s => s.IsTransferTransit == istransfertransit.Value).ToList(); }
					if (iswriteofftransit != null) { serials = serials.Where(s => s.IsWriteOffTransit == iswriteofftransit.Value).ToList(); }
					if (iswriteoff != null) { serials = serials.Where(s => s.IsWriteOff == iswriteoff.Value).ToList(); }
					if (isloantransit != null) { serials = serials.Where(s => s.IsLoanTransit == isloantransit.Value).ToList(); }
					if (isactive != null) { serials = serials.Where(s => s.IsActive == isactive.Value).ToList(); }
					// Paging runs after all flag filters, with offset before limit, as in the
					// summary reads.
					if (offset > 0) { serials = serials.Skip(offset).ToList(); }
					if (limit > 0) { serials = serials.Take(limit).ToList(); }
					// Each serial is copied field by field into the view format; the warehouse is
					// reached through bin and zone, so a serial's location always comes from its
					// current bin.
					foreach (a_item_serial serial in serials)
					{
						InventorySerialViewFormat format = new InventorySerialViewFormat
						{
							ItemMasterCode = serial.a_item_master.Code,
							BinId = serial.BinId,
							BinCode = serial.a_bin.Code,
							WarehouseCode = serial.a_bin.a_zone.a_warehouse.Code,
							WarehouseId = serial.a_bin.a_zone.a_warehouse.WarehouseId,
							Batch = serial.Batch,
							Serial = serial.Serial,
							EncodedEpc = serial.EncodedEPC,
							RegradedSerial = serial.RegradedSerialNo,
							RegradedItemMasterId = serial.RegradedItemMasterId,
							ItemUomId = serial.ItemUomId,
							Packages = serial.Packages,
							Qty = serial.Qty,
							Weight = serial.Weight,
							Remark = serial.Remark,
							IsPallet = serial.IsPallet,
							HasChild = serial.HasChild,
							OriginalSerialId = serial.OriginSerialId,
							ParentSerialId = serial.ParentSerialId,
							PrintedCount = serial.PrintedCount,
							SplitCount = serial.SplitCount,
							IsActive = serial.IsActive,
							CreatedBy = serial.CreatedBy,
							CreatedDate = serial.CreatedDate,
							ReceivedBy = serial.ReceivedBy,
							ReceivedDate = serial.ReceivedDate,
							RegradedDate = serial.RegradedDate,
							RegradedBy = serial.RegradedBy,
							IsReceived = serial.IsReceived,
							IsQC = serial.IsQC,
							IsReserved = serial.IsReserved,
							IsPicked = serial.IsPicked,
							IsIssued = serial.IsIssued,
							IsTransferTransit = serial.IsTransferTransit,
							IsMissing = serial.IsMissing,
							IsDisposalTransit = serial.IsDisposalTransit,
							IsDisposed = serial.IsDisposed,
							IsWriteOff = serial.IsWriteOff,
							IsWriteOffTransit = serial.IsWriteOffTransit,
							IsLoanTransit = serial.IsLoanTransit
						};
						response.Serials.Add(format);
					}
					response.Success = true; response.Message = "Data successfully retrieved!";
				}
				else { response.Success = false; response.Message = "Error! Summary not found"; }
			}
			catch (Exception ex) { response.Success = false; response.Message = "Exception error encountered during data retrieval - " + ex.GetExceptionMessage(); }
			return response;
		}

		/// <summary>
		/// Lists disposal orders with optional reference-number and flag filters; includedetail
		/// decides whether per-SKU quantity lines are built for each order.
		/// </summary>
		public static async Task<JsonDisposalListing> ReadDisposal(string orderno, bool? isactive, bool? isapproved, bool? isdisposed, bool? iscancelled, bool? isposted, bool includedetail, int offset = 0, int limit = 0)
		{
			CyrivelDataEntities db = new CyrivelDataEntities();
			JsonDisposalListing response = new JsonDisposalListing();
			try
			{
				// All users are loaded once so that creator, updater and canceller ids can be
				// turned into usernames in memory for every order.
				List<a_user> userListing = await db.a_user.ToListAsync();
				List<a_disposal> orderListing = await db.a_disposal.ToListAsync();
				// When the table is empty, no Success or Message is assigned, so the caller gets
				// the response in whatever state its constructor leaves it.
				if (orderListing != null && orderListing.Count > 0)
				{
					if (!string.IsNullOrEmpty(orderno))
					{
						orderListing = orderListing.Where(x => x.RefNo == orderno).ToList();
					}

					if (isactive != null)
					{
						orderListing = orderListing.Where(x => x.IsActive == isactive).ToList();
					}

					if (iscancelled != null)
					{
						orderListing = orderListing.Where(x => x.IsCancelled == iscancelled).ToList();
					}

					if (isdisposed != null)
					{
						orderListing = orderListing.Where(x => x.IsApproved == isdisposed).ToList();
					}

					if (isapproved != null)
					{
						orderListing = orderListing.Where(x => x.IsApproved == isapproved).ToList();
					}

					if (isposted != null)
					{
						orderListing = orderListing.Where(x => x.IsPosted == isposted).ToList();
					}

					// Offset then limit, as in the other reads; zero or negative values leave the
					// list untouched.
					if (offset > 0)
					{
						orderListing = orderListing.Skip(offset).ToList();
					}

					if (limit > 0)
					{
						orderListing = orderListing.Take(limit).ToList();
					}

					// CreatedBy must match a loaded user, or the lookup throws and the whole call
					// falls to the catch. UpdatedBy and CancelledBy are looked up only when set.
					// Details is null when includedetail is false or the order has no serial rows;
					// otherwise active rows are grouped by their serial's SKU and UOM and
					// DisposeQty is summed. Two active rows for one SKU/UOM with DisposeQty 2 and
					// 3 give one detail with Quantity 5. If every row is inactive, Details is an
					// empty list, not null.
					response.Orders = orderListing.Select(x => new DisposalViewFormat
					{
						RefNo = x.RefNo,
						Remark = x.Remark,
						EntityCode = x.a_warehouse.a_entity.Code,
						WarehouseCode = x.a_warehouse.Code,
						CreatedBy = userListing.Find(y => y.UserId == x.CreatedBy).Username,
						CreatedDate = x.CreatedDate,
						UpdatedBy = x.UpdatedBy != null ? userListing.Find(y => y.UserId == x.UpdatedBy).Username : null,
						UpdatedDate = x.UpdatedDate,
						IsCancelled = x.IsCancelled,
						CancelledBy = x.CancelledBy != null ? userListing.Find(y => y.UserId == x.CancelledBy).Username : null,
						CancelledDate = x.CancelledDate,
						Details = (includedetail) ?
						(x.a_disposal_serial.Count != 0 && x.a_disposal_serial.ToList() != null) ?
						x.a_disposal_serial
							.Where(f => f.IsActive)
							.GroupBy(g => new { g.a_item_serial.ItemMasterId, g.a_item_serial.ItemUomId })
							.Select(y => new DisposalDetailViewFormat
							{
								ItemMasterCode = y.FirstOrDefault().a_item_serial.a_item_master.Code,
								Quantity = y.Sum(z => z.DisposeQty.Value),
								ItemUomCode = y.FirstOrDefault().a_item_serial.a_item_uom.Code,
							}).ToList()
						: null : null,
					}).ToList();

					// Success is set only on this path, after the whole projection has finished.
					response.Success = true;
					response.Message = "Successfully retrieved!";
				}
			}
			catch (Exception ex)
			{
				response.Success = false;
				response.Message = "Exception error encountered during data retrieval - " + ex.GetExceptionMessage();
			}
			return response;
		}

		/// <summary>
		/// Write-off counterpart of ReadDisposal, returning the same listing and view types and
		/// applying the same filters and paging.
		/// </summary>
		public static async Task<JsonDisposalListing> ReadWriteOff(string orderno, bool? isactive, bool? isapproved, bool? isdisposed, bool? iscancelled, bool? isposted, bool includedetail, int offset = 0, int limit = 0)
		{
			CyrivelDataEntities db = new CyrivelDataEntities();
			JsonDisposalListing response = new JsonDisposalListing();
			try
			{
				List<a_user> userListing = await db.a_user.ToListAsync();
				// The projection below matches ReadDisposal except that the detail Quantity sums
				// each linked serial's Qty, since write-off rows here are summed by the serial's
				// quantity rather than a per-row quantity.
				List<a_write_off> orderListing = await db.a_write_off.ToListAsync();
				if (orderListing != null && orderListing.Count > 0)
				{
					if (!string.IsNullOrEmpty(orderno))
					{
						orderListing = orderListing.Where(x => x.RefNo == orderno).ToList();
					}

					if (isactive != null)
					{
						orderListing = orderListing.Where(x => x.IsActive == isactive).ToList();
					}

					if (iscancelled != null)
					{
						orderListing = orderListing.Where(x => x.IsCancelled == iscancelled).ToList();
					}

					if (isdisposed != null)
					{
						orderListing = orderListing.Where(x => x.IsApproved == isdisposed).ToList();
					}

					if (isapproved != null)
					{
						orderListing = orderListing.Where(x => x.IsApproved == isapproved).ToList();
					}

					if (isposted != null)
					{
						orderListing = orderListing.Where(x => x.IsPosted == isposted).ToList();
					}

					if (offset > 0)
					{
						orderListing = orderListing.Skip(offset).ToList();
					}

					if (limit > 0)
					{
						orderListing = orderListing.Take(limit).ToList();
					}

					// Same user-lookup rules as the disposal read: a CreatedBy id with no loaded
					// user throws and is reported through the catch.
					response.Orders = orderListing.Select(x => new DisposalViewFormat
					{
						RefNo = x.RefNo,
						Remark = x.Remark,
						EntityCode = x.a_warehouse.a_entity.Code,
						WarehouseCode = x.a_warehouse.Code,
						CreatedBy = userListing.Find(y => y.UserId == x.CreatedBy).Username,
						CreatedDate = x.CreatedDate,
						UpdatedBy = x.UpdatedBy != null ? userListing.Find(y => y.UserId == x.UpdatedBy).Username : null,
						UpdatedDate = x.UpdatedDate,
						IsCancelled = x.IsCancelled,
						CancelledBy = x.CancelledBy != null ? userListing.Find(y => y.UserId == x.CancelledBy).Username : null,
						CancelledDate = x.CancelledDate,
						Details = (includedetail) ?
						(x.a_write_off_serial.Count != 0 && x.a_write_off_serial.ToList() != null) ?
						x.a_write_off_serial
							.Where(f => f.IsActive)
							.GroupBy(g => new { g.a_item_serial.ItemMasterId, g.a_item_serial.ItemUomId })
							.Select(y => new DisposalDetailViewFormat
							{
								ItemMasterCode = y.FirstOrDefault().a_item_serial.a_item_master.Code,
								Quantity = y.Sum(z => z.a_item_serial.Qty),
								ItemUomCode = y.FirstOrDefault().a_item_serial.a_item_uom.Code,
							}).ToList()
						: null : null,
					}).ToList();

					response.Success = true;
					response.Message = "Successfully retrieved!";
				}
			}
			catch (Exception ex)
			{
				response.Success = false;
				response.Message = "Exception error encountered during data retrieval - " + ex.GetExceptionMessage();
			}
			return response;
		}

		/// <summary>
		/// Deactivates a list of serials in one warehouse and takes their quantity off the
		/// warehouse, bin, zone and company-level summaries.
		/// </summary>
		public static async Task<JsonDefaultResponse> Update(InventoryUpdateFormat update, int userid)
		{
			CyrivelDataEntities db = new CyrivelDataEntities();
			JsonDefaultResponse response = new JsonDefaultResponse();
			try
			{
				DateTime now = DateTime.Now;
				// All serials are loaded once and each requested serial is searched in this
				// in-memory list.
				List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
				// The warehouse code is required; an empty code or an unknown or inactive
				// warehouse ends the call before any serial is touched.
				if (string.IsNullOrEmpty(update.WarehouseCode)) { response.Success = false; response.Message = "Error! Warehouse code not found"; return response; }
				a_warehouse warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == update.WarehouseCode && x.IsActive);
				if (warehouse == null) { response.Success = false; response.Message = "Error! Warehouse [" + update.WarehouseCode + "] not found"; return response; }
				int warehouseId = warehouse.WarehouseId;
				int companyId = warehouse.a_entity.a_entity_group.CompanyId;

				// Serials are handled one at a time; the first one that fails the check ends the
				// call with a not-found response.
				foreach (string serial in update.Serials)
				{
					// A serial qualifies only if it is active, received, in a bin of this
					// warehouse and in none of the picked, write-off, disposed, reserved, issued
					// or any transit states, so stock already committed elsewhere cannot be
					// deactivated here.
					a_item_serial checkserial = serials.FirstOrDefault(x => x.Serial == serial && x.a_bin.a_zone.WarehouseId == warehouseId && x.IsActive && x.IsReceived && !x.IsPicked && !x.IsWriteOff && !x.IsDisposed && !x.IsReserved && !x.IsIssued && !x.IsTransferTransit && !x.IsDisposalTransit && !x.IsWriteOffTransit && !x.IsLoanTransit);
					if (checkserial != null)
					{
						// Deactivating the serial makes it fail the IsActive check above, so a
						// second request for the same serial later in the list is reported as not
						// found.
						checkserial.IsActive = false;
						// Update all summaries to reduce; all based on the bin id of stock serial
						InventoryHelper.UpdateWarehouseSummary(checkserial.a_bin.a_zone.WarehouseId, checkserial.ItemMasterId.Value, checkserial.ItemUomId.Value, -checkserial.Qty);
						// Each summary call gets the negated Qty, so a serial with Qty 4 lowers
						// the matching bin, zone, warehouse and company rows by 4. ItemMasterId
						// and ItemUomId are read with .Value, so a serial without them throws and
						// is reported through the catch.
						InventoryHelper.UpdateBinSummary(checkserial.BinId, checkserial.ItemMasterId.Value, checkserial.ItemUomId.Value, -checkserial.Qty);
						InventoryHelper.UpdateZoneSummary(checkserial.a_bin.ZoneId, checkserial.ItemMasterId.Value, checkserial.ItemUomId.Value, -checkserial.Qty);
						InventoryHelper.UpdateItemMasterSummary(checkserial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, checkserial.ItemMasterId.Value, checkserial.ItemUomId.Value, -checkserial.Qty);
						db.Entry(checkserial).State = EntityState.Modified;
						// Changes are saved per serial, so when a later serial is not found, the
						// serials already handled stay deactivated.
						await db.SaveChangesAsync();
					}
					else
					{ response.Success = false; response.Message = "Error! Serial [" + serial + "] not found"; return response; }
				}
				// Success is reported only when every listed serial was found and saved.
				response.Success = true;
				response.Message = "Serials deactivated!";
			}
			catch (Exception ex)
			{
				response.Success = false;
				response.Message = "Exception error encountered during data retrieval - " + ex.GetExceptionMessage();
			}
			return response;
		}

		/// <summary>
		/// Marks one disposal order as posted by the given user.
		/// </summary>
		public static async Task<JsonDefaultResponse> UpdateDisposalWELVELIA(DisposalUpdateOrderFormat order, int userid)
		{
			CyrivelDataEntities db = new CyrivelDataEntities();
			JsonDefaultResponse response = new JsonDefaultResponse();
			try
			{
				DateTime now = DateTime.Now;
				if (!string.IsNullOrEmpty(order.OrderNo))
				{
					// Only an active order that is not yet posted matches, so posting the same
					// order again returns the not-found response.
					a_disposal findOrder = await db.a_disposal.FirstOrDefaultAsync(x => x.RefNo == order.OrderNo && x.IsActive && !x.IsPosted);
					if (findOrder != null)
					{
						// On success no Message is assigned; only Success and the posting fields
						// change.
						findOrder.IsPosted = true;
						findOrder.PostedBy = userid;
						findOrder.PostedDate = DateTime.Now;
						response.Success = true;
						db.Entry(findOrder).State = EntityState.Modified;
						await db.SaveChangesAsync();
					}
					else
					{ response.Success = false; response.Message = "Receiving order [" + order.OrderNo + "] not found!"; return response; }
				}
				else { response.Success = false; response.Message = "Order number parameter is empty!"; return response; }

			}
			catch (Exception ex)
			{
				response.Success = false;
				response.Message = "Exception error encountered during data retrieval - " + ex.GetExceptionMessage();
			}
			return response;
		}

		/// <summary>
		/// Write-off counterpart of UpdateDisposalWELVELIA: same matching and posting steps,
		/// written with early returns.
		/// </summary>
		public static async Task<JsonDefaultResponse> UpdateWriteOffWELVELIA(DisposalUpdateOrderFormat order, int userid)
		{
			CyrivelDataEntities db = new CyrivelDataEntities();
			JsonDefaultResponse response = new JsonDefaultResponse();
			try
			{
				if (!string.IsNullOrEmpty(order.OrderNo))
				{
					// Only an active, unposted write-off matches the reference number, so a repeat
					// call returns the not-found response.
					a_write_off findOrder = await db.a_write_off.FirstOrDefaultAsync(x => x.RefNo == order.OrderNo && x.IsActive && !x.IsPosted);
					if (findOrder != null)
					{
						findOrder.IsPosted = true;
						findOrder.PostedBy = userid;
						findOrder.PostedDate = DateTime.Now;
						response.Success = true;
						db.Entry(findOrder).State = EntityState.Modified;
						await db.SaveChangesAsync();
						return response;
					}

					response.Success = false;
					response.Message = "Receiving order [" + order.OrderNo + "] not found!";
					return response;
				}

				response.Success = false;
				response.Message = "Order number parameter is empty!";
				return response;

			}
			catch (Exception ex)
			{
				response.Success = false;
				response.Message = "Exception error encountered during data retrieval - " + ex.GetExceptionMessage();
			}
			return response;
		}

		/// <summary>
		/// Builds the list of write-offs ready for posting: active, approved, not cancelled and not
		/// posted, counting only active and completed serial rows.
		/// </summary>
		public static async Task<JsonDisposalListing> GetAllWriteOffOrder()
		{
			JsonDisposalListing resp = new JsonDisposalListing();
			// The connection comes from a fresh EF context and is disposed by the using block;
			// Dapper opens it for the query if it is closed.
			using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
			{
				// One row per order, reason, SKU and UOM, with serial quantities summed. Groups
				// whose sum is not above zero are dropped by HAVING, so an order can appear with
				// fewer lines than it has serials.
				string sql = @"
                                SELECT
	                                w.WriteOffId AS OrderId,
	                                w.RefNo AS RefNo,
	                                sku.Code AS ItemMasterCode,
	                                uom.Code AS ItemUomCode,
	                                SUM(iserial.Qty) AS Quantity,
                                    wr.Code AS Remark
                                FROM a_write_off w
                                INNER JOIN a_write_off_serial ws
	                                ON w.WriteOffId = ws.WriteOffId
                                INNER JOIN a_write_off_reason wr
	                                ON ws.WriteOffReasonId = wr.WriteOffReasonId
                                INNER JOIN a_item_serial iserial
	                                ON ws.ItemSerialId = iserial.ItemSerialId
                                INNER JOIN a_item_master sku
	                                ON iserial.ItemMasterId = sku.ItemMasterId
                                INNER JOIN a_item_uom uom
	                                ON iserial.ItemUomId = uom.ItemUomId
                                WHERE w.IsActive AND w.IsApproved AND NOT w.IsCancelled AND NOT w.IsPosted
	                                AND ws.IsActive AND ws.IsCompleted
                                GROUP BY w.WriteOffId, ws.WriteOffReasonId, sku.ItemMasterId, uom.ItemUomId
                                HAVING Quantity > 0
                ";
				// Dapper multi-mapping splits each row at the ItemMasterCode column: columns
				// before it fill the order header and the rest fill the detail object.
				IEnumerable<DisposalViewFormat> results = (await connection.QueryAsync<DisposalViewFormat, DisposalDetailViewFormat, DisposalViewFormat>(
					sql,
					(header, detail) =>
					{
						// Each row produces a new header object holding a one-item Details list;
						// rows of the same order are merged below.
						header.Details = new List<DisposalDetailViewFormat>();
						header.Details.Add(detail);
						return header;
					}, splitOn: "ItemMasterCode")
					.ConfigureAwait(false))
				.GroupBy(order => order.OrderId)
				.Select(orderGroup =>
				{
					// Rows are grouped by OrderId and the first header of each group is kept. An
					// order with two SKUs arrives as two rows and leaves as one header with two
					// details.
					var orderProd = orderGroup.First();
					// Single() is safe here in the sense that the mapping step above always puts
					// exactly one detail in each row's list.
					orderProd.Details = orderGroup.Select(itemDetail => itemDetail.Details.Single()).ToList();
					return orderProd;
				});
				// The result is lazy; AddRange runs the grouping here, inside the using block.
				resp.Orders.AddRange(results);
			}
			// Success is set on every return path that completes; a query failure throws to the
			// caller, since this method has no catch.
			resp.Success = true;
			return resp;
		}

		/// <summary>
		/// Bulk-posts write-offs by id in one statement; an empty list skips the database and still
		/// reports success.
		/// </summary>
		public static async Task<JsonDefaultResponse> UpdateWriteOffOrder(List<long> orderIdList, int userId)
		{
			JsonDefaultResponse resp = new JsonDefaultResponse();
			if (orderIdList.Any())
			{
				using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
				{
					// Dapper expands the list parameter after IN into one parameter per id, so ids
					// 3, 8 and 9 become three parameters.
					string sql = @"UPDATE a_write_off SET IsPosted = true, PostedBy = @UserId, PostedDate = @UpdatedDate WHERE WriteOffId IN @OrderIdList";
					// All matched rows share one PostedDate taken when the call is made; ids that
					// match no row are ignored without error.
					await connection.ExecuteAsync(sql, new { OrderIdList = orderIdList, UserId = userId, UpdatedDate = DateTime.Now })
					.ConfigureAwait(false);
				}
			}
			resp.Success = true;
			return resp;
		}

		/// <summary>
		/// Disposal counterpart of GetAllWriteOffOrder: same readiness conditions and the same
		/// header and detail mapping.
		/// </summary>
		public static async Task<JsonDisposalListing> GetAllDisposalOrder()
		{
			JsonDisposalListing resp = new JsonDisposalListing();
			using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
			{
				// Groups by order, disposal reason, SKU and UOM, summing the serials' Qty, and
				// drops groups whose sum is not above zero.
				string sql = @"
                                SELECT
	                                d.DisposalId AS OrderId,
                                    d.RefNo AS RefNo,
                                    sku.Code AS ItemMasterCode,
	                                uom.Code AS ItemUomCode,
	                                SUM(iserial.Qty) AS Quantity,
	                                dr.Code AS Remark
                                FROM a_disposal d
                                INNER JOIN a_disposal_serial ds
	                                ON d.DisposalId = ds.DisposalId
                                INNER JOIN a_dispose_reason dr
	                                ON ds.DisposeReasonId = dr.DisposeReasonId
                                INNER JOIN a_item_serial iserial
	                                ON ds.ItemSerialId = iserial.ItemSerialId
                                INNER JOIN a_item_master sku
	                                ON iserial.ItemMasterId = sku.ItemMasterId
                                INNER JOIN a_item_uom uom
	                                ON iserial.ItemUomId = uom.ItemUomId
                                WHERE d.IsActive AND d.IsApproved AND NOT d.IsCancelled AND NOT d.IsPosted
	                                AND ds.IsActive AND ds.IsCompleted
                                GROUP BY d.DisposalId, ds.DisposeReasonId, sku.ItemMasterId, uom.ItemUomId
                                HAVING Quantity > 0
                ";
				// Split at ItemMasterCode as in the write-off query; each row starts as a header
				// with one detail.
				IEnumerable<DisposalViewFormat> results = (await connection.QueryAsync<DisposalViewFormat, DisposalDetailViewFormat, DisposalViewFormat>(
					sql,
					(header, detail) =>
					{
						header.Details = new List<DisposalDetailViewFormat>();
						header.Details.Add(detail);
						return header;
					}, splitOn: "ItemMasterCode")
					.ConfigureAwait(false))
				.GroupBy(order => order.OrderId)
				.Select(orderGroup =>
				{
					// Rows are merged per OrderId, keeping the first header and collecting one
					// detail from each row.
					var orderProd = orderGroup.First();
					orderProd.Details = orderGroup.Select(itemDetail => itemDetail.Details.Single()).ToList();
					return orderProd;
				});
				resp.Orders.AddRange(results);
			}
			resp.Success = true;
			return resp;
		}

		/// <summary>
		/// Bulk-posts disposals by id; an empty list leaves the database untouched and still
		/// returns success.
		/// </summary>
		public static async Task<JsonDefaultResponse> UpdateDisposalOrder(List<long> orderIdList, int userId)
		{
			JsonDefaultResponse resp = new JsonDefaultResponse();
			if (orderIdList.Any())
			{
				using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
				{
					// The id list is expanded by Dapper into the IN clause, and every matched
					// disposal gets the same user and timestamp.
					string sql = @"UPDATE a_disposal SET IsPosted = true, PostedBy = @UserId, PostedDate = @UpdatedDate WHERE DisposalId IN @OrderIdList";
					await connection.ExecuteAsync(sql, new { OrderIdList = orderIdList, UserId = userId, UpdatedDate = DateTime.Now })
					.ConfigureAwait(false);
				}
			}
			resp.Success = true;
			return resp;
		}
	}
}
