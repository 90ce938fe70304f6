/*
 * Serves remote sync endpoints that send item serial records (independent, parent, origin and
 * plain) and misc records to a client. Each one reads either the rows changed since lastSyncDate
 * or all rows when fullSync is true. Every action follows one pattern: build a response and a
 * LogHelper tagged with the caller's IP, username and action name, query SyncDatabase inside a try
 * block, and turn an empty result or an exception into Success = false with a Message. The
 * response is then wrapped compressed or plain according to SyncDatabase.CompressedTransmission.
 * Count actions return a single number, while Range actions fetch the whole set and slice one page
 * of it in memory. Exceptions raised by the query come back as an ordinary JSON body rather than
 * an HTTP error.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Cyrivel.Data.Models;
using Cyrivel.Core.Helpers;
using Cyrivel.Sync.Helpers;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Api.Models;
using Cyrivel.Api.Services;
using Cyrivel.Api.Middleware;
using Swashbuckle.AspNetCore.Annotations;
using ApplicationException = System.ApplicationException;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Sync.Model;

namespace Cyrivel.Api.Controllers.Edge.Remote
{
    public partial class RemoteController : ControllerBase
    {
        /// <summary>
        /// Returns the independent item serials changed since lastSyncDate, or all of them when
        /// fullSync is true, as a JsonSyncItemSerials. ApiExplorerSettings(IgnoreApi = true) keeps
        /// the action out of the API explorer, so Swagger does not list it and its SwaggerOperation
        /// summary is not shown. A null or empty result is reported as Success = false with a "not
        /// found" message rather than as an empty successful list. A client must therefore read
        /// Message to tell "nothing to sync" apart from a server error.
        /// </summary>
        [Authorize]
        [Route("GetItemIndependentSerial")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpGet]
        public async Task<JsonResult> GetItemIndependentSerial(DateTime lastSyncDate, bool fullSync)
        {
            // The response starts with default values and is filled on each path below. It is
            // returned whether the query succeeds, finds nothing or throws.
            var resp = new JsonSyncItemSerials();
            // The logger is built before the try block, so an exception while reading the remote
            // address or the username is not caught below and produces no JSON failure body. It is
            // written to only when an exception occurs and the company has debug mode enabled.
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemIndependentSerial"
            };
            try
            {
                // lastSyncDate and fullSync are passed through unchanged; which rows qualify is
                // decided inside SyncDatabase.
                var serials = await SyncDatabase.GetItemIndependentSerials(lastSyncDate, fullSync);
                // Both null and an empty sequence fall into the failure branch. ToList
                // materializes the sequence so its count can be taken, and the next line builds
                // the list again for the response.
                if (serials != null && serials.ToList().Count != 0)
                {
                    resp.ItemSerials = serials.ToList();
                    resp.Success = true;
                }
                else
                {
                    // Success = false here means the query ran but returned nothing. The exception
                    // path below uses the same flag and carries the exception message instead.
                    resp.Success = false;
                    resp.Message = "No independent serial found";
                }
            }
            catch (Exception e)
            {
                // Only the exception's message goes into the response; the stack trace and inner
                // exceptions are not sent to the client.
                resp.Success = false;
                resp.Message = e.Message;
                // With EnableDebugMode off for the current user's company, an error leaves no log
                // entry from this method, only the message in the response.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // The entry is filed under the company id with the category "Data", and the
                    // text has the form "Error: [message text]".
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            // The same CompressedTransmission flag decides the body shape for every action here,
            // so a client must know the setting to decide whether to decompress what it receives.
            if (SyncDatabase.CompressedTransmission)
            {
                // JsonResult serializes whatever CompressionHelper.CompressJson returns, so the
                // client gets the compressed form instead of the response object's fields.
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                // Without compression the response object is serialized directly, exposing
                // Success, Message and ItemSerials.
                return new JsonResult(resp);
            }
        }
        
        /// <summary>
        /// Follows the same flow as GetItemIndependentSerial, but reads parent serials through
        /// GetItemParentSerials.
        /// </summary>
        [Authorize]
        [Route("GetItemParentSerial")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpGet]
        public async Task<JsonResult> GetItemParentSerial(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncItemSerials();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemParentSerial"
            };
            try
            {
                // Parent serials use the same lastSyncDate and fullSync filter arguments as the
                // other serial kinds.
                var serials = await SyncDatabase.GetItemParentSerials(lastSyncDate, fullSync);
                if (serials != null && serials.ToList().Count != 0)
                {
                    resp.ItemSerials = serials.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // Reached for a null or empty parent result. The exception path below also
                    // sets Success false, so Message is the only way to tell the two apart.
                    resp.Message = "No parent serial found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            // The compression choice is identical to the other actions and is made after the try
            // block, so it applies to failure bodies too.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }
        
        /// <summary>
        /// Follows the same flow for origin serials read through GetItemOriginSerials.
        /// </summary>
        [Authorize]
        [Route("GetItemOriginSerial")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpGet]
        public async Task<JsonResult> GetItemOriginSerial(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncItemSerials();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemOriginSerial"
            };
            try
            {
                var serials = await SyncDatabase.GetItemOriginSerials(lastSyncDate, fullSync);
                if (serials != null && serials.ToList().Count != 0)
                {
                    resp.ItemSerials = serials.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // Marks a null or empty origin result; an exception instead puts its own
                    // message here.
                    resp.Message = "No origin serial found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }
        
        /// <summary>
        /// Follows the same flow for the plain item serial set read through GetItemSerials.
        /// </summary>
        [Authorize]
        [Route("GetItemSerial")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpGet]
        public async Task<JsonResult> GetItemSerial(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncItemSerials();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemSerial"
            };
            try
            {
                var serials = await SyncDatabase.GetItemSerials(lastSyncDate, fullSync);
                if (serials != null && serials.ToList().Count != 0)
                {
                    resp.ItemSerials = serials.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // The empty-result message for the plain set has no kind prefix, unlike the
                    // independent, parent and origin variants.
                    resp.Message = "No serial found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }
        
        /// <summary>
        /// Returns only a number, as CountInt in a JsonObjectCount, for the same lastSyncDate and
        /// fullSync arguments that GetItemIndependentSerialRange takes. There is no empty check, so
        /// a count of zero still comes back with Success = true.
        /// </summary>
        [Authorize]
        [Route("GetItemIndependentSerialCount")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpGet]
        public async Task<JsonResult> GetItemIndependentSerialCount(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonObjectCount();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemIndependentSerialCount"
            };
            try
            {
                // Success is set only after the awaited count returns. If it throws, CountInt is
                // never assigned by this method and Success becomes false in the catch block.
                resp.CountInt = await SyncDatabase.GetItemIndependentSerialsCount(lastSyncDate, fullSync);
                resp.Success = true;
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }
        
        /// <summary>
        /// Returns one page of independent serials. It loads the full set from
        /// GetItemIndependentSerials with the given lastSyncDate and fullSync, then keeps at most
        /// size items starting at the zero-based startIdx. Because the whole set is fetched and
        /// sliced on every call, consecutive pages line up only if SyncDatabase returns the rows in
        /// the same order each time.
        /// </summary>
        [Authorize]
        [Route("GetItemIndependentSerialRange")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpGet]
        public async Task<JsonResult> GetItemIndependentSerialRange(DateTime lastSyncDate, bool fullSync, int startIdx, int size)
        {
            var resp = new JsonSyncItemSerials();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemIndependentSerialRange"
            };
            try
            {
                // No null check precedes the slicing, so a null result makes ToList throw
                // ArgumentNullException, which the catch block reports as a failure.
                var serials = await SyncDatabase.GetItemIndependentSerials(lastSyncDate, fullSync);
                // count is how many items remain from startIdx to the end; for example, 250
                // serials with startIdx 200 gives 50. When startIdx equals the total, count is 0
                // and the page is empty. A startIdx past the end, a negative startIdx or a
                // negative size makes GetRange throw ArgumentOutOfRangeException, and the catch
                // block reports its message.
                int count = serials.ToList().Count - startIdx;
                // The page length is the smaller of size and count. With 250 serials, startIdx 0
                // and size 100, count is 250, so GetRange(0, 100) is taken. With startIdx 200,
                // count is 50, so GetRange(200, 50) returns the last 50.
                if (count > size)
                    serials = serials.ToList().GetRange(startIdx, size);
                else
                    serials = serials.ToList().GetRange(startIdx, count);
                // After slicing, serials is a list and is never null. This check only matters for an
                // empty page.
                if (serials != null && serials.ToList().Count != 0)
                {
                    resp.ItemSerials = serials.ToList();
                    resp.Success = true;
                }
                else
                {
                    // A size of 0 also leads here, because GetRange(startIdx, 0) yields an empty
                    // slice.
                    resp.Success = false;
                    resp.Message = "No independent serial found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Count counterpart for parent serials through GetItemParentSerialsCount; zero is still a
        /// success.
        /// </summary>
        [Authorize]
        [Route("GetItemParentSerialCount")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpGet]
        public async Task<JsonResult> GetItemParentSerialCount(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonObjectCount();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemParentSerialCount"
            };
            try
            {
                resp.CountInt = await SyncDatabase.GetItemParentSerialsCount(lastSyncDate, fullSync);
                resp.Success = true;
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }
        
        /// <summary>
        /// Returns one page of parent serials, using the same in-memory slicing as
        /// GetItemIndependentSerialRange over the full GetItemParentSerials result.
        /// </summary>
        [Authorize]
        [Route("GetItemParentSerialRange")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpGet]
        public async Task<JsonResult> GetItemParentSerialRange(DateTime lastSyncDate, bool fullSync, int startIdx, int size)
        {
            var resp = new JsonSyncItemSerials();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemParentSerialRange"
            };
            try
            {
                var serials = await SyncDatabase.GetItemParentSerials(lastSyncDate, fullSync);
                // For example, with 30 parent serials, startIdx 25 and size 10, count is 5, so the
                // else branch takes GetRange(25, 5).
                int count = serials.ToList().Count - startIdx;
                if (count > size)
                    serials = serials.ToList().GetRange(startIdx, size);
                else
                    serials = serials.ToList().GetRange(startIdx, count);
                // Only an empty slice, from startIdx equal to the total or from size 0, reaches
                // the "No parent serial found" branch.
                if (serials != null && serials.ToList().Count != 0)
                {
                    resp.ItemSerials = serials.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No parent serial found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Count counterpart for origin serials through GetItemOriginSerialsCount. As with the
        /// other counts, an exception is the only way to get Success = false.
        /// </summary>
        [Authorize]
        [Route("GetItemOriginSerialCount")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpGet]
        public async Task<JsonResult> GetItemOriginSerialCount(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonObjectCount();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemOriginSerialCount"
            };
            try
            {
                resp.CountInt = await SyncDatabase.GetItemOriginSerialsCount(lastSyncDate, fullSync);
                resp.Success = true;
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }
        
        /// <summary>
        /// Returns one page of origin serials, sliced in memory from the full GetItemOriginSerials
        /// result.
        /// </summary>
        [Authorize]
        [Route("GetItemOriginSerialRange")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpGet]
        public async Task<JsonResult> GetItemOriginSerialRange(DateTime lastSyncDate, bool fullSync, int startIdx, int size)
        {
            var resp = new JsonSyncItemSerials();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemOriginSerialRange"
            };
            try
            {
                var serials = await SyncDatabase.GetItemOriginSerials(lastSyncDate, fullSync);
                // For example, with 120 origin serials, startIdx 100 and size 50, count is 20, so
                // GetRange(100, 20) is taken. A startIdx of 130 gives a count of -10, GetRange
                // throws, and its message is returned with Success = false.
                int count = serials.ToList().Count - startIdx;
                if (count > size)
                    serials = serials.ToList().GetRange(startIdx, size);
                else
                    serials = serials.ToList().GetRange(startIdx, count);
                if (serials != null && serials.ToList().Count != 0)
                {
                    resp.ItemSerials = serials.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No origin serial found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Count counterpart for the plain serial set through GetItemSerialsCount.
        /// </summary>
        [Authorize]
        [Route("GetItemSerialCount")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpGet]
        public async Task<JsonResult> GetItemSerialCount(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonObjectCount();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemSerialCount"
            };
            try
            {
                resp.CountInt = await SyncDatabase.GetItemSerialsCount(lastSyncDate, fullSync);
                resp.Success = true;
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }
        
        /// <summary>
        /// Returns one page of plain serials, sliced in memory from the full GetItemSerials result.
        /// </summary>
        [Authorize]
        [Route("GetItemSerialRange")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpGet]
        public async Task<JsonResult> GetItemSerialRange(DateTime lastSyncDate, bool fullSync, int startIdx, int size)
        {
            var resp = new JsonSyncItemSerials();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemSerialRange"
            };
            try
            {
                var serials = await SyncDatabase.GetItemSerials(lastSyncDate, fullSync);
                // When the remainder exactly equals size, the else branch runs with the same
                // result. For example, 100 serials, startIdx 0 and size 100 give count 100, which
                // is not greater than size, so GetRange(0, 100) returns the whole set.
                int count = serials.ToList().Count - startIdx;
                if (count > size)
                    serials = serials.ToList().GetRange(startIdx, size);
                else
                    serials = serials.ToList().GetRange(startIdx, count);
                if (serials != null && serials.ToList().Count != 0)
                {
                    resp.ItemSerials = serials.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No serial found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }
        
        /// <summary>
        /// Returns misc records as a JsonSyncMisc, filled through Miscs instead of ItemSerials; the
        /// null-or-empty check, error handling and compression follow the same pattern as the
        /// serial actions.
        /// </summary>
        [Authorize]
        [Route("GetMisc")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpGet]
        public async Task<JsonResult> GetMisc(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncMisc();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMisc"
            };
            try
            {
                // GetMiscs takes the same lastSyncDate and fullSync pair as the serial queries.
                var miscs = await SyncDatabase.GetMiscs(lastSyncDate, fullSync);
                if (miscs != null && miscs.ToList().Count != 0)
                {
                    resp.Miscs = miscs.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // Marks a null or empty misc result. The exception path below reuses Message
                    // for the exception text.
                    resp.Message = "No misc record found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            // Misc responses follow the same CompressedTransmission setting, so clients decode
            // them the same way as the serial bodies.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }
    }
}
