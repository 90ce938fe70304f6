/*
 * Applies an incoming vendor return update to an existing vendor return record and its lines, and
 * reports the outcome as a success flag and message instead of throwing. It finds the active
 * return by reference and rejects it if it is closed, cancelled, picked or issued. It then checks
 * location and vendor, creating a missing vendor, and checks each item, creating missing item
 * masters. Every failed check increments an error counter and overwrites reply.Message, so the
 * reply holds the last failure. Only when the counter is still zero are the header and lines
 * changed and saved in one SaveChangesAsync call.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using JsonDataClass;
using Cyrivel.Core.Helpers;
using JsonDataClass.Garvonia;
using System.Data.Entity.Migrations;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using RestSharp;
namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {
        /// <summary>
        /// compId and userId are passed on to the vendor and item creation helpers, and userId is
        /// also stamped on every header and line this method changes.
        /// </summary>
        public async Task<JsonDefaultResponse> UpdateVendorReturnOrder(OrderFormat data, int compId, int userId)
        {
            var reply = new JsonDefaultResponse();
            // The same context is handed to CreateVendor and CreateItemMaster, so their work and
            // the final save share one change tracker.
            var _db = new CyrivelDataEntities();
            // Counts failed checks. Any non-zero value stops the update at the check before the
            // header is changed.
            var error = 0;
            try
            {
                // Only an active record of type "VR" whose RefNo equals the payload's ns_vraid can
                // be updated. Without one, the outer else returns "not found".
                var vra = await _db.a_misc.FirstOrDefaultAsync(s => s.Type == "VR" && s.RefNo == data.ns_vraid && s.IsActive);

                if (vra != null)
                {

                    if (vra.IsClosed == true)
                    {
                        error++;
                        reply.Success = false;
                        reply.Message = $"Error! Vendor Return {{{data.ns_vraid}}} has been closed!";
                    }
                    else if (vra.IsCancelled == true)
                    {
                        error++;
                        reply.Success = false;
                        reply.Message = $"Error! Vendor Return {{{data.ns_vraid}}} has been cancelled!";
                    }
                    else if (vra.IsPicked == true)
                    {
                        error++;
                        reply.Success = false;
                        reply.Message = $"Error! Vendor Return {{{data.ns_vraid}}} has been picked!";
                    }
                    else if (vra.IsIssued == true)
                    {
                        error++;
                        reply.Success = false;
                        reply.Message = $"Error! Vendor Return {{{data.ns_vraid}}} has been issued!";
                    }
                    else if (vra.a_misc_detail.Any(s => s.IsActive && s.PickedQty > s.IssuedQty))
                    {
                        error++;
                        reply.Success = false;
                        reply.Message = $"Error! Vendor Return {{{data.ns_vraid}}} has been picked!";
                    }

                    // These checks run even when a status check has already failed. Their message
                    // then replaces the status message, although error stays non-zero.
                    if (string.IsNullOrEmpty(data.location))
                    {
                        reply.Success = false;
                        reply.Message = $"Error!  Location cannot be empty!";
                        error++;
                    }
                    else if (string.IsNullOrEmpty(data.vendor))
                    {
                        reply.Success = false;
                        reply.Message = $"Error!  Vendor cannot be empty!";
                        error++;
                    }
                    else
                    {
                        var locExist = await _db.a_warehouse.AnyAsync(x => x.Code == data.location && x.IsActive);
                        var vendExist = await _db.a_vendor.AnyAsync(x => x.Code == data.vendor && x.IsActive);

                        // The vendor is only checked or created once the location is known to
                        // exist. A missing location stops both vendor creation and the item
                        // checks.
                        if (locExist == false)
                        {
                            reply.Success = false;
                            reply.Message = $"Error!  Location not found in system!";
                            error++;
                        }
                        else if (vendExist == false)
                        {
                            // The helper may write to reply, and its return value replaces the
                            // error count rather than adding to it.
                            error = await CreateVendor(data, compId, userId, _db, reply, error);
                        }

                        // Items are only checked when every earlier check passed.
                        if (error == 0)
                        {
                            foreach (var details in data.items)
                            {
                                if (string.IsNullOrEmpty(details.name))
                                {
                                    reply.Success = false;
                                    reply.Message = $"Error!  Item SKU cannot be empty!";
                                    error++;
                                    // continue moves on to the next item, so all items are checked
                                    // and reply.Message keeps the last failure found.
                                    continue;
                                }
                                else if (details.qty <= 0)
                                {
                                    reply.Success = false;
                                    reply.Message = $"Error!  Item Qty cannot be less than 0!";
                                    error++;
                                    continue;
                                }

                                var itemExist = await _db.a_item_master.AnyAsync(x => x.Code == details.name && x.IsActive);
                                if (!itemExist)
                                {
                                    // Only Item2 of the returned tuple is kept, and it becomes the
                                    // new error count.
                                    error = (await CreateItemMaster(compId, userId, _db, reply, error, details.name)).Item2;
                                }                              
                            }
                        }

                    }

                    // When any check failed, nothing below touches the header or its lines.
                    if (error == 0)
                    {
                        vra.Remark = data.memo;
                        vra.IsActive = true;
                        vra.UpdatedBy = userId;
                        vra.UpdatedDate = DateTime.Now;
                        _db.Entry(vra).State = EntityState.Modified;

                        // Deactivates existing lines whose item code and quantity do not both
                        // match a payload line. Lines matched by code in the next loop are set
                        // active again.
                        foreach (var item in vra.a_misc_detail.Where(s => !data.items.Any(x => x.name == s.a_item_master.Code && x.qty == s.Qty)).ToList())
                        {
                            item.IsActive = false;
                            item.DeactivatedBy = userId;
                            item.DeactivatedDate = DateTime.Now;
                            _db.Entry(item).State = EntityState.Modified;
                        }

                        var line = 1;
                        foreach (var item in data.items)
                        {
                            var updItem = vra.a_misc_detail.FirstOrDefault(x => x.a_item_master.Code == item.name);
                            if (updItem != null)
                            {

                                updItem.Qty = item.qty;
                                // Line numbers are renumbered from 1 in payload order, and only
                                // active lines receive a number.
                                updItem.LineNo = line;
                                updItem.IsActive = true;
                                updItem.UpdatedBy = userId;
                                updItem.UpdatedDate = DateTime.Now;
                                _db.Entry(updItem).State = EntityState.Modified;
                                line++;
                            }
                            else
                            {
                                var item_master = await _db.a_item_master.FirstOrDefaultAsync(x => x.Code == item.name && x.IsActive);

                                // The new line takes the first active unit of measure found for
                                // the item.
                                var item_uom = await _db.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive);
                                a_misc_detail detail = new a_misc_detail
                                {
                                    MiscId = vra.MiscId,
                                    ItemMasterId = item_master.ItemMasterId,
                                    ItemUomId = item_uom.ItemUomId,
                                    Qty = item.qty,
                                    LineNo = line,
                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    UpdatedBy = userId,
                                    UpdatedDate = DateTime.Now
                                };
                                _db.a_misc_detail.Add(detail);
                                line++;
                            }
                        }

                        // The header, new and updated lines are saved together in this call.
                        await _db.SaveChangesAsync();

                        reply.Success = true;
                        // The success message shows the stored RefNo. The failure messages above
                        // show the payload's ns_vraid.
                        reply.Message = $"Vendor Return {{{vra.RefNo}}} updated successfully!";
                    }
                    else
                    {
                        reply.Success = false;
                        reply.Message = reply.Message;
                    }
                }
                else
                {
                    reply.Success = false;
                    reply.Message = $"Error! Vendor Return {{{data.ns_vraid}}} is not found!";
                }
               
            }
            catch (Exception ex)
            {
                // Any exception, including one raised while saving, is turned into a failed reply
                // carrying the reference and the text from LogHelper, so callers never see it
                // thrown.
                reply.Success = false;
                reply.Message = $"Vendor Return Ref No {{{data.ns_vraid}}} hit an exception error - {LogHelper.GetExceptionMessage(ex)}";
            }
           
            return reply;
        }
    }
}
