/*
 * Keeps the inventory rollups current after stock moves. It handles daily counters per company,
 * warehouse, zone and bin, running quantity summaries per item with a day-by-day log, bin and rack
 * fill levels, item-to-bin links, and transaction header and detail records for serials. Every
 * method opens its own CyrivelDataEntities context and calls SaveChanges after each step. A
 * failure part-way leaves the earlier steps stored. UpdateBinSummary chains the bin work: it
 * updates the summary, then the item-to-bin link through UpdateItemMasterBin, then the bin's
 * capacity figures, then the parent rack through UpdateBinRackStats, and finally the log. Most
 * methods catch every exception and return without any result or error signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrivel.Data.Model;
using JsonDataClass;

namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// Static helpers only; no state is kept between calls, and each call reads and writes through
    /// a fresh data context.
    /// </summary>
    public class InventoryHelper
    {

        #region Inventory Stats
        /// <summary>
        /// Adds Count to today's company-wide counter for one transaction type, creating the row on
        /// the first call of the day. Rows are keyed by company, date and type, so a new day starts
        /// a new row; for example three calls with Count 2, 5 and -1 on one day leave a single row
        /// holding 6.
        /// </summary>
        public static void UpdateStat(int CompanyId, string TranType, int Count)
        {
            CyrivelDataEntities entity = new CyrivelDataEntities();

            try
            {
                var current_date = DateTime.Today;

                // Requiring WarehouseId, ZoneId and BinId to be null keeps this company-wide row
                // apart from the per-warehouse, per-zone and per-bin rows stored in the same
                // a_stat table.
                var exist = entity.a_stat.FirstOrDefault(s => s.CompanyId == CompanyId && s.Date == current_date && s.Type == TranType && s.WarehouseId == null && s.ZoneId == null && s.BinId == null);

                if (exist != null)
                {
                    // Count is added as given, with no floor at zero, so a negative Count lowers
                    // the counter and can take it below zero.
                    exist.Count = exist.Count + Count;
                    exist.UpdatedDate = DateTime.Now;
                    // The row was loaded by this same context, so it is already tracked; setting
                    // Modified makes sure every column is written on save.
                    entity.Entry(exist).State = System.Data.Entity.EntityState.Modified;
                    entity.SaveChanges();
                }
                else
                {
                    // The first call of the day seeds the row with Count itself. The three
                    // location ids stay unset, so the company-wide lookup finds this row on later
                    // calls.
                    exist = new a_stat
                    {
                        CompanyId = CompanyId,
                        Date = current_date,
                        Type = TranType,
                        Count = Count,
                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };

                    entity.a_stat.Add(exist);
                    entity.SaveChanges();
                }
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// Same daily accumulation as UpdateStat, but keyed additionally by warehouse, so each
        /// warehouse has its own counter per company, date and type.
        /// </summary>
        public static void UpdateWarehouseStat(int CompanyId, string TranType, int WarehouseId, int Count)
        {
            CyrivelDataEntities entity = new CyrivelDataEntities();

            try
            {
                var current_date = DateTime.Today;

                // Only WarehouseId is matched here; ZoneId and BinId are not constrained.
                // FirstOrDefault takes the first match if several rows qualify.
                var exist = entity.a_stat.FirstOrDefault(s => s.CompanyId == CompanyId && s.Date == current_date && s.Type == TranType && s.WarehouseId == WarehouseId);

                if (exist != null)
                {
                    exist.Count = exist.Count + Count;
                    exist.UpdatedDate = DateTime.Now;
                    entity.Entry(exist).State = System.Data.Entity.EntityState.Modified;
                    entity.SaveChanges();
                }
                else
                {
                    // The new row carries WarehouseId, which is what distinguishes it from the
                    // company-wide row that UpdateStat looks for.
                    exist = new a_stat
                    {
                        CompanyId = CompanyId,
                        Date = current_date,
                        Type = TranType,
                        WarehouseId = WarehouseId,
                        Count = Count,
                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };

                    entity.a_stat.Add(exist);
                    entity.SaveChanges();
                }
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// Daily counter per zone, built the same way as the warehouse variant but keyed by ZoneId.
        /// </summary>
        public static void UpdateZoneStat(int CompanyId, string TranType, int ZoneId, int Count)
        {
            CyrivelDataEntities entity = new CyrivelDataEntities();

            try
            {
                var current_date = DateTime.Today;

                // Only ZoneId is matched, so WarehouseId and BinId on the row play no part in
                // finding it.
                var exist = entity.a_stat.FirstOrDefault(s => s.CompanyId == CompanyId && s.Date == current_date && s.Type == TranType && s.ZoneId == ZoneId);

                if (exist != null)
                {
                    exist.Count = exist.Count + Count;
                    exist.UpdatedDate = DateTime.Now;
                    entity.Entry(exist).State = System.Data.Entity.EntityState.Modified;
                    entity.SaveChanges();
                }
                else
                {
                    exist = new a_stat
                    {
                        CompanyId = CompanyId,
                        Date = current_date,
                        Type = TranType,
                        ZoneId = ZoneId,
                        Count = Count,
                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };

                    entity.a_stat.Add(exist);
                    entity.SaveChanges();
                }
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// Daily counter per bin, the same pattern keyed by BinId.
        /// </summary>
        public static void UpdateBinStat(int CompanyId, string TranType, int BinId, int Count)
        {
            CyrivelDataEntities entity = new CyrivelDataEntities();

            try
            {
                var current_date = DateTime.Today;

                // Only BinId is matched; the other two location ids are not checked.
                var exist = entity.a_stat.FirstOrDefault(s => s.CompanyId == CompanyId && s.Date == current_date && s.Type == TranType && s.BinId == BinId);

                if (exist != null)
                {
                    exist.Count = exist.Count + Count;
                    exist.UpdatedDate = DateTime.Now;
                    entity.Entry(exist).State = System.Data.Entity.EntityState.Modified;
                    entity.SaveChanges();
                }
                else
                {
                    exist = new a_stat
                    {
                        CompanyId = CompanyId,
                        Date = current_date,
                        Type = TranType,
                        BinId = BinId,
                        Count = Count,
                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };

                    entity.a_stat.Add(exist);
                    entity.SaveChanges();
                }
            }
            catch (Exception ex)
            { }
        }

        #endregion

        #region Item UOM Summary
        /// <summary>
        /// Applies a signed quantity change to an item's company-wide stock summary. It then sends
        /// a replenishment email when stock is at or below the item's minimum, at most once per
        /// interval. Last, it records the new figure in today's log row. Qty is positive for stock
        /// in and negative for stock out.
        /// </summary>
        public static void UpdateItemMasterSummary(int CompanyId, int ItemMasterId, int ItemUomId, decimal Qty)
        {
            CyrivelDataEntities entity = new CyrivelDataEntities();

            try
            {
                // When the item has an active base unit of measure, the summary is always kept
                // under that unit, whatever ItemUomId the caller passed.
                var baseItemUom = entity.a_item_uom.FirstOrDefault(s => s.ItemMasterId == ItemMasterId && s.IsBase && s.IsActive);

                if (baseItemUom != null)
                {
                    // Only the unit id is swapped. Qty is added as given, and no conversion factor
                    // is applied here.
                    ItemUomId = baseItemUom.ItemUomId;
                }

                // One active summary row per company, item and unit is expected. FirstOrDefault
                // takes the first if several exist.
                var exist = entity.a_item_master_summary.FirstOrDefault(s => s.CompanyId == CompanyId && s.ItemMasterId == ItemMasterId && s.ItemUomId == ItemUomId && s.IsActive);

                if (exist != null)
                {
                    exist.Count = exist.Count + Qty;
                    // The stored count never goes below zero: a count of 5 with Qty -8 gives -3,
                    // which is stored as 0.
                    exist.Count = exist.Count > 0 ? exist.Count : 0;
                    exist.UpdatedDate = DateTime.Now;

                    // Replenishment Alert
                    if (exist.Count <= exist.a_item_master.MinStockLevel)
                    {
                        // The alert interval comes from the company's
                        // ReplenishmentAlertIntervalMinutes system parameter.
                        var parameter = entity.a_system_parameter.FirstOrDefault(x => x.CompanyId == CompanyId && x.Name == "ReplenishmentAlertIntervalMinutes");
                        // A missing parameter means 120 minutes. With the default, a last alert at
                        // 09:00 allows the next one from 11:00 onward.
                        var interval = parameter == null ? 120 : (double)parameter.IntValue;

                        // An alert is due when none was ever sent, when the interval has passed
                        // since the last one, or when the last one fell on a different calendar
                        // day. The day check alone already covers a change of month or year.
                        if (!exist.LastAlert.HasValue || (exist.LastAlert.Value.AddMinutes(interval) <= DateTime.Now) || ((exist.LastAlert.Value.Date != DateTime.Now.Date) || (exist.LastAlert.Value.Month != DateTime.Now.Month) || (exist.LastAlert.Value.Year != DateTime.Now.Year)))
                        {
                            // Emails go out only when the company has a notification named
                            // Replenishment. Without it no mail is sent, yet LastAlert is still
                            // stamped below.
                            var need_to_email = entity.a_notification.FirstOrDefault(s => s.Name == "Replenishment" && s.CompanyId == CompanyId);

                            if (need_to_email != null)
                            {
                                var model_email_task = new ModelEmailTask();

                                model_email_task.Subject = "Replenishment Alert [Stock Code:" + exist.a_item_master.Code + "]";

                                model_email_task.Operation = "Replenishment";

                                // Recipients are the users subscribed to that notification.
                                foreach (var user_notification in entity.a_user_notification.Where(s => s.NotificationId == need_to_email.NotificationId).ToList())
                                {
                                    // A subscribed user is mailed only if they have at least one
                                    // warehouse mapping; users with none are passed over.
                                    var warehouseUser = user_notification.a_user.a_user_warehouse_map1.FirstOrDefault();

                                    if (warehouseUser != null)
                                    {
                                        model_email_task.ReceiverList.Add(user_notification.a_user.Email);
                                    }
                                }

                                model_email_task.Body = "Hi All,<br /><br />Stock code " + exist.a_item_master.Code + " has reached minimum level of inventory.<br /><br />Regards,<br />Cyrivel IMS";

                                // The subject and body carry the item code. Sending is handed to
                                // EmailHelper with the company id.
                                EmailHelper.SendEmail(model_email_task, CompanyId);
                            }

                            // Stamping LastAlert throttles further alerts for this summary until
                            // the interval or the day rolls over. This happens whether or not a
                            // mail was actually sent.
                            exist.LastAlert = DateTime.Now;
                        }
                    }

                    // A single save stores the new count, UpdatedDate and any new LastAlert
                    // together.
                    entity.Entry(exist).State = System.Data.Entity.EntityState.Modified;
                    entity.SaveChanges();
                }
                else
                {
                    // A first movement creates the summary. A negative opening Qty is stored as 0,
                    // matching the clamp on existing rows.
                    exist = new a_item_master_summary
                    {
                        CompanyId = CompanyId,
                        ItemMasterId = ItemMasterId,
                        ItemUomId = ItemUomId,
                        Count = Qty > 0 ? Qty : 0,
                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };

                    // The new row is not yet attached, so its item navigation is not available;
                    // the item is loaded directly to read MinStockLevel and Code.
                    var item = entity.a_item_master.FirstOrDefault(x => x.ItemMasterId == ItemMasterId);

                    // Replenishment Alert
                    if (exist.Count <= item.MinStockLevel)
                    {
                        var parameter = entity.a_system_parameter.FirstOrDefault(x => x.CompanyId == CompanyId && x.Name == "ReplenishmentAlertIntervalMinutes");
                        var interval = parameter == null ? 120 : (double)parameter.IntValue;

                        // A brand-new summary has no LastAlert yet, so this check always passes
                        // and an alert is considered whenever the opening count is at or below the
                        // minimum.
                        if (!exist.LastAlert.HasValue || (exist.LastAlert.Value.AddMinutes(interval) >= DateTime.Now) || ((exist.LastAlert.Value.Date != DateTime.Now.Date) && (exist.LastAlert.Value.Month != DateTime.Now.Month) && (exist.LastAlert.Value.Year != DateTime.Now.Year)))
                        {
                            var need_to_email = entity.a_notification.FirstOrDefault(s => s.Name == "Replenishment" && s.CompanyId == CompanyId);

                            if (need_to_email != null)
                            {
                                var model_email_task = new ModelEmailTask();

                                model_email_task.Subject = "Replenishment Alert [Stock Code:" + item.Code + "]";

                                model_email_task.Operation = "Replenishment";

                                foreach (var user_notification in entity.a_user_notification.Where(s => s.NotificationId == need_to_email.NotificationId).ToList())
                                {
                                    var warehouseUser = user_notification.a_user.a_user_warehouse_map1.FirstOrDefault();

                                    if (warehouseUser != null)
                                    {
                                        model_email_task.ReceiverList.Add(user_notification.a_user.Email);
                                    }
                                }

                                model_email_task.Body = "Hi All,<br /><br />Stock code " + item.Code + " has reached minimum level of inventory.<br /><br />Regards,<br />Cyrivel IMS";

                                EmailHelper.SendEmail(model_email_task, CompanyId);
                            }

                            exist.LastAlert = DateTime.Now;
                        }
                    }

                    // Saving here gives the new summary its ItemMasterSummaryId, which the log
                    // lookup below needs.
                    entity.a_item_master_summary.Add(exist);
                    entity.SaveChanges();
                }

                #region Item UOM Summary Log

                // The log holds at most one active row per summary per calendar day, keyed by the
                // date part only.
                var current_date = DateTime.Today;

                var summary_log = entity.a_item_master_summary_log.FirstOrDefault(s => s.ItemMasterSummaryId == exist.ItemMasterSummaryId && s.Date == current_date && s.IsActive);

                if (summary_log != null)
                {
                    // Later movements on the same day adjust today's log count and clamp it at
                    // zero, in step with the summary.
                    summary_log.Count = summary_log.Count + Qty;
                    summary_log.Count = summary_log.Count > 0 ? summary_log.Count : 0;
                    summary_log.UpdatedDate = DateTime.Now;
                    entity.Entry(summary_log).State = System.Data.Entity.EntityState.Modified;
                    entity.SaveChanges();
                }
                else
                {
                    // When today has no row yet, the most recent active log row for this summary,
                    // by highest log id, supplies the carried-forward balance.
                    var prev_summary_log = entity.a_item_master_summary_log.Any(s => s.ItemMasterSummaryId == exist.ItemMasterSummaryId && s.IsActive) ?
                        entity.a_item_master_summary_log.Where(s => s.ItemMasterSummaryId == exist.ItemMasterSummaryId && s.IsActive).OrderByDescending(s => s.ItemMasterSummaryLogId).First() : null;

                    summary_log = new a_item_master_summary_log
                    {
                        ItemMasterSummaryId = exist.ItemMasterSummaryId,
                        Date = current_date,

                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };

                    if (prev_summary_log != null)
                    {
                        // Today's count continues from the previous row, for example a previous
                        // count of 40 and Qty -15 gives 25, and -50 would give 0.
                        summary_log.Count = prev_summary_log.Count + Qty;
                        summary_log.Count = summary_log.Count > 0 ? summary_log.Count : 0;

                        // BFCount and BFFromDate record the balance brought forward and when that
                        // previous row was created.
                        summary_log.BFFromDate = prev_summary_log.CreatedDate;
                        summary_log.BFCount = prev_summary_log.Count;
                    }
                    else
                    {
                        // With no earlier log, the count starts from the new row's initial Count
                        // plus Qty, floored at zero, and nothing is brought forward.
                        summary_log.Count += Qty;
                        summary_log.Count = summary_log.Count > 0 ? summary_log.Count : 0;

                        summary_log.BFCount = 0;
                    }

                    entity.a_item_master_summary_log.Add(summary_log);
                    entity.SaveChanges();
                }
                #endregion
            }
            catch (Exception ex)
            { }
        }
        #endregion

        #region Warehouse Summary
        /// <summary>
        /// Warehouse-level counterpart of the item summary: a running quantity per warehouse, item
        /// and unit, with a stock-level percentage against the item's minimum and a daily log. No
        /// alerts are sent here.
        /// </summary>
        public static void UpdateWarehouseSummary(int WarehouseId, int ItemMasterId, int ItemUomId, decimal Qty)
        {
            CyrivelDataEntities entity = new CyrivelDataEntities();

            try
            {
                // As with the company summary, an active base unit replaces the caller's unit id,
                // and Qty is not converted.
                var baseItemUom = entity.a_item_uom.FirstOrDefault(s => s.ItemMasterId == ItemMasterId && s.IsBase && s.IsActive);

                if (baseItemUom != null)
                {
                    ItemUomId = baseItemUom.ItemUomId;
                }

                var exist = entity.a_warehouse_summary.FirstOrDefault(s => s.WarehouseId == WarehouseId && s.ItemMasterId == ItemMasterId && s.ItemUomId == ItemUomId && s.IsActive);

                if (exist != null)
                {
                    exist.Count = exist.Count + Qty;
                    // Counts are floored at zero, so removing more than is held leaves 0.
                    exist.Count = exist.Count > 0 ? exist.Count : 0;
                    exist.UpdatedDate = DateTime.Now;

                    // A null MinStockLevel is read as 0, which turns off the percentage
                    // calculation below.
                    decimal minLevels = entity.a_item_master.Find(exist.ItemMasterId).MinStockLevel.GetValueOrDefault();

                    if (minLevels > 0)
                    {
                        // The percentage is the count relative to the minimum, so 30 units against
                        // a minimum of 20 gives 150, and 10 units gives 50. When the minimum is 0
                        // the previous percentage is left unchanged.
                        exist.StockLevelPercentage = (exist.Count / minLevels) * 100;
                    }

                    entity.Entry(exist).State = System.Data.Entity.EntityState.Modified;
                    entity.SaveChanges();
                }
                else
                {
                    exist = new a_warehouse_summary
                    {
                        WarehouseId = WarehouseId,
                        ItemMasterId = ItemMasterId,
                        ItemUomId = ItemUomId,
                        Count = Qty > 0 ? Qty : 0,
                        IsActive = true,
                        CreatedDate = DateTime.Now,
                    };

                    // The new row gets the same percentage calculation, based on the clamped
                    // opening count. With no positive minimum, StockLevelPercentage is left unset.
                    decimal minLevels = entity.a_item_master.Find(exist.ItemMasterId).MinStockLevel.GetValueOrDefault();

                    if (minLevels > 0)
                    {
                        exist.StockLevelPercentage = (exist.Count / minLevels) * 100;
                    }

                    // Saving assigns WarehouseSummaryId before the log lookup below uses it.
                    entity.a_warehouse_summary.Add(exist);
                    entity.SaveChanges();
                }

                #region Warehouse Summary Log

                var current_date = DateTime.Today;

                // Today's log row is found by summary id and today's date.
                var summary_log = entity.a_warehouse_summary_log.FirstOrDefault(s => s.WarehouseSummaryId == exist.WarehouseSummaryId && s.Date == current_date && s.IsActive);

                if (summary_log != null)
                {
                    summary_log.Count = summary_log.Count + Qty;
                    summary_log.Count = summary_log.Count > 0 ? summary_log.Count : 0;
                    summary_log.UpdatedDate = DateTime.Now;
                    entity.Entry(summary_log).State = System.Data.Entity.EntityState.Modified;
                    entity.SaveChanges();
                }
                else
                {
                    // The latest active log row for this summary, by log id, supplies the balance
                    // carried into a new row.
                    var prev_summary_log = entity.a_warehouse_summary_log.Any(s => s.WarehouseSummaryId == exist.WarehouseSummaryId && s.IsActive) ?
                        entity.a_warehouse_summary_log.Where(s => s.WarehouseSummaryId == exist.WarehouseSummaryId && s.IsActive).OrderByDescending(s => s.WarehouseSummaryLogId).First() : null;

                    summary_log = new a_warehouse_summary_log
                    {
                        WarehouseSummaryId = exist.WarehouseSummaryId,
                        Date = DateTime.Now,

                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };

                    if (prev_summary_log != null)
                    {
                        // For example, a previous count of 100 and Qty 20 gives 120, with BFCount
                        // 100.
                        summary_log.Count = prev_summary_log.Count + Qty;
                        summary_log.Count = summary_log.Count > 0 ? summary_log.Count : 0;

                        summary_log.BFFromDate = prev_summary_log.CreatedDate;
                        summary_log.BFCount = prev_summary_log.Count;
                    }
                    else
                    {
                        // With no earlier log, the new row's count is its initial Count plus Qty,
                        // floored at zero, and BFCount is 0.
                        summary_log.Count += Qty;
                        summary_log.Count = summary_log.Count > 0 ? summary_log.Count : 0;

                        summary_log.BFCount = 0;
                    }

                    entity.a_warehouse_summary_log.Add(summary_log);
                    entity.SaveChanges();
                }
                #endregion
            }
            catch (Exception ex)
            { }
        }
        #endregion

        #region Zone Summary
        /// <summary>
        /// Zone-level running quantity per zone, item and unit, with its daily log. It follows the
        /// warehouse pattern but has no stock-level percentage.
        /// </summary>
        public static void UpdateZoneSummary(int ZoneId, int ItemMasterId, int ItemUomId, decimal Qty)
        {
            CyrivelDataEntities entity = new CyrivelDataEntities();

            try
            {
                // An active base unit replaces the caller's unit id; Qty is added unconverted.
                var baseItemUom = entity.a_item_uom.FirstOrDefault(s => s.ItemMasterId == ItemMasterId && s.IsBase && s.IsActive);

                if (baseItemUom != null)
                {
                    ItemUomId = baseItemUom.ItemUomId;
                }

                var exist = entity.a_zone_summary.FirstOrDefault(s => s.ZoneId == ZoneId && s.ItemMasterId == ItemMasterId && s.ItemUomId == ItemUomId && s.IsActive);

                if (exist != null)
                {
                    exist.Count = exist.Count + Qty;
                    // The count is clamped at zero.
                    exist.Count = exist.Count > 0 ? exist.Count : 0;
                    exist.UpdatedDate = DateTime.Now;
                    entity.Entry(exist).State = System.Data.Entity.EntityState.Modified;
                    entity.SaveChanges();
                }
                else
                {
                    exist = new a_zone_summary
                    {
                        ZoneId = ZoneId,
                        ItemMasterId = ItemMasterId,
                        ItemUomId = ItemUomId,
                        Count = Qty > 0 ? Qty : 0,
                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };

                    // Saving assigns ZoneSummaryId for the log lookup that follows.
                    entity.a_zone_summary.Add(exist);
                    entity.SaveChanges();
                }

                #region Zone Summary Log

                var current_date = DateTime.Today;

                // Today's log row is found by summary id and today's date.
                var summary_log = entity.a_zone_summary_log.FirstOrDefault(s => s.ZoneSummaryId == exist.ZoneSummaryId && s.Date == current_date && s.IsActive);

                if (summary_log != null)
                {
                    summary_log.Count = summary_log.Count + Qty;
                    summary_log.Count = summary_log.Count > 0 ? summary_log.Count : 0;
                    summary_log.UpdatedDate = DateTime.Now;
                    entity.Entry(summary_log).State = System.Data.Entity.EntityState.Modified;
                    entity.SaveChanges();
                }
                else
                {
                    // The most recent active log row supplies the balance brought forward.
                    var prev_summary_log = entity.a_zone_summary_log.Any(s => s.ZoneSummaryId == exist.ZoneSummaryId && s.IsActive) ?
                        entity.a_zone_summary_log.Where(s => s.ZoneSummaryId == exist.ZoneSummaryId && s.IsActive).OrderByDescending(s => s.ZoneSummaryLogId).First() : null;

                    summary_log = new a_zone_summary_log
                    {
                        ZoneSummaryId = exist.ZoneSummaryId,
                        Date = DateTime.Now,

                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };

                    if (prev_summary_log != null)
                    {
                        // The new log row continues from the previous count plus Qty, floored at
                        // zero. BFCount holds the previous count.
                        summary_log.Count = prev_summary_log.Count + Qty;
                        summary_log.Count = summary_log.Count > 0 ? summary_log.Count : 0;

                        summary_log.BFFromDate = prev_summary_log.CreatedDate;
                        summary_log.BFCount = prev_summary_log.Count;
                    }
                    else
                    {
                        summary_log.Count += Qty;
                        summary_log.Count = summary_log.Count > 0 ? summary_log.Count : 0;
                        
                        summary_log.BFCount = 0;
                    }

                    entity.a_zone_summary_log.Add(summary_log);
                    entity.SaveChanges();
                }
                #endregion
            }
            catch (Exception ex)
            { }
        }
        #endregion

        #region Bin Summary
        /// <summary>
        /// Returns how full a location is as a percentage of maxQty. For example, 50 of 200 gives
        /// 25, anything at or above 200 gives 100, and a maxQty of 0 or less gives 0. A negative
        /// qty with positive capacity gives a negative result, which callers may clamp.
        /// </summary>
        public static decimal CalculateStorageUsagePercentage(decimal maxQty, decimal qty)
        {
            // Check if maxQty is less than or equal to zero
            if (maxQty <= 0)
            {
                // If maxQty is zero or negative, there's no capacity, so return 0%
                return 0;
            }

            // If the quantity is greater than or equal to the maximum capacity, return 100%
            if (qty >= maxQty)
            {
                // Capping at 100 keeps overfilled locations from reporting more than full.
                return 100;
            }
            else
            {
                // Otherwise, calculate the percentage of capacity used
                return qty / maxQty * 100;
            }
        }

        /// <summary>
        /// Creates or updates the link between an item and a bin. It sets the active flag and keeps
        /// the deactivation stamps in step with it: cleared on activation, set on deactivation.
        /// </summary>
        public static void UpdateItemMasterBin(int itemMasterId, int binId, bool IsActive, int UserId = 0)
        {
            CyrivelDataEntities entity = new CyrivelDataEntities();

            try
            {
                // With no user id passed, the first user row returned by the table is recorded as
                // the actor. If the user table is empty this throws, and the catch below ends the
                // method.
                UserId = UserId > 0 ? UserId : entity.a_user.FirstOrDefault().UserId;

                // At most one link per item and bin is looked up, whether it is active or not, so
                // deactivated links are reused rather than duplicated.
                var check = entity.a_item_master_bin.FirstOrDefault(x => x.ItemMasterId == itemMasterId && x.BinId == binId);

                // Check if SKU ID is new
                if (check == null)
                {
                    // If new create a record
                    var itemMasterBin = new a_item_master_bin()
                    {
                        ItemMasterId = itemMasterId,
                        BinId = binId,
                        IsActive = IsActive,
                        CreatedDate = DateTime.Now,
                        CreatedBy = UserId
                    };

                    // A new link records only creation details; deactivation fields stay empty
                    // even when IsActive is false.
                    entity.a_item_master_bin.Add(itemMasterBin);
                    entity.SaveChanges();
                }
                else
                {
                    // Updates always set UpdatedDate and UpdatedBy, even if the active flag does
                    // not change.
                    check.IsActive = IsActive;
                    check.UpdatedDate = DateTime.Now;
                    check.UpdatedBy = UserId;

                    // Check if is Active is < False > and perform a deactivate action
                    if (IsActive)
                    {
                        // Reactivating clears any earlier deactivation stamp.
                        check.DeactivatedBy = null;
                        check.DeactivatedDate = null;
                    }
                    else
                    {
                        // Deactivating stamps the current time and user. Repeating the call
                        // refreshes the stamp.
                        check.DeactivatedDate = DateTime.Now;
                        check.DeactivatedBy = UserId;
                    }

                    entity.Entry(check).State = System.Data.Entity.EntityState.Modified;
                    entity.SaveChanges();
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Adjusts a rack's current quantity, capacity and occupancy after a movement in one of its
        /// bins. It does nothing when rackId does not name a rack bin or when capacity tracking is
        /// off for the rack.
        /// </summary>
        public static void UpdateBinRackStats(a_bin currentBin, int rackId, decimal Qty)
        {
            CyrivelDataEntities entity = new CyrivelDataEntities();

            try
            {
                // Racks live in the same a_bin table and are told apart by IsRack.
                var rack = entity.a_bin.FirstOrDefault(x => x.BinId == rackId && x.IsRack == true);

                // Check if rack Exist
                if (rack == null)
                {   // If no stop
                    return;
                }

                // If yes, check if capcity feature is activated
                if (rack.CapacityActivated)
                {
                    // The quantity and capacity change is applied only when the moved-in bin has
                    // an active item link; otherwise only the occupancy is recalculated.
                    var itemMasterBin = currentBin.a_item_master_bin.FirstOrDefault(x => x.IsActive);

                    if (itemMasterBin != null)
                    {
                        // The rack's current quantity takes the signed Qty and is floored at zero.
                        rack.CurrentQty = rack.CurrentQty + Qty;
                        rack.CurrentQty = rack.CurrentQty > 0 ? rack.CurrentQty : 0;

                        // Capacity grows by the linked item's pallet capacity, cartons per pallet
                        // times quantity per carton, for example 10 × 24 = 240.
                        rack.MaxQty = rack.MaxQty + (itemMasterBin.a_item_master.CtnPerPallet * itemMasterBin.a_item_master.QtyPerCtn);
                    }

                    // A null MaxQty counts as 0, which makes the occupancy 0.
                    rack.OccupiedPercentage = CalculateStorageUsagePercentage(rack.MaxQty.GetValueOrDefault(), rack.CurrentQty);

                    entity.Entry(rack).State = System.Data.Entity.EntityState.Modified;
                    entity.SaveChanges();
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Rebuilds a rack's totals from scratch by zeroing them and then summing the current and
        /// maximum quantities of every active bin in the rack that has an active item link.
        /// </summary>
        public static void UpdateAllBinRackStats(int rackId)
        {
            CyrivelDataEntities entity = new CyrivelDataEntities();

            try
            {
                var rack = entity.a_bin.FirstOrDefault(x => x.BinId == rackId && x.IsRack == true);

                // Check if rack Exist
                if (rack == null)
                {   // If no stop
                    return;
                }

                // If yes, check if capcity feature is activated
                if (rack.CapacityActivated)
                {
                    // Quantities and occupancy are reset before summing, so the result depends
                    // only on the bins read below.
                    rack.CurrentQty = 0;
                    rack.OccupiedPercentage = 0;
                    rack.MaxQty = 0;

                    // Save
                    entity.Entry(rack).State = System.Data.Entity.EntityState.Modified;
                    // The reset is saved on its own, so a failure during the loop leaves the rack
                    // stored at zero.
                    entity.SaveChanges();

                    // Loop every BIN inside rack to compute 
                    var allBinsInARack = entity.a_bin.Where(x => x.IsActive && x.RackId == rackId).ToList();

                    // Inactive bins are skipped by the query, and bins with no active item link
                    // are skipped in the loop.
                    foreach (var bin in allBinsInARack)
                    {
                        var itemMasterBin = bin.a_item_master_bin.FirstOrDefault(x => x.IsActive == true);

                        if (itemMasterBin != null)
                        {
                            // Bin quantities are summed into the rack; the running total is
                            // floored at zero.
                            rack.CurrentQty = rack.CurrentQty + bin.CurrentQty;
                            rack.CurrentQty = rack.CurrentQty > 0 ? rack.CurrentQty : 0;

                            // Bin capacities are summed the same way. Because these are nullable,
                            // a bin with no MaxQty turns the rack total to null, which the
                            // occupancy step then reads as 0.
                            rack.MaxQty = rack.MaxQty + bin.MaxQty;
                        }
                    }

                    // For example, bins holding 60 and 90 with capacities 240 and 240 give 150 of
                    // 480, or 31.25 percent.
                    rack.OccupiedPercentage = CalculateStorageUsagePercentage(rack.MaxQty.GetValueOrDefault(), rack.CurrentQty);

                    // Save
                    entity.Entry(rack).State = System.Data.Entity.EntityState.Modified;
                    entity.SaveChanges();
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Applies a signed quantity change to a bin's summary for one item. It then runs the
        /// dependent steps in order: the item-to-bin link follows whether stock remains, the bin's
        /// fill figures are refreshed, the parent rack is adjusted, and the day's log is written.
        /// </summary>
        public static void UpdateBinSummary(int BinId, int ItemMasterId, int ItemUomId, decimal Qty)
        {
            CyrivelDataEntities entity = new CyrivelDataEntities();

            try
            {
                // An active base unit replaces the caller's unit id; Qty is added unconverted.
                var baseItemUom = entity.a_item_uom.FirstOrDefault(s => s.ItemMasterId == ItemMasterId && s.IsBase && s.IsActive);

                if (baseItemUom != null)
                {
                    ItemUomId = baseItemUom.ItemUomId;
                }

                // One active summary per bin, item and unit is expected.
                var exist = entity.a_bin_summary.FirstOrDefault(s => s.BinId == BinId && s.ItemMasterId == ItemMasterId && s.ItemUomId == ItemUomId && s.IsActive);

                if (exist != null)
                {
                    exist.Count = exist.Count + Qty;
                    // The count is clamped at zero.
                    exist.Count = exist.Count > 0 ? exist.Count : 0;
                    exist.UpdatedDate = DateTime.Now;
                    entity.Entry(exist).State = System.Data.Entity.EntityState.Modified;
                    entity.SaveChanges();
                }
                else
                {
                    exist = new a_bin_summary
                    {
                        BinId = BinId,
                        ItemMasterId = ItemMasterId,
                        ItemUomId = ItemUomId,
                        Count = Qty > 0 ? Qty : 0,
                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };

                    // Saving assigns BinSummaryId before the log lookup below uses it.
                    entity.a_bin_summary.Add(exist);
                    entity.SaveChanges();
                }

                // Update SKU location if no item available inside
                if (exist.Count > 0)
                {
                    // Update
                    UpdateItemMasterBin(ItemMasterId, BinId, true, 0);
                }
                else
                {
                    // Disable
                    UpdateItemMasterBin(ItemMasterId, BinId, false, 0);
                }


                // The bin is reloaded through this context, so its summaries, including the one
                // saved above, can be read for the fill calculation.
                var currentBin = entity.a_bin.Find(BinId);

                if (currentBin != null)
                {
                    // Fill figures are maintained only for bins with capacity tracking turned on.
                    if (currentBin.CapacityActivated)
                    {
                        // The link for this item is taken whether or not it is active. The item's
                        // pallet capacity is read through it.
                        var itemMasterBin = currentBin.a_item_master_bin.FirstOrDefault(x => x.ItemMasterId == ItemMasterId);

                        if (itemMasterBin != null)
                        {
                            // The bin's current quantity is the sum of all its active summaries,
                            // across every item held, not just the one that moved.
                            currentBin.CurrentQty = currentBin.a_bin_summary != null ? currentBin.a_bin_summary.Where(x => x.IsActive).Sum(x => x.Count) : Qty;
                            currentBin.CurrentQty = currentBin.CurrentQty > 0 ? currentBin.CurrentQty : 0;
                            // Occupancy is measured against the item's pallet capacity, cartons
                            // per pallet times quantity per carton. For example, 60 units against
                            // 10 × 24 = 240 gives 25, and a negative result is floored at 0.
                            currentBin.OccupiedPercentage = CalculateStorageUsagePercentage((itemMasterBin.a_item_master.CtnPerPallet * itemMasterBin.a_item_master.QtyPerCtn).GetValueOrDefault(), currentBin.CurrentQty);
                            currentBin.OccupiedPercentage = currentBin.OccupiedPercentage > 0 ? currentBin.OccupiedPercentage : 0;

                            // The bin's MaxQty is overwritten with that same pallet capacity on
                            // each update.
                            currentBin.MaxQty = (itemMasterBin.a_item_master.CtnPerPallet * itemMasterBin.a_item_master.QtyPerCtn);
                            currentBin.MaxQty = currentBin.MaxQty > 0 ? currentBin.MaxQty : 0;

                            entity.Entry(currentBin).State = System.Data.Entity.EntityState.Modified;
                            entity.SaveChanges();
                        }
                    }

                    // Update Rack if isBin=True
                    if (currentBin.IsRack == false)
                    {
                        if (currentBin.RackId.HasValue)
                        {
                            // Only ordinary bins, not racks, that belong to a rack pass the signed
                            // Qty on to the rack, which uses its own context.
                            UpdateBinRackStats(currentBin, currentBin.RackId.Value, Qty);
                        }
                    }
                }

                #region Bin Summary Log

                var current_date = DateTime.Today;

                // Today's log row is found by summary id and today's date.
                var summary_log = entity.a_bin_summary_log.FirstOrDefault(s => s.BinSummaryId == exist.BinSummaryId && s.Date == current_date && s.IsActive);

                if (summary_log != null)
                {
                    summary_log.Count = summary_log.Count + Qty;
                    summary_log.Count = summary_log.Count > 0 ? summary_log.Count : 0;
                    summary_log.UpdatedDate = DateTime.Now;
                    entity.Entry(summary_log).State = System.Data.Entity.EntityState.Modified;
                    entity.SaveChanges();
                }
                else
                {
                    // The most recent active log row for this bin summary supplies the balance
                    // brought forward into a new day.
                    var prev_summary_log = entity.a_bin_summary_log.Any(s => s.BinSummaryId == exist.BinSummaryId && s.IsActive) ?
                        entity.a_bin_summary_log.Where(s => s.BinSummaryId == exist.BinSummaryId && s.IsActive).OrderByDescending(s => s.BinSummaryLogId).First() : null;

                    summary_log = new a_bin_summary_log
                    {
                        BinSummaryId = exist.BinSummaryId,
                        Date = DateTime.Now,

                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };

                    if (prev_summary_log != null)
                    {
                        // For example, a previous count of 12 and Qty 8 gives 20, with BFCount 12
                        // and BFFromDate set to the previous row's creation time.
                        summary_log.Count = prev_summary_log.Count + Qty;
                        summary_log.Count = summary_log.Count > 0 ? summary_log.Count : 0;

                        summary_log.BFFromDate = prev_summary_log.CreatedDate;
                        summary_log.BFCount = prev_summary_log.Count;
                    }
                    else
                    {
                        // With no earlier log the count is just Qty, floored at zero, and BFCount
                        // is 0.
                        summary_log.Count += Qty;
                        summary_log.Count = summary_log.Count > 0 ? summary_log.Count : 0;

                        summary_log.BFCount = 0;
                    }

                    entity.a_bin_summary_log.Add(summary_log);
                    entity.SaveChanges();
                }

                #endregion
            }
            catch (Exception ex)
            { }
        }
        #endregion

        #region Item Master Transaction
        /// <summary>
        /// Appends one history row for an item for each call; nothing is merged or updated.
        /// </summary>
        public static void UpdateItemMasterTransaction(int ItemMasterId, string TranType, string Descrption, string Remark, int UserId)
        {
            CyrivelDataEntities entity = new CyrivelDataEntities();

            try
            {
                // The description passed in is stored in Description, and the creation time is the
                // time of the call.
                var itemMasterHistory = new a_item_master_history
                {
                    ItemMasterId = ItemMasterId,
                    TranType = TranType,
                    Description = Descrption,
                    Remark = Remark,
                    CreatedBy = UserId,
                    CreatedDate = DateTime.Now
                };

                entity.a_item_master_history.Add(itemMasterHistory);
                entity.SaveChanges();
            }
            catch (Exception ex)
            { }
        }
        #endregion

        #region Serial Transaction
        /// <summary>
        /// Records a serial's part in a transaction as a header and detail pair. Calls that share
        /// the transaction id, type, item, warehouse and user are grouped under one header whose
        /// package and quantity totals accumulate. Each call adds one detail row. The id argument
        /// is stored in exactly one reference column, chosen by transactType.
        /// </summary>
        public static void UpdateSerialTransaction(string TransactionId, string TranType,
            long SerialId, int PackageQty, decimal Qty, int TransactionWarehouseId, int UserId, string Remark,
            TransactionType transactType, long? id, long? OriginSerialId = null, long? ParentSerialId = null, DateTime? TransactionDate = null)
        {
            CyrivelDataEntities entity = new CyrivelDataEntities();

            try
            {
                // An unknown SerialId makes the method return without writing anything.
                var serial = entity.a_item_serial.Find(SerialId);

                if (serial != null)
                {
                    // The grouping key includes the user, so two users working on the same
                    // transaction id get separate headers.
                    var exist_tran = entity.a_item_tran.FirstOrDefault(s => s.TransactionId == TransactionId && s.TranType == TranType && s.ItemMasterId == serial.ItemMasterId &&
                        s.TransactionWarehouseId == TransactionWarehouseId && s.TransactionBy == UserId);

                    if (exist_tran != null)
                    {
                        // The package total grows by PackageQty on every call.
                        exist_tran.TotalPackages = exist_tran.TotalPackages + PackageQty;
                        // An existing header adds the Qty argument to its total, as do a new
                        // header and the detail line.
                        exist_tran.TotalQty = exist_tran.TotalQty + (Qty);
                        // The header change is not saved here. The SaveChanges after the detail is
                        // added commits both in one call.
                        entity.Entry(exist_tran).State = System.Data.Entity.EntityState.Modified;

                        // Each detail line links to the header and the serial. The type mapping
                        // sends id to the receiving, picking, packing, delivery order, stock
                        // count, disposal, write-off, adjustment, discrepancy or QC column. Every
                        // other reference column is left null.
                        var itemTranDetail = new a_item_tran_detail
                        {
                            ItemTranId = exist_tran.ItemTranId,
                            ItemSerialId = serial.ItemSerialId,
                            Package = PackageQty,
                            Qty = Qty,
                            ReceivingSerialId = (transactType == TransactionType.RV || transactType == TransactionType.TVR) ? id : null,
                            PickingSerialId = (transactType == TransactionType.GDV) ? id : null,
                            PackingSerialId = (transactType == TransactionType.PV) ? id : null,
                            DeliveryOrderSerialId = (transactType == TransactionType.TVD || transactType == TransactionType.GDN) ? id : null,
                            StockCountEntryId = (transactType == TransactionType.SC) ? id : null,
                            DisposalSerialId = (transactType == TransactionType.DV || transactType == TransactionType.TVDV) ? ((int)id) : null,
                            WriteOffSerialId = (transactType == TransactionType.WV || transactType == TransactionType.TVWV) ? ((int)id) : null,
                            AdjustmentSerialId = (transactType == TransactionType.AV || transactType == TransactionType.WRNV) ? id : null,
                            DiscrepancySerialId = (transactType == TransactionType.DRV) ? ((int)id) : null,
                            QcOrderSerialId = (transactType == TransactionType.QV) ? ((int)id) : null,
                            OriginSerialId = OriginSerialId,
                            ParentSerialId = ParentSerialId,
                        };

                        entity.a_item_tran_detail.Add(itemTranDetail);
                        entity.SaveChanges();
                    }
                    else
                    {
                        // The first call for a key creates the header, with totals taken from this
                        // call alone. TransactionDate defaults to the current time when none is
                        // given.
                        var itemTran = new a_item_tran
                        {
                            TransactionId = TransactionId,
                            TranType = TranType,
                            ItemMasterId = serial.ItemMasterId.Value,
                            TotalPackages = PackageQty,
                            TotalQty = Qty,
                            TransactionWarehouseId = TransactionWarehouseId,
                            TransactionBy = UserId,
                            TransactionDate = !TransactionDate.HasValue ? DateTime.Now : TransactionDate.Value,
                            Remark = Remark
                        };

                        // The header is saved before the detail so that its generated ItemTranId
                        // can be set on the detail row.
                        entity.a_item_tran.Add(itemTran);
                        entity.SaveChanges();

                        // The detail uses the same type-to-column mapping as for an existing
                        // header.
                        var itemTranDetail = new a_item_tran_detail
                        {
                            ItemTranId = itemTran.ItemTranId,
                            ItemSerialId = serial.ItemSerialId,
                            Package = PackageQty,
                            Qty = Qty,
                            ReceivingSerialId = (transactType == TransactionType.RV || transactType == TransactionType.TVR) ? id : null,
                            PickingSerialId = (transactType == TransactionType.GDV) ? id : null,
                            PackingSerialId = (transactType == TransactionType.PV) ? id : null,
                            DeliveryOrderSerialId = (transactType == TransactionType.TVD || transactType == TransactionType.GDN) ? id : null,
                            StockCountEntryId = (transactType == TransactionType.SC) ? id : null,
                            DisposalSerialId = (transactType == TransactionType.DV || transactType == TransactionType.TVDV) ? ((int)id) : null,
                            WriteOffSerialId = (transactType == TransactionType.WV || transactType == TransactionType.TVWV) ? ((int)id) : null,
                            AdjustmentSerialId = (transactType == TransactionType.AV || transactType == TransactionType.WRNV) ? id : null,
                            DiscrepancySerialId = (transactType == TransactionType.DRV) ? ((int)id) : null,
                            QcOrderSerialId = (transactType == TransactionType.QV) ? ((int)id) : null,
                            OriginSerialId = OriginSerialId,
                            ParentSerialId = ParentSerialId,
                        };

                        entity.a_item_tran_detail.Add(itemTranDetail);
                        entity.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            { }
        }

        public static void UpdateSerialWarehouseTransaction(string TransactionId, string TranType,
            long SerialId, int PackageQty, int? OriginWarehouseId, int DestinationWarehouseId, decimal Qty, int TransactionWarehouseId, int UserId, string Remark)
        {
            CyrivelDataEntities entity = new CyrivelDataEntities();

            try
            {
                entity.a_item_serial.Find(SerialId);
            }
            catch (Exception ex)
            { }
        }

        public static void UpdateSerialZoneTransaction(string TransactionId, string TranType,
            long SerialId, int PackageQty, int? OriginZoneId, int DestinationZoneId, decimal Qty, int TransactionWarehouseId, int UserId, string Remark)
        {
            CyrivelDataEntities entity = new CyrivelDataEntities();

            try
            {
                entity.a_item_serial.Find(SerialId);
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// Bin-to-bin variant of the serial transaction recording. The header key also includes the
        /// origin and destination bins, so each bin pair within a transaction gets its own header.
        /// TransactionDate is always the time of the first call.
        /// </summary>
        public static void UpdateSerialBinTransaction(string TransactionId, string TranType,
            long SerialId, int PackageQty, int? OriginBinId, int? DestinationBinId, decimal Qty, int TransactionWarehouseId, int UserId, string Remark,
            TransactionType transactType, long? id, long? OriginSerialId = null, long? ParentSerialId = null)
        {
            CyrivelDataEntities entity = new CyrivelDataEntities();

            try
            {
                var serial = entity.a_item_serial.Find(SerialId);

                if (serial != null)
                {
                    // The bin ids are nullable and take part in the match, so a null origin or
                    // destination only matches headers with the same null.
                    var exist_tran = entity.a_item_tran.FirstOrDefault(s => s.TransactionId == TransactionId && s.TranType == TranType && s.ItemMasterId == serial.ItemMasterId &&
                    s.OriginBinId == OriginBinId && s.DestinationBinId == DestinationBinId &&
                        s.TransactionWarehouseId == TransactionWarehouseId && s.TransactionBy == UserId);

                    if (exist_tran != null)
                    {
                        exist_tran.TotalPackages = exist_tran.TotalPackages + PackageQty;
                        exist_tran.TotalQty = exist_tran.TotalQty + Qty;
                        entity.Entry(exist_tran).State = System.Data.Entity.EntityState.Modified;
                        // Here the updated header totals are saved on their own before the detail
                        // row is added and saved.
                        entity.SaveChanges();

                        // This mapping differs from the one in UpdateSerialTransaction: TA, not
                        // TVR, goes to the receiving column; only TVD goes to delivery orders;
                        // only DV and WV go to disposal and write-off; and no adjustment column is
                        // set.
                        var itemTranDetail = new a_item_tran_detail
                        {
                            ItemTranId = exist_tran.ItemTranId,
                            ItemSerialId = serial.ItemSerialId,
                            Package = PackageQty,
                            Qty = Qty,
                            ReceivingSerialId = (transactType == TransactionType.RV || transactType == TransactionType.TA) ? id : null,
                            PickingSerialId = (transactType == TransactionType.GDV) ? id : null,
                            PackingSerialId = (transactType == TransactionType.PV) ? id : null,
                            DeliveryOrderSerialId = (transactType == TransactionType.TVD) ? id : null,
                            StockCountEntryId = (transactType == TransactionType.SC) ? id : null,
                            DisposalSerialId = (transactType == TransactionType.DV) ? ((int)id) : null,
                            WriteOffSerialId = (transactType == TransactionType.WV) ? ((int)id) : null,
                            DiscrepancySerialId = (transactType == TransactionType.DRV) ? ((int)id) : null,
                            QcOrderSerialId = (transactType == TransactionType.QV) ? ((int)id) : null,
                            OriginSerialId = OriginSerialId,
                            ParentSerialId = ParentSerialId,
                        };

                        entity.a_item_tran_detail.Add(itemTranDetail);
                        entity.SaveChanges();
                    }
                    else
                    {
                        // The new header stores the origin and destination bins that make up part
                        // of its grouping key.
                        var itemTran = new a_item_tran
                        {
                            TransactionId = TransactionId,
                            TranType = TranType,
                            ItemMasterId = serial.ItemMasterId.Value,
                            OriginBinId = OriginBinId,
                            DestinationBinId = DestinationBinId,
                            TotalPackages = PackageQty,
                            TotalQty = Qty,
                            TransactionWarehouseId = TransactionWarehouseId,
                            TransactionBy = UserId,
                            TransactionDate = DateTime.Now,
                            Remark = Remark
                        };

                        // The header is saved first so that the detail can carry the generated
                        // ItemTranId.
                        entity.a_item_tran.Add(itemTran);
                        entity.SaveChanges();

                        var itemTranDetail = new a_item_tran_detail
                        {
                            ItemTranId = itemTran.ItemTranId,
                            ItemSerialId = serial.ItemSerialId,
                            Package = PackageQty,
                            Qty = Qty,
                            ReceivingSerialId = (transactType == TransactionType.RV || transactType == TransactionType.TA) ? id : null,
                            PickingSerialId = (transactType == TransactionType.GDV) ? id : null,
                            PackingSerialId = (transactType == TransactionType.PV) ? id : null,
                            DeliveryOrderSerialId = (transactType == TransactionType.TVD) ? id : null,
                            StockCountEntryId = (transactType == TransactionType.SC) ? id : null,
                            DisposalSerialId = (transactType == TransactionType.DV) ? ((int)id) : null,
                            WriteOffSerialId = (transactType == TransactionType.WV) ? ((int)id) : null,
                            DiscrepancySerialId = (transactType == TransactionType.DRV) ? ((int)id) : null,
                            QcOrderSerialId = (transactType == TransactionType.QV) ? ((int)id) : null,
                            OriginSerialId = OriginSerialId,
                            ParentSerialId = ParentSerialId,
                        };

                        entity.a_item_tran_detail.Add(itemTranDetail);
                        entity.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            { }
        }
        #endregion

        #region General Helper
        /// <summary>
        /// Maps a fill percentage to a named color in steps. Each threshold is a strict
        /// greater-than, so exactly 95 gives Red and 95.01 gives FireBrick. Values of 0 or below
        /// give White.
        /// </summary>
        public static string DefineSpaceColor(decimal percentage)
        {
            var result = "Maroon";

            // The thresholds are tested from highest to lowest, so the first match decides. For
            // example, 72 skips the checks above 70 and lands on Orange, and 50 falls through to
            // PaleGreen.
            if (percentage > 95)
            {
                result = "FireBrick";
            }
            else if (percentage > 90)
            {
                result = "Red";
            }
            else if (percentage > 85)
            {
                result = "IndianRed";
            }
            else if (percentage > 80)
            {
                result = "OrangeRed";
            }
            else if (percentage > 75)
            {
                result = "Tomato";
            }
            else if (percentage > 70)
            {
                result = "Orange";
            }
            else if (percentage > 65)
            {
                result = "Yellow";
            }
            else if (percentage > 60)
            {
                result = "YellowGreen";
            }
            else if (percentage > 50)
            {
                result = "SpringGreen";
            }
            else if (percentage > 40)
            {
                result = "PaleGreen";
            }
            else if (percentage > 30)
            {
                result = "DodgerBlue";
            }
            else if (percentage > 20)
            {
                result = "DeepSkyBlue";
            }
            else if (percentage > 10)
            {
                result = "LightSkyBlue";
            }
            else if (percentage > 0)
            {
                result = "AliceBlue";
            }
            else
            {
                // Zero, negative and empty locations all show as White.
                result = "White";
            }

            return result;
        }

        /// <summary>
        /// Returns the receiving or delivery reference number linked to a transaction header, or an
        /// empty string when none of its details carry either link. Unlike the update methods, this
        /// one has no try block, so errors reach the caller.
        /// </summary>
        public static string GetTransactionReference(long ItemTranId)
        {
            CyrivelDataEntities entity = new CyrivelDataEntities();
            string result = "";

            // Only the first detail that has a receiving or delivery order serial is used; other
            // details of the same header are ignored.
            var itemTran = entity.a_item_tran_detail.FirstOrDefault(s => s.ItemTranId == ItemTranId && (s.ReceivingSerialId.HasValue || s.DeliveryOrderSerialId.HasValue));

            if (itemTran != null)
            {
                // When a detail has both links, the receiving reference wins.
                if (itemTran.ReceivingSerialId.HasValue)
                {
                    // The reference is reached by walking from the receiving serial through its
                    // receiving detail to the receiving header.
                    result += itemTran.a_receiving_serial.a_receiving_detail.a_receiving.ReceivingRefNo;
                }
                else if (itemTran.DeliveryOrderSerialId.HasValue)
                {
                    // The delivery reference is reached the same way, through the delivery order
                    // detail to the delivery order header.
                    result += itemTran.a_delivery_order_serial.a_delivery_order_detail.a_delivery_order.DeliveryRefNo;
                }
            }

            return result;
        }
        #endregion
    }
}
