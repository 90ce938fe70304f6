/*
 * Declares saving any request payload along with company, user and API method details, and reading
 * j_local_pending_data records from an HTTP context.
 */
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Cyrivel.Data.Model;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Core.V2.Models;
using Cyrivel.Sync.Model;

namespace Cyrivel.Api.Services
{
    public interface ILocalDataService
    {
        void SaveLocalData(HttpContext context, int compId, int userId, object data, string userName, string apiMethod);

        List<j_local_pending_data> GetMultiLocalData(HttpContext context);

    }
}
