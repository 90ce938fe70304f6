/*
 * Thirteen authenticated GET endpoints that hand inventory records (stock count details, entries,
 * summaries and vendor balances, warehouse, zone and bin summaries and their logs, containers,
 * container details and write-offs) to a syncing client. Each endpoint follows the same path:
 * build a typed response envelope and a LogHelper tagged with the endpoint name, pass lastSyncDate
 * and fullSync unchanged to the matching SyncDatabase query, and fill the envelope from the rows
 * it returns. A null or empty result and a thrown exception both set Success to false with a
 * Message. Exception logging depends on the company's EnableDebugMode. The
 * SyncDatabase.CompressedTransmission flag decides whether the envelope goes through
 * CompressionHelper.CompressJson before being wrapped in the JsonResult.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.Edge.Remote
{
  public partial class RemoteController : ControllerBase
  {
    /// <summary>
    /// The route segment matches the method name, and IgnoreApi keeps the endpoint out of the API
    /// explorer, so it is missing from generated Swagger output even though it carries a
    /// SwaggerOperation summary.
    /// </summary>
    [Authorize]
    [SwaggerOperation(Summary = "API to login and retrieve token")]
    [Route("GetStockCountCompleteDetail")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [HttpGet]
    public async Task<JsonResult> GetStockCountCompleteDetail(DateTime lastSyncDate, bool fullSync)
    {
      // The envelope is created before the try block so the success, no-data and error branches
      // all fill, and then return, the same object.
      var resp = new JsonSyncStockCountCompleteDetails();
      // The logger captures the client IP, the username and the action name up front, but it is
      // only written to inside the catch block.
      var Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetStockCountCompleteDetail" };

      try
      {
        // The controller does no date filtering of its own; the choice between an incremental pull
        // after lastSyncDate and a full pull is left to the SyncDatabase query.
        var StockCountCompleteDetail = await SyncDatabase.GetStockCountCompleteDetails(lastSyncDate, fullSync);
        // A null result and an empty sequence both go to the else branch. For example, 4 returned
        // rows give a Count of 4, so the branch is taken and the envelope carries 4 details; 0
        // rows give the no-data message instead.
        if (StockCountCompleteDetail != null && StockCountCompleteDetail.ToList().Count != 0)
        {
          resp.StockCountCompleteDetails = StockCountCompleteDetail.ToList();
          // Success is set only when at least one row exists, so a client cannot tell "nothing
          // changed since lastSyncDate" from a failure by the flag alone; it has to read Message.
          resp.Success = true;
        }
        else
        {
          resp.Success = false;
          // This fixed text is the only thing that separates the no-data case from the error case,
          // whose Message holds the exception text.
          resp.Message = "No stock count complete detail found";
        }
      }
      catch (Exception e)
      {
        resp.Success = false;
        // The raw exception message is returned to the caller in the response body, whether or not
        // debug logging is enabled.
        resp.Message = e.Message;

        // When EnableDebugMode is off, nothing about the exception is recorded server-side; the
        // failure is visible only in the response.
        if (_userService.GetUserCompany().EnableDebugMode)
        {
          Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
        }
      }

      // Compression is checked after the try/catch, so success, no-data and error envelopes are
      // all compressed the same way, and the client must decode every response whenever the flag
      // is on.
      if(SyncDatabase.CompressedTransmission)
      {
        return new JsonResult(CompressionHelper.CompressJson(resp));
      }

      // When compression is off, the envelope is serialized directly as plain JSON.
      return new JsonResult(resp);
    }

    [Authorize]
    [SwaggerOperation(Summary = "API to login and retrieve token")]
    [Route("GetStockCountEntry")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [HttpGet]
    public async Task<JsonResult> GetStockCountEntry(DateTime lastSyncDate, bool fullSync)
    {
      var resp = new JsonSyncStockCountEntry();
      var Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetStockCountEntry" };

      try
      {
        // Same contract as the detail endpoint: the two query parameters are forwarded untouched
        // to GetStockCountEntries.
        var StockCountEntry = await SyncDatabase.GetStockCountEntries(lastSyncDate, fullSync);
        // The sequence is materialized here for the count check and again below for assignment, so
        // the query result is enumerated twice when rows exist.
        if (StockCountEntry != null && StockCountEntry.ToList().Count != 0)
        {
          resp.StockCountEntries = StockCountEntry.ToList();
          resp.Success = true;
        }
        else
        {
          resp.Success = false;
          // An empty entry set is reported as Success false with this message rather than as a
          // successful empty list.
          resp.Message = "No stock count entry found";
        }
      }
      catch (Exception e)
      {
        resp.Success = false;
        resp.Message = e.Message;

        // Debug logging is per company, taken from the current user's company, so the same failure
        // may be logged for one tenant and not for another.
        if (_userService.GetUserCompany().EnableDebugMode)
        {
          Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
        }
      }

      // The compression decision uses the same shared SyncDatabase flag as every other endpoint
      // here, so all of them switch format together.
      if (SyncDatabase.CompressedTransmission)
      {
        return new JsonResult(CompressionHelper.CompressJson(resp));
      }

      return new JsonResult(resp);
    }

    [Authorize]
    [SwaggerOperation(Summary = "API to login and retrieve token")]
    [Route("GetStockCountSummary")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [HttpGet]
    public async Task<JsonResult> GetStockCountSummary(DateTime lastSyncDate, bool fullSync)
    {
      var resp = new JsonSyncStockCountSummary();
      var Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetStockCountSummary" };

      try
      {
        // Summaries come from GetStockCountSummaries using the caller's lastSyncDate and fullSync
        // values, unchanged.
        var StockCountSummary = await SyncDatabase.GetStockCountSummaries(lastSyncDate, fullSync);
        // With 2 summary rows, Count is 2, StockCountSummaries receives both rows and Success is
        // true; with none, the else branch runs.
        if (StockCountSummary != null && StockCountSummary.ToList().Count != 0)
        {
          resp.StockCountSummaries = StockCountSummary.ToList();
          resp.Success = true;
        }
        else
        {
          resp.Success = false;
          resp.Message = "No stock count summary found";
        }
      }
      catch (Exception e)
      {
        resp.Success = false;
        // On failure, StockCountSummaries stays at whatever the new envelope started with, and
        // only Success and Message are set.
        resp.Message = e.Message;

        if (_userService.GetUserCompany().EnableDebugMode)
        {
          Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
        }
      }

      if (SyncDatabase.CompressedTransmission)
      {
        return new JsonResult(CompressionHelper.CompressJson(resp));
      }

      return new JsonResult(resp);
    }

    [Authorize]
    [SwaggerOperation(Summary = "API to login and retrieve token")]
    [Route("GetStockCountVendorBalance")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [HttpGet]
    public async Task<JsonResult> GetStockCountVendorBalance(DateTime lastSyncDate, bool fullSync)
    {
      // Same flow, for vendor balances.
      var resp = new JsonSyncStockCountVendorBalance();
      var Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetStockCountVendorBalance" };

      try
      {
        // The result is stored in StockCountVendorBals, a property name shorter than the query's;
        // any client-side mapping must use that property name.
        var StockCountVendorBalance = await SyncDatabase.GetStockCountVendorBalances(lastSyncDate, fullSync);
        if (StockCountVendorBalance != null && StockCountVendorBalance.ToList().Count != 0)
        {
          resp.StockCountVendorBals = StockCountVendorBalance.ToList();
          resp.Success = true;
        }
        else
        {
          resp.Success = false;
          // An empty vendor balance result produces this message with Success false.
          resp.Message = "No stock count vendor balance found";
        }
      }
      catch (Exception e)
      {
        resp.Success = false;
        resp.Message = e.Message;

        if (_userService.GetUserCompany().EnableDebugMode)
        {
          Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
        }
      }

      if (SyncDatabase.CompressedTransmission)
      {
        return new JsonResult(CompressionHelper.CompressJson(resp));
      }

      return new JsonResult(resp);
    }

    [Authorize]
    [SwaggerOperation(Summary = "API to login and retrieve token")]
    [Route("GetWarehouseSummary")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [HttpGet]
    public async Task<JsonResult> GetWarehouseSummary(DateTime lastSyncDate, bool fullSync)
    {
      var resp = new JsonSyncWarehouseSummary();
      var Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetWarehouseSummary" };

      try
      {
        // Warehouse rows follow the same empty-or-null check as the stock count endpoints.
        var warehouseSummaries = await SyncDatabase.GetWarehouseSummaries(lastSyncDate, fullSync);
        if (warehouseSummaries != null && warehouseSummaries.ToList().Count != 0)
        {
          resp.WarehouseSummaries = warehouseSummaries.ToList();
          resp.Success = true;
        }
        else
        {
          resp.Success = false;
          // No warehouse rows since lastSyncDate, or none at all on a full sync, both end here.
          resp.Message = "No warehouse summary found";
        }
      }
      catch (Exception e)
      {
        resp.Success = false;
        resp.Message = e.Message;

        if (_userService.GetUserCompany().EnableDebugMode)
        {
          Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
        }
      }

      if (SyncDatabase.CompressedTransmission)
      {
        return new JsonResult(CompressionHelper.CompressJson(resp));
      }

      return new JsonResult(resp);
    }

    [Authorize]
    [SwaggerOperation(Summary = "API to login and retrieve token")]
    [Route("GetWarehouseSummaryLog")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [HttpGet]
    public async Task<JsonResult> GetWarehouseSummaryLog(DateTime lastSyncDate, bool fullSync)
    {
      var resp = new JsonSyncWarehouseSummaryLog();
      var Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetWarehouseSummaryLog" };

      try
      {
        // The log variant is a separate query and endpoint, so a client pulls summaries and their
        // logs with separate calls.
        var warehouseSummaryLogs = await SyncDatabase.GetWarehouseSummaryLogs(lastSyncDate, fullSync);
        if (warehouseSummaryLogs != null && warehouseSummaryLogs.ToList().Count != 0)
        {
          resp.WarehouseSummaryLogs = warehouseSummaryLogs.ToList();
          resp.Success = true;
        }
        else
        {
          resp.Success = false;
          // This message wording is plural, unlike the singular form used by most sibling
          // endpoints, so a client matching on it must use the exact text.
          resp.Message = "No warehouse summary logs found";
        }
      }
      catch (Exception e)
      {
        resp.Success = false;
        resp.Message = e.Message;

        if (_userService.GetUserCompany().EnableDebugMode)
        {
          Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
        }
      }

      if (SyncDatabase.CompressedTransmission)
      {
        return new JsonResult(CompressionHelper.CompressJson(resp));
      }

      return new JsonResult(resp);
    }

    [Authorize]
    [SwaggerOperation(Summary = "API to login and retrieve token")]
    [Route("GetZoneSummary")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [HttpGet]
    public async Task<JsonResult> GetZoneSummary(DateTime lastSyncDate, bool fullSync)
    {
      var resp = new JsonSyncZoneSummary();
      var Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetZoneSummary" };

      try
      {
        // Zone summaries use the same forwarding, null or empty check and envelope fill as the
        // warehouse endpoint.
        var zoneSummaries = await SyncDatabase.GetZoneSummaries(lastSyncDate, fullSync);
        if (zoneSummaries != null && zoneSummaries.ToList().Count != 0)
        {
          resp.ZoneSummaries = zoneSummaries.ToList();
          resp.Success = true;
        }
        else
        {
          // As an example, a zone query that returns zero rows gives Success false and this
          // message, and the envelope is still returned, compressed if the flag is set.
          resp.Success = false;
          resp.Message = "No zone summary found";
        }
      }
      catch (Exception e)
      {
        resp.Success = false;
        resp.Message = e.Message;

        if (_userService.GetUserCompany().EnableDebugMode)
        {
          Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
        }
      }

      if (SyncDatabase.CompressedTransmission)
      {
        return new JsonResult(CompressionHelper.CompressJson(resp));
      }

      return new JsonResult(resp);
    }

    [Authorize]
    [SwaggerOperation(Summary = "API to login and retrieve token")]
    [Route("GetZoneSummaryLog")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [HttpGet]
    public async Task<JsonResult> GetZoneSummaryLog(DateTime lastSyncDate, bool fullSync)
    {
      var resp = new JsonSyncZoneSummaryLog();
      var Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetZoneSummaryLog" };

      try
      {
        // Zone summary logs are fetched separately from zone summaries and returned in their own
        // envelope type.
        var zoneSummaryLogs = await SyncDatabase.GetZoneSummaryLogs(lastSyncDate, fullSync);
        if (zoneSummaryLogs != null && zoneSummaryLogs.ToList().Count != 0)
        {
          resp.ZoneSummaryLogs = zoneSummaryLogs.ToList();
          resp.Success = true;
        }
        else
        {
          resp.Success = false;
          resp.Message = "No zone summary log found";
        }
      }
      catch (Exception e)
      {
        resp.Success = false;
        resp.Message = e.Message;

        if (_userService.GetUserCompany().EnableDebugMode)
        {
          Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
        }
      }

      if (SyncDatabase.CompressedTransmission)
      {
        return new JsonResult(CompressionHelper.CompressJson(resp));
      }

      return new JsonResult(resp);
    }

    [Authorize]
    [SwaggerOperation(Summary = "API to login and retrieve token")]
    [Route("GetBinSummary")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [HttpGet]
    public async Task<JsonResult> GetBinSummary(DateTime lastSyncDate, bool fullSync)
    {
      var resp = new JsonSyncBinSummary();
      var Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetBinSummary" };

      try
      {
        // The bin summary query is called GetBinSummary, singular, unlike the plural names of the
        // other SyncDatabase calls in this file.
        var binSummaries = await SyncDatabase.GetBinSummary(lastSyncDate, fullSync);
        if (binSummaries != null && binSummaries.ToList().Count != 0)
        {
          // The rows are placed in BinSummaries on the bin summary envelope.
          resp.BinSummaries = binSummaries.ToList();
          resp.Success = true;
        }
        else
        {
          resp.Success = false;
          resp.Message = "No bin summary found";
        }
      }
      catch (Exception e)
      {
        resp.Success = false;
        resp.Message = e.Message;

        if (_userService.GetUserCompany().EnableDebugMode)
        {
          Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
        }
      }

      if (SyncDatabase.CompressedTransmission)
      {
        return new JsonResult(CompressionHelper.CompressJson(resp));
      }

      return new JsonResult(resp);
    }

    [Authorize]
    [SwaggerOperation(Summary = "API to login and retrieve token")]
    [Route("GetBinSummaryLog")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [HttpGet]
    public async Task<JsonResult> GetBinSummaryLog(DateTime lastSyncDate, bool fullSync)
    {
      var resp = new JsonSyncBinSummaryLog();
      var Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetBinSummaryLog" };

      try
      {
        // Bin summary logs follow the same path; only the query, the envelope type and the message
        // differ.
        var binSummaryLogs = await SyncDatabase.GetBinSummaryLogs(lastSyncDate, fullSync);
        if (binSummaryLogs != null && binSummaryLogs.ToList().Count != 0)
        {
          resp.BinSummaryLogs = binSummaryLogs.ToList();
          resp.Success = true;
        }
        else
        {
          resp.Success = false;
          // A null or empty log result is reported here and is not logged, since logging happens
          // only in the catch block.
          resp.Message = "No bin summary log found";
        }
      }
      catch (Exception e)
      {
        resp.Success = false;
        resp.Message = e.Message;

        if (_userService.GetUserCompany().EnableDebugMode)
        {
          Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
        }
      }

      if (SyncDatabase.CompressedTransmission)
      {
        return new JsonResult(CompressionHelper.CompressJson(resp));
      }

      return new JsonResult(resp);
    }

    [Authorize]
    [SwaggerOperation(Summary = "API to login and retrieve token")]
    [Route("GetContainer")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [HttpGet]
    public async Task<JsonResult> GetContainer(DateTime lastSyncDate, bool fullSync)
    {
      var resp = new JsonSyncContainer();
      var Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetContainer" };

      try
      {
        // Containers are pulled with the same lastSyncDate and fullSync pair as every other
        // endpoint in this file, so a client can drive all of them from one stored sync timestamp.
        var container = await SyncDatabase.GetContainers(lastSyncDate, fullSync);
        if (container != null && container.ToList().Count != 0)
        {
          resp.Containers = container.ToList();
          resp.Success = true;
        }
        else
        {
          resp.Success = false;
          // A container pull with no rows returns Success false and this message, not an error.
          resp.Message = "No container found";
        }
      }
      catch (Exception e)
      {
        resp.Success = false;
        resp.Message = e.Message;

        if (_userService.GetUserCompany().EnableDebugMode)
        {
          Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
        }
      }

      if (SyncDatabase.CompressedTransmission)
      {
        return new JsonResult(CompressionHelper.CompressJson(resp));
      }

      return new JsonResult(resp);
    }

    [Authorize]
    [SwaggerOperation(Summary = "API to login and retrieve token")]
    [Route("GetContainerDetail")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [HttpGet]
    public async Task<JsonResult> GetContainerDetail(DateTime lastSyncDate, bool fullSync)
    {
      var resp = new JsonSyncContainerDetail();
      var Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetContainerDetail" };

      try
      {
        // Container details come from their own query, separate from the container endpoint, so
        // headers and details arrive in separate responses.
        var containerDetail = await SyncDatabase.GetContainerDetails(lastSyncDate, fullSync);
        if (containerDetail != null && containerDetail.ToList().Count != 0)
        {
          resp.ContainerDetails = containerDetail.ToList();
          resp.Success = true;
        }
        else
        {
          resp.Success = false;
          resp.Message = "No container detail found";
        }
      }
      catch (Exception e)
      {
        resp.Success = false;
        resp.Message = e.Message;

        if (_userService.GetUserCompany().EnableDebugMode)
        {
          // The log entry's action tag is GetContainerDetail, set when the logger was built at the
          // top of this method.
          Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
        }
      }

      if (SyncDatabase.CompressedTransmission)
      {
        return new JsonResult(CompressionHelper.CompressJson(resp));
      }

      return new JsonResult(resp);
    }

    [Authorize]
    [SwaggerOperation(Summary = "API to login and retrieve token")]
    [Route("GetWriteOff")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [HttpGet]
    public async Task<JsonResult> GetWriteOff(DateTime lastSyncDate, bool fullSync)
    {
      var resp = new JsonSyncWriteOff();
      var Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetWriteOff" };

      try
      {
        // Write-offs are the final record type served; the flow matches the other endpoints,
        // including the Success false result on no rows.
        var writeOff = await SyncDatabase.GetWriteOffs(lastSyncDate, fullSync);
        if (writeOff != null && writeOff.ToList().Count != 0)
        {
          resp.WriteOffs = writeOff.ToList();
          resp.Success = true;
        }
        else
        {
          resp.Success = false;
          resp.Message = "No write off found";
        }
      }
      catch (Exception e)
      {
        resp.Success = false;
        resp.Message = e.Message;

        if (_userService.GetUserCompany().EnableDebugMode)
        {
          Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
        }
      }

      // As elsewhere, the response is compressed or left as plain JSON according to the shared
      // flag, regardless of whether the write-off query succeeded.
      if (SyncDatabase.CompressedTransmission)
      {
        return new JsonResult(CompressionHelper.CompressJson(resp));
      }

      return new JsonResult(resp);
    }
  }
}
