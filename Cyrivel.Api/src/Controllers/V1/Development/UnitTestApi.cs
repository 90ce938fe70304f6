/*
 * Static methods pass their company, user, address and serial arguments unchanged to the receiving
 * and issuance update routines. The controller holds no fields, so the calls share no state and
 * have no required order.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;

namespace Cyrivel.Api.Controllers.V1.Development
{
    public class UnitTestApi : Controller
    {
        public static void UnitTest_UpdateReceivingSerials(int compid, int userid, string username, string ipaddress, List<long> serials)
        {
            Receiving.UpdateReceivingSerials(compid, userid, username, ipaddress, serials);
        }

        public static void UnitTest_UpdatePickingOrderPairing(int userId, int compId, int warehouseId, string ipAddress, string userName, long orderId, List<long> details, List<long> serials)
        {
            
        }

        /// <summary>
        /// This wrapper takes the user before the company, in the same order as the Issuance call.
        /// The receiving wrapper takes the company first.
        /// </summary>
        public static void UnitTest_UpdateDeliveryOrderBySerials(int userId, string userName, int compId, string ipAddress, List<long> serials)
        {
            Issuance.UpdateDeliveryOrderBySerials(userId, userName, compId, ipAddress, serials);
        }
    }
}
