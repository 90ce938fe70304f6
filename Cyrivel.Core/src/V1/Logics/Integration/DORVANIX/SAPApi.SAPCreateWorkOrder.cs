/*
 * Creates or updates a pairing receiving record and its lines from an incoming contract, matched
 * by order id within a company. After validation, a semaphore is taken. The code then either
 * inserts a new receiving with numbered lines, or updates the matched one so the request's lines
 * replace its active lines. The contract status decides whether the receiving is open or closed.
 * After saving, a new receiving is pushed in the background as an order transaction through a
 * Dapper transaction, and approved contracts start a background interlink call whose results are
 * logged.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Dorvanix.SAP;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class SAPApi
    {
        /// <summary>
        /// Reports outcomes as one DetailedResponseFormat entry keyed by the contract reference
        /// number. Errors caught inside the guarded block become a failed entry and are not
        /// rethrown.
        /// </summary>
        private async Task<JsonDetailedResponse> SAPCreateWorkOrder(DorvanixContractJson data, int userId, int compId)
        {
            var logger = new LogHelper { Controller = "SAPApi", Username = AclHelper.GetUserName(userId), Action = "CreateWorkOrder" };
            var response = new JsonDetailedResponse();

            // All validation messages are joined with ", " into one failure message. Returning
            // here happens before the semaphore wait, so there is nothing to release.
            var validationErrors = ValidateContractData(data);
            if (validationErrors.Count > 0)
            {
                response.responseDetail.Add(new DetailedResponseFormat
                {
                    Identifier = data.ContractReferenceNumber,
                    Success = false,
                    Message = string.Join(", ", validationErrors)
                });
                return response;
            }

            // The wait sits outside the try, so the finally releases only a slot that was actually
            // taken. The lookup, insert or update and saves below run while the slot is held. The
            // background tasks started below may still be running after it is released.
            await _semaphoreForCreateWorkOrder.WaitAsync();
            try
            {
                using (CyrivelDataEntities DB = new CyrivelDataEntities())
                {
                    try
                    {
                        // A failure here is logged and swallowed, so the work order is still
                        // created or updated.
                        await CheckVendorDescription(compId, userId, data.VendorDescription);
                    }
                    catch (Exception ex)
                    {
                        await logger.LogAsync(compId, "CreateWorkOrder", $"Exception caught during contract ref no processing: {LogHelper.GetExceptionMessage(ex)}");
                    }

                    // Set in both branches to the saved receiving's id, which the interlink call
                    // below uses.
                    long receivingId = 0;

                    // OrderId, within the company, is the matching key. The lookup does not
                    // filter by IsActive.
                    var existingReceiving = DB.a_receiving.FirstOrDefault(s => s.SupplierRefNo == data.OrderId && s.CompanyId == compId);

                    if (existingReceiving == null)
                    {
                        var receiving = new a_receiving
                        {
                            CompanyId = compId,
                            WarehouseId = await GetWarehouseId(compId, userId, "Factory", data.SupplierDescription),
                            ReceivingRefNo = data.ContractReferenceNumber,
                            SupplierRefNo = data.OrderId,
                            DocType = "Pairing",
                            Remark = data.VendorDescription,
                            Remark2 = data.ContractStatus,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                        };

                        // Only "Approved" in any letter case, such as "approved", leaves the
                        // receiving open with no closer. Any other status closes it, stamped with
                        // the current user and time. The update branch applies the same rule.
                        if (data.ContractStatus.Equals("Approved", StringComparison.OrdinalIgnoreCase))
                        {
                            receiving.IsClosed = false;
                            receiving.ClosedBy = null;
                            receiving.ClosedDate = null;
                        }
                        else
                        {
                            receiving.IsClosed = true;
                            receiving.ClosedBy = userId;
                            receiving.ClosedDate = DateTime.Now;
                        }

                        DB.a_receiving.Add(receiving);
                        // Line numbers follow request order starting at 1, so three details get
                        // LineNo 1, 2 and 3.
                        var i = 0;

                        foreach (var detail in data.Details)
                        {
                            i++;

                            // The UOM lookup takes the item id, so the item must be resolved first
                            // for each detail.
                            var itemMasterId = await GetItemMasterId(compId, userId, detail.Sku);
                            var itemUomId = await GetItemUomId(compId, userId, itemMasterId, detail.UOM);

                            var receivingDetail = new a_receiving_detail
                            {
                                ReceivingId = receiving.ReceivingId,
                                LineNo = i,
                                ItemMasterId = itemMasterId,
                                Batch = detail.Country,
                                ItemUomId = itemUomId,
                                Qty = (decimal)detail.QtyOrdered,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                            };

                            DB.a_receiving_detail.Add(receivingDetail);
                        }

                        // One save inserts the header and all of its lines together.
                        await DB.SaveChangesAsync();

                        await logger.LogAsync(compId, "CreateWorkOrder", $"Work Order ({data.ContractReferenceNumber}) is created.");
                        // Read after the save, once the inserted header has its key.
                        receivingId = receiving.ReceivingId;

                        //for realtime dapper
                        var dapperOrderTran = new List<OrderTransactionModel>();

                        // The saved receiving is reloaded with its lines so the transaction
                        // snapshot reflects what was stored.
                        var tmpReceiving = await GetReceiving(receiving.ReceivingId);

                        // The first detail entry has no DetailId and carries the header's JSON.
                        // One more entry per receiving line is appended below, keyed by that
                        // line's id.
                        var orderTran = new OrderTransactionModel()
                        {
                            TransactionId = tmpReceiving.ReceivingId,
                            OrderType = OrderType.SAP,
                            TransactionDetail = new List<OrderTransactionDetailModel>() {
                                new OrderTransactionDetailModel {
                                    JsonNewValue = JsonConvert.SerializeObject(tmpReceiving)
                                }
                            }
                        };
                        orderTran.TransactionDetail.AddRange(tmpReceiving.a_receiving_detail.Select(s => new OrderTransactionDetailModel {
                            DetailId = s.ReceivingDetailId,
                            JsonNewValue = JsonConvert.SerializeObject(s)
                        }));

                        dapperOrderTran.Add(orderTran);

                        if (dapperOrderTran.Count > 0)
                        {
                            // Not awaited, so the response returns without waiting for this write.
                            // On failure the Dapper transaction is rolled back and the exception
                            // is discarded without logging.
                            _ = Task.Run(async () =>
                            {
                                using (var trans = ARModuleDapper.OpenTransaction())
                                {
                                    try
                                    {
                                        trans.CreateOrUpdateOrderTran(dapperOrderTran, userId);

                                        trans.Commit();
                                    }
                                    catch
                                    {
                                        trans.Rollback();
                                    }
                                }
                            });
                        }
                    }
                    else
                    {
                        // The warehouse is resolved again from the request's supplier description
                        // and compared with the stored one.
                        var existingWarehouseId = existingReceiving.WarehouseId;
                        var warehouseId = await GetWarehouseId(compId, userId, "Factory", data.SupplierDescription);

                        if (existingWarehouseId != warehouseId)
                        {
                            // Once any active line has a GeneratedQty above zero, the warehouse
                            // can no longer change. Returning here skips SaveChangesAsync, so none
                            // of the request's changes are saved.
                            if (existingReceiving.a_receiving_detail.Any(s => s.GeneratedQty > 0 && s.IsActive))
                            {
                                await logger.LogAsync(compId, "UpdateWorkOrder", $"Unable to update Work Order ({data.ContractReferenceNumber})'s outlet as pairing has started.");
                                response.responseDetail.Add(new DetailedResponseFormat
                                {
                                    Identifier = data.ContractReferenceNumber,
                                    Success = false,
                                    Message = $"Work Order ({data.ContractReferenceNumber}) has started pairing, unable to modify outlet."
                                });
                                return response;
                            }
                            else
                            {
                                // The new warehouse is only tracked here and is written with the
                                // rest of the update at the save below.
                                existingReceiving.WarehouseId = warehouseId;

                                await logger.LogAsync(compId, "UpdateWorkOrder", $"Outlet of Work Order ({data.ContractReferenceNumber}) has been updated.");
                            }
                        }

                        // Header fields are overwritten from the request on every update, whether
                        // or not they changed.
                        existingReceiving.ReceivingRefNo = data.ContractReferenceNumber;
                        existingReceiving.Remark = data.VendorDescription;
                        existingReceiving.Remark2 = data.ContractStatus;
                        existingReceiving.UpdatedBy = userId;
                        existingReceiving.UpdatedDate = DateTime.Now;

                        if (data.ContractStatus.Equals("Approved", StringComparison.OrdinalIgnoreCase))
                        {
                            existingReceiving.IsClosed = false;
                            existingReceiving.ClosedBy = null;
                            existingReceiving.ClosedDate = null;
                        }
                        else
                        {
                            existingReceiving.IsClosed = true;
                            existingReceiving.ClosedBy = userId;
                            existingReceiving.ClosedDate = DateTime.Now;
                        }

                        // Every active line is deactivated first. The loop below then either
                        // reactivates a matched line or adds new lines, so the request's lines
                        // replace the old ones.
                        foreach (var detail in existingReceiving.a_receiving_detail.Where(s => s.IsActive))
                        {
                            // Deactivated lines keep their row, stamped with who deactivated them
                            // and when, instead of being deleted.
                            detail.IsActive = false;
                            detail.DeactivatedBy = userId;
                            detail.DeactivatedDate = DateTime.Now;
                            DB.Entry(detail).State = EntityState.Modified;
                        }

                        var qty = existingReceiving.a_receiving_detail.Where(s => s.IsActive).OrderByDescending(s => s.LineNo).FirstOrDefault();
                        var rcv = qty == null ? 0 : qty.LineNo;

                        foreach (var detail in data.Details)
                        {
                            // Each request detail resolves its item before matching, so an unknown
                            // SKU goes through the same lookup used on create.
                            var itemMasterId = await GetItemMasterId(compId, userId, detail.Sku);

                            // The match is by item only, whether the line is active or not. A line
                            // found this way is made active again and gets a new Qty and
                            // UOM. If the request repeats a SKU, the second entry overwrites the
                            // first.
                            var currentDetail = existingReceiving.a_receiving_detail.FirstOrDefault(s => s.ItemMasterId == itemMasterId);
                            if (currentDetail == null)
                            {

                                var newLineNo = ++rcv;

                                // A line with no match in the stored lines is added with the next
                                // number from rcv.
                                var receivingDetailNew = new a_receiving_detail
                                {
                                    ReceivingId = existingReceiving.ReceivingId,
                                    LineNo = newLineNo,
                                    ItemMasterId = itemMasterId,
                                    Batch = detail.Country,
                                    ItemUomId = await GetItemUomId(compId, userId, itemMasterId, detail.UOM),
                                    Qty = (decimal)detail.QtyOrdered,
                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                };

                                DB.a_receiving_detail.Add(receivingDetailNew);
                            }
                            else
                            {
                                // A matched line is switched back on and takes the request's
                                // quantity and UOM. The Batch and LineNo it already had are kept.
                                currentDetail.IsActive = true;
                                currentDetail.Qty = (decimal)detail.QtyOrdered;
                                currentDetail.ItemUomId = await GetItemUomId(compId, userId, itemMasterId, detail.UOM);

                                currentDetail.UpdatedBy = userId;
                                currentDetail.UpdatedDate = DateTime.Now;
                                DB.Entry(currentDetail).State = EntityState.Modified;
                            }
                        }

                        // One save commits the header changes, deactivations, reactivations and
                        // new lines together.
                        await DB.SaveChangesAsync();

                        await logger.LogAsync(compId, "UpdateWorkOrder", $"Work Order ({data.ContractReferenceNumber}) is updated.");
                        receivingId = existingReceiving.ReceivingId;
                    }

                    // Reached after both the create and the update branch, so an approved contract
                    // starts the interlink call whether the record is new or existing.
                    if (data.ContractStatus.Equals("Approved", StringComparison.OrdinalIgnoreCase))
                    {
                        _ = Task.Run(async () =>
                        {
                            // Runs in the background, not awaited, and its outcome does not affect
                            // the response. The try below covers only the logging of the returned
                            // request data and responses.
                            var (requestData, apiResponses) = await APIInterlinkSO(userId, compId, receivingId); // only call interlink if approved

                            try
                            {
                                await logger.LogAsync(compId, "UpdateWorkOrderAPICallInterLinkSO",
                                    $"{requestData}{Environment.NewLine}{string.Join(Environment.NewLine, apiResponses)}");
                            }
                            catch (Exception ex)
                            {
                                // If logging fails, Serilog records the receiving id, the request
                                // data, and the first and last API responses.
                                Log.Error(ex, "id:{id} rslt:{requestData} api:{apiStart} api:{apiEnd} exception", receivingId, requestData, apiResponses.FirstOrDefault(), apiResponses.LastOrDefault());
                            }

                        });
                    }

                    response.responseDetail.Add(new DetailedResponseFormat
                    {
                        Identifier = data.ContractReferenceNumber,
                        Success = true,
                        Message = $"Work Order ({data.ContractReferenceNumber}) is {(existingReceiving == null ? "created" : "updated")}"
                    });
                    return response;
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the guarded block, including from either save, is logged
                // both through the helper and through Serilog, with the exception message attached
                // as context.
                logger.ExceptionLog(compId, "CreateWorkOrder", ex);
                Serilog.Log.ForContext("ExceptionMessage", LogHelper.GetExceptionMessage(ex)).ForContext("ExceptionMessage2", ex, true)
                    .Error(ex, "OrderId: {RefNo1}, ContractRef: {RefNo2} hit an exception error", data.OrderId, data.SupplierDescription);

                // The caller gets a generic failure message; the exception details are kept only
                // in the logs.
                var failedResponse = new DetailedResponseFormat
                {
                    Identifier = data.ContractReferenceNumber,
                    Success = false,
                    Message = $"Work Order ({data.ContractReferenceNumber}) hit an exception error! Please contact the administrator"
                };
                response.responseDetail.Add(failedResponse);
                return response;
            }
            finally
            {
                // Runs on every path after the wait, including the early return for the locked
                // warehouse, the success return and the exception path.
                _semaphoreForCreateWorkOrder.Release();
            }
        }
    }
}
