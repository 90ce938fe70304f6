/*
 * Exposes authorized POST endpoints for Pelvilix integration calls. Most actions read the caller's
 * company id, user id and username from the injected user service and pass them, with the posted
 * model and a true flag, to a matching static PelvilixAPI method. They then return that method's
 * response unchanged. The two GetM3DO actions also set an update flag from the model's ANTZDOId.
 * SpamM3 is excluded from routing by NonAction. It builds a goods receiving model from a stored
 * receiving record on a background task and returns an empty response at once.
 */
using Cyrivel.Data.Model;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Cyrivel.Core.Models;
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.Helpers;
using Cyrivel.Api.Services;
using Cyrivel.Core.V1.Logics.Integration.PELVILIX;
using Cyrivel.Api.Middleware;
using JsonDataClass.Pelvilix;
using JsonDataClass;
using GetM3DOModel = Cyrivel.Core.Models.Pelvilix.GetM3DOModel;
using GoodsReceivingModel = Cyrivel.Core.Models.Pelvilix.GoodsReceivingModel;
using DODNAdjustmentModel = Cyrivel.Core.Models.Pelvilix.DODNAdjustmentModel;

namespace Cyrivel.Api.Controllers.V1.Pelvilix
{
    /// <summary>
    /// Every action in this controller is routed under api/v1/pelvilix/OutboundApi.
    /// </summary>
    [Route("api/v1/pelvilix/[controller]")]
    [ApiController]
    public class OutboundApiController : ControllerBase
    {
        /// <summary>
        /// Source of the identity values each action sends on, so the caller's company and user
        /// come from the authenticated request rather than from the posted body.
        /// </summary>
        private readonly IUserService _userService;
        private readonly IConfiguration _configuration;

        public OutboundApiController(
            IUserService userService,
            IConfiguration configuration)
        {
            _userService = userService;
            _configuration = configuration;
        }       

        /// <summary>
        /// Logic API for GoodsReceiving
        /// </summary> 
        [Authorize]
        [Route("GoodsReceiving")]
        [HttpPost]
        public async Task<JsonDefaultResponse> GoodsReceiving(GoodsReceivingModel model)
        {
            // The same three lookups start every action, so company, user and username always
            // reach PelvilixAPI in this order.
            int CompId = _userService.GetUserCompanyId();
            int UserId = _userService.GetUserId();
            string Username = _userService.GetUsername();

            // The trailing 1 sits in the same argument position where SpamM3 passes its receiving
            // id.
            return await PelvilixAPI.GoodsReceiving(CompId, UserId, Username, model, true, "POASNReceiving", 1);
        }

        /// <summary>
        /// Logic API for POClose
        /// </summary> 
        [Authorize]
        [Route("POClose")]
        [HttpPost]
        public async Task<JsonDefaultResponse> POClose(POCloseModel model)
        {
            int CompId = _userService.GetUserCompanyId();
            int UserId = _userService.GetUserId();
            string Username = _userService.GetUsername();

            return await PelvilixAPI.POClose(CompId, UserId, Username, model, true);
        }

        /// <summary>
        /// Logic API for DODNRequest
        /// </summary> 
        [Authorize]
        [Route("DODNRequest")]
        [HttpPost]
        public async Task<JsonDefaultResponse> DODNRequest(DODNAdjustmentModel model)
        {
            int CompId = _userService.GetUserCompanyId();
            int UserId = _userService.GetUserId();
            string Username = _userService.GetUsername();

            return await PelvilixAPI.DODNRequest(CompId, UserId, Username, model, true);
        }

        /// <summary>
        /// Logic API for TransferInConfirmation
        /// </summary> 
        [Authorize]
        [Route("TransferInConfirmation")]
        [HttpPost]
        public async Task<JsonDefaultResponse> TransferInConfirmation(TransferInConfirmationModel model)
        {
            int CompId = _userService.GetUserCompanyId();
            int UserId = _userService.GetUserId();
            string Username = _userService.GetUsername();

            return await PelvilixAPI.TransferInConfirmation(CompId, UserId, Username, model, true);
        }

        /// <summary>
        /// Logic API for SyncInventoryAdjustment
        /// </summary> 
        [Authorize]
        [Route("SyncInventoryAdjustment")]
        [HttpPost]
        public async Task<JsonDefaultResponse> SyncInventoryAdjustment(SyncInventoryAdjustmentModel model)
        {
            int CompId = _userService.GetUserCompanyId();
            int UserId = _userService.GetUserId();
            string Username = _userService.GetUsername();

            // Passes the posted adjustment model through untouched; any validation or result
            // shaping happens inside PelvilixAPI.
            return await PelvilixAPI.SyncInventoryAdjustment(CompId, UserId, Username, model, true);
        }

        /// <summary>
        /// Logic API for SyncShipment
        /// </summary> 
        [Authorize]
        [Route("SyncShipment")]
        [HttpPost]
        public async Task<JsonDefaultResponse> SyncShipmentAdjustment(SyncShipmentModel model)
        {
            int CompId = _userService.GetUserCompanyId();
            int UserId = _userService.GetUserId();
            string Username = _userService.GetUsername();

            // Clients call the route name SyncShipment, not the C# method name, so renaming the
            // method does not change the URL.
            return await PelvilixAPI.SyncShipmentAdjustment(CompId, UserId, Username, model, true);
        }

        /// <summary>
        /// Logic API for GetDONumber
        /// </summary> 
        [Authorize]
        [Route("GetM3DO")]
        [HttpPost]
        public async Task<PelvilixJsonDOResponse> GetM3DO(GetM3DOModel model)
        {
            int CompId = _userService.GetUserCompanyId();
            int UserId = _userService.GetUserId();
            string Username = _userService.GetUsername();

            // UpdateCYRIVEL is true only when ANTZDOId is positive. For example, an ANTZDOId of 15
            // gives true, while 0 or -3 gives false.
            return await PelvilixAPI.GetDONumber(CompId, UserId, Username, model, true, "DONumberRetrieval", UpdateCYRIVEL: model.ANTZDOId > 0 ? true : false);
        }

        /// <summary>
        /// Logic API for GetDONumber
        /// This is for Multiple destination
        /// </summary> 
        [Authorize]
        [Route("GetM3DO2")]
        [HttpPost]
        public async Task<PelvilixJsonDOResponse> GetM3DO2(GetM3DOModel model)
        {
            int CompId = _userService.GetUserCompanyId();
            int UserId = _userService.GetUserId();
            string Username = _userService.GetUsername();

            // Uses the same flag rule and operation name as GetM3DO but calls GetDONumber2, the
            // variant for multiple destinations.
            return await PelvilixAPI.GetDONumber2(CompId, UserId, Username, model, true, "DONumberRetrieval", UpdateCYRIVEL: model.ANTZDOId > 0 ? true : false);
        }

        /// <summary>
        /// SPAM M3
        /// </summary> 
        [NonAction]
        [Authorize]
        [Route("SpamM3")]
        [HttpPost]
        public async Task<PelvilixJsonDOResponse> SpamM3(int id)
        {
            // This empty response is returned without waiting for the background work, so it never
            // reflects that work's outcome.
            PelvilixJsonDOResponse pelvilixJsonDOResponse = new PelvilixJsonDOResponse();

            // The context is created here and captured by the background task, which keeps using
            // it after this method has returned.
            CyrivelDataEntities db = new CyrivelDataEntities();

            int CompId = _userService.GetUserCompanyId();
            int UserId = _userService.GetUserId();
            string Username = _userService.GetUsername();

            // Overwriting the parameter means the value passed in is ignored: the lookup below
            // searches for key 0, and 0 is also passed on to GoodsReceiving.
            id = 0; //pause write to m3

            // The task is discarded, so the caller does not wait for it and its exceptions are not
            // surfaced in the response.
            _ = Task.Run(async () =>
            {
                // Navigation properties such as a_vendor and a_receiving_detail are read below
                // from this record.
                var rcv = await db.a_receiving.FindAsync(id);

                // Maps the receiving record to the outbound model. The warehouse code is resolved
                // through StandardHelper, the receiving reference becomes SUDO and the vendor code
                // becomes SUNO. WHSL is fixed to M1APRV and BRE2 is left empty. Each detail line
                // carries its line number, item code, supplier reference and carton number. Its
                // quantity is cast to int, which truncates, so 12.7 is sent as "12". Its date is
                // today's date in yyyyMMdd form, and OEND is fixed to "0".
                var model = new GoodsReceivingModel
                {
                    WHLO = StandardHelper.GetWarehouse(rcv.WarehouseId).Code,
                    SUDO = rcv.ReceivingRefNo,
                    WHSL = "M1APRV",
                    SUNO = rcv.a_vendor.Code,
                    BRE2 = "",
                    GoodsReceivingDetails = rcv.a_receiving_detail.Select(s => new GoodsReceivingDetails
                    {
                        RIDL = s.LineNo.ToString(),
                        ITNO = s.a_item_master.Code,
                        RIDN = s.SupplierRefNo,
                        QTY = ((int)s.Qty).ToString(),
                        PACN = s.CtnNumber,
                        GEDT = DateTime.Today.ToString("yyyyMMdd"),
                        OEND = "0"
                    }).ToList()
                };

                // The returned result is assigned but not used, so nothing from this call reaches
                // the HTTP caller.
                var json = await PelvilixAPI.GoodsReceiving(CompId, UserId, Username, model, true, "POASNReceiving", id);
            });

            return pelvilixJsonDOResponse;
        }
    }
}
