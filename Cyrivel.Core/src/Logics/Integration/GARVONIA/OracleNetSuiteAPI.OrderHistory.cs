using Cyrivel.Data.Model;
using JsonDataClass;
using System;
using System.Threading.Tasks;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {
        /// <summary>
        /// Records what happened to the order as one a_order_tran row (TranType is the transaction
        /// type's name) and saves it. Returns false, without throwing, when the save fails.
        /// </summary>
        private static async Task<bool> SaveOrderHistory(int userId, CyrivelDataEntities db, a_warehouse warehouse, a_order order, ReservationTransactionType transactionType)
        {
            try
            {
                db.a_order_tran.Add(new a_order_tran
                {
                    TranType = transactionType.ToString(),
                    OrderId = order.OrderId,
                    TransactionBy = userId,
                    TransactionDate = DateTime.Now
                });
                await db.SaveChangesAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
