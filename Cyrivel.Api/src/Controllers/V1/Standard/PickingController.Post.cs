/*
 * Records scanned serials against sales orders as picking data. Before any writes, each picking
 * line and order line tied to the request is saved as JSON. Then, for each entry, the order line
 * is found, and its picking line gets one more picked unit or is created, with a picking header
 * made first when the order has none. A picking serial row is added for every entry. After the
 * loop, a background task reloads the same pickings and orders, compares them with the saved JSON
 * and sends the before and after values to the order transaction history, while the response is
 * returned without waiting.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.Common;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Models;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    /// <summary>
    /// PICKING ORDER METHODS
    /// </summary>
    public partial class PickingController : ControllerBase
    {

        #region [ POST METHODS ]

        /// <summary>
        /// Post Picking List
        /// </summary> /// <param name="pickingList"></param> 
        /// <returns>NA</returns> 
        [HttpPost("post")]
        public async Task<JsonResult> Post(
            [FromBody] JsonItemSerialList pickingList)
        {
            // These constants only set up the logger below, which starts with company id 0; each
            // later log call passes cId itself.
            const string METHOD = "POST";
            const string TITLE = "POST PICKING ERROR";
            // retVal is used only for the account-not-found reply; a successful call returns a new
            // empty JsonParentResponse at the end.
            var retVal = new JsonParentResponse();

            // Logger
            var Logger = new LogHelper(0, TITLE, METHOD);

            // check body
            if (pickingList == null)
            {
                // A missing body is refused before any header is read or any database work is
                // done.
                return new JsonResult(new JsonParentResponse
                {
                    IsError = true,
                    ResponseMessage = RetMessage.NoData
                });
            }

            // Headers -> Warehouse, UserId, UserName, IPAddress ( compName )
            Request.Headers.TryGetValue("warehouse", out var wareHouse);
            // The caller's user id, name, IP address and company are all taken from request
            // headers; a header that is absent gives an empty value.
            Request.Headers.TryGetValue("userid", out var userId);
            Request.Headers.TryGetValue("username", out var userName);
            Request.Headers.TryGetValue("ipaddress", out var ipAddress);
            Request.Headers.TryGetValue("compid", out var compId);
            // A missing or non-numeric compid header leaves cId at 0, and that 0 is then used for
            // logging, for the PickedAt company time and for the history write.
            int.TryParse(compId, out int cId);


            // get account
            Sec_User account = null;
            // uId is declared outside the using block because it is used later for CreatedBy,
            // ModifiedBy, PickedBy and by the background history task.
            int uId;
            using (var data = new CyrivelDataEntities())
            {
                // A missing or non-numeric userid parses to 0 and is looked up like any other id;
                // the request is refused only when no Sec_User row has that id.
                int.TryParse(userId, out uId);
                account = await data.Sec_User.Where(p => p.UserId == uId).FirstOrDefaultAsync();
            }

            // check account
            if (account == null)
            {
                // Nothing has been written yet, so refusing here leaves the database unchanged.
                retVal.IsError = true;
                retVal.ResponseMessage = RetMessage.AUTH_AccountNotFound;
                return new JsonResult(retVal);
            }

            // orderTran holds the before-images. If the snapshot below throws, it stays an empty
            // list, so the background task has nothing to match and writes no history.
            var orderTran = new List<OrderTransactionModel>();

            // keep each picking's and order's lines as they are before the picking, for the transaction history
            try
            {
                // The snapshot uses the raw connection of a separate context through Dapper, so
                // none of these rows are tracked by the contexts used in the loop.
                using (System.Data.Common.DbConnection conn = new CyrivelDataEntities().Database.Connection)
                {
                    // Each entry's OrderId is used as a picking id in this query, and Dapper
                    // expands the sequence into an IN list.
                    var pickingLines = conn.Query<a_picking_detail>("select * from a_picking_detail where pickingid in @Orders", new { Orders = pickingList.ItemSerialList.Select(x => x.OrderId) });
                    // Order lines are taken from the orders that own those pickings, so the order
                    // side follows the picking ids above.
                    var orderLines = conn.Query<a_order_detail>("select * from a_order_detail where orderid in (select orderid from a_picking where pickingid in @Orders)", new { Orders = pickingList.ItemSerialList.Select(x => x.OrderId) });
                    // This builds one transaction model per picking and one per order, with every
                    // line serialized to JSON as its old value and keyed by its detail id. Picking
                    // and order models share one list and are told apart by OrderType, since a
                    // picking id and an order id can have the same number.
                    orderTran = pickingLines.GroupBy(d => d.PickingId).Select(g => new OrderTransactionModel
                    {
                        TransactionId = g.Key,
                        OrderType = OrderType.Picking,
                        TransactionDetail = g.Select(d => new OrderTransactionDetailModel { DetailId = d.PickingDetailId, JsonOldValue = JsonConvert.SerializeObject(d) }).ToList()
                    }).Concat(orderLines.GroupBy(d => d.OrderId).Select(g => new OrderTransactionModel
                    {
                        TransactionId = g.Key,
                        OrderType = OrderType.Order,
                        TransactionDetail = g.Select(d => new OrderTransactionDetailModel { DetailId = d.OrderDetailId, JsonOldValue = JsonConvert.SerializeObject(d) }).ToList()
                    })).ToList();
                }
            }
            catch (Exception ex)
            {
                // A failed snapshot is only logged, and picking goes ahead without history.
                Logger.Log(cId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(ex), null);
            }


            // Each entry stands for one scanned unit and gets its own context, disposed at the end
            // of the iteration. Saves are made one after another with no shared transaction, so
            // entries already handled stay saved if a later entry throws.
            foreach(var serial in pickingList.ItemSerialList)
            {
                using var data = new CyrivelDataEntities();
              

                // The entry's OrderDetailId picks the order line, and the order and its existing
                // pickings are found from it.
                var orderDetail = await data.a_order_detail.Where(p => p.OrderDetailId == serial.OrderDetailId).FirstOrDefaultAsync();

                var order = await data.a_order.Where(p => p.OrderId == orderDetail.OrderId).FirstOrDefaultAsync();

                var orderdetails = await data.a_order_detail.Where(p => p.OrderId == order.OrderId).ToListAsync();

                bool isPicked = false;
                // All picking headers already made for this order.
                var isPickingExist = await data.a_picking.Where(p => p.OrderId == order.OrderId).ToListAsync();

                // When the order already has pickings, only existing lines are searched here. When
                // it has none, a header is created first and the line is added further down.
                if(isPickingExist.Count > 0)
                {
                    foreach (var item in isPickingExist)
                    {
                        // The pickings are tried in query order, and the first one holding a line
                        // for this order detail is used.
                        var pickingdetails = await data.a_picking_detail.Where(p => p.PickingId == item.PickingId && p.OrderDetailId == serial.OrderDetailId).FirstOrDefaultAsync();

                        if (pickingdetails != null)
                        {
                            // An existing line gets one more unit; for example, PickedQty 3
                            // becomes 4. This context tracks the line, so the save after the
                            // serial row is added also writes this change.
                            pickingdetails.PickedQty += 1;
                            isPicked = true;
                            break;

                        }

                    }
                }
                else
                {
                    // isPicked is always false on this branch, so a header is always created when
                    // the order has no picking yet.
                    if (!isPicked)
                    {
                        

                        // The new header copies the order's debtor, address, shipping, custom and
                        // department fields, starts with status Picking, and stamps created and
                        // modified times from the order's BranchId with uId as the user.
                        a_picking header = new a_picking()
                        {
                            CompId = order.CompId,
                            BranchId = order.BranchId,
                            OrderId = order.OrderId,
                            OrderNo = order.OrderNo,
                            OrderDate = CommonHelper.GetCurrentDateTimeByCompany(order.BranchId),
                            TransGroupId = order.TransGroupId,
                            TransGroup = order.TransGroup,
                            Debtor = order.Debtor,
                            DtAccount = order.DtAccount,
                            ArMemberNo = order.ArMemberNo,
                            OrderTypeId = order.OrderTypeId,
                            OrderType = order.OrderType,
                            OrderStatusId = (int)CyrivelHelper.OrderStatus.Picking,
                            OrderStatus = CyrivelHelper.OrderStatus.Picking.ToString(),
                            OrderClassId = order.OrderClassId,
                            OrderClass = order.OrderClass,
                            CurrencyId = 8,
                            Currency = "MYR",
                            ProjectId = order.ProjectId,
                            ProjectNumber = "Rev01",
                            ProjectName = order.ProjectName,
                                                      
                            PickMemo = "Test",
                            PickRemark = null,

                            DtMobile = order.DtMobile,
                            DtMobile1 = order.DtMobile1,
                            DtMobile2 = order.DtMobile2,
                            DtEmail = order.DtEmail,
                            DtAddress1 = order.DtAddress1,
                            DtAddress2 = order.DtAddress2,
                            DtAddress3 = order.DtAddress3,
                            DtAddress4 = order.DtAddress4,
                            DtCountryId = order.DtCountryId,
                            DtCountry = order.DtCountry,
                            DtPostcode = order.DtPostcode,
                            DtCity = order.DtCity,
                            DtStateId = order.DtStateId,
                            DtState = order.DtState,
                            
                            ShippingProviderId = order.ShippingProviderId,
                            ShippingProvider = order.ShippingProvider,
                            ShippingMethodId = order.ShippingMethodId,
                            ShippingMethod = order.ShippingMethod,  
                            
                            DtName = order.DtName,
                            DtCompany = order.DtCompany,
                            DtFax = order.DtFax,
                            DtMemo = order.DtMemo,
                            DtRemark = order.DtRemark,
                            DtMaritalStatusId = order.DtMaritalStatusId,
                            DtMaritalStatus = order.DtMaritalStatus,
                            DtCategoryId = order.DtCategoryId,
                            DtCategory = order.DtCategory,
                            DtLanguageId = order.DtLanguageId,
                            DtLanguage = order.DtLanguage,
                            DtCurrencyId = order.DtCurrencyId,
                            DtCurrency = order.DtCurrency,
                            DtGenderId = order.DtGenderId,
                            DtGender = order.DtGender,
                            DtTypeId = order.DtTypeId,
                            DtType = order.DtType,
                            DtRaceId = order.DtRaceId,
                            DtRace = order.DtRace,
                            
                            
                            
                            CustomField1 = order.CustomField1,
                            CustomField2 = order.CustomField2,
                            CustomField3 = order.CustomField3,
                            

                            
                            DepartmentId = order.DepartmentId,
                            Department = order.Department,
                            SalesAgentId = order.SalesAgentId,
                            SalesAgent = order.SalesAgent,
                            
                            CreatedAt = CommonHelper.GetCurrentDateTimeByCompany(order.BranchId),
                            CreatedBy = uId,
                            CreatedFrom = CommonHelper.GetCurrentIPAddress(),
                            ModifiedAt = CommonHelper.GetCurrentDateTimeByCompany(order.BranchId),
                            ModifiedBy = uId,
                            ModifiedFrom = CommonHelper.GetCurrentIPAddress(),

                            DataStatus = (int)DataStatus.Active,

                        };

                        // The header is saved at once so that it has a PickingId before the line
                        // below looks it up.
                        data.a_picking.Add(header);
                        await data.SaveChangesAsync();

                    }
                }


                // Reached when no picking line exists yet for this order detail, either because
                // the header was just created or because none of the existing pickings holds this
                // line.
                if (!isPicked)
                {
                    // The line is added to the order's picking with the highest PickingId; with
                    // pickings 12 and 15 it goes to 15. It starts at PickedQty 1, copies the item
                    // and account from the order line, and has zero tax.
                    a_picking_detail detail = new a_picking_detail
                    {
                        PickingId = data.a_picking.Where(p => p.OrderId == order.OrderId).Max(p => p.PickingId),
                        OrderDetailId = orderDetail.OrderDetailId,
                        OrderId = orderDetail.OrderId,
                        OrderNo = orderDetail.OrderNo,
                        ItemId = orderDetail.ItemId,
                        ItemCode = orderDetail.ItemCode,
                        ItemCost = orderDetail.ItemCost,
                        ItemDescription = orderDetail.ItemDescription,
                        Quantity = orderDetail.Quantity,
                        QuantityUnit = orderDetail.QuantityUnit,
                        QuantityBase = orderDetail.Quantity,
                        PickedQty = 1,
                        PickedQtyUnit = orderDetail.
                        PickedQtyUnit,
                        PickedQtyBase = orderDetail.QuantityBase,
                        MainAccountId = orderDetail.MainAccountId,
                        MainAccountCode = orderDetail.MainAccountCode,
                        TaxAmount = 0.00,
                        TaxLocalAmount = 0.00,
                        TaxesId = 0,
                        TaxesAccountCode = ""
                    };


                    // The line is saved on its own, so it exists before the serial row that
                    // follows.
                    data.a_picking_detail.Add(detail);
                    await data.SaveChangesAsync();
                }


                // A picking serial row is added for every entry, whichever branch ran. It is
                // linked to the order line, stores the entry's Serial as ItemSerialId and records
                // the picker's name and id. PickedAt uses cId from the header, while the picking
                // header uses the order's BranchId.
                a_picking_serial pSerial = new a_picking_serial
                {
                    OrderDetailId = orderDetail.OrderDetailId,
                    ItemSerialId = serial.Serial,
                    InvFactorySerial = serial.InvFactorySerial,
                    ItemSerialEngineNo = serial.EngineNo,
                    ItemSerialChassisNo = serial.ChasisNo,
                    ItemSerialRemark = serial.Remark,
                    PickedIsActive = true,
                    PickedByName = account.Name,
                    PickedAt = CommonHelper.GetCurrentDateTimeByCompany(cId),
                    PickedBy = uId

                };

                data.a_picking_serial.Add(pSerial);

                // This save also writes the PickedQty increase made on the existing-line branch.
                await data.SaveChangesAsync();


            }

            // update transaction history
            _ = Task.Run(async () =>
            {
                // The history update runs in the background on its own connection. The request has
                // already returned by then, and any failure here is only logged.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    try
                    {
                        // The pickings are reloaded with the same ids used for the snapshot.
                        // Dapper maps every row to a new header holding a single line, and the
                        // columns from PickingDetailId onward go to the line.
                        var pickings = connection.Query<a_picking, a_picking_detail, a_picking>(
                            "select * from a_picking a inner join a_picking_detail b on a.pickingid = b.pickingid where a.pickingid in @Orders",
                            (header, detail) =>
                            {
                                // Each row produces a new header object, so a fresh line list is
                                // created here for each row.
                                header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                                header.a_picking_detail.Add(detail);
                                return header;
                            },
                            new { Orders = pickingList.ItemSerialList.Select(x => x.OrderId) },
                            splitOn: "PickingDetailId").ToList();

                        if (pickings != null)
                        {
                            // Rows are grouped by PickingId. The first header of each group is
                            // kept and given every line of its group, with duplicates by
                            // PickingDetailId removed. Single works here because each mapped
                            // header holds exactly one line.
                            var pickingHeaders = pickings.GroupBy(x => x.PickingId).Select(g =>
                            {
                                var first = g.First();
                                first.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).ToList()
                                    .GroupBy(d => d.PickingDetailId)
                                    .Select(v => v.First())
                                    .ToList();
                                return first;
                            }).ToList();

                            if (pickingHeaders.Count > 0)
                            {
                                foreach (var pickingHeader in pickingHeaders)
                                {
                                    // Matched by id and by the Picking type, so an order with the
                                    // same number is not picked up.
                                    var transaction = orderTran.FirstOrDefault(x => x.TransactionId == pickingHeader.PickingId && x.OrderType == OrderType.Picking);

                                    if (transaction != null)
                                    {
                                        foreach (var pickingLine in pickingHeader.a_picking_detail.ToList())
                                        {
                                            // Only lines that were in the snapshot get a new
                                            // value. Lines created by this request have no old
                                            // entry and are skipped.
                                            var transactionDetail = transaction.TransactionDetail.FirstOrDefault(x => x.DetailId == pickingLine.PickingDetailId);

                                            if (transactionDetail != null)
                                            {
                                                transactionDetail.JsonNewValue = JsonConvert.SerializeObject(pickingLine);
                                                // A line counts as edited when its JSON has changed;
                                                // for example, PickedQty 3 before and 4 after.
                                                transactionDetail.IsEdited = !transactionDetail.JsonOldValue.Equals(transactionDetail.JsonNewValue);
                                            }
                                        }
                                    }
                                }
                            }

                            // The orders are found from the OrderId of the reloaded pickings,
                            // which gives the same orders the snapshot's order query covered.
                            var orders = connection.Query<a_order, a_order_detail, a_order>(
                                "select * from a_order a inner join a_order_detail b on a.orderid = b.orderid where a.orderid in @Orders",
                                (header, detail) =>
                                {
                                    header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                                    header.a_order_detail.Add(detail);
                                    return header;
                                },
                                new { Orders = pickingHeaders.Select(x => x.OrderId) },
                                splitOn: "OrderDetailId").ToList();

                            if (orders != null)
                            {
                                // Same grouping as for pickings, keyed by OrderId and
                                // OrderDetailId.
                                var orderHeaders = orders.GroupBy(x => x.OrderId).Select(g =>
                                {
                                    var first = g.First();
                                    first.a_order_detail = g.Select(p => p.a_order_detail.Single()).ToList()
                                        .GroupBy(d => d.OrderDetailId)
                                        .Select(v => v.First())
                                        .ToList();
                                    return first;
                                }).ToList();

                                if (orderHeaders.Count > 0)
                                {
                                    foreach (var orderHeader in orderHeaders)
                                    {
                                        var transaction = orderTran.FirstOrDefault(x => x.TransactionId == orderHeader.OrderId && x.OrderType == OrderType.Order);

                                        if (transaction != null)
                                        {
                                            foreach (var orderLine in orderHeader.a_order_detail.ToList())
                                            {
                                                var transactionDetail = transaction.TransactionDetail.FirstOrDefault(x => x.DetailId == orderLine.OrderDetailId);

                                                if (transactionDetail != null)
                                                {
                                                    transactionDetail.JsonNewValue = JsonConvert.SerializeObject(orderLine);
                                                    // Same before and after comparison as for picking
                                                    // lines.
                                                    transactionDetail.IsEdited = !transactionDetail.JsonOldValue.Equals(transactionDetail.JsonNewValue);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // The whole list, with new values and edit flags set, is written as an
                            // Update with the user, name, IP address and company taken from the
                            // headers.
                            if (orderTran.Count > 0)
                            {
                                await InventoryHelper.UpdateOrderTransactionWithConnAsync(orderTran, uId, userName, ipAddress, cId, OperationType.Update);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors in the background task are logged under the header company and do
                        // not reach the caller.
                        Logger.Log(cId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(ex), null);
                    }
                }
            });

            // An empty JsonParentResponse is returned as soon as the loop ends, whether or not the
            // history task has finished.
            return new JsonResult(new JsonParentResponse());

        }

        #endregion
    }
}
