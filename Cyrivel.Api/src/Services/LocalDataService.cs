/*
 * On a non-master node, captures an incoming request (headers, raw body, the already-bound data
 * object, path, host and caller address) into an a_local_pending_data record and hands it to
 * LocalDataHelper.SaveLocalData. GetMultiLocalData reads back the records for the current request
 * path that have SyncSuccess = 0. The lookup works because the request path is stored as LocalApi
 * when saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cyrivel.Core.Helpers;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Cyrivel.Data.Model;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Core;
using Cyrivel.Sync.Model;
using Cyrivel.Sync;
using Newtonsoft.Json;

namespace Cyrivel.Api.Services
{
    public class LocalDataService : ILocalDataService
    {
        /// <summary>
        /// Save local data to a_local_pending
        /// </summary>
        public async void SaveLocalData(HttpContext context, int compId, int userId, object data, string userName, string apiMethod)
        {
            try
            {
            // The master node never records pending data.
            if (SyncDatabase.IsMaster)
                return;

            if (context.Request == null)
                return;

            var pending_data = new a_local_pending_data();

            //Header
            var entries = new Dictionary<string, string>();
            // Each header converts to one string, with repeated values joined by commas; the
            // ContainsKey check keeps the first entry for any key.
            foreach (var kvp in context.Request.Headers)
            {
                if (!entries.ContainsKey(kvp.Key))
                {
                    entries.Add(kvp.Key, kvp.Value);
                }
            }
            pending_data.Header = Newtonsoft.Json.JsonConvert.SerializeObject(entries); ;

            // The body is read from the stream's current position to its end. Disposing the reader
            // also disposes the request body stream.
            using (var reader = new StreamReader(context.Request.Body))
            {
                var body = await reader.ReadToEndAsync();
                pending_data.Body = body;
            }
            // JsonBody holds the bound object serialized by Newtonsoft, separate from the raw Body
            // text.
            pending_data.JsonBody = JsonConvert.SerializeObject(data);

            // Only the host name is kept; any port is dropped.
            pending_data.Host = context.Request.Host.HasValue ? context.Request.Host.Host : "";
            pending_data.ContentType = context.Request.ContentType;
            pending_data.Method = context.Request.Method;
            pending_data.Protocol = context.Request.Protocol;
            pending_data.Scheme = context.Request.Scheme;
            pending_data.Username = userName;
            pending_data.LocalApi = context.Request.Path.HasValue ? context.Request.Path.ToString() : "";
            pending_data.OriginIpAddress = context.Connection.RemoteIpAddress?.ToString() ?? "";
            pending_data.SubmitDate = DateTime.Now;
            // RemoteApi gets the same local path as LocalApi.
            pending_data.RemoteApi = context.Request.Path.HasValue ? context.Request.Path.ToString() : "";
            pending_data.SubmitBy = userId;

            LocalDataHelper.SaveLocalData(pending_data);
            if (pending_data.Body == null)
            {
                pending_data.Body = "";
            }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Read the local data of this request's api from a_local_pending_data that is not synced yet
        /// </summary>
        public List<j_local_pending_data> GetMultiLocalData(HttpContext context)
        {
            // A request without a path looks up records stored with an empty LocalApi.
            var localApi = context.Request.Path.HasValue ? context.Request.Path.ToString() : "";

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Dapper opens the connection if it is closed, the path is passed as a parameter,
                // and SyncSuccess = 0 limits the result to records not yet synced.
                return connection.Query<j_local_pending_data>(
                    "select * from a_local_pending_data where LocalApi = @LocalApi and SyncSuccess = 0",
                    new { LocalApi = localApi }).AsList();
            }
        }
    }
}
