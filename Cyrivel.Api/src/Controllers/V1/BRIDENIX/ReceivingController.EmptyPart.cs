using Cyrivel.Core;
using Cyrivel.Data;
using Cyrivel.Data.Models;
using Cyrivel.Sync;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using System.IO.Compression;

namespace Cyrivel.Api.Controllers.V1.BRIDENIX
{
    /// <summary>
    /// 收货
    /// </summary>
    public partial class ReceivingController : ControllerBase
    {
    }
}
