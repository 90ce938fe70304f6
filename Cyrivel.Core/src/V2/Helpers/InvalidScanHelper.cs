/*
 * Records one rejected scan, with its transaction and optional warehouse, item, serial, receiving
 * and picking references, as a new a_invalid_scan row. The row is stamped with the creating user
 * and the current local time.
 */
using System;
using System.Threading.Tasks;
using Cyrivel.Data.Model;

namespace Cyrivel.Core.V2.Helpers
{
    public class InvalidScanHelper
    {
        public static async Task CreateInvalidScan(int userId, string tranId, string tranType, string scanData, int? warehouseId, int? itemMasterId
            , int? itemSerialId, int? receivingId, int? pickingId)
        {
            // The context is disposed after the awaited save, so every call uses its own
            // short-lived database context.
            using (var db = new CyrivelDataEntities())
            {
                var data = new a_invalid_scan
                {
                    TranId = tranId,
                    TranType = tranType,
                    ScanData = scanData,
                    WarehouseId = warehouseId,
                    ItemMasterId = itemMasterId,
                    ItemSerialId = itemSerialId,
                    ReceivingId = receivingId,
                    PickingId = pickingId,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now
                };

                db.a_invalid_scan.Add(data);
                await db.SaveChangesAsync();
            }
        }
    }
}
