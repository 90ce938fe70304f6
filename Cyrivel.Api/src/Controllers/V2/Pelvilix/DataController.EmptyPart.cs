using Cyrivel.Api.Models;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V2.Pelvilix
{
    /// <summary>
    /// Routes under api/v2/pelvilix/data, and IgnoreApi keeps every action here out of generated
    /// API descriptions. Class has no actions yet, so nothing is reachable.
    /// </summary>
    public partial class DataController : ControllerBase
    {
        
    }
}
