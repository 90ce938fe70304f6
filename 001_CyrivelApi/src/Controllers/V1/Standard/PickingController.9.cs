using Cyrivel.Api.Configuration;
using Cyrivel.Api.Services;
using Cyrivel.Core.Services.WarehouseManagement;
using Cyrivel.Data.Contexts;
using Cyrivel.Data.Models.WarehouseManagement.BusinessLogic.Picking;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class PickingController : ControllerBase
    {
    }
}
