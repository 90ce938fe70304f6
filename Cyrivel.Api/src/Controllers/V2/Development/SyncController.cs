/*
 * Registers an API controller under api/v2/Development/Sync and keeps the injected user service
 * for its requests.
 */
using Cyrivel.Api.Services;
using Microsoft.AspNetCore.Mvc;

namespace Cyrivel.Api.Controllers.V2.Development
{
	[Route("api/v2/Development/[controller]")]
	[ApiController]
	public class SyncController : ControllerBase
	{
		private readonly IUserService _userService;

		public SyncController(IUserService userService)
		{
			_userService = userService;
		}
	}
}
