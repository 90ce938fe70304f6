/*
 * Moves the direct child serials of a pallet serial into a target bin and records each move as a
 * putaway. For every child it saves the new bin and then, if one exists, marks an active received
 * but not yet put-away receiving serial as put away and adds its quantity to the receiving detail.
 * It then flags the whole receiving as put away once no active detail has quantity left, and logs
 * a bin transaction. Child pallets are handled by recursion into the same method.
 */
using System;
using System.Data.Entity;
using System.Linq;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;

namespace Cyrivel.Api.Controllers.V1.GARVONIA
{
    public partial class ReceivingController : ControllerBase
    {
        private void UpdatePalletBin(long serialId, int binId)
        {
            using var db = new CyrivelDataEntities();

            // Children are picked by ParentSerialId, so the pallet row itself keeps its bin here.
            var allSerials = db.a_item_serial.ToList();
            var childSerials = allSerials.Where(x => x.ParentSerialId == serialId).ToList();

            // One millisecond timestamp groups every transaction logged by this call; each
            // recursive call makes its own.
            var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

            foreach (var childSerial in childSerials)
            {
                // Kept before the overwrite so the transaction records from-bin and to-bin.
                var originBin = childSerial.BinId;

                childSerial.BinId = binId;

                db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;

                db.SaveChanges();

                // Only the first matching receiving serial is put away per child.
                var putawaySerial = childSerial.a_receiving_serial.FirstOrDefault(x => x.IsReceived && !x.IsPutaway && x.IsActive);
                if (putawaySerial != null)
                {
                    putawaySerial.IsPutaway = true;
                    putawaySerial.PutawayBy = _userService.GetUserId();
                    putawaySerial.PutawayDate = DateTime.Now;

                    // Reloading first makes the increment apply to the stored value, e.g. stored 5
                    // plus Qty 3 gives 8.
                    db.Entry(putawaySerial.a_receiving_detail).Reload();
                    putawaySerial.a_receiving_detail.PutawayQty += putawaySerial.Qty;

                    db.Entry(putawaySerial).State = System.Data.Entity.EntityState.Modified;

                    db.SaveChanges();

                    var receiving = putawaySerial.a_receiving_detail.a_receiving;

                    if (!receiving.IsPutaway)
                    {
                        if (receiving.IsReceived || receiving.IsClosed)
                        {
                            // A detail with ReceivedQty 10 and PutawayQty 8 still has 2 pending,
                            // so the receiving stays open.
                            var hasPendingPutaway = receiving.a_receiving_detail.Any(x => x.ReceivedQty - x.PutawayQty > 0 && x.IsActive);
                            if (!hasPendingPutaway)
                            {
                                receiving.IsPutaway = true;
                                receiving.PutawayBy = _userService.GetUserId();
                                receiving.PutawayDate = DateTime.Now;
                                receiving.UpdatedBy = _userService.GetUserId();
                                receiving.UpdatedDate = DateTime.Now;
                                db.Entry(receiving).State = System.Data.Entity.EntityState.Modified;

                                db.SaveChanges();
                            }
                        }
                    }

                    // Packages are logged only for pallets, otherwise 0.
                    InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", childSerial.ItemSerialId, childSerial.IsPallet ? childSerial.Packages.Value : 0, originBin, childSerial.BinId, childSerial.Qty,
                        childSerial.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Putaway, putawaySerial.ReceivingSerialId, null, null);
                }

                if (childSerial.IsPallet)
                {
                    // Nested pallets go to the same target bin. Each recursive call opens its own
                    // context.
                    this.UpdatePalletBin(childSerial.ItemSerialId, binId);
                }
            }
        }
    }
}
