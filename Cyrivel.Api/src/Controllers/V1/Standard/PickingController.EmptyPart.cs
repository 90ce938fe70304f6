using Cyrivel.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class PickingController : ControllerBase
    {
    }
}
