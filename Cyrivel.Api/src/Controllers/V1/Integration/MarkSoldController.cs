/*
 * Exposes HTTP endpoints that pass batches of serial listings to MarkSold so items are marked sold
 * or returned. Each action gathers per-listing success and message entries into a
 * JsonDetailedResponse. Every action first builds a LogHelper from the caller's username and IP.
 * It then checks Write access on the Integration controller through AclHelper before touching any
 * listing. A failed check yields a single failure entry. Any exception is caught and appended as a
 * failure entry, so callers always receive a response body instead of an error status.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Logics;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Integration
{
[Route("api/v1/Integration/[controller]")]
[ApiController]
[SwaggerControllerOrderAttribute(4)]
[SwaggerTagAttribute(8)]
public class MarkSoldController : ControllerBase
{
private readonly IUserService _userService;
CyrivelDataEntities db = new CyrivelDataEntities();
/// <summary>
/// The injected user service supplies every identity value the actions use: username, user id,
/// company id and company settings.
/// </summary>
public MarkSoldController(IUserService userService)
{
_userService = userService;
}



#region

/// <summary>
/// Marks each listing's serials sold through MarkSold.Update and adds one entry per listing, in
/// input order. For example, three listings give three entries. If the second one throws, the
/// result is the first entry plus one error entry.
/// </summary>
[Authorize]
[Route("UpdateMarkSoldBySerials")]
[ProducesResponseType(201)]
[ProducesResponseType(400)]
[HttpPut]
public async Task<JsonDetailedResponse> Update(JsonMarkSold lists)
{
var resp = new JsonDetailedResponse();
DetailedResponseFormat dr = new DetailedResponseFormat();
// Built before the try so the catch block can log through the same instance.
LogHelper Logger = new LogHelper() { Controller = "MarkSold", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateMarkSoldBySerials" };
try
{
bool IsDebugMode = _userService.GetUserCompany().EnableDebugMode == true;
// Access depends on username, company, Write action, Integration controller and the caller's IP.
// When it fails, no listing is processed.
if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Write.ToString(), ControllerType.Integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
{
// A null Listing throws here, and the catch turns that into a single error entry.
foreach (var x in lists.Listing)
{
var res = await MarkSold.Update(x, _userService.GetUserId());
// A new instance per iteration keeps each entry separate. Reusing one object would make every
// entry in the list show the last result.
dr = new DetailedResponseFormat();
dr.Success = res.Success;
dr.Message = res.Message;
resp.responseDetail.Add(dr);
Logger.Log(_userService.GetUserCompanyId(), "Update", res.Message);
}
}
else
{
dr = new DetailedResponseFormat();
dr.Success = false;
dr.Message = "Unauthenticated access!";
resp.responseDetail.Add(dr);
Logger.Log(_userService.GetUserCompanyId(), "Update", dr.Message);
}
}
catch (System.Exception ex)
{
// Entries added before the failure stay in resp, so the caller sees the partial results followed
// by the error.
dr = new DetailedResponseFormat();
dr.Success = false;
dr.Message = LogHelper.GetExceptionMessage(ex);
resp.responseDetail.Add(dr);
Logger.Log(_userService.GetUserCompanyId(), "Read", dr.Message);
}
return resp;
}


/// <summary>
/// Same flow as Update, but each listing goes to MarkSold.UpdateReturn to record a sales return.
/// </summary>
[Authorize]
[Route("UpdateSalesReturnBySerials")]
[ProducesResponseType(201)]
[ProducesResponseType(400)]
[HttpPut]
public async Task<JsonDetailedResponse> UpdateReturn(JsonMarkSold lists)
{
var resp = new JsonDetailedResponse();
DetailedResponseFormat dr = new DetailedResponseFormat();
LogHelper Logger = new LogHelper() { Controller = "MarkSold", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateSalesReturnBySerials" };
try
{
bool IsDebugMode = _userService.GetUserCompany().EnableDebugMode == true;
if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Write.ToString(), ControllerType.Integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
{
foreach (var x in lists.Listing)
{
var res = await MarkSold.UpdateReturn(x, _userService.GetUserId());
dr = new DetailedResponseFormat();
dr.Success = res.Success;
dr.Message = res.Message;
resp.responseDetail.Add(dr);
Logger.Log(_userService.GetUserCompanyId(), "Update", res.Message);
}
}
else
{
dr = new DetailedResponseFormat();
dr.Success = false;
dr.Message = "Unauthenticated access!";
resp.responseDetail.Add(dr);
Logger.Log(_userService.GetUserCompanyId(), "Update", dr.Message);
}
}
catch (System.Exception ex)
{
dr = new DetailedResponseFormat();
dr.Success = false;
dr.Message = LogHelper.GetExceptionMessage(ex);
resp.responseDetail.Add(dr);
Logger.Log(_userService.GetUserCompanyId(), "Read", dr.Message);
}
return resp;
}


#endregion


#region for internal calls


/// <summary>
/// Guarded by ApiKeyAuthorize instead of Authorize. It still runs the same ACL check against the
/// identity from the user service.
/// </summary>
[ApiKeyAuthorize]
[Route("UpdateMarkSoldBySerials2")]
[ProducesResponseType(201)]
[ProducesResponseType(400)]
[HttpPut]
public async Task<JsonDetailedResponse> Update2(JsonMarkSold lists)
{
var resp = new JsonDetailedResponse();
DetailedResponseFormat dr = new DetailedResponseFormat();
LogHelper Logger = new LogHelper() { Controller = "MarkSold", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateMarkSoldBySerials2" };
try
{
bool IsDebugMode = _userService.GetUserCompany().EnableDebugMode == true;
if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Write.ToString(), ControllerType.Integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
{
foreach (var x in lists.Listing)
{
// The detail entries of each listing are appended to resp, so results of all listings are
// returned.
var r = await MarkSold.Update2(x, _userService.GetUserId());
foreach (var d in r.responseDetail) resp.responseDetail.Add(d);
// First() throws if the returned response has no detail entries; the catch then adds the error
// to the results gathered so far.
Logger.Log(_userService.GetUserCompanyId(), "Update", r.responseDetail.First().Message);
}
}
else
{
dr = new DetailedResponseFormat();
dr.Success = false;
dr.Message = "Unauthenticated access!";
resp.responseDetail.Add(dr);
Logger.Log(_userService.GetUserCompanyId(), "Update", dr.Message);
}
}
catch (System.Exception ex)
{
dr = new DetailedResponseFormat();
dr.Success = false;
dr.Message = LogHelper.GetExceptionMessage(ex);
resp.responseDetail.Add(dr);
Logger.Log(_userService.GetUserCompanyId(), "Read", dr.Message);
}
return resp;
}


/// <summary>
/// Takes no request body and responds to GET. It builds its own single listing from stored serials
/// instead of reading one from the caller.
/// </summary>
[Authorize]
[Route("UpdateSalesReturnBySerials2")]
[ProducesResponseType(201)]
[ProducesResponseType(400)]
[HttpGet]
public async Task<JsonDetailedResponse> UpdateReturn2()
{
using CyrivelDataEntities db = new CyrivelDataEntities();
// Picks the EncodedEPC of the first 15 serials ordered by ItemSerialId, or fewer if the table
// holds fewer rows.
var serials = db.a_item_serial.OrderBy(s => s.ItemSerialId).Take(15).Select(s => s.EncodedEPC).ToList();
var lists = new JsonMarkSold();
lists.Listing.Add(new SerialUpdateFormat { WarehouseCode = "ComeBy", EntityCode = "ComeBy", Serials = serials });

var resp = new JsonDetailedResponse();
DetailedResponseFormat dr = new DetailedResponseFormat();
LogHelper Logger = new LogHelper() { Controller = "MarkSold", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateSalesReturnBySerials2" };
try
{
bool IsDebugMode = _userService.GetUserCompany().EnableDebugMode == true;
if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Write.ToString(), ControllerType.Integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
{
foreach (var x in lists.Listing)
{
// resp is replaced by the response MarkSold returns. With the single listing built above, that
// returned object is what the caller receives.
resp = await MarkSold.UpdateReturn2(x, _userService.GetUserId());
// If the returned response has no entries, First() throws, and the catch appends the error to that
// returned response.
Logger.Log(_userService.GetUserCompanyId(), "Update", resp.responseDetail.First().Message);
}
}
else
{
// Reached only when the ACL check fails; the entry goes into the empty response created above.
dr = new DetailedResponseFormat();
dr.Success = false;
dr.Message = "Unauthenticated access!";
resp.responseDetail.Add(dr);
Logger.Log(_userService.GetUserCompanyId(), "Update", dr.Message);
}
}
catch (System.Exception ex)
{
dr = new DetailedResponseFormat();
dr.Success = false;
dr.Message = LogHelper.GetExceptionMessage(ex);
resp.responseDetail.Add(dr);
Logger.Log(_userService.GetUserCompanyId(), "Read", dr.Message);
}
return resp;
}


#endregion
}
}
