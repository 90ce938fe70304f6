/*
 * Runs analytic processing for the caller's company and user over a year, a month or a single day
 * chosen from the optional query values. With no date given, it processes the current month. A
 * year alone selects a year run, a year and month select a month run, and a full date selects a
 * day run. Any other combination returns 400 before the service is reached, and an exception
 * thrown by the service is also returned as 400 with its message.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Services;
using JsonDataClass;
using JsonDataClass.Standard;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    [Route("api/v1/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class AnalyticController : ControllerBase
    {
        private readonly IUserService _userService;

        public AnalyticController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// process analytic
        /// </summary>
        [ApiKeyOrTokenAuthorize]
        [HttpPost("Process")]
        public async Task<IActionResult> Process(int year = 0, int month = 0, int day = 0)
        {
            AnalyticProcessType processType;
            // All three values at zero mean "now": a call made during March processes March of the
            // current year as a month run, with day reset to 0.
            if (year == 0 && month == 0 && day == 0)
            {
                DateTime curDate = DateTime.Now;
                year = curDate.Year; month = curDate.Month; day = 0;
                processType = AnalyticProcessType.Month;
            }
            else if (year > 0 && month == 0 && day == 0)
            {
                processType = AnalyticProcessType.Year;
            }
            else if (year > 0 && month > 0 && month <= 12 && day == 0)
            {
                processType = AnalyticProcessType.Month;
            }
            else if (year > 0 && month > 0 && month <= 12 && day > 0 && day <= DateTime.DaysInMonth(year, month))
            {
                // Because of the && short-circuit, DaysInMonth is only called once month is known
                // to be 1–12. Day 29 of February in a non-leap year fails this check and ends in
                // BadRequest.
                processType = AnalyticProcessType.Day;
            }
            else
            {
                return BadRequest("Invalid date");
            }

            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            // Company and user ids are read before the try block, so only failures inside
            // AnalyticService.Process are turned into a 400 carrying the exception message.
            try
            {
                var service = new AnalyticService();
                await service.Process(compId, userId, processType, year, month, day);
                return Ok();
            }
            catch (Exception ex) { return BadRequest(ex.Message); }
        }

    }

}
