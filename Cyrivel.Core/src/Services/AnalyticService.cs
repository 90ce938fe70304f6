/*
 * Builds warehouse analytics for one company and stores them as JSON rows in a_analytic. Process
 * loads shared reference data once. Then, for each active warehouse, it fetches the period's
 * source records, slices them into days in memory, and appends daily item and warehouse rows to
 * one shared list. For month and year runs it rolls those daily rows up into monthly rows (Day 0)
 * and, for a year, into yearly rows (Month 0, Day 0), so each rollup depends on the rows before it
 * already being in the list. Each warehouse also gets a snapshot row with Year, Month and Day all
 * 0, and everything is merged into the database in a single bulk call at the end.
 */
using Cyrivel.Data.Model;
using Cyrivel.Core.Services;
using Dapper;
using JsonDataClass;
using JsonDataClass.Standard;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using Cyrivel.Core.Helpers;
using System.Data.SqlClient;

namespace Cyrivel.Core.Services
{
    public partial class AnalyticService
    {
        public async Task Process(int compId, int userId, AnalyticProcessType analyticProcessType, int selectedYear, int selectedMonth, int selectedDay)
        {
            // The connection belongs to the EF context, and every Dapper query and the final bulk
            // merge in this method go through it. The two using declarations dispose in reverse
            // order: the connection first, then the context, when the method ends or throws.
            using var db = new CyrivelDataEntities();
            using var connection = db.Database.Connection;
            // Captured once so that stock aging and days since the last stock count are measured
            // against the same instant for every warehouse. LastUpdateDate on the saved rows reads
            // the clock again instead.
            var dateTimeNow = DateTime.Now;

            // Without a matching company the method returns before any row is built, so nothing is
            // written. The company object is passed to every KPI, backorder, fulfilment and
            // cycle-time calculation below.
            var company = await connection.QueryFirstOrDefaultAsync<a_company>(@"SELECT * FROM a_company WHERE CompanyId = @CompanyId", new { CompanyId = compId });
            if (company == null)
                return;

            // Dapper multi-mapping splits each joined row into warehouse, region and country
            // objects at the RegionId and CountryId columns. The lambda links them so each
            // warehouse carries its region, and the region carries its country. Only active
            // warehouses are returned.
            var warehouses = await connection.QueryAsync<a_warehouse, a_region, a_country, a_warehouse>(@"
                    SELECT * FROM a_warehouse w
                    INNER JOIN a_region r ON r.RegionId = w.RegionId
                    INNER JOIN a_country c ON c.CountryId = r.CountryId
                    WHERE w.IsActive", 
                (w, r, c) =>
                    {        
                        w.a_region = r;
                        r.a_country = c;
                        return w;
                    }, 
                splitOn: "RegionId,CountryId");
            // With no active warehouses there is nothing to compute or merge, so the method stops
            // here.
            if (!warehouses.Any())
                return;

            // The whole calendar table is read once and shared by all KPI and order calculations
            // for every warehouse and day, instead of being queried per call.
            var calendar = await connection.QueryAsync<a_calendar>(@"SELECT * FROM a_calendar");

            // These company-level settings are read once per run. The KPI hours feed the four KPI
            // calculations, OrderLeadTimeHours feeds backorder and fulfilment,
            // StockAgingThresholdDays drives the aging check in the snapshot, and the two
            // percentages set the replenishment colour bands.
            var analyticParameters = new AnalyticParameters
            {
                ReceivingKPIHours = StandardHelper.GetSystemParameter<decimal>(compId, SystemParameter.ReceivingKPIHours),
                PutawayKPIHours = StandardHelper.GetSystemParameter<decimal>(compId, SystemParameter.PutawayKPIHours),
                PickingKPIHours = StandardHelper.GetSystemParameter<decimal>(compId, SystemParameter.PickingKPIHours),
                IssuanceKPIHours = StandardHelper.GetSystemParameter<decimal>(compId, SystemParameter.IssuanceKPIHours),
                StockAgingThresholdDays = StandardHelper.GetSystemParameter<int>(compId, SystemParameter.StockAgingThresholdDays),
                ReplenishmentGreenPercent = StandardHelper.GetSystemParameter<decimal>(compId, SystemParameter.ReplenishmentGreenPercent),
                ReplenishmentRedPercent = StandardHelper.GetSystemParameter<decimal>(compId, SystemParameter.ReplenishmentRedPercent),
                OrderLeadTimeHours = StandardHelper.GetSystemParameter<decimal>(compId, SystemParameter.OrderLeadTimeHours),
            };

            // Read once for the company. In the snapshot step it decides whether each warehouse's
            // item list is narrowed to that warehouse's SKU list.
            var enableWarehouseSku = AclHelper.EnableWarehouseSku(compId);
            var warehouseAnalytics = new List<AnalyticDto>();
            // Active item masters are loaded once for all warehouses. They supply item codes for
            // the per-item rows and the candidates for replenishment. ToList gives a List, so Find
            // can be used, and it keeps one set of instances that the next two calls receive.
            var itemMasters = (await connection.QueryAsync<a_item_master>(@"SELECT * FROM a_item_master WHERE IsActive")).ToList();
            // The replenishment step further down reads a_warehouse_summary from these same item
            // objects, so these two calls run before the warehouse loop starts.
            await PopulateItemUom(connection, itemMasters);
            await PopulateWarehouseSummary(connection, itemMasters);

            // Loaded once for the whole company. Each warehouse later keeps only the entries whose
            // origin or destination warehouse code equals its own code.
            var transitItemSummaries = await GetTransitItemSummaries(connection);

            // Per warehouse the order is fixed: daily rows, then monthly rollups (month and year
            // runs), then the yearly rollup (year runs), then the snapshot row. Each rollup reads
            // rows added earlier in this same iteration. warehouseAnalytics also holds earlier
            // warehouses' rows, which is why every query on it filters by WarehouseId.
            foreach (var warehouse in warehouses)
            {
                // Both bounds stay at DateTime.MinValue if the type matches none of the cases. The
                // loops below then cover only 1 January of year 1.
                DateTime start = DateTime.MinValue, end = DateTime.MinValue;

                switch (analyticProcessType)
                {
                    // Example: selectedYear 2024 gives 2024-01-01 00:00 to 2024-12-31
                    // 23:59:59.9999999. Subtracting one tick makes end the last instant inside the
                    // period, so every range check below can use <= without spilling into the next
                    // period. Month and day arguments are ignored here.
                    case AnalyticProcessType.Year:
                        start = new DateTime(selectedYear, 1, 1, 0, 0, 0, DateTimeKind.Local);
                        end = start.AddYears(1).AddTicks(-1);
                        break;
                    case AnalyticProcessType.Month:
                        // Example: 2024 and 2 give 2024-02-01 to 2024-02-29 23:59:59.9999999. An
                        // out-of-range month makes the DateTime constructor throw
                        // ArgumentOutOfRangeException before any row is built.
                        start = new DateTime(selectedYear, selectedMonth, 1, 0, 0, 0, DateTimeKind.Local);
                        end = start.AddMonths(1).AddTicks(-1);
                        break;
                    case AnalyticProcessType.Day:
                        // Covers one calendar day, from midnight to its last tick. The date parts
                        // must form a valid date or the constructor throws.
                        start = new DateTime(selectedYear, selectedMonth, selectedDay, 0, 0, 0, DateTimeKind.Local);
                        end = start.AddDays(1).AddTicks(-1);
                        break;
                }

                // Source records for the whole period are fetched once per warehouse and then
                // filtered per day in memory. Receivings and deliveries are fetched twice with
                // different mode strings. The "Created" sets are sliced by CreatedDate and feed
                // the KPIs. The "Received" and "Issued" sets are sliced by ReceivedDate and
                // IssuedDate and feed the quantities.
                var warehouseOrders = await GetWarehouseOrders(connection, warehouse.WarehouseId, start, end);
                var warehouseReceivings = await GetWarehouseReceivings(connection, warehouse.WarehouseId, start, end, "Created");
                var warehousePickings = await GetWarehousePickings(connection, warehouse.WarehouseId, start, end);
                var warehouseDeliveries = await GetWarehouseDeliveries(connection, warehouse.WarehouseId, start, end, "Created");
                var warehouseReceivedReceivings = await GetWarehouseReceivings(connection, warehouse.WarehouseId, start, end, "Received");
                var warehouseIssuedDeliveries = await GetWarehouseDeliveries(connection, warehouse.WarehouseId, start, end, "Issued");
                var warehouseMarkSoldTransactions = await GetWarehouseMarkSoldTransactions(connection, warehouse.WarehouseId, start, end);
                var warehouseSalesReturnTransactions = await GetWarehouseSalesReturnTransactions(connection, warehouse.WarehouseId, start, end);
                var warehouseDisposals = await GetWarehouseDisposals(connection, warehouse.WarehouseId, start, end);
                var warehouseWriteOffs = await GetWarehouseWriteOffs(connection, warehouse.WarehouseId, start, end);
                var warehouseAdjustments = await GetWarehouseAdjustments(connection, warehouse.WarehouseId, start, end);

                // For a year run start.Month is 1 and end.Month is 12, so twelve passes. Month and
                // day runs have start and end in the same month, so there is one pass.
                for (int month = start.Month; month <= end.Month; month++)
                {
                    // In a day run the selected day is kept, so the day loop below starts on it.
                    // In the other runs monthStart is the first of the month.
                    var monthStart = analyticProcessType == AnalyticProcessType.Day
                        ? new DateTime(start.Year, month, start.Day, 0, 0, 0, DateTimeKind.Local)
                        : new DateTime(start.Year, month, 1, 0, 0, 0, DateTimeKind.Local);
                    // A day run's monthEnd is the last tick of that same day, so the day loop runs
                    // exactly once. Otherwise it is the last tick of the month: for 2024-02 that
                    // is 2024-02-29 23:59:59.9999999, and its Day of 29 bounds the loop.
                    var monthEnd = analyticProcessType != AnalyticProcessType.Day
                        ? monthStart.AddMonths(1).AddTicks(-1)
                        : monthStart.AddDays(1).AddTicks(-1);

                    // Example: February 2024 iterates days 1 to 29, April iterates 1 to 30, and a
                    // day run iterates only the selected day.
                    for (int day = monthStart.Day; day <= monthEnd.Day; day++)
                    {
                        // The window runs from midnight to the last tick of the day, which matches
                        // the inclusive >= and <= filters below.
                        var dayStart = new DateTime(monthStart.Year, month, day, 0, 0, 0, DateTimeKind.Local);
                        var dayEnd = dayStart.AddDays(1).AddTicks(-1);

                        // These Where calls are deferred, so each slice is re-filtered every time
                        // something enumerates it. Each source is cut on the date that marks its
                        // event: creation for receivings, pickings, deliveries and orders;
                        // TransactionDate for mark-sold and sales-return rows; ApprovedDate for
                        // disposals, write-offs and adjustments.
                        var dailyReceivings = warehouseReceivings.Where(s => s.CreatedDate >= dayStart && s.CreatedDate <= dayEnd);
                        var dailyPickings = warehousePickings.Where(s => s.CreatedDate >= dayStart && s.CreatedDate <= dayEnd);
                        var dailyDeliveries = warehouseDeliveries.Where(s => s.CreatedDate >= dayStart && s.CreatedDate <= dayEnd);
                        var dailyOrders = warehouseOrders.Where(s => s.CreatedDate >= dayStart && s.CreatedDate <= dayEnd);
                        var dailyMarkSolds = warehouseMarkSoldTransactions.Where(s => s.TransactionDate >= dayStart && s.TransactionDate <= dayEnd);
                        var dailySalesReturns = warehouseSalesReturnTransactions.Where(s => s.TransactionDate >= dayStart && s.TransactionDate <= dayEnd);
                        var dailyDisposals = warehouseDisposals.Where(s => s.ApprovedDate >= dayStart && s.ApprovedDate <= dayEnd);
                        var dailyWriteOffs = warehouseWriteOffs.Where(s => s.ApprovedDate >= dayStart && s.ApprovedDate <= dayEnd);
                        var dailyAdjustments = warehouseAdjustments.Where(s => s.ApprovedDate >= dayStart && s.ApprovedDate <= dayEnd);

                        // Receiving and putaway KPIs are both computed from the same created-today
                        // receivings, each against its own hour threshold. Picking uses the day's
                        // pickings and issuance uses the day's created deliveries. The monthly and
                        // yearly rollups sum the fields of these KpiDetail objects.
                        var receivingKpi = CalculateReceivingKpi(dailyReceivings, analyticParameters.ReceivingKPIHours, company, calendar);
                        var putawayKpi = CalculatePutawayKpi(dailyReceivings, analyticParameters.PutawayKPIHours, company, calendar);
                        var pickingKpi = CalculatePickingKpi(dailyPickings, analyticParameters.PickingKPIHours, company, calendar);
                        var issuanceKpi = CalculateIssuanceKpi(dailyDeliveries, analyticParameters.IssuanceKPIHours, company, calendar);

                        // Backorder and fulfilment both judge the day's orders against
                        // OrderLeadTimeHours, while cycle time takes no threshold. The rollups sum
                        // their totals field by field, so the stored values remain additive
                        // counts.
                        var dailyBackorder = CalculateBackorder(dailyOrders, analyticParameters.OrderLeadTimeHours, company, calendar);
                        var dailyFulfillment = CalculateFulfillment(dailyOrders, analyticParameters.OrderLeadTimeHours, company, calendar);

                        var dailyOrderCycleTime = CalculateOrderCycleTime(dailyOrders, company, calendar);

                        // A receiving created on one day and received on another counts toward the
                        // KPIs on its creation day and toward ReceivedQty on its receipt day.
                        // Deliveries work the same way with IssuedDate.
                        var dailyReceivedReceivings = warehouseReceivedReceivings.Where(s => s.ReceivedDate >= dayStart && s.ReceivedDate <= dayEnd);
                        var dailyIssuedDeliveries = warehouseIssuedDeliveries.Where(s => s.IssuedDate >= dayStart && s.IssuedDate <= dayEnd);
                        // This query runs once per warehouse per day: 365 or 366 times per
                        // warehouse in a year run, plus one per month and one for the year in the
                        // rollups. Its entries decide which items get a daily item row.
                        var averageInventories = await GetWarehouseAverageInventories(connection, warehouse.WarehouseId, dayStart, dayEnd);

                        // Warehouse-wide totals are accumulated alongside per-item entries in
                        // summaryItemMasters. Each item appears once in that list. It is found by
                        // a linear Find, created on its first movement of the day, and added to
                        // for later movements.
                        decimal receivedQty = 0, issuedQty = 0, transferedQty = 0, orderQty = 0, markSoldQty = 0, salesReturnQty = 0, disposedQty = 0, writtenOffQty = 0, adjustedInQty = 0, adjustedOutQty = 0;
                        var summaryItemMasters = new List<ItemMasterDetail>();
                        // Only active detail lines of receipts received today count. An item's
                        // entry is created on its first line and summed on later ones. Example:
                        // lines of 5 and 3 for the same item give ReceivedQty 8 for that item and
                        // add 8 to the warehouse total.
                        foreach (var detail in dailyReceivedReceivings.SelectMany(s => s.a_receiving_detail).Where(s => s.IsActive))
                        {
                            receivedQty += detail.ReceivedQty;
                            var itemMasterDetail = summaryItemMasters.Find(s => s.ItemMasterId == detail.ItemMasterId);
                            if (itemMasterDetail == null)
                            {
                                summaryItemMasters.Add(new ItemMasterDetail
                                {
                                    ItemMasterId = detail.ItemMasterId,
                                    ReceivedQty = detail.ReceivedQty
                                });
                            }
                            else
                            {
                                itemMasterDetail.ReceivedQty += detail.ReceivedQty;
                            }
                        }

                        // Non-transfer deliveries count as IssuedQty here, and transfer deliveries
                        // are counted separately in the next loop. Both quantities feed cost of
                        // goods sold below.
                        foreach (var detail in dailyIssuedDeliveries.Where(s => !s.IsTransfer).SelectMany(s => s.a_delivery_order_detail))
                        {
                            issuedQty += detail.Qty;
                            var itemMasterDetail = summaryItemMasters.Find(s => s.ItemMasterId == detail.ItemMasterId);
                            if (itemMasterDetail == null)
                            {
                                summaryItemMasters.Add(new ItemMasterDetail
                                {
                                    ItemMasterId = detail.ItemMasterId,
                                    IssuedQty = detail.Qty
                                });
                            }
                            else
                            {
                                itemMasterDetail.IssuedQty += detail.Qty;
                            }
                        }

                        // Transfer deliveries issued today add to TransferedQty. They are still
                        // part of the cost of goods sold quantity, together with issued and
                        // mark-sold quantities.
                        foreach (var detail in dailyIssuedDeliveries.Where(s => s.IsTransfer).SelectMany(s => s.a_delivery_order_detail))
                        {
                            transferedQty += detail.Qty;
                            var itemMasterDetail = summaryItemMasters.Find(s => s.ItemMasterId == detail.ItemMasterId);
                            if (itemMasterDetail == null)
                            {
                                summaryItemMasters.Add(new ItemMasterDetail
                                {
                                    ItemMasterId = detail.ItemMasterId,
                                    TransferedQty = detail.Qty
                                });
                            }
                            else
                            {
                                itemMasterDetail.TransferedQty += detail.Qty;
                            }
                        }

                        // Only active lines of non-transfer orders created today are counted.
                        // OrderQty is the value the top-selling and least-performing rankings sort
                        // on.
                        foreach (var detail in dailyOrders.Where(s => !s.IsTransfer).SelectMany(s => s.a_order_detail.Where(a => a.IsActive)))
                        {
                            orderQty += detail.Qty;
                            var itemMasterDetail = summaryItemMasters.Find(s => s.ItemMasterId == detail.ItemMasterId);
                            if (itemMasterDetail == null)
                            {
                                summaryItemMasters.Add(new ItemMasterDetail
                                {
                                    ItemMasterId = detail.ItemMasterId,
                                    OrderQty = detail.Qty
                                });
                            }
                            else
                            {
                                itemMasterDetail.OrderQty += detail.Qty;
                            }
                        }

                        // Mark-sold transactions add their TotalQty. It is the third component of
                        // cost of goods sold.
                        foreach (var detail in dailyMarkSolds)
                        {
                            markSoldQty += detail.TotalQty;
                            var itemMasterDetail = summaryItemMasters.Find(s => s.ItemMasterId == detail.ItemMasterId);
                            if (itemMasterDetail == null)
                            {
                                summaryItemMasters.Add(new ItemMasterDetail
                                {
                                    ItemMasterId = detail.ItemMasterId,
                                    MarkSoldQty = detail.TotalQty
                                });
                            }
                            else
                            {
                                itemMasterDetail.MarkSoldQty += detail.TotalQty;
                            }
                        }

                        // Sales returns are tallied, but they are not subtracted from cost of
                        // goods sold anywhere in this method.
                        foreach (var detail in dailySalesReturns)
                        {
                            salesReturnQty += detail.TotalQty;
                            var itemMasterDetail = summaryItemMasters.Find(s => s.ItemMasterId == detail.ItemMasterId);
                            if (itemMasterDetail == null)
                            {
                                summaryItemMasters.Add(new ItemMasterDetail
                                {
                                    ItemMasterId = detail.ItemMasterId,
                                    SalesReturnQty = detail.TotalQty
                                });
                            }
                            else
                            {
                                itemMasterDetail.SalesReturnQty += detail.TotalQty;
                            }
                        }

                        // Each disposal is counted through its serials, taking the quantity on the
                        // linked item serial. ItemMasterId on the serial is nullable, so Find
                        // compares it as a lifted int and the new entry takes its Value.
                        foreach (var serial in dailyDisposals.SelectMany(s => s.a_disposal_serial).Select(s => s.a_item_serial))
                        {
                            disposedQty += serial.Qty;
                            var itemMasterDetail = summaryItemMasters.Find(s => s.ItemMasterId == serial.ItemMasterId);
                            if (itemMasterDetail == null)
                            {
                                summaryItemMasters.Add(new ItemMasterDetail
                                {
                                    ItemMasterId = serial.ItemMasterId.Value,
                                    DisposedQty = serial.Qty
                                });
                            }
                            else
                            {
                                itemMasterDetail.DisposedQty += serial.Qty;
                            }
                        }

                        // Write-offs follow the same serial-based counting as disposals, with
                        // quantities going to WrittenOffQty.
                        foreach (var serial in dailyWriteOffs.SelectMany(s => s.a_write_off_serial).Select(s => s.a_item_serial))
                        {
                            writtenOffQty += serial.Qty;
                            var itemMasterDetail = summaryItemMasters.Find(s => s.ItemMasterId == serial.ItemMasterId);
                            if (itemMasterDetail == null)
                            {
                                summaryItemMasters.Add(new ItemMasterDetail
                                {
                                    ItemMasterId = serial.ItemMasterId.Value,
                                    WrittenOffQty = serial.Qty
                                });
                            }
                            else
                            {
                                itemMasterDetail.WrittenOffQty += serial.Qty;
                            }
                        }

                        // Each adjustment serial contributes its change split by sign. Example:
                        // original 10 and new 14 add 4 to AdjustedInQty; original 10 and new 7 add
                        // 3 to AdjustedOutQty; equal quantities add 0 to AdjustedOutQty.
                        foreach (var serial in dailyAdjustments.SelectMany(s => s.a_adjustment_serial))
                        {
                            if (serial.NewQty > serial.OriginalQty)
                                adjustedInQty += serial.NewQty.Value - serial.OriginalQty.Value;
                            else
                                adjustedOutQty += serial.OriginalQty.Value - serial.NewQty.Value;

                            // Adjustment serials carry no item id of their own, so the item is
                            // reached through the linked a_item_serial. The in/out split is
                            // repeated for the per-item entry.
                            var itemMasterDetail = summaryItemMasters.Find(s => s.ItemMasterId == serial.a_item_serial.ItemMasterId);
                            if (itemMasterDetail == null)
                            {
                                var stock = new ItemMasterDetail
                                {
                                    ItemMasterId = serial.a_item_serial.ItemMasterId.Value,
                                };
                                if (serial.NewQty > serial.OriginalQty)
                                    stock.AdjustedInQty = serial.NewQty.Value - serial.OriginalQty.Value;
                                else
                                    stock.AdjustedOutQty = serial.OriginalQty.Value - serial.NewQty.Value;

                                summaryItemMasters.Add(stock);
                            }
                            else
                            {
                                if (serial.NewQty > serial.OriginalQty)
                                    itemMasterDetail.AdjustedInQty += serial.NewQty.Value - serial.OriginalQty.Value;
                                else
                                    itemMasterDetail.AdjustedOutQty += serial.OriginalQty.Value - serial.NewQty.Value;
                            }
                        }

                        // Per-item daily rows are emitted only for items that appear in
                        // averageInventories. An item with movements but no entry there gets no
                        // daily item row, though its quantities stay in the warehouse totals. An
                        // item with an entry but no movement gets a row holding only its average
                        // inventory.
                        foreach (var averageInventory in averageInventories)
                        {
                            var itemMasterDetail = summaryItemMasters.Find(s => s.ItemMasterId == averageInventory.ItemMasterId);
                            if (itemMasterDetail != null)
                            {
                                // Cost of goods sold in quantity is issued plus transferred plus
                                // mark-sold. Daily DaysOnHand is average inventory divided by that
                                // figure, and WeeksOnHand divides it again by 7. Example: average
                                // 100 and COGS 20 give 5 days and about 0.714 weeks. A zero COGS
                                // stores 0 instead of dividing.
                                var itemCostOfGoodsSoldInQty = itemMasterDetail.IssuedQty + itemMasterDetail.TransferedQty + itemMasterDetail.MarkSoldQty;
                                warehouseAnalytics.Add(new AnalyticDto
                                {
                                    WarehouseId = warehouse.WarehouseId,
                                    Type = "ItemMaster",
                                    Id = averageInventory.ItemMasterId,
                                    Code = itemMasters.Find(s => s.ItemMasterId == averageInventory.ItemMasterId)?.Code,
                                    Year = dayStart.Year,
                                    Month = dayStart.Month,
                                    Day = dayStart.Day,
                                    Data = new JsonAnalytic
                                    {
                                        ReceivedQty = itemMasterDetail.ReceivedQty,
                                        IssuedQty = itemMasterDetail.IssuedQty,
                                        TransferedQty = itemMasterDetail.TransferedQty,
                                        OrderQty = itemMasterDetail.OrderQty,
                                        MarkSoldQty = itemMasterDetail.MarkSoldQty,
                                        SalesReturnQty = itemMasterDetail.SalesReturnQty,
                                        DisposedQty = itemMasterDetail.DisposedQty,
                                        WrittenOffQty = itemMasterDetail.WrittenOffQty,
                                        AdjustedInQty = itemMasterDetail.AdjustedInQty,
                                        AdjustedOutQty = itemMasterDetail.AdjustedOutQty,
                                        CostOfGoodsSoldInQty = itemCostOfGoodsSoldInQty,
                                        AverageInventory = averageInventory,
                                        DaysOnHand = itemCostOfGoodsSoldInQty > 0 ? averageInventory.Value / itemCostOfGoodsSoldInQty : 0,
                                        WeeksOnHand = itemCostOfGoodsSoldInQty > 0 ? averageInventory.Value / itemCostOfGoodsSoldInQty / 7 : 0,
                                    },
                                });
                            }
                            else
                            {
                                // Items without movement today keep only their average inventory.
                                // The other quantities are left unset, and these rows can still
                                // appear in the least-performing ranking.
                                warehouseAnalytics.Add(new AnalyticDto
                                {
                                    WarehouseId = warehouse.WarehouseId,
                                    Type = "ItemMaster",
                                    Id = averageInventory.ItemMasterId,
                                    Code = itemMasters.Find(s => s.ItemMasterId == averageInventory.ItemMasterId)?.Code,
                                    Year = dayStart.Year,
                                    Month = dayStart.Month,
                                    Day = dayStart.Day,
                                    Data = new JsonAnalytic
                                    {
                                        AverageInventory = averageInventory,
                                    },
                                });
                            }
                        }

                        // The shared list holds other warehouses and earlier days, so the query
                        // filters on warehouse, type and this exact date. Only items with positive
                        // ordered quantity qualify, and the five largest are kept. ToList
                        // materialises the result now, before more rows are appended.
                        var topSellingSku = warehouseAnalytics.Where(s => 
                            s.WarehouseId == warehouse.WarehouseId &&
                            s.Type == "ItemMaster" &&
                            s.Year == dayStart.Year && 
                            s.Month == dayStart.Month && 
                            s.Day == dayStart.Day &&
                            s.Data.OrderQty > 0)
                            .OrderByDescending(s => s.Data.OrderQty)
                            .Take(5)
                            .Select(s => new TopSellingSku 
                            { 
                                ItemMasterId = (int)s.Id, 
                                Code = s.Code,
                                Qty = s.Data.OrderQty 
                            })
                            .ToList();

                        // Any item with positive average inventory qualifies, sorted by ascending
                        // ordered quantity. Stocked items that were never ordered today therefore
                        // rank first. At most five are kept.
                        var leastPerformingSku = warehouseAnalytics.Where(s =>
                            s.WarehouseId == warehouse.WarehouseId &&
                            s.Type == "ItemMaster" &&
                            s.Year == dayStart.Year && 
                            s.Month == dayStart.Month && 
                            s.Day == dayStart.Day &&
                            s.Data.AverageInventory.Value > 0)
                            .OrderBy(s => s.Data.OrderQty)
                            .Take(5)
                            .Select(s => new LeastPerformingSku
                            {
                                ItemMasterId = (int)s.Id,
                                Code = s.Code,
                                Qty = s.Data.OrderQty
                            })
                            .ToList();

                        // Warehouse totals come from the day accumulators, which include movements
                        // of items that had no average-inventory entry. Warehouse average
                        // inventory sums StartQty and EndQty across all item entries.
                        var costOfGoodsSoldInQty = issuedQty + transferedQty + markSoldQty;
                        var warehouseAverageInventory = new AverageInventoryDetail
                        {
                            StartQty = averageInventories.Sum(s => s.StartQty),
                            EndQty = averageInventories.Sum(s => s.EndQty),
                        };
                        // An empty ranking is stored as null rather than an empty list. With
                        // NullValueHandling.Ignore at save time, that field is then left out of
                        // the JSON entirely.
                        warehouseAnalytics.Add(new AnalyticDto
                        {
                            WarehouseId = warehouse.WarehouseId,
                            Type = "Warehouse",
                            Code = warehouse.Code,
                            Year = dayStart.Year,
                            Month = dayStart.Month,
                            Day = dayStart.Day,
                            Data = new JsonAnalytic
                            {
                                ReceivingKpi = receivingKpi,
                                PutawayKpi = putawayKpi,
                                PickingKpi = pickingKpi,
                                IssuanceKpi = issuanceKpi,
                                ReceivedQty = receivedQty,
                                IssuedQty = issuedQty,
                                TransferedQty = transferedQty,
                                OrderQty = orderQty,
                                MarkSoldQty = markSoldQty,
                                SalesReturnQty = salesReturnQty,
                                DisposedQty = disposedQty,
                                WrittenOffQty = writtenOffQty,
                                AdjustedInQty = adjustedInQty,
                                AdjustedOutQty = adjustedOutQty,
                                CostOfGoodsSoldInQty = costOfGoodsSoldInQty,
                                AverageInventory = warehouseAverageInventory,
                                DaysOnHand = costOfGoodsSoldInQty > 0 ? warehouseAverageInventory.Value / costOfGoodsSoldInQty : 0,
                                WeeksOnHand = costOfGoodsSoldInQty > 0 ? warehouseAverageInventory.Value / costOfGoodsSoldInQty / 7 : 0,
                                TopSellingSku = topSellingSku.Any() ? topSellingSku : null,
                                LeastPerformingSku = leastPerformingSku.Any() ? leastPerformingSku : null,
                                Backorder = dailyBackorder,
                                Fulfillment = dailyFulfillment,
                                OrderCycleTime = dailyOrderCycleTime,
                            },
                        });
                    }

                    // Monthly rollups exist only for month and year runs, and they run after every
                    // day of the month has its rows. Day runs stop at the daily rows.
                    if (analyticProcessType == AnalyticProcessType.Month || analyticProcessType == AnalyticProcessType.Year)
                    {
                        // Day > 0 picks only this month's daily item rows and excludes the Day 0
                        // rollup rows. The query is deferred, but GroupBy reads its whole source
                        // before yielding the first group, so adding monthly rows inside the loop
                        // below does not disturb the enumeration.
                        var monthlyItemMasterAnalytic = warehouseAnalytics.Where(s =>
                            s.Type == "ItemMaster" &&
                            s.WarehouseId == warehouse.WarehouseId &&
                            s.Year == monthStart.Year &&
                            s.Month == monthStart.Month &&
                            s.Day > 0);
                        // One query covers the whole month. Each item's figure is matched by
                        // ItemMasterId, and warehouse average inventory below sums over all of
                        // them.
                        var averageInventories = await GetWarehouseAverageInventories(connection, warehouse.WarehouseId, monthStart, monthEnd);
                        // Monthly item rows exist only for items that had at least one daily item
                        // row this month. Each takes its code from the first of those daily rows.
                        foreach (var item in monthlyItemMasterAnalytic.GroupBy(s => s.Id))
                        {
                            var itemReceivedQty = item.Sum(s => s.Data.ReceivedQty);
                            var itemIssuedQty = item.Sum(s => s.Data.IssuedQty);
                            var itemTransferedQty = item.Sum(s => s.Data.TransferedQty);
                            var itemOrderQty = item.Sum(s => s.Data.OrderQty);
                            var itemMarkSoldQty = item.Sum(s => s.Data.MarkSoldQty);
                            var itemSalesReturnQty = item.Sum(s => s.Data.SalesReturnQty);
                            var itemDisposedQty = item.Sum(s => s.Data.DisposedQty);
                            var itemWrittenOffQty = item.Sum(s => s.Data.WrittenOffQty);
                            var itemAdjustedInQty = item.Sum(s => s.Data.AdjustedInQty);
                            var itemAdjustedOutQty = item.Sum(s => s.Data.AdjustedOutQty);

                            // Monthly figures scale the ratio: DaysOnHand by 30 and WeeksOnHand by
                            // 52/12, evaluated left to right. Example: average 100 and COGS 20
                            // give 100/20*30 = 150 days and 5*52/12, about 21.67 weeks.
                            var itemCostOfGoodsSoldInQty = itemIssuedQty + itemTransferedQty + itemMarkSoldQty;
                            var averageInventory = averageInventories.FirstOrDefault(s => s.ItemMasterId == item.Key);
                            warehouseAnalytics.Add(new AnalyticDto
                            {
                                WarehouseId = warehouse.WarehouseId,
                                Type = "ItemMaster",
                                Id = item.Key,
                                Code = item.First().Code,
                                Year = monthStart.Year,
                                Month = monthStart.Month,
                                Day = 0,
                                Data = new JsonAnalytic
                                {
                                    ReceivedQty = itemReceivedQty,
                                    IssuedQty = itemIssuedQty,
                                    TransferedQty = itemTransferedQty,
                                    OrderQty = itemOrderQty,
                                    MarkSoldQty = itemMarkSoldQty,
                                    SalesReturnQty = itemSalesReturnQty,
                                    DisposedQty = itemDisposedQty,
                                    WrittenOffQty = itemWrittenOffQty,
                                    AdjustedInQty = itemAdjustedInQty,
                                    AdjustedOutQty = itemAdjustedOutQty,
                                    CostOfGoodsSoldInQty = itemCostOfGoodsSoldInQty,
                                    AverageInventory = averageInventory,
                                    DaysOnHand = itemCostOfGoodsSoldInQty > 0 ? averageInventory.Value / itemCostOfGoodsSoldInQty * 30 : 0,
                                    WeeksOnHand = itemCostOfGoodsSoldInQty > 0 ? averageInventory.Value / itemCostOfGoodsSoldInQty * 52/12 : 0,
                                },
                            });
                        }

                        // Day == 0 restricts the ranking to the monthly item rows just added, so
                        // daily rows of the same month do not compete.
                        var topSellingSku = warehouseAnalytics.Where(s =>
                            s.WarehouseId == warehouse.WarehouseId &&
                            s.Type == "ItemMaster" &&
                            s.Year == monthStart.Year &&
                            s.Month == monthStart.Month &&
                            s.Day == 0 &&
                            s.Data.OrderQty > 0)
                            .OrderByDescending(s => s.Data.OrderQty)
                            .Take(5)
                            .Select(s => new TopSellingSku
                            {
                                ItemMasterId = (int)s.Id,
                                Code = s.Code,
                                Qty = s.Data.OrderQty
                            })
                            .ToList();

                        // Like the monthly top-selling ranking, this reads only the Day 0 item
                        // rows, ordered by ascending monthly ordered quantity among stocked items.
                        var leastPerformingSku = warehouseAnalytics.Where(s =>
                            s.WarehouseId == warehouse.WarehouseId &&
                            s.Type == "ItemMaster" &&
                            s.Year == monthStart.Year &&
                            s.Month == monthStart.Month &&
                            s.Day == 0 &&
                            s.Data.AverageInventory.Value > 0)
                            .OrderBy(s => s.Data.OrderQty)
                            .Take(5)
                            .Select(s => new LeastPerformingSku
                            {
                                ItemMasterId = (int)s.Id,
                                Code = s.Code,
                                Qty = s.Data.OrderQty
                            })
                            .ToList();

                        // Selects this warehouse's daily warehouse rows for the month. The query
                        // is deferred and re-runs for each Sum below. Day > 0 keeps out the
                        // monthly row being built, and the snapshot row is not added until later.
                        var monthlyWarehouseAnalytic = warehouseAnalytics.Where(s =>
                            s.Type == "Warehouse" &&
                            s.WarehouseId == warehouse.WarehouseId &&
                            s.Year == monthStart.Year &&
                            s.Month == monthStart.Month &&
                            s.Day > 0);
                        // Each warehouse quantity is the straight sum of the daily warehouse
                        // totals for the month.
                        var receivedQty = monthlyWarehouseAnalytic.Sum(s => s.Data.ReceivedQty);
                        var issuedQty = monthlyWarehouseAnalytic.Sum(s => s.Data.IssuedQty);
                        var transferedQty = monthlyWarehouseAnalytic.Sum(s => s.Data.TransferedQty);
                        var orderQty = monthlyWarehouseAnalytic.Sum(s => s.Data.OrderQty);
                        var markSoldQty = monthlyWarehouseAnalytic.Sum(s => s.Data.MarkSoldQty);
                        var salesReturnQty = monthlyWarehouseAnalytic.Sum(s => s.Data.SalesReturnQty);
                        var disposedQty = monthlyWarehouseAnalytic.Sum(s => s.Data.DisposedQty);
                        var writtenOffQty = monthlyWarehouseAnalytic.Sum(s => s.Data.WrittenOffQty);
                        var adjustedInQty = monthlyWarehouseAnalytic.Sum(s => s.Data.AdjustedInQty);
                        var adjustedOutQty = monthlyWarehouseAnalytic.Sum(s => s.Data.AdjustedOutQty);

                        // Monthly cost of goods sold reuses the issued, transferred and mark-sold
                        // rule. Average inventory comes from the month-wide query, not from the
                        // daily figures.
                        var costOfGoodsSoldInQty = issuedQty + transferedQty + markSoldQty;
                        var warehouseAverageInventory = new AverageInventoryDetail
                        {
                            StartQty = averageInventories.Sum(s => s.StartQty),
                            EndQty = averageInventories.Sum(s => s.EndQty),
                        };
                        // KPI, backorder, fulfilment and cycle-time values are rebuilt by summing
                        // the daily component counts rather than averaging daily ratios. Every Sum
                        // runs before Add is called, so this row never feeds its own totals.
                        warehouseAnalytics.Add(new AnalyticDto
                        {
                            WarehouseId = warehouse.WarehouseId,
                            Type = "Warehouse",
                            Code = warehouse.Code,
                            Year = monthStart.Year,
                            Month = monthStart.Month,
                            Day = 0,
                            Data = new JsonAnalytic
                            {
                                ReceivingKpi = new KpiDetail
                                {
                                    CompletedOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.ReceivingKpi.CompletedOrdersQty),
                                    PendingOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.ReceivingKpi.PendingOrdersQty),
                                    OverdueOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.ReceivingKpi.OverdueOrdersQty),
                                },
                                PutawayKpi = new KpiDetail
                                {
                                    CompletedOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.PutawayKpi.CompletedOrdersQty),
                                    PendingOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.PutawayKpi.PendingOrdersQty),
                                    OverdueOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.PutawayKpi.OverdueOrdersQty),
                                },
                                PickingKpi = new KpiDetail
                                {
                                    CompletedOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.PickingKpi.CompletedOrdersQty),
                                    PendingOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.PickingKpi.PendingOrdersQty),
                                    OverdueOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.PickingKpi.OverdueOrdersQty),
                                },
                                IssuanceKpi = new KpiDetail
                                {
                                    CompletedOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.IssuanceKpi.CompletedOrdersQty),
                                    PendingOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.IssuanceKpi.PendingOrdersQty),
                                    OverdueOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.IssuanceKpi.OverdueOrdersQty),
                                },
                                ReceivedQty = receivedQty,
                                IssuedQty = issuedQty,
                                TransferedQty = transferedQty,
                                OrderQty = orderQty,
                                MarkSoldQty = markSoldQty,
                                SalesReturnQty = salesReturnQty,
                                DisposedQty = disposedQty,
                                WrittenOffQty = writtenOffQty,
                                AdjustedInQty = adjustedInQty,
                                AdjustedOutQty = adjustedOutQty,
                                CostOfGoodsSoldInQty = costOfGoodsSoldInQty,
                                AverageInventory = warehouseAverageInventory,
                                DaysOnHand = costOfGoodsSoldInQty > 0 ? warehouseAverageInventory.Value / costOfGoodsSoldInQty * 30 : 0,
                                WeeksOnHand = costOfGoodsSoldInQty > 0 ? warehouseAverageInventory.Value / costOfGoodsSoldInQty * 52 / 12 : 0,
                                TopSellingSku = topSellingSku.Any() ? topSellingSku : null,
                                LeastPerformingSku = leastPerformingSku.Any() ? leastPerformingSku : null,
                                Backorder = new BackorderDetail
                                {
                                    TotalBackorder = monthlyWarehouseAnalytic.Sum(s => s.Data.Backorder.TotalBackorder),
                                    TotalOrder = monthlyWarehouseAnalytic.Sum(s => s.Data.Backorder.TotalOrder),
                                },
                                Fulfillment = new FulfillmentDetail
                                {
                                    TotalFulfilledOrder = monthlyWarehouseAnalytic.Sum(s => s.Data.Fulfillment.TotalFulfilledOrder),
                                    TotalOrder = monthlyWarehouseAnalytic.Sum(s => s.Data.Fulfillment.TotalOrder),
                                },
                                OrderCycleTime = new OrderCycleTimeDetail
                                {
                                    TotalFulfilledOrder = monthlyWarehouseAnalytic.Sum(s => s.Data.OrderCycleTime.TotalFulfilledOrder),
                                    TotalFulfillmentDays = monthlyWarehouseAnalytic.Sum(s => s.Data.OrderCycleTime.TotalFulfillmentDays),
                                },
                            },
                        });
                    }
                }

                // The yearly rollup runs only for year runs, after all twelve monthly rollups
                // exist.
                if (analyticProcessType == AnalyticProcessType.Year)
                {
                    // Month > 0 with Day == 0 selects exactly the monthly item rows. Daily rows
                    // (Day > 0) and yearly rows (Month 0) are excluded, so nothing is counted
                    // twice.
                    var monthlyItemMasterAnalytic = warehouseAnalytics.Where(s =>
                        s.Type == "ItemMaster" &&
                        s.WarehouseId == warehouse.WarehouseId &&
                        s.Year == start.Year &&
                        s.Month > 0 &&
                        s.Day == 0);
                    // One query spans the full year range, from start to end.
                    var averageInventories = await GetWarehouseAverageInventories(connection, warehouse.WarehouseId, start, end);
                    foreach (var item in monthlyItemMasterAnalytic.GroupBy(s => s.Id))
                    {
                        var itemReceivedQty = item.Sum(s => s.Data.ReceivedQty);
                        var itemIssuedQty = item.Sum(s => s.Data.IssuedQty);
                        var itemTransferedQty = item.Sum(s => s.Data.TransferedQty);
                        var itemOrderQty = item.Sum(s => s.Data.OrderQty);
                        var itemMarkSoldQty = item.Sum(s => s.Data.MarkSoldQty);
                        var itemSalesReturnQty = item.Sum(s => s.Data.SalesReturnQty);
                        var itemDisposedQty = item.Sum(s => s.Data.DisposedQty);
                        var itemWrittenOffQty = item.Sum(s => s.Data.WrittenOffQty);
                        var itemAdjustedInQty = item.Sum(s => s.Data.AdjustedInQty);
                        var itemAdjustedOutQty = item.Sum(s => s.Data.AdjustedOutQty);

                        // Yearly figures scale DaysOnHand by 365 and WeeksOnHand by 52. Example:
                        // average 100 and COGS 20 give 1825 days and 260 weeks.
                        var itemCostOfGoodsSoldInQty = itemIssuedQty + itemTransferedQty + itemMarkSoldQty;
                        var averageInventory = averageInventories.FirstOrDefault(s => s.ItemMasterId == item.Key);
                        warehouseAnalytics.Add(new AnalyticDto
                        {
                            WarehouseId = warehouse.WarehouseId,
                            Type = "ItemMaster",
                            Id = item.Key,
                            Code = item.First().Code,
                            Year = start.Year,
                            Month = 0,
                            Day = 0,
                            Data = new JsonAnalytic
                            {
                                ReceivedQty = itemReceivedQty,
                                IssuedQty = itemIssuedQty,
                                TransferedQty = itemTransferedQty,
                                OrderQty = itemOrderQty,
                                MarkSoldQty = itemMarkSoldQty,
                                SalesReturnQty = itemSalesReturnQty,
                                DisposedQty = itemDisposedQty,
                                WrittenOffQty = itemWrittenOffQty,
                                AdjustedInQty = itemAdjustedInQty,
                                AdjustedOutQty = itemAdjustedOutQty,
                                CostOfGoodsSoldInQty = itemCostOfGoodsSoldInQty,
                                AverageInventory = averageInventory,
                                DaysOnHand = itemCostOfGoodsSoldInQty > 0 ? averageInventory.Value / itemCostOfGoodsSoldInQty * 365 : 0,
                                WeeksOnHand = itemCostOfGoodsSoldInQty > 0 ? averageInventory.Value / itemCostOfGoodsSoldInQty * 52 : 0,
                            },
                        });
                    }

                    // Restricting to Month 0 and Day 0 for this year ranks only the yearly item
                    // rows just added.
                    var topSellingSku = warehouseAnalytics.Where(s =>
                            s.WarehouseId == warehouse.WarehouseId &&
                            s.Type == "ItemMaster" &&
                            s.Year == start.Year &&
                            s.Month == 0 &&
                            s.Day == 0 &&
                            s.Data.OrderQty > 0)
                            .OrderByDescending(s => s.Data.OrderQty)
                            .Take(5)
                            .Select(s => new TopSellingSku
                            {
                                ItemMasterId = (int)s.Id,
                                Code = s.Code,
                                Qty = s.Data.OrderQty
                            })
                            .ToList();

                    // As in the monthly case, stocked items with the lowest yearly ordered
                    // quantity come first, with at most five kept.
                    var leastPerformingSku = warehouseAnalytics.Where(s =>
                        s.WarehouseId == warehouse.WarehouseId &&
                        s.Type == "ItemMaster" &&
                        s.Year == start.Year &&
                        s.Month == 0 &&
                        s.Day == 0 &&
                        s.Data.AverageInventory.Value > 0)
                        .OrderBy(s => s.Data.OrderQty)
                        .Take(5)
                        .Select(s => new LeastPerformingSku
                        {
                            ItemMasterId = (int)s.Id,
                            Code = s.Code,
                            Qty = s.Data.OrderQty
                        })
                        .ToList();

                    // The yearly warehouse totals are summed from the twelve monthly warehouse
                    // rows, not from the daily rows.
                    var monthlyWarehouseAnalytic = warehouseAnalytics.Where(s =>
                        s.Type == "Warehouse" &&
                        s.WarehouseId == warehouse.WarehouseId &&
                        s.Year == start.Year &&
                        s.Month > 0 &&
                        s.Day == 0);
                    var receivedQty = monthlyWarehouseAnalytic.Sum(s => s.Data.ReceivedQty);
                    var issuedQty = monthlyWarehouseAnalytic.Sum(s => s.Data.IssuedQty);
                    var transferedQty = monthlyWarehouseAnalytic.Sum(s => s.Data.TransferedQty);
                    var orderQty = monthlyWarehouseAnalytic.Sum(s => s.Data.OrderQty);
                    var markSoldQty = monthlyWarehouseAnalytic.Sum(s => s.Data.MarkSoldQty);
                    var salesReturnQty = monthlyWarehouseAnalytic.Sum(s => s.Data.SalesReturnQty);
                    var disposedQty = monthlyWarehouseAnalytic.Sum(s => s.Data.DisposedQty);
                    var writtenOffQty = monthlyWarehouseAnalytic.Sum(s => s.Data.WrittenOffQty);
                    var adjustedInQty = monthlyWarehouseAnalytic.Sum(s => s.Data.AdjustedInQty);
                    var adjustedOutQty = monthlyWarehouseAnalytic.Sum(s => s.Data.AdjustedOutQty);

                    var costOfGoodsSoldInQty = issuedQty + transferedQty + markSoldQty;
                    var warehouseAverageInventory = new AverageInventoryDetail
                    {
                        StartQty = averageInventories.Sum(s => s.StartQty),
                        EndQty = averageInventories.Sum(s => s.EndQty),
                    };
                    // The yearly warehouse row uses Month 0 and Day 0. Its KPI and order figures
                    // are again sums of component counts.
                    warehouseAnalytics.Add(new AnalyticDto
                    {
                        WarehouseId = warehouse.WarehouseId,
                        Type = "Warehouse",
                        Code = warehouse.Code,
                        Year = start.Year,
                        Month = 0,
                        Day = 0,
                        Data = new JsonAnalytic
                        {
                            ReceivingKpi = new KpiDetail
                            {
                                CompletedOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.ReceivingKpi.CompletedOrdersQty),
                                PendingOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.ReceivingKpi.PendingOrdersQty),
                                OverdueOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.ReceivingKpi.OverdueOrdersQty),
                            },
                            PutawayKpi = new KpiDetail
                            {
                                CompletedOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.PutawayKpi.CompletedOrdersQty),
                                PendingOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.PutawayKpi.PendingOrdersQty),
                                OverdueOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.PutawayKpi.OverdueOrdersQty),
                            },
                            PickingKpi = new KpiDetail
                            {
                                CompletedOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.PickingKpi.CompletedOrdersQty),
                                PendingOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.PickingKpi.PendingOrdersQty),
                                OverdueOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.PickingKpi.OverdueOrdersQty),
                            },
                            IssuanceKpi = new KpiDetail
                            {
                                CompletedOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.IssuanceKpi.CompletedOrdersQty),
                                PendingOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.IssuanceKpi.PendingOrdersQty),
                                OverdueOrdersQty = monthlyWarehouseAnalytic.Sum(s => s.Data.IssuanceKpi.OverdueOrdersQty),
                            },
                            ReceivedQty = receivedQty,
                            IssuedQty = issuedQty,
                            TransferedQty = transferedQty,
                            OrderQty = orderQty,
                            MarkSoldQty = markSoldQty,
                            SalesReturnQty = salesReturnQty,
                            DisposedQty = disposedQty,
                            WrittenOffQty = writtenOffQty,
                            AdjustedInQty = adjustedInQty,
                            AdjustedOutQty = adjustedOutQty,
                            CostOfGoodsSoldInQty = costOfGoodsSoldInQty,
                            AverageInventory = warehouseAverageInventory,
                            DaysOnHand = costOfGoodsSoldInQty > 0 ? warehouseAverageInventory.Value / costOfGoodsSoldInQty * 365 : 0,
                            WeeksOnHand = costOfGoodsSoldInQty > 0 ? warehouseAverageInventory.Value / costOfGoodsSoldInQty * 52 : 0,
                            TopSellingSku = topSellingSku.Any() ? topSellingSku : null,
                            LeastPerformingSku = leastPerformingSku.Any() ? leastPerformingSku : null,
                            Backorder = new BackorderDetail
                            {
                                TotalBackorder = monthlyWarehouseAnalytic.Sum(s => s.Data.Backorder.TotalBackorder),
                                TotalOrder = monthlyWarehouseAnalytic.Sum(s => s.Data.Backorder.TotalOrder),
                            },
                            Fulfillment = new FulfillmentDetail
                            {
                                TotalFulfilledOrder = monthlyWarehouseAnalytic.Sum(s => s.Data.Fulfillment.TotalFulfilledOrder),
                                TotalOrder = monthlyWarehouseAnalytic.Sum(s => s.Data.Fulfillment.TotalOrder),
                            },
                            OrderCycleTime = new OrderCycleTimeDetail
                            {
                                TotalFulfilledOrder = monthlyWarehouseAnalytic.Sum(s => s.Data.OrderCycleTime.TotalFulfilledOrder),
                                TotalFulfillmentDays = monthlyWarehouseAnalytic.Sum(s => s.Data.OrderCycleTime.TotalFulfillmentDays),
                            },
                        },
                    });
                }

                // When warehouse SKUs are enabled, the ids come from the warehouse's SKU list;
                // otherwise the array is empty. The same array is passed to the aging item summary
                // query below.
                var warehouseItemMasterIds = enableWarehouseSku ? AclHelper.GetWarehouseSKUList(warehouse.WarehouseId).Select(s => s.ItemMasterId).ToArray() : [];
                // An empty id array means no narrowing, which also covers SKUs enabled with no
                // SKUs assigned. Requiring MinStockLevel > 0 guarantees a non-zero divisor for the
                // percentage below.
                var warehouseItemMasters = !warehouseItemMasterIds.Any() ? itemMasters.Where(s => s.MinStockLevel > 0) : itemMasters.Where(s => s.MinStockLevel > 0 && warehouseItemMasterIds.Contains(s.ItemMasterId));

                // Both collections are rebuilt for each warehouse and stored only in its snapshot
                // row.
                var stockSummary = new StockSummary();
                var replenishment = new List<ReplenishmentDetail>();
                foreach (var item in warehouseItemMasters)
                {
                    decimal qty = 0;
                    // Stock balance is the sum of Count over the item's summary entries with a
                    // positive count. The aging test runs per entry, so one item can add several
                    // entries to AgingStock.
                    foreach (var detail in item.a_warehouse_summary.Where(s => s.Count > 0))
                    {
                        qty += detail.Count;
                        // The last update date is used when present, otherwise the creation date.
                        // TimeSpan.Days truncates, so with a threshold of 90, an entry 91.5 days
                        // old counts as 91 and is aging, while one 90.9 days old counts as 90 and
                        // is not.
                        var date = detail.UpdatedDate ?? detail.CreatedDate;
                        var agingDays = (dateTimeNow - date).Days;
                        if (agingDays > analyticParameters.StockAgingThresholdDays)
                        {
                            stockSummary.AgingStock.Qty += 1;
                            stockSummary.AgingStock.Details.Add(new StockSummaryDetailItem
                            {
                                ItemMasterId = item.ItemMasterId,
                                Code = item.Code,
                                Description = item.Description,
                                StockBalance = detail.Count,
                                MinStockLevel = item.MinStockLevel.Value,
                            });
                        }
                    }

                    // The balance is expressed as a percentage of the minimum level. Example: 15
                    // on hand with a minimum of 50 gives 30.
                    var percentage = qty / item.MinStockLevel.Value * 100;
                    var color = string.Empty;
                    // The red test runs first. With red at 25 and green at 50, 30 percent is
                    // yellow and 20 percent is red. Inside red, a zero balance is out of stock and
                    // a positive balance is low stock.
                    if (percentage <= analyticParameters.ReplenishmentRedPercent)
                    {
                        color = "Red";
                        if (qty > 0)
                        {
                            stockSummary.LowStock.Qty += 1;
                            stockSummary.LowStock.Details.Add(new StockSummaryDetailItem
                            {
                                ItemMasterId = item.ItemMasterId,
                                Code = item.Code,
                                Description = item.Description,
                                StockBalance = qty,
                                MinStockLevel = item.MinStockLevel.Value,
                            });
                        }
                        else
                        {
                            stockSummary.OutOfStock.Qty += 1;
                            stockSummary.OutOfStock.Details.Add(new StockSummaryDetailItem
                            {
                                ItemMasterId = item.ItemMasterId,
                                Code = item.Code,
                                Description = item.Description,
                                StockBalance = qty,
                                MinStockLevel = item.MinStockLevel.Value,
                            });
                        }
                    }
                    else if (percentage < analyticParameters.ReplenishmentGreenPercent)
                    {
                        // The yellow band sits between the two thresholds. Yellow and green items
                        // both count as in stock, and only the colour stored on the replenishment
                        // entry tells them apart.
                        color = "Yellow";
                        stockSummary.InStock.Qty += 1;
                        stockSummary.InStock.Details.Add(new StockSummaryDetailItem
                        {
                            ItemMasterId = item.ItemMasterId,
                            Code = item.Code,
                            Description = item.Description,
                            StockBalance = qty,
                            MinStockLevel = item.MinStockLevel.Value,
                        });
                    }
                    else
                    {
                        color = "Green";
                        stockSummary.InStock.Qty += 1;
                        stockSummary.InStock.Details.Add(new StockSummaryDetailItem
                        {
                            ItemMasterId = item.ItemMasterId,
                            Code = item.Code,
                            Description = item.Description,
                            StockBalance = qty,
                            MinStockLevel = item.MinStockLevel.Value,
                        });
                    }

                    // Every qualifying item gets a replenishment entry whatever its colour,
                    // carrying its balance, percentage and colour.
                    replenishment.Add(new ReplenishmentDetail()
                    {
                        ItemMasterId = item.ItemMasterId,
                        Code = item.Code,
                        Description = item.Description,
                        MinStockLevel = item.MinStockLevel.Value,
                        StockBalance = qty,
                        StockLevelPercentage = percentage,
                        StockLevelColor = color,
                    });
                }

                // Picks this warehouse's most recently completed stock count by CompletedDate.
                // When there is none the result is null and the count fields below stay unset.
                var stockCount = await connection.QueryFirstOrDefaultAsync<a_stock_count>(@"SELECT * FROM a_stock_count WHERE IsCompleted AND WarehouseId = @WarehouseId ORDER BY CompletedDate DESC", 
                    new { WarehouseId = warehouse.WarehouseId });
                var lastStockCount = new LastStockCount();
                decimal totalSystemQty = 0, totalCountedQty = 0;
                if (stockCount != null)
                {
                    lastStockCount.StockCountId = stockCount.StockCountId;
                    // DaysSinceLastCheck counts whole days between the completion date and the
                    // run's captured time.
                    lastStockCount.ComplatedDate = stockCount.CompletedDate.Value;
                    lastStockCount.RefNo = stockCount.RefNo;
                    lastStockCount.Description = stockCount.Description;
                    lastStockCount.DaysSinceLastCheck = (dateTimeNow - lastStockCount.ComplatedDate).Days;
                    var stockCountCompletes = await connection.QueryAsync<a_stock_count_complete>(@"SELECT * FROM a_stock_count_complete WHERE StockCountId = @Id", 
                        new { Id = stockCount.StockCountId });
                    // Rows are grouped by item and unit of measure, and the largest system and
                    // counted quantities in each group are added. Example: groups with maxima 10/9
                    // and 5/5 give system 15 and counted 14.
                    foreach (var item in stockCountCompletes.GroupBy(s => new { s.ItemMasterIdId, s.ItemUomId }))
                    {
                        totalSystemQty += item.Max(s => s.SystemQty.Value);
                        totalCountedQty += item.Max(s => s.CountedQty.Value);
                    }

                    // Continuing the example, 14 / 15 * 100 gives about 93.33. A count above the
                    // system quantity yields more than 100, and a zero system total stores 0.
                    lastStockCount.AccuracyPercentage = totalSystemQty > 0 ? totalCountedQty / totalSystemQty * 100 : 0;
                }

                // Transit entries are matched on warehouse code rather than id, on either the
                // origin or the destination side.
                var warehouseTransitItemSummary = transitItemSummaries.Where(s => s.OriginalWarehouse == warehouse.Code || s.DestinationWarehouse == warehouse.Code).ToList();
                var warehouseAgingItemSummaries = (await GetWarehouseAgingItemSummaries(connection, warehouse.WarehouseId, warehouseItemMasterIds)).ToList();
                var warehouseUtilization = await GetWarehouseUtilization(connection, warehouse.WarehouseId);
                // The snapshot row uses Year, Month and Day 0, and the merge below stores it
                // alongside the period rows. LastStockCount is null when no completed count was
                // found, so it drops out of the JSON.
                warehouseAnalytics.Add(new AnalyticDto
                {
                    WarehouseId = warehouse.WarehouseId,
                    Type = "Warehouse",
                    Code = warehouse.Code,
                    Year = 0,
                    Month = 0,
                    Day = 0,
                    Data = new JsonAnalytic
                    {
                        Replenishment = replenishment,
                        StockSummary = stockSummary,
                        LastStockCount = lastStockCount.StockCountId > 0 ? lastStockCount : null,
                        TransitItemSummary = warehouseTransitItemSummary,
                        AgingItemSummary = warehouseAgingItemSummaries,
                        WarehouseUtilization = warehouseUtilization,
                    },
                });
            }

            // Rows from all warehouses are written together here. An exception in any earlier
            // warehouse leaves the method before this point, so none of that run's rows are saved.
            if (warehouseAnalytics.Any())
            {
                // Z.Dapper.Plus BulkMerge inserts new rows and updates existing ones matched by
                // the entity's configured key. Null fields are omitted from the JSON. The
                // projection is lazy, so LastUpdateDate is read from the clock as each row is
                // enumerated.
                connection.BulkMerge(warehouseAnalytics.Select(s => new a_analytic
                {
                    WarehouseId = s.WarehouseId,
                    Type = s.Type,
                    Id = s.Id,
                    Code = s.Code,
                    Year = s.Year,
                    Month = s.Month,
                    Day = s.Day,
                    Data = JsonConvert.SerializeObject(s.Data, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    }),
                    LastUpdateDate = DateTime.Now,
                }));
            }
        }
    }
}
