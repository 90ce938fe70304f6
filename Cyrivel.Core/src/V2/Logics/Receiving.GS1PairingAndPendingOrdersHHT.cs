/*
 * Receives scanned RFID serials against receiving orders and lists orders still pending receiving
 * or putaway for handheld use. In UpdateGS1PairingReceiving, existing serials are matched by EPC
 * and the item masters are flagged for RFID in their own transaction. Serials and order quantities
 * are then merged in a second transaction, and stock transactions, bin summaries and logs are
 * pushed afterwards in a background task. The receiving-serial ids collected by a Dapper Plus
 * AfterAction during the serial merge are what select the orders to reload. The two order lookups
 * each run one grouped SQL query chosen by type or warehouse.
 */
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.HHT;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
#nullable disable
namespace Cyrivel.Core.V2.Logics;

public static partial class Receiving
{
  /// <summary>
  /// Receives a batch of scanned RFID serials against receiving order lines in separate steps:
  /// validation in its own committed transaction, then saving serials and updating orders in one
  /// shared transaction, so a failure after the serial save leaves neither stored.
  /// </summary>
  public static async Task<JsonBatchResponse> UpdateGS1PairingReceiving(
    int compId,
    int userId,
    string userName,
    string ipAddress,
    JsonItemSerialList receivingList)
  {
    JsonBatchResponse resp = new JsonBatchResponse();
    // The logger keeps user, IP and company, and the background push later reads them back from
    // it.
    LogHelper Logger = new LogHelper()
    {
      Controller = nameof (Receiving),
      ClientIP = ipAddress,
      Username = userName,
      Action = nameof (UpdateGS1PairingReceiving),
      CompId = compId
    };
    StandardHelper.GetCompany(compId);
    using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
    {
      // The connection must be open before BeginTransaction is called below.
      DapperExtensions.pipeline.Execute(() => connection.Open());
      // Seventeen digits from year down to milliseconds; the same id is passed to the inventory
      // update for every transaction in this batch.
      string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
      // The default ToString drops fractional seconds, so every DateTime.Parse(rcvDate) in this
      // call gives the same value. BuildReceivingTransaction relies on that exact equality to tell
      // this batch's receiving serials from older ones.
      string rcvDate = DateTime.Now.ToString();
      List<string> logDescription = new List<string>();
      List<a_item_serial> dapper_item_serial = new List<a_item_serial>();
      List<TransactionModel> transactions = new List<TransactionModel>();
      List<SummaryModel> summary = new List<SummaryModel>();
      List<long> rcvSerialIds = new List<long>();
      List<a_item_serial> result = null;
      List<a_item_serial> serials = null;
      // The entity mappings below belong to this context only, so the id-collecting callback
      // writes into this call's rcvSerialIds.
      DapperPlusContext context = new DapperPlusContext(connection);
      // After a merge the parent's identity is copied to each child receiving serial, so the
      // ThenBulkMerge that follows writes the right ItemSerialId foreign key.
      context.Entity<a_item_serial>(null).Identity(x => x.ItemSerialId).AfterAction((ActionType, x) =>
      {
        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
          x.a_receiving_serial.ToList<a_receiving_serial>().ForEach(s => s.ItemSerialId = x.ItemSerialId);
      });
      // Every receiving serial merged here adds its id, including the earlier receiving serials of
      // duplicate item serials. That way their orders are reloaded and recounted as well.
      context.Entity<a_receiving_serial>(null).Identity(x => x.ReceivingSerialId).AfterAction((ActionType, x) => OnReceivingSerialSaved(ActionType, x, rcvSerialIds));
      // Its BinId becomes the bin of every newly created item serial.
      a_bin receivingBin = await StandardHelper.GetStagingBinLocationWithConnAsync(receivingList.Warehouse.WarehouseId, true, false, false, false);
      List<JsonItemSerial> rfidSerials = receivingList.ItemSerialList;
      // Returns one object per joined row, so an item serial with several receiving serials
      // appears several times.
      DapperExtensions.pipeline.Execute(() => { result = GetExistingItemSerials(connection, rfidSerials); });
      if (result != null && result.Count > 0)
      {
        // Rows are folded into one item serial per ItemSerialId. For example, an EPC with two
        // receiving serials comes back as two rows and ends as one item serial holding both
        // children.
        serials = result.GroupBy<a_item_serial, long>(x => x.ItemSerialId).Select<IGrouping<long, a_item_serial>, a_item_serial>(g =>
        {
          a_item_serial first = g.First<a_item_serial>();
          // If the first row has no child, the left join found none and there is only that single
          // row. Otherwise every row carries exactly one child, which Single relies on.
          if (first.a_receiving_serial.Count != 0)
            first.a_receiving_serial = g.Select<a_item_serial, a_receiving_serial>(p => p.a_receiving_serial.Single<a_receiving_serial>()).ToList<a_receiving_serial>().GroupBy<a_receiving_serial, long>(a => a.ReceivingSerialId).Select<IGrouping<long, a_receiving_serial>, a_receiving_serial>(v => v.First<a_receiving_serial>()).ToList<a_receiving_serial>();
          return first;
        }).ToList<a_item_serial>();
      }
      // With no scans, nothing is validated or built. The save step then returns early, no ids are
      // collected, and the call ends with "Order/orders not found!".
      if (rfidSerials != null && rfidSerials.Count != 0)
      {
        // This transaction is committed before the serials are built, so the RFID flag on the item
        // masters stays even if the later save is rolled back.
        using (DbTransaction transaction = connection.BeginTransaction())
        {
          DapperExtensions.pipeline.Execute(() => ValidateReceivingSerials(connection, receivingList, rfidSerials));
          transaction.Commit();
        }
        foreach (JsonItemSerial serial in rfidSerials)
        {
          // Matching is by EncodedEPC against the scanned EpcNo; EPCs not already stored get a new
          // item serial.
          a_item_serial itemSerial = serials != null && serials.Count > 0 ? serials.FirstOrDefault<a_item_serial>(s => s.EncodedEPC == serial.EpcNo) : null;
          if (itemSerial == null)
          {
            // New serials are placed in the staging bin and marked received by this user at the
            // batch time.
            itemSerial = new a_item_serial()
            {
              Serial = serial.EpcNo,
              EncodedEPC = serial.EpcNo,
              Qty = serial.Qty,
              IsReceived = true,
              ReceivedBy = new int?(userId),
              ReceivedDate = new DateTime?(DateTime.Parse(rcvDate)),
              BinId = receivingBin.BinId,
              ItemMasterId = serial.ItemMasterId,
              ItemUomId = serial.ItemUomId,
              CreatedBy = userId,
              CreatedDate = DateTime.Now,
              PrintedCount = 0,
              IsActive = true,
              UpdatedDate = new DateTime?(DateTime.Now)
            };
            // The navigation to itemSerial links parent and child in memory; the parent's id
            // reaches this row only through the AfterAction after the parent merge.
            a_receiving_serial receivingSerial = new a_receiving_serial()
            {
              ReceivingDetailId = serial.DetailId,
              Qty = serial.Qty,
              IsActive = true,
              IsPrinted = true,
              IsReceived = true,
              CreatedBy = userId,
              CreatedDate = DateTime.Now,
              ReceivedDate = new DateTime?(DateTime.Parse(rcvDate)),
              ReceivedBy = new int?(userId),
              a_item_serial = itemSerial,
              LastSyncedDate = new DateTime?(DateTime.Now)
            };
            itemSerial.a_receiving_serial.Add(receivingSerial);
          }
          else
          {
            // A known EPC gets no new receiving serial; it is only flagged back to the caller and
            // stamped as regraded. It is still merged below.
            serial.IsDuplicate = true;
            itemSerial.RegradedBy = new int?(userId);
            itemSerial.RegradedDate = new DateTime?(DateTime.Now);
          }
          dapper_item_serial.Add(itemSerial);
        }
      }
      using DbTransaction saveTransaction = connection.BeginTransaction();
      DapperExtensions.pipeline.Execute(() => SaveItemSerials(context, dapper_item_serial));
      // Runs after the merge, so ItemSerialId and ReceivingSerialId already hold their database
      // identities.
      dapper_item_serial.ForEach(itemSerial => BuildReceivingTransaction(itemSerial, transactions, summary, userName, ipAddress, userId, compId, TransactionId, rcvDate));
      List<a_receiving> rcv_header = null;
      DapperExtensions.pipeline.Execute(() => { rcv_header = GetReceivingHeaders(connection, rcvSerialIds); });
      if (rcv_header != null)
      {
        // Each row carries a header with one detail and at most one serial. Rows are grouped into
        // one header per ReceivingId, with one detail per ReceivingDetailId.
        List<a_receiving> orders = rcv_header.GroupBy<a_receiving, long>(x => x.ReceivingId).Select<IGrouping<long, a_receiving>, a_receiving>(g =>
        {
          a_receiving header = g.First<a_receiving>();
          header.a_receiving_detail = g.Select<a_receiving, a_receiving_detail>(p => p.a_receiving_detail.Single<a_receiving_detail>()).ToList<a_receiving_detail>().GroupBy<a_receiving_detail, long>(a => a.ReceivingDetailId).Select<IGrouping<long, a_receiving_detail>, a_receiving_detail>(v =>
          {
              a_receiving_detail detail = v.First<a_receiving_detail>();
              // As with item serials, an empty first row means the detail has no serials and has
              // only that row.
              if (detail.a_receiving_serial.Count != 0)
                  detail.a_receiving_serial = v.Select<a_receiving_detail, a_receiving_serial>(b => b.a_receiving_serial.Single<a_receiving_serial>()).ToList<a_receiving_serial>();
              return detail;
          }).ToList<a_receiving_detail>();
          return header;
        }).ToList<a_receiving>();
        foreach (a_receiving order in orders)
        {
          // The detail list is copied with ToList before each detail is recalculated against this
          // batch's item serials.
          order.a_receiving_detail.ToList<a_receiving_detail>().ForEach(detail => UpdateReceivingDetail(detail, order, dapper_item_serial, userId));
          // Only active details count, and an order is received once each of them has Qty −
          // ReceivedQty ≤ 0. For example, Qty 10 with 10 or 12 received qualifies, but 9 does not.
          // An order with no active detail also qualifies, because All is true on an empty set.
          if (order.a_receiving_detail.Where<a_receiving_detail>(x => x.IsActive).All<a_receiving_detail>(x => x.Qty - x.ReceivedQty <= 0M))
          {
            order.IsReceived = true;
            order.IsGenerated = true;
            order.ReceivedBy = new int?(userId);
            order.ReceivedDate = new DateTime?(DateTime.Now);
            logDescription.Add("PO/ASN Receiving: [" + order.ReceivingRefNo + "] received by " + userName + "!");
          }
        }
        // Headers and details are written before the shared transaction commits, so serials and
        // order quantities are stored together.
        DapperExtensions.pipeline.Execute(() => SaveReceivingOrders(context, orders));
        saveTransaction.Commit();
        // Not awaited: the response returns at once, and the push works on its own connections
        // after this one is disposed.
        Task.Run(() => PushReceivingUpdatesAsync(Logger, receivingList, transactions, summary, logDescription, TransactionId));
        resp.Success = true;
        resp.Message = "Serials have done receiving";
      }
      else
      {
        // Commits the serials already merged even though no order was reloaded, and reports
        // failure to the caller.
        saveTransaction.Commit();
        resp.Success = false;
        resp.Message = "Order/orders not found!";
      }
    }
    return resp;
  }

  public static async Task<JsonOrdersResponse> GetPendingReceivingOrdersHHT(
    int WarehouseId,
    string Type)
  {
    JsonOrdersResponse resp = new JsonOrdersResponse();
    string sql = string.Empty;
    using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
    {
      // Type picks the query. Any value other than the three names, including null, uses the
      // Pairing query.
      switch (Type)
      {
        case "Generate":
          // Generate orders still have at least one active detail where GeneratedQty exceeds
          // ReceivedQty.
          sql = "     \r\n                                        SELECT\r\n                                            rcv.ReceivingId AS OrderId,\r\n                                            rcv.ReceivingRefNo AS OrderNo\r\n                                        FROM a_receiving rcv\r\n                                        INNER JOIN a_receiving_detail rdtl\r\n                                            ON rcv.ReceivingId = rdtl.ReceivingId\r\n                                        WHERE rcv.IsActive AND NOT rcv.IsReceived AND NOT rcv.IsClosed AND NOT rcv.IsCancelled\r\n                                            AND rcv.WarehouseId = @Warehouse AND rcv.DocType = 'Generate'\r\n                                            AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.GeneratedQty > rdtl.ReceivedQty \r\n                                        GROUP BY rcv.ReceivingId\r\n                        ";
          break;
        case "Pairing":
          // Pairing orders still have at least one active detail where ordered Qty exceeds
          // ReceivedQty.
          sql = "\r\n                                        SELECT\r\n                                            rcv.ReceivingId AS OrderId,\r\n                                            rcv.ReceivingRefNo AS OrderNo\r\n                                        FROM a_receiving rcv\r\n                                        INNER JOIN a_receiving_detail rdtl\r\n                                            ON rcv.ReceivingId = rdtl.ReceivingId\r\n                                        WHERE rcv.IsActive AND NOT rcv.IsReceived AND NOT rcv.IsClosed AND NOT rcv.IsCancelled\r\n                                            AND rcv.WarehouseId = @Warehouse AND rcv.DocType = 'Pairing'\r\n                                            AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.Qty > rdtl.ReceivedQty\r\n                                        GROUP BY rcv.ReceivingId\r\n                        ";
          break;
        case "Transfer":
          // Transfer lists delivery orders, not receiving orders. They come from issued transfer
          // orders bound for this warehouse, with at least one detail line not fully received.
          sql = "\r\n                                        SELECT\r\n                                            dord.DeliveryOrderId AS OrderId,\r\n                                            dord.DeliveryRefNo AS OrderNo\r\n                                        FROM a_order ord\r\n                                        INNER JOIN a_delivery_order dord\r\n                                            ON ord.OrderId = dord.OrderId\r\n                                        INNER JOIN a_delivery_order_detail ddtl\r\n                                            ON dord.DeliveryOrderId = ddtl.DeliveryOrderId\r\n                                        WHERE ord.IsTransfer AND ord.IsActive AND ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled\r\n                                            AND ord.DestinationWarehouseId = @Warehouse\r\n                                            AND dord.IsTransfer AND dord.IsActive AND dord.IsIssued AND NOT dord.IsReceived AND NOT dord.IsClosed AND NOT dord.IsCancelled\r\n                                            AND ddtl.Qty > ddtl.ReceivedQty\r\n                                        GROUP BY dord.DeliveryOrderId\r\n                        ";
          break;
        default:
          sql = "\r\n                                        SELECT\r\n                                            rcv.ReceivingId AS OrderId,\r\n                                            rcv.ReceivingRefNo AS OrderNo\r\n                                        FROM a_receiving rcv\r\n                                        INNER JOIN a_receiving_detail rdtl\r\n                                            ON rcv.ReceivingId = rdtl.ReceivingId\r\n                                        WHERE rcv.IsActive AND NOT rcv.IsReceived AND NOT rcv.IsClosed AND NOT rcv.IsCancelled\r\n                                            AND rcv.WarehouseId = @Warehouse AND rcv.DocType = 'Pairing'\r\n                                            AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.Qty > rdtl.ReceivedQty\r\n                                        GROUP BY rcv.ReceivingId\r\n                        ";
          break;
      }
      // The aliases OrderId and OrderNo map onto JsonOrder by name. GROUP BY keeps one row per
      // order however many details match. Dapper opens and closes the unopened connection itself.
      resp.Orders = (await SqlMapper.QueryAsync<JsonOrder>(connection, sql, new
      {
          Warehouse = WarehouseId
      }).ConfigureAwait(false)).ToList<JsonOrder>();
      // An empty result still counts as success; only the message tells the caller nothing is
      // pending.
      resp.Success = true;
      if (!resp.Orders.Any<JsonOrder>())
        resp.Message = "No Orders Found";
    }
    return resp;
  }

  public static async Task<JsonOrdersResponse> GetPendingPutawayOrdersHHT(int WarehouseId)
  {
    JsonOrdersResponse resp = new JsonOrdersResponse();
    using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
    {
      // Lists orders with at least one active detail received beyond what has been put away, for
      // example ReceivedQty 8 against PutawayQty 5, unless the header is already marked put away.
      string sql = "\r\n                                            SELECT\r\n                                                rcv.ReceivingId AS OrderId,\r\n                                                rcv.ReceivingRefNo AS OrderNo\r\n                                            FROM a_receiving rcv\r\n                                            INNER JOIN a_receiving_detail rdtl\r\n                                                ON rcv.ReceivingId = rdtl.ReceivingId\r\n                                            WHERE rcv.IsActive AND NOT rcv.IsPutaway AND NOT rcv.IsClosed AND NOT rcv.IsCancelled\r\n                                                AND rcv.WarehouseId = @Warehouse\r\n                                                AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.ReceivedQty > rdtl.PutawayQty \r\n                                            GROUP BY rcv.ReceivingId\r\n                ";
      resp.Orders = (await SqlMapper.QueryAsync<JsonOrder>(connection, sql, new
      {
          Warehouse = WarehouseId
      }).ConfigureAwait(false)).ToList<JsonOrder>();
      resp.Success = true;
      if (!resp.Orders.Any<JsonOrder>())
        resp.Message = "No Orders Found";
    }
    return resp;
  }

  /// <summary>
  /// Collects the id of a receiving serial once Dapper Plus has inserted or merged it.
  /// </summary>
  private static void OnReceivingSerialSaved(DapperPlusActionKind actionType, a_receiving_serial x, List<long> rcvSerialIds)
  {
    // Both kinds are accepted because the bulk merge can report either.
    if (actionType == DapperPlusActionKind.Insert || actionType == DapperPlusActionKind.Merge)
      rcvSerialIds.Add(x.ReceivingSerialId);
  }

  /// <summary>
  /// Loads the active item serials whose EncodedEPC was scanned, one row per item serial and
  /// receiving serial pair (a serial with no receiving serial comes back once with none).
  /// </summary>
  private static List<a_item_serial> GetExistingItemSerials(DbConnection connection, List<JsonItemSerial> rfidSerials)
  {
    // Dapper expands the EPC list into the IN clause. Columns from ReceivingSerialId on map to the
    // receiving serial, and rows the left join did not match come with a null one, which is
    // skipped.
    return connection.Query<a_item_serial, a_receiving_serial, a_item_serial>(
      "select * from a_item_serial a left join a_receiving_serial g on g.ItemSerialId = a.ItemSerialId where a.EncodedEPC in @Epcs and a.IsActive",
      (header, rcvserial) =>
      {
        if (rcvserial != null)
          header.a_receiving_serial.Add(rcvserial);
        return header;
      },
      new { Epcs = rfidSerials.Select(x => x.EpcNo).ToList() },
      splitOn: "ReceivingSerialId").ToList();
  }

  /// <summary>
  /// Flags the item masters of the scanned RFID serials as tracked by RFID before the serials
  /// are written. ItemMasterId &gt; 0 leaves out placeholder rows.
  /// </summary>
  private static void ValidateReceivingSerials(DbConnection connection, JsonItemSerialList receivingList, List<JsonItemSerial> rfidSerials)
  {
    // b'1' is the bit literal for true. Codes are de-duplicated first, so each item master appears
    // once in the IN list.
    connection.Execute("update a_item_master set TrackByRfid = b'1', UpdatedDate = now() where Code in @Masters and ItemMasterId > 0", new
    {
      Masters = rfidSerials.Select(x => x.ItemMasterCode).Distinct().ToList()
    });
  }

  /// <summary>
  /// Adds the stock transaction and bin summary of one item serial received in this batch. A
  /// serial counts as received here when one of its receiving serials carries this batch's
  /// received time (rcvDate); duplicates only stamped as regraded add nothing.
  /// </summary>
  private static void BuildReceivingTransaction(a_item_serial itemSerial, List<TransactionModel> transactions, List<SummaryModel> summary, string userName, string ipAddress, int userId, int compId, string TransactionId, string rcvDate)
  {
    DateTime receivedDate = DateTime.Parse(rcvDate);
    // New receiving serials carry exactly this parsed time, while earlier ones loaded for
    // duplicates carry their own older times and so are skipped.
    a_receiving_serial rcvSerial = itemSerial.a_receiving_serial.FirstOrDefault(x => x.IsReceived && x.ReceivedDate == receivedDate);
    if (rcvSerial == null)
      return;
    // TransactionId here holds the receiving serial's id, not the batch's string id.
    transactions.Add(new TransactionModel()
    {
      ItemSerialId = itemSerial.ItemSerialId,
      TransactionId = rcvSerial.ReceivingSerialId,
      ItemMasterId = itemSerial.ItemMasterId,
      ItemUomId = itemSerial.ItemUomId,
      Qty = rcvSerial.Qty,
      Batch = itemSerial.Batch,
      DestinationBin = itemSerial.BinId,
      TransactionType = TransactionType.Receiving,
      Timestamp = receivedDate,
      IsReceivingSerial = true
    });
    // Quantities are totalled per bin and item master. For example, two serials of one item in the
    // staging bin with Qty 5 and 3 give one summary with TotalQty 8.
    SummaryModel binSummary = summary.FirstOrDefault(x => x.BinId == itemSerial.BinId && x.ItemMasterId == itemSerial.ItemMasterId);
    if (binSummary == null)
    {
      binSummary = new SummaryModel()
      {
        Bin = itemSerial.a_bin ?? new a_bin() { BinId = itemSerial.BinId },
        ItemMasterId = itemSerial.ItemMasterId,
        ItemUomId = itemSerial.ItemUomId
      };
      summary.Add(binSummary);
    }
    binSummary.TotalQty += rcvSerial.Qty;
  }

  /// <summary>
  /// Merges the item serials, then their receiving serials. The item serial AfterAction copies
  /// each new ItemSerialId onto its children before they are merged.
  /// </summary>
  private static void SaveItemSerials(DapperPlusContext context, List<a_item_serial> dapper_item_serial)
  {
    // Skips the bulk call when nothing was built.
    if (dapper_item_serial.Count == 0)
      return;
    // The child list is gathered from all item serials, so earlier receiving serials of duplicates
    // are merged again alongside the new ones.
    context.BulkMerge(dapper_item_serial).ThenBulkMerge(x => x.SelectMany(a => a.a_receiving_serial).ToList());
  }

  /// <summary>
  /// Loads every order that holds one of the saved receiving serials, with all of its details
  /// and their receiving serials: one row per header, detail and receiving serial. Returns null
  /// when no order is found.
  /// </summary>
  private static List<a_receiving> GetReceivingHeaders(DbConnection connection, List<long> rcvSerialIds)
  {
    // The subquery finds orders holding any saved receiving serial. The outer query then loads all
    // of their details and serials, not only the scanned ones.
    List<a_receiving> headers = connection.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(
      @"select * from a_receiving a
        inner join a_receiving_detail b on a.ReceivingId = b.ReceivingId
        left join a_receiving_serial c on c.ReceivingDetailId = b.ReceivingDetailId
        where a.ReceivingId in (select d.ReceivingId from a_receiving_detail d
                                inner join a_receiving_serial e on e.ReceivingDetailId = d.ReceivingDetailId
                                where e.ReceivingSerialId in @ReceivingSerialIds)",
      (header, detail, serial) =>
      {
        // Every row adds its own detail object; the caller folds these back into one detail per
        // id.
        header.a_receiving_detail.Add(detail);
        if (serial != null)
          detail.a_receiving_serial.Add(serial);
        return header;
      },
      new { ReceivingSerialIds = rcvSerialIds },
      splitOn: "ReceivingDetailId, ReceivingSerialId").ToList();
    // The caller branches on null, not on an empty list.
    return headers.Count > 0 ? headers : null;
  }

  /// <summary>
  /// Recalculates the received quantity of a detail from all of its receiving serials, so a
  /// repeated call gives the same value. A detail holding a serial of this batch stamps the
  /// detail and its order as updated by the user.
  /// </summary>
  private static void UpdateReceivingDetail(a_receiving_detail detail, a_receiving order, List<a_item_serial> dapper_item_serial, int userId)
  {
    // Summed over every loaded serial of the detail rather than added to, so serials from earlier
    // batches count too. For example, serials of 4 and 6 give ReceivedQty 10.
    detail.ReceivedQty = detail.a_receiving_serial.Sum(s => s.Qty);
    // Matching is by ItemSerialId against the serials merged in this batch, including duplicates.
    if (detail.a_receiving_serial.Any(s => dapper_item_serial.Any(i => i.ItemSerialId == s.ItemSerialId)))
    {
      detail.UpdatedBy = userId;
      detail.UpdatedDate = DateTime.Now;
      order.UpdatedBy = userId;
      order.UpdatedDate = DateTime.Now;
    }
  }

  /// <summary>
  /// Updates the order headers, then all of their details.
  /// </summary>
  private static void SaveReceivingOrders(DapperPlusContext context, List<a_receiving> orders)
  {
    // Only headers and details are written; their receiving serials were already saved by the
    // serial merge.
    context.BulkUpdate(orders).AlsoBulkUpdate(x => x.SelectMany(a => a.a_receiving_detail).ToList());
  }

  /// <summary>
  /// Writes the batch's stock transactions (in the receiving warehouse), the bin summaries and
  /// the log entries. Runs in the background, so failures are only logged.
  /// </summary>
  private static async Task PushReceivingUpdatesAsync(LogHelper Logger, JsonItemSerialList receivingList, List<TransactionModel> transactions, List<SummaryModel> summary, List<string> logDescription, string TransactionId)
  {
    try
    {
      if (transactions.Count > 0)
      {
        int userId;
        // Opens a fresh connection because the request's connection may already be disposed when
        // this runs.
        using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
        {
          // An unknown username yields 0, since QueryFirstOrDefault returns the int default.
          userId = await connection.QueryFirstOrDefaultAsync<int>("SELECT UserId FROM a_user WHERE Username = @Username", new { Username = Logger.Username }).ConfigureAwait(false);
        }
        // Every transaction is stamped with the warehouse of the received list before it is
        // written.
        transactions.ForEach(x => x.WarehouseId = receivingList.Warehouse.WarehouseId);
        await InventoryHelper.UpdateSerialTransactionWithConnAsync(TransactionId, transactions, userId, Logger.Username, Logger.ClientIP, Logger.CompId, TransactionType.Receiving).ConfigureAwait(false);
      }
      // Steps run in order, so an exception in the transaction update skips the summaries and log
      // entries.
      if (summary.Count > 0)
        await InventoryHelper.UpdateBinSummaryWithConnAsync(summary, Logger.CompId).ConfigureAwait(false);
      if (logDescription.Count > 0)
        await Logger.LogWithConnAsync(TransactionType.Receiving.ToString(), logDescription).ConfigureAwait(false);
    }
    catch (Exception ex)
    {
      Logger.ExceptionLog(Logger.CompId, nameof(PushReceivingUpdatesAsync), ex);
    }
  }
}
