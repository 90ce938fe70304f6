/*
 * Receives anonymous posting requests for invalid, valid and expired transactions and hands each
 * to the core General logic along with the caller's IP address. Every action follows the same
 * sequence: build a logger tagged with controller, IP and action, log the serialized incoming
 * payload, call the logic, and log any failure as PostingError. A failure returned by the logic is
 * passed to the client unchanged, while a thrown exception becomes a failed response.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using JsonDataClass.Obrinor;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.Obrinor
{
    [Route("api/v2/obrinor/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class OutboundController : ControllerBase
    {
        private readonly IUserService _userService;

        public OutboundController(IUserService userService)
        {   
            _userService = userService;
        }
        
        [AllowAnonymous]
        [Route("PostInvalidTransaction")]
        [HttpPost]
        public async Task<JsonResult> PostInvalidTransaction(List<int> itemSerialList)
        {
            // Username is a placeholder dash because the action allows anonymous callers and no
            // user identity is looked up.
            LogHelper logger = new LogHelper()
            {
                Controller = "Obrinor",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = "-",
                Action = "PostInvalidTransaction"
            };
            // The payload is logged before any processing, so a request is recorded even when the
            // posting later fails or throws.
            await logger.LogAsync((int)LogMessageType.IncomingHttpRequest, "IncomingJson", JsonConvert.SerializeObject(itemSerialList)).ConfigureAwait(false);

            JsonResponse resp = new JsonResponse();
            // The IP is read again here for the logic call; it is the same value already placed on
            // the logger.
            string currentIP = HttpContext.Connection.RemoteIpAddress.ToString();

            try
            {
                // Unlike the other two actions, this one receives a bare list of integer serials
                // and sends no user id, only the caller's IP.
                resp = await General.PostInvalidTransactionObrinor(currentIP, itemSerialList);
                // A returned failure is logged only when it has a message. A failed response with
                // an empty message is returned without a PostingError entry.
                if (!resp.Success && !string.IsNullOrEmpty(resp.Message))
                {
                    await logger.LogAsync((int)LogMessageType.IncomingHttpRequest, "PostingError", resp.Message).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;


                // The client sees only e.Message, while the log gets the fuller text built by
                // GetExceptionMessage.
                await logger.LogAsync((int)LogMessageType.IncomingHttpRequest, "PostingError", LogHelper.GetExceptionMessage(e)).ConfigureAwait(false);
            }

            return new JsonResult(resp);
        }

        [AllowAnonymous]
        [Route("PostValidTransaction")]
        [HttpPost]
        public async Task<JsonResult> PostValidTransaction(JsonObrinorPostSerialBody requestBody)
        {
            LogHelper logger = new LogHelper()
            {
                Controller = "Obrinor",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = "-",
                Action = "PostValidTransaction"
            };
            await logger.LogAsync((int)LogMessageType.IncomingHttpRequest, "IncomingJson", JsonConvert.SerializeObject(requestBody)).ConfigureAwait(false);

            JsonResponse resp = new JsonResponse();
            string currentIP = HttpContext.Connection.RemoteIpAddress.ToString();

            try
            {
                // The user id comes from the request body rather than from an authenticated
                // identity, and is forwarded with the IP and the serial list.
                resp = await General.PostValidTransaction(requestBody.UserId, currentIP, requestBody.SerialList);
                if (!resp.Success && !string.IsNullOrEmpty(resp.Message))
                {
                    await logger.LogAsync((int)LogMessageType.IncomingHttpRequest, "PostingError", resp.Message).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;


                await logger.LogAsync((int)LogMessageType.IncomingHttpRequest, "PostingError", LogHelper.GetExceptionMessage(e)).ConfigureAwait(false);
            }

            return new JsonResult(resp);
        }

        [AllowAnonymous]
        [Route("PostExpiredTransaction")]
        [HttpPost]
        public async Task<JsonResult> PostExpiredTransaction(JsonObrinorPostSerialBody requestBody)
        {
            LogHelper logger = new LogHelper()
            {
                Controller = "Obrinor",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = "-",
                Action = "PostExpiredTransaction"
            };
            await logger.LogAsync((int)LogMessageType.IncomingHttpRequest, "IncomingJson", JsonConvert.SerializeObject(requestBody)).ConfigureAwait(false);

            JsonResponse resp = new JsonResponse();
            string currentIP = HttpContext.Connection.RemoteIpAddress.ToString();

            try
            {
                // Same flow as PostValidTransaction, differing only in the core method that
                // records the serials as expired.
                resp = await General.PostExpiredTransaction(requestBody.UserId, currentIP, requestBody.SerialList);
                if (!resp.Success && !string.IsNullOrEmpty(resp.Message))
                {
                    await logger.LogAsync((int)LogMessageType.IncomingHttpRequest, "PostingError", resp.Message).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;


                await logger.LogAsync((int)LogMessageType.IncomingHttpRequest, "PostingError", LogHelper.GetExceptionMessage(e)).ConfigureAwait(false);
            }

            return new JsonResult(resp);
        }
    }
}
