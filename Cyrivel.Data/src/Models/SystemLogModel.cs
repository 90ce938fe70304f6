/*
 * Holds log-report filters (report type, transaction type, user and a From/To date range) together
 * with a list of a_system_log rows. The constructor starts Transactions empty, so a view can
 * enumerate it at once.
 */
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Models
{
    public class SystemLogModel
    {
        public string ReportType { get; set; }
        public string TransactionType { get; set; }
        public int UserId { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public List<a_system_log> Transactions { get; set; }

        public SystemLogModel()
        {
            Transactions = new List<a_system_log>();

        }
    }
}
