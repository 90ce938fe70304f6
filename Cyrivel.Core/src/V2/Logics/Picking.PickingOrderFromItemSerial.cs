using Cyrivel.Data.Model;
using JsonDataClass;
using System;
using System.Linq;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Builds the order line of one item and UOM group of scanned serials of a transfer that
        /// is picked, DO-issued and issued at once: all four quantities are the group's summed
        /// Qty (serials of 2 and 3 give 5), the line number is the one passed in, item and UOM
        /// come from the group's first serial. The line is created by userId and not yet saved.
        /// </summary>
        private static a_order_detail CreatePickingOrderFromItemSerial<TKey>(int compId, int userId, IGrouping<TKey, JsonItemSerial> serials, int lineNo)
        {
            var first = serials.First();
            decimal qty = serials.Sum(x => x.Qty);

            return new a_order_detail
            {
                LineNo = lineNo,
                ItemMasterId = first.ItemMasterId.Value,
                ItemUomId = first.ItemUomId.Value,
                Qty = qty,
                PickedQty = qty,
                IssuedDOQty = qty,
                IssuedQty = qty,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now,
                UpdatedBy = userId,
                UpdatedDate = DateTime.Now
            };
        }
    }
}
