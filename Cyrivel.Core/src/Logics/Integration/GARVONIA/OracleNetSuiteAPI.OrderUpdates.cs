/*
 * Cancels a receiving document, looked up by the incoming order's ns_poid. It refuses when the
 * document's state or its received serials forbid cancelling; otherwise it flags the document
 * cancelled, deactivates its active detail lines and saves them together. Every outcome, including
 * an exception, comes back as a JsonDefaultResponse rather than a throw.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Garvonia;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {
        /// <summary>
        /// Cancels the active receiving document whose ReceivingRefNo equals data.ns_poid. This is
        /// refused once it is closed, cancelled, fully received, or has any active received serial.
        /// </summary>
        public static async Task<JsonDefaultResponse> CancelReceivingOrder(OrderFormat data, int compId, int userId)
        {
            var db = new CyrivelDataEntities();
            var resp = new JsonDefaultResponse();

            try
            {
                var error = 0;
                // Only active documents match; if several active rows share the reference,
                // FirstOrDefaultAsync returns just one of them.
                var order = await db.a_receiving.FirstOrDefaultAsync(s => s.ReceivingRefNo == data.ns_poid && s.IsActive);

                if (order != null)
                {
                    // The checks run in this order and stop at the first hit, so at most one
                    // message is set; a document both closed and cancelled reports "closed".
                    if (order.IsClosed)
                    {
                        error++;
                        resp.Success = false;
                        resp.Message = "Error!  Document has already been closed!";
                    }
                    else if (order.IsCancelled)
                    {
                        error++;
                        resp.Success = false;
                        resp.Message = "Error!  Document has already been cancelled!";
                    }
                    else if (order.IsReceived)
                    {
                        error++;
                        resp.Success = false;
                        resp.Message = "Error!  Document has already been fully received!";
                    }
                    else if (db.a_receiving_serial.Any(s => s.IsActive && s.a_receiving_detail.ReceivingId == order.ReceivingId))
                    {
                        error++;
                        resp.Success = false;
                        resp.Message = "Error! Item has been received!";
                    }

                    // A refusal returns here before any entity is changed, so nothing is saved.
                    if (error > 0)
                    {
                        return resp;
                    }

                    order.IsCancelled = true;
                    order.CancelledBy = userId;
                    order.CancelledDate = DateTime.Now;

                    // Only lines still active are touched; lines already inactive keep their
                    // earlier DeactivatedBy and DeactivatedDate.
                    foreach (var item in order.a_receiving_detail.Where(x => x.IsActive).ToList())
                    {
                        item.IsActive = false;
                        item.DeactivatedBy = userId;
                        item.DeactivatedDate = DateTime.Now;
                        db.Entry(item).State = EntityState.Modified;
                    }

                    // The header and every detail change go to the database in the single
                    // SaveChangesAsync call below.
                    db.Entry(order).State = EntityState.Modified;
                    await db.SaveChangesAsync();

                    resp.Success = true;
                    resp.Message = "Receiving Order {" + order.ReceivingRefNo + "} cancelled successfully!";
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Error! Receiving Order {" + data.ns_poid + "} is not found!";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = "Receiving Order {" + data.ns_poid + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return resp;
        }
    }
}
