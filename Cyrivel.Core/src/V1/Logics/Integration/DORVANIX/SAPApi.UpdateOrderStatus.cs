/*
 * Applies a close or cancel request from an external order feed to an existing inbound receiving
 * record or outbound delivery order. The payload is validated first. The code then branches on
 * DocType (and ASNType for ASN documents) to look up either an a_receiving row by ReceivingRefNo
 * or an a_delivery_order row by DeliveryRefNo. It checks the record's current flags and hands the
 * work to ClosePO, CancelPO, CloseRDOASN, CancelRDOASN, CloseDO or CancelDO, each receiving the
 * same database context and logger. Every exit, including the exception handler, adds exactly one
 * DetailedResponseFormat keyed by the order number to the returned response.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Dorvanix.SAP;
using Serilog;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class SAPApi
    {
        /// <summary>
        /// compId and userId are not used in any lookup here. They are only forwarded to the
        /// close/cancel handlers and the exception log. The result always holds a single entry, so
        /// callers can read responseDetail[0].
        /// </summary>
        public async Task<JsonDetailedResponse> UpdateOrderStatus(int compId, int userId, DorvanixOrderStatusJson data)
        {
            // The resolved user name only feeds the logger below, so handler and exception logs
            // carry who triggered the update.
            string username = AclHelper.GetUserName(userId);

            // One logger instance is created per call and passed into every handler. Their log
            // lines share the same controller, action and user tags.
            var logger = new Cyrivel.Core.V2.Helpers.LogHelper
            {
                Controller = "SAPApi",
                Username = username,
                Action = "UpdateOrderStatus"
            };
            // A fresh response is built here and filled with exactly one entry before each return,
            // so no branch ever returns an empty or multi-entry list.
            JsonDetailedResponse resp = new JsonDetailedResponse();

            // Validation runs before the try block, so an exception thrown inside
            // ValidateOrderStatusData is not turned into the generic error entry by the catch
            // below.
            var validationErrors = ValidateOrderStatusData(data);
            if (validationErrors.Count > 0)
            {
                // All validation messages are merged into one entry; two errors "A" and "B" become
                // the message "A, B".
                resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = string.Join(", ", validationErrors) });
                return resp;
            }
            try
            {
                // The context stays open while the handlers run because they receive it together
                // with the entity it is tracking. It is disposed when any return leaves the using
                // block.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // DocType and ASNType are matched with case-sensitive ==, while Status is
                    // compared ignoring case. So "po" falls through to the invalid DocType reply,
                    // but "cl" still counts as a close request.
                    if (data.DocType == "PO")
                    {
                        // The match is on the reference number alone, using a synchronous query
                        // that takes the first row if several share it.
                        a_receiving existReceiving = db.a_receiving.FirstOrDefault(s => s.ReceivingRefNo == data.OrderNumber);
                        if (existReceiving == null)
                        {
                            resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) not found" });
                            return resp;
                        }
                        else if (string.Equals(data.Status, "CL", StringComparison.OrdinalIgnoreCase))
                        {
                            // Status "CL" is tested before DeletionFlag, so a payload carrying
                            // both is treated as a close. A receiving that is already received or
                            // closed is refused without calling ClosePO.
                            if (existReceiving.IsReceived || existReceiving.IsClosed)
                            {
                                resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) already received/closed" });
                                return resp;
                            }
                            // The handler's own result entry is passed through unchanged, so its
                            // Success and Message decide the outcome for the caller.
                            var respDetail = await ClosePO(compId, userId, data, logger, db, existReceiving);
                            resp.responseDetail.Add(respDetail);
                            return resp;
                        }
                        else if (data.DeletionFlag == "1")
                        {
                            // A second cancel request for the same receiving is answered with a
                            // failure rather than re-running CancelPO.
                            if (existReceiving.IsCancelled)
                            {
                                resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) already cancelled" });
                                return resp;
                            }

                            // Only receivings whose DocType is "POIgnore" get this extra check;
                            // other PO receivings go straight to CancelPO.
                            if (existReceiving.DocType == "POIgnore")
                            {
                                // Looks at child receivings whose RefReceivingId points at this
                                // one and that are active and not cancelled. It asks whether any
                                // of their detail lines still has an active serial. The whole test
                                // is sent to the database as one AnyAsync query.
                                bool isHaveSerial = await db.a_receiving.Where(s => s.RefReceivingId == existReceiving.ReceivingId && s.IsActive && !s.IsCancelled).SelectMany(asn => asn.a_receiving_detail).AnyAsync(detail => detail.a_receiving_serial.Any(serial => serial.IsActive));
                                if (isHaveSerial)
                                {
                                    resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) having active serials" });
                                    return resp;
                                }
                            }
                            // Cancellation is delegated with the tracked entity, so any changes
                            // CancelPO makes apply to this same instance.
                            var respDetail = await CancelPO(compId, userId, data, logger, db, existReceiving);
                            resp.responseDetail.Add(respDetail);
                            return resp;
                        }
                        else
                        {
                            // Reached when the record exists but neither close nor cancel was
                            // requested, for example Status "OP" with DeletionFlag "0".
                            resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) invalid Status or DeletionFlag" });
                            return resp;
                        }
                    }
                    else if (data.DocType == "ASN")
                    {
                        // An ASN of type "PO" follows the same flow as the PO branch above, except
                        // that no active-serial check is made before cancelling.
                        if (data.ASNType == "PO")
                        {
                            // Same reference-number lookup as the PO branch; a missing row is
                            // reported with both DocType and ASNType in the message.
                            a_receiving existReceiving = db.a_receiving.FirstOrDefault(s => s.ReceivingRefNo == data.OrderNumber);
                            if (existReceiving == null)
                            {
                                resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} {data.ASNType} Order ({data.OrderNumber}) not found" });
                                return resp;
                            }
                            else if (string.Equals(data.Status, "CL", StringComparison.OrdinalIgnoreCase))
                            {
                                // Received or closed receivings cannot be closed again.
                                if (existReceiving.IsReceived || existReceiving.IsClosed)
                                {
                                    resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) already received/closed" });
                                    return resp;
                                }
                                // The close is handled by the same ClosePO used for plain PO
                                // documents.
                                var respDetail = await ClosePO(compId, userId, data, logger, db, existReceiving);
                                resp.responseDetail.Add(respDetail);
                                return resp;
                            }
                            else if (data.DeletionFlag == "1")
                            {
                                // An already cancelled receiving is refused before CancelPO runs.
                                if (existReceiving.IsCancelled)
                                {
                                    resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) already cancelled" });
                                    return resp;
                                }
                                // Cancellation also reuses CancelPO.
                                var respDetail = await CancelPO(compId, userId, data, logger, db, existReceiving);
                                resp.responseDetail.Add(respDetail);
                                return resp;
                            }
                            else
                            {
                                // Neither "CL" nor DeletionFlag "1" was supplied for an existing
                                // ASN PO receiving.
                                resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) invalid Status or DeletionFlag" });
                                return resp;
                            }
                        }
                        else if (data.ASNType == "RDO")
                        {
                            // For an RDO ASN, a delivery order is looked up first, but only one
                            // whose parent order has IsTransfer set. A non-transfer delivery order
                            // with the same reference is ignored here.
                            a_delivery_order existDO = await db.a_delivery_order.FirstOrDefaultAsync(s => s.DeliveryRefNo == data.OrderNumber && s.a_order.IsTransfer);

                            if (existDO == null)
                            {
                                // When no transfer delivery order matches, the same reference is
                                // retried against receivings, and that record goes through the PO
                                // close/cancel handlers.
                                a_receiving existReceiving = await db.a_receiving.FirstOrDefaultAsync(s => s.ReceivingRefNo == data.OrderNumber);

                                if (existReceiving == null)
                                {
                                    resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} {data.ASNType} Order ({data.OrderNumber}) not found" });
                                    return resp;
                                }

                                // Close takes precedence over cancel here too; a received or
                                // closed receiving is refused.
                                if (string.Equals(data.Status, "CL", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (existReceiving.IsReceived || existReceiving.IsClosed)
                                    {
                                        resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) already received/closed" });
                                        return resp;
                                    }

                                    // A receiving found by this fallback is closed with ClosePO,
                                    // not with the RDO-specific handler.
                                    var respDetail = await ClosePO(compId, userId, data, logger, db, existReceiving);
                                    resp.responseDetail.Add(respDetail);
                                    return resp;
                                }
                                else if (data.DeletionFlag == "1")
                                {
                                    // Repeat cancellations of the fallback receiving are refused.
                                    if (existReceiving.IsCancelled)
                                    {
                                        resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) already cancelled" });
                                        return resp;
                                    }

                                    // The fallback receiving is cancelled through CancelPO.
                                    var respDetail = await CancelPO(compId, userId, data, logger, db, existReceiving);
                                    resp.responseDetail.Add(respDetail);
                                    return resp;
                                }

                                // An existing receiving with neither close nor cancel requested
                                // gets the same "not found" wording used when no receiving exists
                                // at all.
                                resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} {data.ASNType} Order ({data.OrderNumber}) not found" });
                                return resp;
                            }

                            // From here on a transfer delivery order was found, and the
                            // RDO-specific handlers apply.
                            if (string.Equals(data.Status, "CL", StringComparison.OrdinalIgnoreCase))
                            {
                                // Only IsReceived blocks a close of the delivery order; no closed
                                // flag is consulted in this branch.
                                if (existDO.IsReceived)
                                {
                                    resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} {data.ASNType} Order ({data.OrderNumber}) already received" });
                                    return resp;
                                }

                                // CloseRDOASN works on the delivery order entity rather than on a
                                // receiving.
                                var respDetail = await CloseRDOASN(compId, userId, data, logger, db, existDO);
                                resp.responseDetail.Add(respDetail);
                                return resp;
                            }
                            else if (data.DeletionFlag == "1")
                            {
                                // A delivery order already marked cancelled is refused before
                                // CancelRDOASN runs.
                                if (existDO.IsCancelled)
                                {
                                    resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} {data.ASNType} Order ({data.OrderNumber}) already cancelled" });
                                    return resp;
                                }

                                // CancelRDOASN receives the tracked delivery order and the shared
                                // context.
                                var respDetail = await CancelRDOASN(compId, userId, data, logger, db, existDO);
                                resp.responseDetail.Add(respDetail);
                                return resp;
                            }
                            else
                            {
                                // Status and DeletionFlag requested neither action on the found
                                // delivery order.
                                resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) invalid Status or DeletionFlag" });
                                return resp;
                            }
                        }
                        else
                        {
                            // Any ASNType other than "PO" or "RDO", including null, ends here; the
                            // message puts ASNType before DocType.
                            resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.ASNType} {data.DocType} Order ({data.OrderNumber}) invalid ASNType" });
                            return resp;
                        }
                    }
                    else if (data.DocType == "ECOM" || data.DocType == "STO" || data.DocType == "RPO" || data.DocType == "RDO" || data.DocType == "EXPT")
                    {
                        // Outbound document types are looked up by DeliveryRefNo with no
                        // IsTransfer filter, unlike the RDO ASN lookup above.
                        a_delivery_order existDO = await db.a_delivery_order.FirstOrDefaultAsync(s => s.DeliveryRefNo == data.OrderNumber);
                        if (existDO == null)
                        {
                            resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) not found" });
                            return resp;
                        }
                        else if (string.Equals(data.Status, "CL", StringComparison.OrdinalIgnoreCase))
                        {
                            // Of the outbound types, only ECOM can be closed through this method,
                            // and only while the delivery order has not been issued.
                            if (data.DocType == "ECOM")
                            {
                                if (existDO.IsIssued)
                                {
                                    resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) already issued" });
                                    return resp;
                                }
                                // CloseDO is additionally handed the delivery order's own
                                // reference number.
                                var respDetail = await CloseDO(compId, userId, data, logger, db, existDO, existDO.DeliveryRefNo);
                                resp.responseDetail.Add(respDetail);
                                return resp;
                            }
                            else if (data.DocType == "STO" || data.DocType == "RPO")
                            {
                                // STO and RPO close requests are refused and pointed at another
                                // API.
                                resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) not allow to close. Please use PostDOUpdate api." });
                                return resp;
                            }
                            else
                            {
                                // RDO and EXPT close requests land here and are refused with a
                                // pointer to the web application.
                                resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) not allow to close. Please use web app." });
                                return resp;
                            }

                        }
                        else if (data.DeletionFlag == "1")
                        {
                            // An already cancelled delivery order is refused before any serial
                            // check.
                            if (existDO.IsCancelled)
                            {
                                resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) already cancelled" });
                                return resp;
                            }

                            // ECOM, STO and EXPT cannot be cancelled while any serial on the order
                            // is linked to an active picking serial. RPO and RDO skip this check.
                            if (data.DocType == "ECOM" || data.DocType == "STO" || data.DocType == "EXPT")
                            {
                                // The check walks the navigation collections of the loaded
                                // delivery order, from detail lines to their serials to each
                                // serial's picking serial.
                                if (existDO.a_delivery_order_detail.SelectMany(x => x.a_delivery_order_serial).Any(d => d.a_picking_serial.IsActive))
                                {
                                    resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) not allow to cancel. Please unpick all serials on HHT then try to cancel again" });
                                    return resp;
                                }
                            }

                            // CancelDO handles the cancel for every outbound type that passed the
                            // checks above.
                            var respDetail = await CancelDO(compId, userId, data, logger, db, existDO);
                            resp.responseDetail.Add(respDetail);
                            return resp;
                        }
                        else
                        {
                            // Reached when an existing outbound order got neither "CL" nor
                            // DeletionFlag "1".
                            resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) invalid Status or DeletionFlag" });
                            return resp;
                        }
                    }
                    else if (data.DocType == "GI")
                    {
                        // GI documents are stored as receivings and found by ReceivingRefNo, like
                        // PO.
                        a_receiving existReceiving = db.a_receiving.FirstOrDefault(s => s.ReceivingRefNo == data.OrderNumber);
                        if (existReceiving == null)
                        {
                            resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) not found" });
                            return resp;
                        }
                        else if (string.Equals(data.Status, "CL", StringComparison.OrdinalIgnoreCase))
                        {
                            // GI records are never closed through this method, whatever their
                            // current flags.
                            resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) not allow to close." });
                            return resp;
                        }
                        else if (data.DeletionFlag == "1")
                        {
                            // Repeat cancellations of a GI receiving are refused.
                            if (existReceiving.IsCancelled)
                            {
                                resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) already cancelled" });
                                return resp;
                            }
                            // Unlike PO, where the check only applies to "POIgnore" receivings,
                            // every GI cancel checks active, non-cancelled child receivings for
                            // active serials.
                            bool isHaveSerial = await db.a_receiving.Where(s => s.RefReceivingId == existReceiving.ReceivingId && s.IsActive && !s.IsCancelled).SelectMany(asn => asn.a_receiving_detail).AnyAsync(detail => detail.a_receiving_serial.Any(serial => serial.IsActive));
                            if (isHaveSerial)
                            {
                                resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) having active serials" });
                                return resp;
                            }

                            // GI cancellation reuses CancelPO with the found receiving.
                            var respDetail = await CancelPO(compId, userId, data, logger, db, existReceiving);
                            resp.responseDetail.Add(respDetail);
                            return resp;
                        }
                        else
                        {
                            // An existing GI receiving with neither close nor cancel requested.
                            resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) invalid Status or DeletionFlag" });
                            return resp;
                        }
                    }
                    else
                    {
                        // Any other DocType, including null or a different letter case of a known
                        // type, is rejected here.
                        resp.responseDetail.Add(new DetailedResponseFormat { Identifier = data.OrderNumber, Success = false, Message = $"{data.DocType} Order ({data.OrderNumber}) invalid DocType" });
                        return resp;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is recorded twice: once through the per-call logger tied to
                // compId, and once through Serilog. The Serilog entry carries the extracted
                // message, the destructured exception, and the order number and DocType as
                // properties.
                logger.ExceptionLog(compId, "UpdateOrderStatus", ex);
                Log.ForContext("ExceptionMessage", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(ex))
                    .ForContext("ExceptionMessage2", ex, true)
                    .Error(ex, "Order Number: {RefNo1}, Doc Type: {RefNo2} hit an exception error", data.OrderNumber, data.DocType);
                // The caller only receives a generic failure message; the exception details remain
                // in the logs.
                resp.responseDetail.Add(new DetailedResponseFormat()
                {
                    Identifier = data.OrderNumber,
                    Message = $"{data.DocType} Order ({data.OrderNumber}) hit an exception error! Please contact the administrator",
                    Success = false
                });
                return resp;
            }
        }
    }
}
