/*
 * Declares a controller routed at api/v1/Ocean/Inbound/generalService with only a parameterless
 * constructor and no actions, so it serves no endpoints.
 */
using Microsoft.AspNetCore.SignalR.Protocol;
using Cyrivel.Api.Services;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Models;
using Cyrivel.Core.V1.Logics.Integration.OCEAN;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Core.Helpers;

namespace Cyrivel.Api.Controllers.V1.Ocean.Inbound
{
    [Route("api/v1/Ocean/Inbound/[controller]")]
    [ApiController]
    public class generalServiceController : Controller
    {
        public generalServiceController()
        {
        }
    }
}
