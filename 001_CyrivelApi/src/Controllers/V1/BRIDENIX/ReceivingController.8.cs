using Cyrivel.Core;
using Cyrivel.Core.Dto;
using Cyrivel.Core.Dto.BRIDENIX;
using Cyrivel.Core.Manager;
using Cyrivel.Data;
using Cyrivel.Data.Models;
using Cyrivel.Data.Models.CoreModels;
using Cyrivel.Data.Models.Models.Dto;
using Cyrivel.Data.Service;
using Cyrivel.Logger;
using Cyrivel.Sync;
using Cyrivel.Sync.DBModel.BRIDENIX;
using Cyrivel.Sync.DBModel.OAuth;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using System.IO.Compression;
using static Cyrivel.Core.ClientLogPublisher;

namespace Cyrivel.Api.Controllers.V1.BRIDENIX
{
    /// <summary>
    /// 收货
    /// </summary>
    public partial class ReceivingController : ControllerBase
    {
    }
}
