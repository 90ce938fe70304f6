/*
 * Two recursive helpers walk the tree of serials nested under a pallet through their parent serial
 * id, using a fresh data context and saving after each change. UpdatePalletReceiving marks each
 * nested serial as received. UpdatePalletBin moves each nested serial into one bin and records
 * putaway on its open receiving serial. When no active receiving detail has stock left to put
 * away, it also closes the receiving header for putaway and logs a bin transaction. A child
 * pallet's subtree is finished before the next sibling.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Security.Claims;
using Cyrivel.Api.Models;
using Cyrivel.Api.Services;
using Cyrivel.Data.Model;
using Cyrivel.Core.V2;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using JsonDataClass;
using static Cyrivel.Api.Services.UserService;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        #region private function
        /// <summary>
        /// Recursively marks every serial nested under the given pallet as received, descending
        /// into child pallets.
        /// </summary>
        private void UpdatePalletReceiving(long serialId)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // Loads the whole serial table and filters it in memory, matching direct children
                // only; deeper levels are reached by the recursive call.
                var allSerial = db.a_item_serial.ToList();
                var allChildSerial = allSerial.Where(x => x.ParentSerialId == serialId).ToList();
                foreach (var childSerial in allChildSerial)
                {
                    childSerial.IsReceived = true;

                    // Whatever state a child had before, it ends as received only, with the
                    // picked, issued and transfer-transit flags cleared.
                    childSerial.IsPicked = false;
                    childSerial.IsIssued = false;
                    childSerial.IsTransferTransit = false;
                    childSerial.UpdatedDate = DateTime.Now;

                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    // Saving before recursing commits this child before the nested call opens its
                    // own context and reads from the database.
                    db.SaveChanges();

                    if (childSerial.IsPallet == true)
                    {
                        // A nested pallet is done before the remaining siblings.
                        UpdatePalletReceiving(childSerial.ItemSerialId);
                    }
                }
            }
        }

        /// <summary>
        /// Moves every serial under the pallet, at any depth, into binId, and records putaway for
        /// each one that has an open receiving serial.
        /// </summary>
        private void UpdatePalletBin(long serialId, int binId)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                var allSerial = db.a_item_serial.ToList();
                var allChildSerial = allSerial.Where(x => x.ParentSerialId == serialId).ToList();
                // Each recursion level takes its own clock-based id, so a nested pallet's children
                // are logged under the id made at that level.
                var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                foreach (var childSerial in allChildSerial)
                {
                    
                    // The bin is captured before it is overwritten, so the transaction below can
                    // record the move's origin.
                    var originBin = childSerial.BinId;
                    childSerial.BinId = binId;
                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    db.SaveChanges();

                    // Uses the first active receiving serial that is received but not yet put
                    // away; without one, the child moves but no putaway or transaction is
                    // recorded.
                    var putawaySerial = childSerial.a_receiving_serial.FirstOrDefault(x => x.IsReceived == true && x.IsPutaway == false && x.IsActive == true);
                    if (putawaySerial != null)
                    {
                        putawaySerial.IsPutaway = true;
                        putawaySerial.PutawayBy = _userService.GetUserId();
                        putawaySerial.PutawayDate = DateTime.Now;
                        // The reload rereads the detail so that the increment builds on the stored
                        // quantity, not a copy cached in this context; for example, a stored 4
                        // plus a serial quantity of 2 gives 6.
                        db.Entry(putawaySerial.a_receiving_detail).Reload();
                        putawaySerial.a_receiving_detail.PutawayQty += putawaySerial.Qty;
                        db.Entry(putawaySerial).State = System.Data.Entity.EntityState.Modified;
                        db.SaveChanges();

                        var orderHeader = putawaySerial.a_receiving_detail.a_receiving;

                        if (orderHeader.IsPutaway == false && (orderHeader.IsReceived  || orderHeader.IsClosed) )
                        {
                            // The header closes only when no active detail has ReceivedQty minus
                            // PutawayQty above zero; for example, 10 received and 10 put away
                            // leaves 0.
                            var hasSerialToPutaway = orderHeader.a_receiving_detail.Any(x => x.ReceivedQty - x.PutawayQty > 0 && x.IsActive == true);
                            if (hasSerialToPutaway == false)
                            {
                                orderHeader.IsPutaway = true;
                                orderHeader.PutawayBy = _userService.GetUserId();
                                orderHeader.PutawayDate = DateTime.Now;
                                orderHeader.UpdatedBy = _userService.GetUserId();
                                orderHeader.UpdatedDate = DateTime.Now;
                                db.Entry(orderHeader).State = System.Data.Entity.EntityState.Modified;
                                db.SaveChanges();
                            }

                        }

                        // Pallets pass their package count and single serials pass 0. The origin
                        // bin is the one captured before the move.
                        Cyrivel.Core.Helpers.InventoryHelper.UpdateSerialBinTransaction(
                            transactionId,
                            "Putaway",
                            childSerial.ItemSerialId,
                            childSerial.IsPallet == true ? childSerial.Packages.Value : 0,
                            originBin,
                            childSerial.BinId,
                            childSerial.Qty,
                            childSerial.a_bin.a_zone.WarehouseId,
                            _userService.GetUserId(),
                            string.Empty,
                            TransactionType.Receiving,
                            putawaySerial.ReceivingSerialId);
                    }
                    // Recursion runs after this child's own putaway, so a nested pallet's contents
                    // go to the same bin.
                    if (childSerial.IsPallet == true)
                    {
                        UpdatePalletBin(childSerial.ItemSerialId, binId);
                    }
                }
            }
        }
        #endregion
    }
}
