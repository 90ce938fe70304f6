/*
 * Returns the serial tags that are still pending on receiving orders, for the caller's company
 * only. Each action builds a LogHelper and checks READ access on the receiving controller through
 * AclHelper. It then opens its own CyrivelDataEntities context and walks from order to open detail
 * lines to printed, non-discrepancy serials, mapping each one into a JsonItemSerial inside a
 * JsonItemSerialResponse. The single-order action queries the database directly, while the two PUT
 * actions load the company's orders and filter them in memory. Failures come back as Success false
 * with a Message and are logged only when the company's debug mode is on.
 */
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Models;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Api.Middleware;

namespace Cyrivel.Api.Controllers.V1.GARVONIA
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Single-order read: returns every serial still waiting to be received on one open order
        /// that belongs to the caller's company.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderSerials")]

        [HttpGet]
        public async Task<JsonResult> GetReceivingOrderSerials(string orderNo)
        {
            // The response starts with default values. Every path below sets Success, and only the
            // success path fills SerialNos.
            JsonItemSerialResponse resp = new JsonItemSerialResponse();

            // Logger is tagged with the caller's IP, username and action name, so each Logger.Log
            // call below records who called which action.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetReceivingOrderSerials)
            };
            // Any exception inside this block, including one from the access check or from reading
            // related rows, is caught below and returned as Message with Success false instead of
            // as an HTTP error.
            try
            {
                // Access is checked as a READ on the RECEIVING controller for the caller's user,
                // company and IP. When the check fails, nothing is queried.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.READ.ToString(), ControllerType.RECEIVING.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // All related rows used below are read while this context is still open,
                    // inside this block.
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        int userCompanyId = _userService.GetUserCompanyId();
                        // An order qualifies only if it has this reference number, belongs to the
                        // caller's company, is active, and is neither fully received nor
                        // cancelled. A received order, a cancelled order or another company's
                        // order is therefore reported as not found.
                        a_receiving order = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.CompanyId == userCompanyId && x.IsActive && !x.IsReceived && !x.IsCancelled);
                        if (order != null)
                        {
                            // A detail line is kept only while it is active and still has quantity
                            // left to receive. For example, Qty 10 with ReceivedQty 4 leaves 6 and
                            // is kept, while Qty 10 with ReceivedQty 10 leaves 0 and is dropped.
                            List<Cyrivel.Data.Model.a_receiving_detail> detailList = order.a_receiving_detail.Where(x => x.IsActive && x.Qty - x.ReceivedQty > 0).ToList();

                            if (detailList != null)
                            {
                                // Serials from all kept lines go into one flat list in detail
                                // order, so the client sees no grouping by line.
                                List<JsonDataClass.JsonItemSerial> serialList = new List<JsonDataClass.JsonItemSerial>();
                                foreach (Cyrivel.Data.Model.a_receiving_detail detail in detailList)
                                {
                                    // A serial is listed when it is active and printed, is not
                                    // flagged as a discrepancy, and is neither received nor put
                                    // away.
                                    List<a_receiving_serial> tagList = detail.a_receiving_serial.Where(x => x.IsActive && !x.IsDiscrepancy && !x.IsPutaway && !x.IsReceived && x.IsPrinted).ToList();
                                    if (tagList != null)
                                    {
                                        foreach (a_receiving_serial tag in tagList)
                                        {
                                            // Serial and EPC come from the linked item serial, and
                                            // item code, description and UOM come from that
                                            // serial's item master and UOM records. Qty is taken
                                            // from the receiving serial row itself.
                                            JsonDataClass.JsonItemSerial itemSerial = new JsonDataClass.JsonItemSerial()
                                            {
                                                SerialNo = tag.a_item_serial.Serial,
                                                EpcNo = tag.a_item_serial.EncodedEPC,
                                                Qty = tag.Qty,
                                                ItemMasterCode = tag.a_item_serial.a_item_master.Code,
                                                Description = tag.a_item_serial.a_item_master.Description,
                                                ItemUomCode = tag.a_item_serial.a_item_uom.Code,
                                            };

                                            serialList.Add(itemSerial);
                                        }
                                    }
                                }

                                // An order with no qualifying lines or serials still succeeds,
                                // with an empty SerialNos list.
                                resp.Success = true;
                                resp.SerialNos = serialList;
                            }
                        }
                        else
                        {
                            // The not-found message is returned and, in debug mode, logged.
                            // Control then falls through to the single return at the end.
                            resp.Success = false;
                            resp.Message = "Order not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }
                        }
                    }
                }
                else
                {
                    // Denied access is reported in the body with Success false and this message,
                    // not as an HTTP status code.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception's message is passed back to the client unchanged.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Multi-order lookup. When orderQuery.IsReceiving is set, the receiving filters are used;
        /// otherwise the putaway filters apply. When orderQuery.IsPutaway is set, a bin code is
        /// also suggested for each serial.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerials")]

        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerials(JsonOrderQuery orderQuery)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();

            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetMultiReceivingOrderSerials)
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.READ.ToString(), ControllerType.RECEIVING.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        int userCompanyId = _userService.GetUserCompanyId();
                        // All of the company's receiving orders are loaded once. Each requested
                        // order number is then matched in memory, so the status filters below run
                        // on loaded entities rather than in SQL.
                        List<a_receiving> orderListing = await db.a_receiving.Where(x => x.CompanyId == userCompanyId).ToListAsync();
                        // Item-master bins and bins are loaded in full before the loop, so the bin
                        // search for each serial works on these in-memory lists.
                        List<a_item_master_bin> masterBinListing = await db.a_item_master_bin.ToListAsync();
                        List<a_bin> binListing = await db.a_bin.ToListAsync();
                        List<a_bin_summary> binSumListing = await db.a_bin_summary.ToListAsync();

                        List<JsonDataClass.JsonItemSerial> serialList = new List<JsonDataClass.JsonItemSerial>();
                        // suggestedLocations is declared once for the whole request and is
                        // overwritten only when a bin qualifies. A serial for which no bin
                        // qualifies therefore carries the code chosen for an earlier serial, and
                        // the value stays empty only until the first bin is found.
                        string suggestedLocations = string.Empty;

                        // Orders are handled in request order, and their serials are appended in
                        // that order. An order number that matches no order under the chosen
                        // filter is skipped with no message.
                        foreach (string orderNo in orderQuery.OrderList)
                        {
                            a_receiving order = orderListing.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsCancelled);
                            if (orderQuery.IsReceiving)
                            {
                                // In receiving mode the order must also be neither put away nor
                                // closed. In putaway mode closed orders are still allowed. Both
                                // modes exclude inactive and cancelled orders.
                                order = orderListing.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsPutaway && !x.IsClosed && !x.IsCancelled);
                            }
                            else
                            {
                                order = orderListing.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsPutaway && !x.IsCancelled);
                            }
                            if (order != null)
                            {
                                if (orderQuery.IsReceiving)
                                {
                                    // A fully received order in receiving mode stops the whole
                                    // request. The response carries this message and no serials,
                                    // including any already collected for earlier orders.
                                    if (order.IsReceived)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Selected order/orders completed receiving";
                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    if (order.IsPutaway)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Selected order/orders completed putaway";
                                        return new JsonResult(resp);
                                    }
                                }
                                List<a_receiving_detail> detailList = null;
                                // Receiving mode keeps lines with quantity still to receive (Qty
                                // minus ReceivedQty above zero). Putaway mode keeps lines with
                                // received stock not yet put away: for example, ReceivedQty 6 with
                                // PutawayQty 2 leaves 4 and is kept, while 6 with 6 is dropped.
                                if (orderQuery.IsReceiving)
                                {
                                    detailList = order.a_receiving_detail.Where(x => x.IsActive && x.Qty - x.ReceivedQty > 0).ToList();
                                }
                                else
                                {
                                    detailList = order.a_receiving_detail.Where(x => x.IsActive && x.ReceivedQty - x.PutawayQty > 0).ToList();
                                }
                                if (detailList != null)
                                {
                                    foreach (a_receiving_detail detail in detailList)
                                    {
                                        List<a_receiving_serial> tagList = null;
                                        // The two serial filters differ only in IsReceived:
                                        // receiving mode wants serials not yet received, and
                                        // putaway mode wants received ones. Both require active,
                                        // printed, no discrepancy and not put away.
                                        if (orderQuery.IsReceiving)
                                        {
                                            tagList = detail.a_receiving_serial.Where(x => x.IsActive && !x.IsDiscrepancy && !x.IsPutaway && !x.IsReceived && x.IsPrinted).ToList();
                                        }
                                        else
                                        {
                                            tagList = detail.a_receiving_serial.Where(x => x.IsActive && !x.IsDiscrepancy && !x.IsPutaway && x.IsReceived && x.IsPrinted).ToList();
                                        }
                                        if (tagList != null)
                                        {
                                            foreach (a_receiving_serial receivingSerial in tagList)
                                            {
                                                // Bin suggestion runs for each serial, and only when
                                                // IsPutaway is set. IsReceiving and IsPutaway are
                                                // separate flags, so the suggestion can also run in
                                                // receiving mode.
                                                if (orderQuery.IsPutaway)
                                                {
                                                    // First choice is the set of bins already linked to
                                                    // this serial's item master in a zone of the order's
                                                    // warehouse. They are grouped by bin code so each
                                                    // bin appears once. TotalCount sums
                                                    // a_bin_summary.Count over the grouped rows, and a
                                                    // missing MaxQty counts as 1.
                                                    List<BinModel> result = (from x in masterBinListing
                                                                             where x.ItemMasterId == receivingSerial.a_receiving_detail.ItemMasterId && x.a_bin.a_zone.a_warehouse.Code == order.a_warehouse.Code
                                                                             group x by x.a_bin.Code into g
                                                                             select new BinModel
                                                                             {
                                                                                 Code = g.FirstOrDefault().a_bin.Code,
                                                                                 TotalCount = g.Sum(c => c.a_bin.a_bin_summary.Count),
                                                                                 MaxQty = g.FirstOrDefault().a_bin.MaxQty == null ? 1 : g.FirstOrDefault().a_bin.MaxQty.Value
                                                                             }).ToList();

                                                    if (result != null && result.Count > 0)
                                                    {
                                                        // The first bin in list order that is empty or still
                                                        // below its maximum wins. TotalCount 0 is taken at
                                                        // once, and MaxQty 5 with TotalCount 3 is taken. A
                                                        // null MaxQty (read as 1) with TotalCount 1 is
                                                        // passed over. If every linked bin is full, no
                                                        // fallback search runs and suggestedLocations keeps
                                                        // its earlier value.
                                                        foreach (BinModel itemBin in result)
                                                        {
                                                            if (itemBin.TotalCount == 0)
                                                            {
                                                                suggestedLocations = itemBin.Code;
                                                                break;
                                                            }
                                                            else if (itemBin.MaxQty > itemBin.TotalCount)
                                                            {
                                                                suggestedLocations = itemBin.Code;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (binListing != null)
                                                        {

                                                            // Fallback when the item has no linked bin in this
                                                            // warehouse: any active bin of the warehouse that is
                                                            // not a receiving, picking or issuance staging bin.
                                                            // The same grouping by code, the same summed
                                                            // TotalCount and the same MaxQty default of 1 apply.
                                                            List<BinModel> bins = (from x in binListing
                                                                                   where x.IsActive && x.a_zone.a_warehouse.Code == order.a_warehouse.Code &&
                                                                                       x.IsReceivingStaging == false && x.IsPickingStaging == false && x.IsIssuanceStaging == false
                                                                                   group x by x.Code into g
                                                                                   select new BinModel
                                                                                   {
                                                                                       Code = g.FirstOrDefault().Code,
                                                                                       TotalCount = g.Sum(c => c.a_bin_summary.Count),
                                                                                       MaxQty = g.FirstOrDefault().MaxQty ?? 1
                                                                                   }).ToList();

                                                            // The same first-fit rule as above is applied to the
                                                            // bins in the order the grouped list yields them.
                                                            foreach (BinModel bin_ in bins)
                                                            {
                                                                if (bin_.TotalCount == 0)
                                                                {
                                                                    suggestedLocations = bin_.Code;
                                                                    break;
                                                                }
                                                                else if (bin_.MaxQty > bin_.TotalCount)
                                                                {
                                                                    suggestedLocations = bin_.Code;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }


                                                }

                                                // On top of the single-order fields, this mapping
                                                // adds the weight and remark from the item serial
                                                // and the suggested bin code.
                                                JsonDataClass.JsonItemSerial itemSerial = new JsonDataClass.JsonItemSerial()
                                                {
                                                    SerialNo = receivingSerial.a_item_serial.Serial,
                                                    EpcNo = receivingSerial.a_item_serial.EncodedEPC,
                                                    Qty = receivingSerial.Qty,
                                                    ItemMasterCode = receivingSerial.a_item_serial.a_item_master.Code,
                                                    Description = receivingSerial.a_item_serial.a_item_master.Description,
                                                    ItemUomCode = receivingSerial.a_item_serial.a_item_uom.Code,
                                                    Weight = receivingSerial.a_item_serial.Weight,
                                                    Remarks = receivingSerial.a_item_serial.Remark,
                                                    SuggestedLocations = suggestedLocations
                                                };

                                                serialList.Add(itemSerial);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Success is set only after every order has been processed. Unmatched
                        // orders add no serials, so a request in which no order matches succeeds
                        // with an empty list.
                        resp.SerialNos = serialList;
                        resp.Success = true;
                    }
                }
                else
                {
                    // The access-denied response here has the same shape as in the single-order
                    // action.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised while processing any order, for example a null OrderList in
                // the foreach, end here, and nothing collected so far is returned.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Receiving-only lookup for several orders that narrows each order to the item and UOM
        /// pairs in orderQuery.DetailList. Unlike GetMultiReceivingOrderSerials, it rejects an
        /// unknown order instead of skipping it, and it never suggests bins.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerialsByCode")]

        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerialsByCode(JsonOrderQuery orderQuery)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();

            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetMultiReceivingOrderSerialsByCode)
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.READ.ToString(), ControllerType.RECEIVING.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        int userCompanyId = _userService.GetUserCompanyId();
                        List<a_receiving> orderListing = await db.a_receiving.Where(x => x.CompanyId == userCompanyId).ToListAsync();

                        List<JsonDataClass.JsonItemSerial> serialList = new List<JsonDataClass.JsonItemSerial>();

                        foreach (string orderNo in orderQuery.OrderList)
                        {
                            // An order qualifies when it is active, not closed and not cancelled.
                            // Its received status is checked separately below, so a received order
                            // gets its own message rather than "Order not found".
                            a_receiving order = orderListing.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);
                            if (order != null)
                            {
                                if (!order.IsReceived)
                                {
                                    // Each requested detail selects the order's open lines whose
                                    // item master code and UOM code both match. A pair listed
                                    // twice in DetailList adds the same serials twice, and a pair
                                    // with no matching line adds none.
                                    foreach (JsonItemOrderDetails detail in orderQuery.DetailList)
                                    {
                                        List<a_receiving_detail> detailList = order.a_receiving_detail.Where(x => x.IsActive && x.Qty - x.ReceivedQty > 0 && x.a_item_master.Code == detail.ItemMasterCode && x.a_item_uom.Code == detail.ItemUomCode).ToList();
                                        if (detailList != null)
                                        {
                                            foreach (a_receiving_detail receivingDetail in detailList)
                                            {
                                                List<a_receiving_serial> tagList = receivingDetail.a_receiving_serial.Where(x => x.IsActive && !x.IsDiscrepancy && !x.IsPutaway && !x.IsReceived && x.IsPrinted).ToList();
                                                if (tagList != null)
                                                {
                                                    foreach (a_receiving_serial tag in tagList)
                                                    {
                                                        // No weight, remarks or suggested location are
                                                        // filled here, which keeps the same output shape as
                                                        // the single-order action.
                                                        JsonDataClass.JsonItemSerial itemSerial = new JsonDataClass.JsonItemSerial()
                                                        {
                                                            SerialNo = tag.a_item_serial.Serial,
                                                            EpcNo = tag.a_item_serial.EncodedEPC,
                                                            Qty = tag.Qty,
                                                            ItemMasterCode = tag.a_item_serial.a_item_master.Code,
                                                            Description = tag.a_item_serial.a_item_master.Description,
                                                            ItemUomCode = tag.a_item_serial.a_item_uom.Code
                                                        };

                                                        serialList.Add(itemSerial);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A fully received order ends the request at once with Success
                                    // false and discards the serials gathered for earlier orders
                                    // in the list.
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders compeleted receiving";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                // An unknown, inactive, closed or cancelled order also ends the
                                // request, so one bad order number fails the whole list.
                                resp.Success = false;
                                resp.Message = "Order not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }
                        }
                        // This point is reached only when every order in the list was found and
                        // none was yet fully received.
                        resp.Success = true;
                        resp.SerialNos = serialList;
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // A null OrderList or DetailList, or a failure while reading related rows, ends up
                // here and is returned as the exception message.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }
    }
}
