using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {

        // Reads another product's database (its own EF context, summary query and voucher table); nothing calls it.
#if OTHER_MODEL_VERSION
        public async Task<List<SummaryModel>> GetSummaryAsync(int compId)
        {
            var summaries = new List<SummaryModel>();

            using (var db = new DBA.antzpro_newEntities())
            {
                db.Configuration.LazyLoadingEnabled = false;

                // summary_sql takes the summary code as its first parameter and the company id as
                // its second.
                var code = "sales";
                var sales = await db.Database.SqlQuery<decimal>(InventoryQuery.summary_sql, code, compId).FirstOrDefaultAsync();
                summaries.Add(new SummaryModel
                {
                    SummaryCode = "sales",
                    SummaryName = "销售",
                    SumValue = sales
                });
                code = "purchase";
                var purchase = await db.Database.SqlQuery<decimal>(InventoryQuery.summary_sql, code, compId).FirstOrDefaultAsync();
                summaries.Add(new SummaryModel
                {
                    SummaryCode = "purchase",
                    SummaryName = "购买",
                    SumValue = purchase
                });

                code = "receipt and payment";
                // Positional arguments bind in order as @p0 and @p1, so compId stays second to
                // match @p1 in the filter; TranType 1 counts as receipts and every other type as
                // payments.
                var receipts = await db.Database.SqlQuery<decimal>(@"select coalesce(sum(""TranAmount""), 0) from voucher_tran where ""TranType"" = 1 and ""CompId"" = @p1", code, compId).FirstOrDefaultAsync();
                var payments = await db.Database.SqlQuery<decimal>(@"select coalesce(sum(""TranAmount""), 0) from voucher_tran where ""TranType"" != 1 and ""CompId"" = @p1", code, compId).FirstOrDefaultAsync();
                summaries.Add(new SummaryModel
                {
                    SummaryCode = "receipts",
                    SummaryName = "收款",
                    SumValue = receipts
                });

                summaries.Add(new SummaryModel
                {
                    SummaryCode = "payments",
                    SummaryName = "付款",
                    SumValue = payments
                });
            }

            return summaries;
        }
#endif

        /// <summary>
        /// Copies the parent's ItemTranId onto each detail line so the details point at the parent
        /// row. This runs only for Insert and Merge, where the parent id may just have been
        /// generated; other action kinds leave the detail lines unchanged.
        /// </summary>
        private static void SyncDetailTranIds(DapperPlusActionKind actionType, a_item_tran x)
        {
            if (actionType == DapperPlusActionKind.Insert || actionType == DapperPlusActionKind.Merge)
            {
                x.a_item_tran_detail.ToList().ForEach(s =>
                {
                    s.ItemTranId = x.ItemTranId;
                });
            }
        }
    }
}
