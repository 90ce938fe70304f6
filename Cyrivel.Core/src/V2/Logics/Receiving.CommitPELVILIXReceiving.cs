/*
 * Commits a receiving for the requested receiving orders and returns the caller's list with their
 * ids appended. It first loads each order with its details, serials, vendor and item master, and
 * loads the active item serials matching the scanned serial numbers along with their bin, zone,
 * warehouse and entity chain. Orders with a serial received on the posted receiving date are
 * stamped, then serials, orders and details are written back in bulk. Inventory transactions are
 * built from the requested receiving serial ids and from loose admin scans. These are posted under
 * one batch id, after which the per-item summaries are refreshed. Any failure disposes the
 * connection and context, logs the exception and rethrows it wrapped with the scanned serial list.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.V1.Logics.Integration.PELVILIX;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
	public static partial class Receiving
	{
		/// <summary>
		/// Logger is used both for the integration notice and, inside the catch, for the exception
		/// before it is rethrown.
		/// </summary>
		public static async Task<JsonDataClass.JsonItemSerialList> CommitPELVILIXReceiving(int userId, JsonDataClass.JsonItemSerialList receivingList, string userName, string ipAddress, int compId, Cyrivel.Core.V2.Helpers.LogHelper Logger)
		{
			// Overwrites the picking warehouse's country before it is passed to both
			// connection-string helpers below, so the context and the connection are built from
			// the same modified warehouse.
			receivingList.PickingWarehouse.CountryId = 38;
			using var context = new Z.Dapper.Plus.DapperPlusContext(Helpers.GeneralHelper.GetMySqlConnString(receivingList.PickingWarehouse));

			using var connection = Helpers.GeneralHelper.GetMySqlDbConn(receivingList.PickingWarehouse);
			List<string> logDescription = new List<string>();
			var receivingBin = ConfigurationHelper.GetReceivingBin(context, receivingList.Warehouse);
			var intgModel = new List<TransferInConfirmationModel>();

			// Batch id shared by every transaction posted below; it is built from the time of day
			// only, so it carries no date.
			var TransactionId = "RECEIVING" + DateTime.Now.TimeOfDay;

			try
			{
				// Dapper yields one mapped row per joined row, so this list keeps the first header
				// object seen for each ReceivingId, and each row is folded into that object. For
				// example, an order with 2 details and 3 serials each returns 6 rows but ends as 1
				// header holding 2 details.
				var orderLookup = new List<a_receiving>();
				var rcv_header = connection.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_item_serial, a_vendor, a_item_master, a_receiving>(@"
                        SELECT 
                            *
                        FROM
                            a_receiving a
                                INNER JOIN
                            a_receiving_detail b ON a.ReceivingId = b.ReceivingId
                                LEFT JOIN
                            a_receiving_serial c ON c.ReceivingDetailId = b.ReceivingDetailId
                                LEFT JOIN
                            a_item_serial f ON f.ItemSerialId = c.ItemSerialId
                                INNER JOIN
                            a_vendor d ON d.VendorId = a.VendorId
                                INNER JOIN
                            a_item_master e ON e.ItemMasterId = b.ItemMasterId
                        WHERE
                            b.ReceivingId IN @Orders
                    ", (header, detail, serial, itemserial, vendor, itemmaster) =>
				{
					var existingHeader = orderLookup.FirstOrDefault(h => h.ReceivingId == header.ReceivingId);
					if (existingHeader == null) { orderLookup.Add(header); } else { header = existingHeader; }
					header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
					var existingDetail = header.a_receiving_detail.FirstOrDefault(dt => dt.ReceivingDetailId == detail.ReceivingDetailId);
					if (existingDetail == null) { header.a_receiving_detail.Add(detail); } else { detail = existingDetail; }

					detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();

					header.a_vendor = vendor;
					detail.a_item_master = itemmaster;

					// The serial join is a LEFT JOIN, so a detail without serials arrives with a
					// null serial and only gets an empty list.
					if (serial != null)
					{
						serial.a_item_serial = itemserial;
						detail.a_receiving_serial.Add(serial);
					}

					return header;
				}, param: new { Orders = receivingList.OrderNos }, splitOn: "ReceivingDetailId, ReceivingSerialId, ItemSerialId, VendorId, ItemMasterId");

				// The query returns the same header reference once per row, and Distinct collapses
				// those repeats into one entry per order.
				var orders = rcv_header.Distinct().ToList();

				// Produces one summary entry per distinct ItemMasterId among the scans, each
				// pointing at the warehouse's receiving bin.
				var summary = receivingList.ItemSerialList.GroupBy(x => new { x.ItemMasterId })
					.Select(s => new Cyrivel.Core.V2.Models.SummaryModel
					{
						Bin = receivingBin,
						ItemMasterId = s.FirstOrDefault().ItemMasterId,
					}).ToList();

				var dapper_item_serial = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_item_master, a_item_serial>(@"select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid inner join a_item_master g on g.itemmasterid = a.itemmasterid where a.Serial in @Serials and a.IsActive",
						   (header, bin, zone, warehouse, entity, entitygroup, itemmaster) =>
						   {
							   header.a_bin = bin;
							   header.a_item_master = itemmaster;

							   bin.a_zone = zone;

							   zone.a_warehouse = warehouse;

							   warehouse.a_entity = entity;

							   entity.a_entity_group = entitygroup;

							   return header;
						   }, param: new { WarehouseId = receivingList.Warehouse.WarehouseId, Serials = receivingList.ItemSerialList.Select(x => x.SerialNo) }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ItemMasterId").ToList();

				var dapper_invalid_scan = new List<a_invalid_scan>();
				foreach (var order in orders)
				{
					// An order is stamped with the posted date and user when any of its serials
					// has a received date whose string form equals rcvDate. DateTime.Parse throws
					// on an unparsable rcvDate, which lands in the catch.
					order.a_receiving_detail.ToList().ForEach(x =>
					{
						if (x.a_receiving_serial.Any(r => r.ReceivedDate.ToString().Equals(receivingList.rcvDate.ToString())))
						{
							order.UpdatedDate = DateTime.Parse(receivingList.rcvDate);
							order.UpdatedBy = userId;
						}
					});
				}

				// Item serial rows are merged first, and the receiving serial rows after them.
				context.BulkMerge(orders.SelectMany(d => d.a_receiving_detail).SelectMany(rs => rs.a_receiving_serial).Select(i => i.a_item_serial));
				context.BulkMerge(orders.SelectMany(d => d.a_receiving_detail).SelectMany(rs => rs.a_receiving_serial));

				if (dapper_invalid_scan.Count != 0)
				{
					context.BulkInsert(dapper_invalid_scan);
				}

				// Updates the order headers and, through the chained call, every detail row
				// beneath them.
				context.BulkUpdate(orders).AlsoBulkUpdate(x => x.SelectMany(rd => rd.a_receiving_detail));

				// Only serials with a loaded item serial that has not been regraded can become
				// receiving transactions.
				var result = orders.SelectMany(o => o.a_receiving_detail).SelectMany(x => x.a_receiving_serial.Where(d => d.a_item_serial != null && !d.a_item_serial.RegradedDate.HasValue)).ToList();

				List<Cyrivel.Core.V2.Models.TransactionModel> transactions = new List<Cyrivel.Core.V2.Models.TransactionModel>();
				if (receivingList.rcvSerialIds != null && receivingList.rcvSerialIds.Count != 0)
				{
					// Distinct keeps a repeated id from posting twice, and ids with no match in
					// the filtered result are silently skipped.
					foreach (var id in receivingList.rcvSerialIds.Distinct().ToList())
					{
						var serial = result.FirstOrDefault(x => x.ReceivingSerialId == id);
						if (serial != null)
						{
							transactions.Add(new Cyrivel.Core.V2.Models.TransactionModel()
							{
								ItemSerialId = serial.ItemSerialId,
								ItemMasterId = serial.a_item_serial.ItemMasterId,
								Qty = serial.Qty,
								WarehouseId = receivingList.Warehouse.WarehouseId,

								TransactionId = id,
								TransactionType = TransactionType.RECEIVING_PELVILIX
							});
						}

					}
				}

				// Delivery Confirm loose pickings here
				var looseSerial = receivingList.ItemSerialList.Where(x => !x.IsRfid && x.IsAdmin).ToList();
				// Loose scans are non-RFID admin scans. They are matched by serial text against
				// the active serials loaded earlier and are posted as deliveries without a
				// per-line transaction id.
				if (looseSerial != null && looseSerial.Count > 0)
				{
					foreach (var adminSerial in looseSerial)
					{
						var serialPick = dapper_item_serial.FirstOrDefault(x => x.Serial == adminSerial.SerialNo);
						if (serialPick != null)
						{
							transactions.Add(new Cyrivel.Core.V2.Models.TransactionModel()
							{
								ItemSerialId = serialPick.ItemSerialId,
								ItemMasterId = serialPick.ItemMasterId,
								Qty = serialPick.Qty,
								WarehouseId = receivingList.Warehouse.WarehouseId,
								TransactionType = TransactionType.DELIVERY
							});
						}

					}
				}

				if (transactions.Count != 0)
				{
					// The inventory helper is only called when at least one transaction was built.
					await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSerialTransactionWithConnAsync(TransactionId, transactions, userId, userName, ipAddress, compId, TransactionType.RECEIVING_PELVILIX);
				}

				if (summary.Count != 0)
				{
					Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSummary2(summary, compId);
				}

				// The integration branch runs only when the company has integration enabled.
				if (receivingList.company.EnableIntegration)
				{
					Logger.LogWithConnAsync(TransactionType.RECEIVING_PELVILIX.ToString(), new List<string>() { "DO/DN receiving integration initiated" });

					foreach(var model in intgModel)
					{
                        await PelvilixAPI.TransferInConfirmation(compId, userId, userName, model, true, "NonVSFAReceiving", orders.FirstOrDefault(x => x.ReceivingRefNo == model.RIDN).ReceivingId);
                    }
				}

				foreach (var order in orders)
				{
					// The ids are appended to the caller's existing collection, so any values
					// already in it are kept.
					receivingList.ReceivingIds.Add((long)order.ReceivingId);
				}

				return receivingList;
			}
			catch (Exception e)
			{
				// The catch block disposes the connection and context before the exception is
				// logged and rethrown.
				connection.StateChange -= null;
				connection.Dispose();
				context.Dispose();
				Logger.LogWithConnAsync(TransactionType.RECEIVING.ToString(), exception: e).FireAndForgetSafeAsync();
				throw new CaughtException(JsonConvert.SerializeObject(receivingList.ItemSerialList), e);
			}
		}
	}
}
