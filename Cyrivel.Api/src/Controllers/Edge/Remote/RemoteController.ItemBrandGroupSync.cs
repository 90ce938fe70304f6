/*
 * These actions let an authenticated remote client pull reference data from the server: brands,
 * brand extensions, colors, custom fields and their details, company extensions, currencies,
 * conditions, transfer types, item groups and item group extensions. Every action follows the same
 * path. It builds a LogHelper from the caller's context and passes lastSyncDate and fullSync
 * straight to the matching SyncDatabase query. It fills a response object with the rows plus
 * Success and Message, turns exceptions from the query into a failed response instead of an HTTP
 * error status, and compresses the result when SyncDatabase.CompressedTransmission is set. Some
 * entities also have their audit user fields rewritten before they are returned.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace Cyrivel.Api.Controllers.Edge.Remote
{
	public partial class RemoteController : ControllerBase
	{
		/// <summary>
		/// Authorize requires an authenticated caller. IgnoreApi keeps this action out of the
		/// generated API description, so the SwaggerOperation summary does not appear in the
		/// published documentation.
		/// </summary>
		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetItemBrand")]
		[ApiExplorerSettings(IgnoreApi = true)]
		[HttpGet]
		public async Task<JsonResult> GetItemBrand(DateTime lastSyncDate,bool fullSync)
		{
			// Only Success, Message and Brands are assigned below. On the failure paths, Brands
			// keeps whatever default the JsonSyncItemBrand type gives it.
			JsonSyncItemBrand resp = new JsonSyncItemBrand();
			// The logger is created before the try block so the catch block can use it. It records
			// the controller label, the client IP, the current user name and an action label for
			// this request.
			LogHelper Logger = new LogHelper()
			{
				Controller = "RemoteApi",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetItemBrandItemBrand"
			};

			try
			{
				// Only this awaited query and the processing that follows sit inside the try.
				// Exceptions thrown here become a failed response rather than escaping the action.
				var itemBrands = await SyncDatabase.GetItemBrands(lastSyncDate, fullSync);
				// A null result and an empty result both take the else branch. An incremental sync
				// with nothing new therefore returns Success false with "No brand found", not an
				// empty list with Success true. A client must read Message to tell "nothing
				// changed" apart from an error.
				if (itemBrands != null && itemBrands.ToList().Count != 0)
				{
					foreach (var split in itemBrands)
					{
						// CreatedBy is set to 1 on every record, whatever value the query
						// returned.
						split.CreatedBy = 1;
						// This rewrite keeps nullness but replaces any id with 1. For example,
						// DeactivatedBy 42 becomes 1 and a null DeactivatedBy stays null. The
						// response still shows whether a deactivating user was recorded, but not
						// which user it was. The next line treats UpdatedBy the same way.
						split.DeactivatedBy = split.DeactivatedBy.HasValue ? 1 : null;
						split.UpdatedBy = split.UpdatedBy.HasValue ? 1 : null;
					}
					// ToList is called again here, and the resulting list is what gets serialised
					// as Brands.
					resp.Brands = itemBrands.ToList();
					resp.Success = true;
				}
				else
				{
					resp.Success = false;
					resp.Message = "No brand found";
				}

			}
			catch (Exception ex)
			{
				// The raw exception message is returned to the client in Message. The action still
				// completes normally and returns a JsonResult.
				resp.Success = false;
				resp.Message = ex.Message;
				// The error is written to the log only when the current user's company has
				// EnableDebugMode set. Otherwise the failure shows up only in the response body.
				if (_userService.GetUserCompany().EnableDebugMode)
				{
					Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]", null);
				}
			}

			// Compression depends on this server-side SyncDatabase setting, not on anything in the
			// request. Success and failure responses are treated the same, so the client has to
			// expect whichever format is configured. The == true comparison sends plain JSON when
			// the value is false or, if the type is nullable, null.
			if (SyncDatabase.CompressedTransmission == true)
			{
				// JsonResult wraps whatever CompressionHelper.CompressJson returns. The body is
				// that value serialised, not the shape of resp.
				return new JsonResult(CompressionHelper.CompressJson(resp));
			}

			return new JsonResult(resp);
		}


		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetItemBrandExt")]
		[ApiExplorerSettings(IgnoreApi = true)]
		[HttpGet]
		public async Task<JsonResult> GetItemBrandExt(DateTime lastSyncDate,bool fullSync)
		{
			JsonSyncItemBrandExt resp = new JsonSyncItemBrandExt();
			LogHelper Logger = new LogHelper()
			{
				Controller = "RemoteApi",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetItemBrandExt"
			};

			try
			{
				var itemBrands = await SyncDatabase.GetItemBrandExts( lastSyncDate, fullSync);
				// As with brands, a null or empty result returns Success false. Here the message
				// is "No brand extension found".
				if (itemBrands != null && itemBrands.ToList().Count != 0)
				{
					resp.BrandExts = itemBrands.ToList();
					resp.Success = true;
				}
				else
				{
					resp.Success = false;
					resp.Message = "No brand extension found";
				}

			}
			catch (Exception ex)
			{
				resp.Success = false;
				resp.Message = ex.Message;
				if (_userService.GetUserCompany().EnableDebugMode)
				{
					Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]", null);
				}
			}

			// Brand extension responses follow the same SyncDatabase.CompressedTransmission switch
			// as the other actions.
			if (SyncDatabase.CompressedTransmission == true)
			{
				return new JsonResult(CompressionHelper.CompressJson(resp));
			}

			return new JsonResult(resp);
		}

		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetItemColor")]
		[ApiExplorerSettings(IgnoreApi = true)]
		[HttpGet]
		public async Task<JsonResult> GetItemColor(DateTime lastSyncDate,bool fullSync)
		{
			JsonSyncItemColor resp = new JsonSyncItemColor();
			LogHelper Logger = new LogHelper()
			{
				Controller = "RemoteApi",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetItemColor"
			};

			try
			{
				var itemColors = await SyncDatabase.GetItemColors(lastSyncDate, fullSync);
				// When there are no colors, the response carries Success false with "No item color
				// found" rather than an empty Colors list.
				if (itemColors != null && itemColors.ToList().Count != 0)
				{
					foreach (var split in itemColors)
					{
						split.CreatedBy = 1;
						split.DeactivatedBy = split.DeactivatedBy.HasValue ? 1 : null;
						split.UpdatedBy = split.UpdatedBy.HasValue ? 1 : null;
					}
					resp.Colors = itemColors.ToList();
					resp.Success = true;
				}
				else
				{
					resp.Success = false;
					resp.Message = "No item color found";
				}

			}
			catch (Exception ex)
			{
				resp.Success = false;
				resp.Message = ex.Message;
				if (_userService.GetUserCompany().EnableDebugMode)
				{
					Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]", null);
				}
			}

			if (SyncDatabase.CompressedTransmission == true)
			{
				return new JsonResult(CompressionHelper.CompressJson(resp));
			}

			return new JsonResult(resp);
		}

		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetCustomField")]
		[ApiExplorerSettings(IgnoreApi = true)]
		[HttpGet]
		public async Task<JsonResult> GetCustomField(DateTime lastSyncDate,bool fullSync)
		{
			JsonSyncCustomField resp = new JsonSyncCustomField();
			LogHelper Logger = new LogHelper()
			{
				Controller = "RemoteApi",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetCustomField"
			};

			try
			{
				var customFields = await SyncDatabase.GetCustomFields(lastSyncDate, fullSync);
				// An empty result is reported as a failure with "No custom field found".
				if (customFields != null && customFields.ToList().Count != 0)
				{
					resp.CustomFields = customFields.ToList();
					resp.Success = true;
				}
				else
				{
					resp.Success = false;
					resp.Message = "No custom field found";
				}

			}
			catch (Exception ex)
			{
				resp.Success = false;
				resp.Message = ex.Message;
				if (_userService.GetUserCompany().EnableDebugMode)
				{
					Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]", null);
				}
			}

			if (SyncDatabase.CompressedTransmission == true)
			{
				return new JsonResult(CompressionHelper.CompressJson(resp));
			}

			return new JsonResult(resp);
		}


		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetCustomFieldDetail")]
		[ApiExplorerSettings(IgnoreApi = true)]
		[HttpGet]
		public async Task<JsonResult> GetCustomFieldDetail(DateTime lastSyncDate,bool fullSync)
		{
			JsonSyncCustomFieldDetail resp = new JsonSyncCustomFieldDetail();
			LogHelper Logger = new LogHelper()
			{
				Controller = "RemoteApi",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetCustomFieldDetail"
			};

			try
			{
				var customFieldDetails = await SyncDatabase.GetCustomFieldDetails( lastSyncDate, fullSync);
				if (customFieldDetails != null && customFieldDetails.ToList().Count != 0)
				{
					foreach (var split in customFieldDetails)
					{
						split.CreatedBy = 1;
						split.DeactivatedBy = split.DeactivatedBy.HasValue ? 1 : null;
						split.UpdatedBy = split.UpdatedBy.HasValue ? 1 : null;
					}
					resp.CustomFieldDetails = customFieldDetails.ToList();
					resp.Success = true;
				}
				else
				{
					resp.Success = false;
					resp.Message = "No custom field details found";
				}

			}
			catch (Exception ex)
			{
				resp.Success = false;
				resp.Message = ex.Message;
				// As in every action here, logging in the catch block depends on the company's
				// EnableDebugMode flag.
				if (_userService.GetUserCompany().EnableDebugMode)
				{
					Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]", null);
				}
			}

			if (SyncDatabase.CompressedTransmission == true)
			{
				return new JsonResult(CompressionHelper.CompressJson(resp));
			}

			return new JsonResult(resp);
		}


		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetCompanyExt")]
		[ApiExplorerSettings(IgnoreApi = true)]
		[HttpGet]
		public async Task<JsonResult> GetCompanyExt(DateTime lastSyncDate,bool fullSync)
		{
			JsonSyncCompanyExt resp = new JsonSyncCompanyExt();
			LogHelper Logger = new LogHelper()
			{
				Controller = "RemoteApi",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetCompanyExt"
			};

			try
			{
				var companyExts = await SyncDatabase.GetCompanyExts(lastSyncDate, fullSync);
				// No rows gives Success false with "No company extension found".
				if (companyExts != null && companyExts.ToList().Count != 0)
				{
					resp.CompanyExts = companyExts.ToList();
					resp.Success = true;
				}
				else
				{
					resp.Success = false;
					resp.Message = "No company extension found";
				}

			}
			catch (Exception ex)
			{
				resp.Success = false;
				resp.Message = ex.Message;
				if (_userService.GetUserCompany().EnableDebugMode)
				{
					Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]", null);
				}
			}

			if (SyncDatabase.CompressedTransmission == true)
			{
				return new JsonResult(CompressionHelper.CompressJson(resp));
			}

			return new JsonResult(resp);
		}

		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetCurrency")]
		[ApiExplorerSettings(IgnoreApi = true)]
		[HttpGet]
		public async Task<JsonResult> GetCurrency(DateTime lastSyncDate,bool fullSync)
		{
			JsonSyncCurrency resp = new JsonSyncCurrency();
			LogHelper Logger = new LogHelper()
			{
				Controller = "RemoteApi",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetCurrency"
			};

			try
			{
				// The query here is SyncDatabase.GetCurrency and receives the same two arguments
				// as the other queries.
				var currencies = await SyncDatabase.GetCurrency(lastSyncDate, fullSync);
				if (currencies != null && currencies.ToList().Count != 0)
				{
					foreach (var split in currencies)
					{
						split.CreatedBy = 1;
						split.DeactivatedBy = split.DeactivatedBy.HasValue ? 1 : null;
						split.UpdatedBy = split.UpdatedBy.HasValue ? 1 : null;
					}
					resp.Currencies = currencies.ToList();
					resp.Success = true;
				}
				else
				{
					resp.Success = false;
					resp.Message = "No currency found";
				}

			}
			catch (Exception ex)
			{
				resp.Success = false;
				resp.Message = ex.Message;
				if (_userService.GetUserCompany().EnableDebugMode)
				{
					Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]", null);
				}
			}

			if (SyncDatabase.CompressedTransmission == true)
			{
				return new JsonResult(CompressionHelper.CompressJson(resp));
			}

			return new JsonResult(resp);
		}

		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetCondition")]
		[ApiExplorerSettings(IgnoreApi = true)]
		[HttpGet]
		public async Task<JsonResult> GetCondition(DateTime lastSyncDate,bool fullSync)
		{
			JsonSyncCondition resp = new JsonSyncCondition();
			LogHelper Logger = new LogHelper()
			{
				Controller = "RemoteApi",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetCondition"
			};

			try
			{
				var conditions = await SyncDatabase.GetConditions(lastSyncDate, fullSync);
				// An empty condition set is reported as Success false with "No condition found".
				if (conditions != null && conditions.ToList().Count != 0)
				{
					foreach (var split in conditions)
					{
						split.CreatedBy = 1;
						split.DeactivatedBy = split.DeactivatedBy.HasValue ? 1 : null;
						split.UpdatedBy = split.UpdatedBy.HasValue ? 1 : null;
					}
					resp.Conditions = conditions.ToList();
					resp.Success = true;
				}
				else
				{
					resp.Success = false;
					resp.Message = "No condition found";
				}

			}
			catch (Exception ex)
			{
				resp.Success = false;
				resp.Message = ex.Message;
				if (_userService.GetUserCompany().EnableDebugMode)
				{
					Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]", null);
				}
			}

			if (SyncDatabase.CompressedTransmission == true)
			{
				return new JsonResult(CompressionHelper.CompressJson(resp));
			}

			return new JsonResult(resp);
		}

		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetTransferType")]
		[ApiExplorerSettings(IgnoreApi = true)]
		[HttpGet]
		public async Task<JsonResult> GetTransferType(DateTime lastSyncDate,bool fullSync)
		{
			JsonSyncTransferType resp = new JsonSyncTransferType();
			LogHelper Logger = new LogHelper()
			{
				Controller = "RemoteApi",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetTransferType"
			};

			try
			{
				var transferTypes = await SyncDatabase.GetTransferType(lastSyncDate, fullSync);
				// A null or empty result from GetTransferType gives Success false with "No
				// transfer type found".
				if (transferTypes != null && transferTypes.ToList().Count != 0)
				{
					foreach (var split in transferTypes)
					{
						split.CreatedBy = 1;
						split.DeactivatedBy = split.DeactivatedBy.HasValue ? 1 : null;
						split.UpdatedBy = split.UpdatedBy.HasValue ? 1 : null;
					}
					resp.TransferType = transferTypes.ToList();
					resp.Success = true;
				}
				else
				{
					resp.Success = false;
					resp.Message = "No transfer type found";
				}

			}
			catch (Exception ex)
			{
				resp.Success = false;
				resp.Message = ex.Message;
				if (_userService.GetUserCompany().EnableDebugMode)
				{
					Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]", null);
				}
			}

			if (SyncDatabase.CompressedTransmission == true)
			{
				return new JsonResult(CompressionHelper.CompressJson(resp));
			}

			return new JsonResult(resp);
		}

		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetItemGroup")]
		[ApiExplorerSettings(IgnoreApi = true)]
		[HttpGet]
		public async Task<JsonResult> GetItemGroup(DateTime lastSyncDate,bool fullSync)
		{
			JsonSyncItemGroup resp = new JsonSyncItemGroup();
			LogHelper Logger = new LogHelper()
			{
				Controller = "RemoteApi",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetItemGroup"
			};

			try
			{
				var itemGroups = await SyncDatabase.GetItemGroups(lastSyncDate, fullSync);
				// No item groups gives Success false with "No item group found".
				if (itemGroups != null && itemGroups.ToList().Count != 0)
				{
					foreach (var split in itemGroups)
					{
						split.CreatedBy = 1;
						split.DeactivatedBy = split.DeactivatedBy.HasValue ? 1 : null;
						split.UpdatedBy = split.UpdatedBy.HasValue ? 1 : null;
					}
					resp.ItemGroups = itemGroups.ToList();
					resp.Success = true;
				}
				else
				{
					resp.Success = false;
					resp.Message = "No item group found";
				}

			}
			catch (Exception ex)
			{
				resp.Success = false;
				resp.Message = ex.Message;
				if (_userService.GetUserCompany().EnableDebugMode)
				{
					Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]", null);
				}
			}

			if (SyncDatabase.CompressedTransmission == true)
			{
				return new JsonResult(CompressionHelper.CompressJson(resp));
			}

			return new JsonResult(resp);
		}

		[Authorize]
		[SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("GetItemGroupExt")]
		[ApiExplorerSettings(IgnoreApi = true)]
		[HttpGet]
		public async Task<JsonResult> GetItemGroupExt(DateTime lastSyncDate,bool fullSync)
		{
			JsonSyncItemGroupExt resp = new JsonSyncItemGroupExt();
			LogHelper Logger = new LogHelper()
			{
				Controller = "RemoteApi",
				ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
				Username = _userService.GetUsername(),
				Action = "GetItemGroupExt"
			};

			try
			{
				var itemGroupExts = await SyncDatabase.GetItemGroupExts(lastSyncDate, fullSync);
				// An empty result gives Success false with "No item group extension found".
				if (itemGroupExts != null && itemGroupExts.ToList().Count != 0)
				{
					resp.ItemGroupExts = itemGroupExts.ToList();
					resp.Success = true;
				}
				else
				{
					resp.Success = false;
					resp.Message = "No item group extension found";
				}

			}
			catch (Exception ex)
			{
				resp.Success = false;
				resp.Message = ex.Message;
				if (_userService.GetUserCompany().EnableDebugMode)
				{
					Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]", null);
				}
			}

			// As with every action here, a successful or failed item group extension response is
			// compressed only when the server-side flag is true.
			if (SyncDatabase.CompressedTransmission == true)
			{
				return new JsonResult(CompressionHelper.CompressJson(resp));
			}

			return new JsonResult(resp);
		}
	}
}
