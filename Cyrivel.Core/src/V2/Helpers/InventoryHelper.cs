/*
 * Keeps per-company daily transaction counters and running item stock totals in the database. The
 * four stat methods share one upsert on a_stat: look up today's row for the company, transaction
 * type and scope (company-wide, warehouse, zone or bin), then add Count to it or insert it.
 * UpdateItemMasterSummary adds a quantity to the item's running summary row, sends a throttled
 * replenishment email when stock is at or below the item's minimum level, and then mirrors the
 * change into a per-day log that carries the previous figure forward. Each method opens its own
 * data context, saves immediately and swallows any exception, so callers never learn whether the
 * write happened.
 */
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;
using ModelEmailTask = Cyrivel.Core.Helpers.ModelEmailTask;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Adds Count to today's company-wide counter for TranType. Count may be negative and the
        /// total is not clamped, so a counter can go below zero.
        /// </summary>
        public static void UpdateStat(int CompanyId, string TranType, int Count)
        {
            CyrivelDataEntities DB = new CyrivelDataEntities();
            // Any exception, including a failed query or save, ends up in the empty catch, so the
            // counter may silently stay unchanged.
            try
            {
                // DateTime.Today has no time part, so every call on the same calendar day resolves
                // to the same row through its Date column.
                var current_date = DateTime.Today;
                // Requiring WarehouseId, ZoneId and BinId to be null keeps the company-wide total
                // apart from the scoped rows written by the other stat methods for the same type
                // and day.
                var exist = DB.a_stat.FirstOrDefault(s => s.CompanyId == CompanyId && s.Date == current_date && s.Type == TranType && s.WarehouseId == null && s.ZoneId == null && s.BinId == null);
                if (exist != null)
                {
                    // Example: an existing Count of 7 and a Count argument of 3 store 10.
                    exist.Count = exist.Count + Count;
                    exist.UpdatedDate = DateTime.Now;
                    DB.Entry(exist).State = EntityState.Modified;
                    DB.SaveChanges();
                }
                else
                {
                    // WarehouseId, ZoneId and BinId are not assigned here, so a later call on the
                    // same day can match this row through the null checks in the lookup.
                    exist = new a_stat
                    {
                        CompanyId = CompanyId,
                        Date = current_date,
                        Type = TranType,
                        Count = Count,
                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };
                    DB.a_stat.Add(exist);
                    DB.SaveChanges();
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same upsert as UpdateStat, applied to the counter of a single warehouse.
        /// </summary>
        public static void UpdateWarehouseStat(int CompanyId, string TranType, int WarehouseId, int Count)
        {
            CyrivelDataEntities DB = new CyrivelDataEntities();
            try
            {
                var current_date = DateTime.Today;
                // The match filters on WarehouseId alone and leaves ZoneId and BinId
                // unconstrained, taking the first row that fits.
                var exist = DB.a_stat.FirstOrDefault(s => s.CompanyId == CompanyId && s.Date == current_date && s.Type == TranType && s.WarehouseId == WarehouseId);
                if (exist != null)
                {
                    exist.Count = exist.Count + Count;
                    exist.UpdatedDate = DateTime.Now;
                    DB.Entry(exist).State = EntityState.Modified;
                    DB.SaveChanges();
                }
                else
                {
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
                    DB.a_stat.Add(exist);
                    DB.SaveChanges();
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same upsert as UpdateStat, applied to the counter of a single zone.
        /// </summary>
        public static void UpdateZoneStat(int CompanyId, string TranType, int ZoneId, int Count)
        {
            CyrivelDataEntities DB = new CyrivelDataEntities();
            try
            {
                var current_date = DateTime.Today;
                // Only ZoneId is filtered, so WarehouseId and BinId on the matched row may hold
                // any value.
                var exist = DB.a_stat.FirstOrDefault(s => s.CompanyId == CompanyId && s.Date == current_date && s.Type == TranType && s.ZoneId == ZoneId);
                if (exist != null)
                {
                    exist.Count = exist.Count + Count;
                    exist.UpdatedDate = DateTime.Now;
                    DB.Entry(exist).State = EntityState.Modified;
                    DB.SaveChanges();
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
                    DB.a_stat.Add(exist);
                    DB.SaveChanges();
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same upsert as UpdateStat, applied to the counter of a single bin.
        /// </summary>
        public static void UpdateBinStat(int CompanyId, string TranType, int BinId, int Count)
        {
            CyrivelDataEntities DB = new CyrivelDataEntities();
            try
            {
                var current_date = DateTime.Today;
                // Only BinId is filtered, so WarehouseId and ZoneId on the matched row may hold
                // any value.
                var exist = DB.a_stat.FirstOrDefault(s => s.CompanyId == CompanyId && s.Date == current_date && s.Type == TranType && s.BinId == BinId);
                if (exist != null)
                {
                    exist.Count = exist.Count + Count;
                    exist.UpdatedDate = DateTime.Now;
                    DB.Entry(exist).State = EntityState.Modified;
                    DB.SaveChanges();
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
                    DB.a_stat.Add(exist);
                    DB.SaveChanges();
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Qty is a signed change to stock: positive adds and negative removes. The stored totals
        /// are floored at zero.
        /// </summary>
        public static void UpdateItemMasterSummary(int CompanyId, int ItemMasterId, int ItemUomId, decimal Qty)
        {
            CyrivelDataEntities DB = new CyrivelDataEntities();
            try
            {
                // The summary is kept per base unit when the item has an active one, so the
                // ItemUomId argument is used only as a fallback. Qty itself is not converted
                // between units.
                var item_uom = DB.a_item_uom.FirstOrDefault(s => s.ItemMasterId == ItemMasterId && s.IsBase == true && s.IsActive == true);
                if (item_uom != null)
                {
                    ItemUomId = item_uom.ItemUomId;
                }

                // Only active rows count, so an inactive summary row for the same item and unit
                // leads to a new row being inserted.
                var exist = DB.a_item_master_summary.FirstOrDefault(s => s.CompanyId == CompanyId && s.ItemMasterId == ItemMasterId && s.ItemUomId == ItemUomId && s.IsActive == true);
                if (exist != null)
                {
                    exist.Count = exist.Count + Qty;
                    // The total never goes negative. Example: a Count of 5 with a Qty of -8 gives
                    // -3, which is stored as 0.
                    exist.Count = exist.Count > 0 ? exist.Count : 0;
                    exist.UpdatedDate = DateTime.Now;
                    
                    // The alert fires at or below the item's MinStockLevel, so a total exactly
                    // equal to the minimum also triggers it.
                    if (exist.Count <= exist.a_item_master.MinStockLevel)
                    {
                        //System Parameter
                        var param = DB.a_system_parameter.FirstOrDefault(x => x.CompanyId == CompanyId && x.Name == "ReplenishmentAlertIntervalMinutes");
                        // Without a ReplenishmentAlertIntervalMinutes parameter for the company,
                        // alerts are spaced at least 120 minutes apart.
                        double alertThresholdMinutes = param == null ? 120 : (double)param.IntValue;

                        // An alert is sent if none was ever sent, if the interval has elapsed, or
                        // if the last alert fell on another calendar day. Example: with 120
                        // minutes and a last alert at 09:00, a call at 10:30 the same day sends
                        // nothing, while one at 11:00 sends.
                        if (exist.LastAlert == null || exist.LastAlert.Value.AddMinutes(alertThresholdMinutes) <= DateTime.Now || ((exist.LastAlert.Value.Date != DateTime.Now.Date) ||
                            (exist.LastAlert.Value.Month != DateTime.Now.Month) ||
                            (exist.LastAlert.Value.Year != DateTime.Now.Year)))
                        {
                            // The email goes out only if the company has a notification named
                            // Replenishment. Subscribers come from a_user_notification.
                            var need_to_email = DB.a_notification.FirstOrDefault(s => s.Name == "Replenishment" && s.CompanyId == CompanyId);
                            if (need_to_email != null)
                            {
                                List<a_user_notification> user_notifications = DB.a_user_notification.Where(s => s.NotificationId == need_to_email.NotificationId).ToList();
                                // only users with warehouse mapping will be notified - access issue
                                ModelEmailTask email = new ModelEmailTask();
                                email.Subject = "Replenishment Alert [Stock Code:" + exist.a_item_master.Code + "]";
                                email.Operation = "Replenishment";
                                foreach (var item in user_notifications)
                                {
                                    // Users without at least one warehouse mapping are skipped, so
                                    // the receiver list can end up empty even when subscribers
                                    // exist.
                                    if (item.a_user.a_user_warehouse_map1.FirstOrDefault() != null)
                                    {
                                        email.ReceiverList.Add(item.a_user.Email);
                                    }
                                }
                                email.Body = "Hi All,<br /><br />Stock code " + exist.a_item_master.Code + " has reached minimum level of inventory.<br /><br />Regards,<br />Cyrivel IMS";
                                EmailHelper.SendEmail(email, CompanyId);
                            }
                            // LastAlert is stamped even when no notification is configured and no
                            // email is sent, so throttling still applies to the next call.
                            exist.LastAlert = DateTime.Now;
                        }
                    }

                    // Marking the row Modified saves the new Count together with any updated
                    // LastAlert in one SaveChanges call.
                    DB.Entry(exist).State = EntityState.Modified;
                    DB.SaveChanges();
                }
                else
                {
                    // A first-time row starts at Qty floored at zero, so an initial negative
                    // movement records 0.
                    exist = new a_item_master_summary()
                    {
                        CompanyId = CompanyId,
                        ItemMasterId = ItemMasterId,
                        ItemUomId = ItemUomId,
                        Count = Qty > 0 ? Qty : 0,
                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };

                    // The new entity has no loaded a_item_master navigation yet, so the item is
                    // fetched explicitly for its MinStockLevel and Code.
                    var item_master = DB.a_item_master.FirstOrDefault(x => x.ItemMasterId == ItemMasterId);
                    if (exist.Count <= item_master.MinStockLevel)
                    {
                        //System Parameter
                        var param = DB.a_system_parameter.FirstOrDefault(x => x.CompanyId == CompanyId && x.Name == "ReplenishmentAlertIntervalMinutes");
                        double alertThresholdMinutes = param == null ? 120 : (double)param.IntValue;

                        if (exist.LastAlert == null || exist.LastAlert.Value.AddMinutes(alertThresholdMinutes) >= DateTime.Now || ((exist.LastAlert.Value.Date != DateTime.Now.Date) &&
                            (exist.LastAlert.Value.Month != DateTime.Now.Month) &&
                            (exist.LastAlert.Value.Year != DateTime.Now.Year)))
                        {
                            var need_to_email = DB.a_notification.FirstOrDefault(s => s.Name == "Replenishment" && s.CompanyId == CompanyId);
                            if (need_to_email != null)
                            {
                                List<a_user_notification> user_notifications = DB.a_user_notification.Where(s => s.NotificationId == need_to_email.NotificationId).ToList();
                                // only users with warehouse mapping will be notified - access issue
                                ModelEmailTask email = new ModelEmailTask();
                                email.Subject = "Replenishment Alert [Stock Code:" + item_master.Code + "]";
                                email.Operation = "Replenishment";
                                foreach (var item in user_notifications)
                                {
                                    if (item.a_user.a_user_warehouse_map1.FirstOrDefault() != null)
                                    {
                                        email.ReceiverList.Add(item.a_user.Email);
                                    }
                                }
                                email.Body = "Hi All,<br /><br />Stock code " + item_master.Code + " has reached minimum level of inventory.<br /><br />Regards,<br />Cyrivel IMS";
                                EmailHelper.SendEmail(email, CompanyId);
                            }
                            // LastAlert is set on the new row before insert, which starts the
                            // throttling window for later calls.
                            exist.LastAlert = DateTime.Now;
                        }
                    }

                    // Saving before the log section ensures exist has a persisted
                    // ItemMasterSummaryId for the log rows to reference.
                    DB.a_item_master_summary.Add(exist);
                    DB.SaveChanges();
                }
                // SUMMARY to the DATE -------------------------
                var current_date = DateTime.Today;
                // At most one active log row per summary row and day is looked up. Repeated
                // movements on the same day accumulate into it.
                var summaryLog = DB.a_item_master_summary_log.FirstOrDefault(s => s.ItemMasterSummaryId == exist.ItemMasterSummaryId && s.Date == current_date && s.IsActive == true);
                if (summaryLog != null)
                {
                    summaryLog.Count = summaryLog.Count + Qty;
                    // The daily figure is floored at zero independently of the summary row's own
                    // clamp.
                    summaryLog.Count = summaryLog.Count > 0 ? summaryLog.Count : 0;
                    summaryLog.UpdatedDate = DateTime.Now;
                    DB.Entry(summaryLog).State = EntityState.Modified;
                    DB.SaveChanges();
                }
                else
                {
                    // The latest earlier log is the active one with the highest
                    // ItemMasterSummaryLogId, not the one with the latest Date.
                    var last_summaryLog = DB.a_item_master_summary_log.Any(s => s.ItemMasterSummaryId == exist.ItemMasterSummaryId && s.IsActive == true) == true ?
                        DB.a_item_master_summary_log.Where(s => s.ItemMasterSummaryId == exist.ItemMasterSummaryId && s.IsActive == true).OrderByDescending(s => s.ItemMasterSummaryLogId).First() :
                        null;

                    summaryLog = new a_item_master_summary_log
                    {
                        ItemMasterSummaryId = exist.ItemMasterSummaryId,
                        Date = current_date,
                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };

                    // The new day continues from the previous log's Count rather than from the
                    // summary row. Example: a last log Count of 40 and a Qty of -10 give a Count
                    // of 30, with BFCount 40 and BFFromDate set to that log's CreatedDate.
                    if (last_summaryLog != null)
                    {
                        summaryLog.Count = last_summaryLog.Count + Qty;
                        summaryLog.Count = summaryLog.Count > 0 ? summaryLog.Count : 0;
                        summaryLog.BFFromDate = last_summaryLog.CreatedDate;
                        summaryLog.BFCount = last_summaryLog.Count;
                    }
                    else {
                        // With no earlier log, nothing is brought forward: BFCount is 0 and
                        // BFFromDate is left unset.
                        summaryLog.Count = summaryLog.Count + Qty;
                        summaryLog.Count = summaryLog.Count > 0 ? summaryLog.Count : 0;
                        summaryLog.BFCount = 0;
                    }
                    DB.a_item_master_summary_log.Add(summaryLog);
                    DB.SaveChanges();
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
