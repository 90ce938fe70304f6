/*
 * Runs one raw SQL join over receiving header, detail and serial rows for a fixed receiving id,
 * using Dapper multi-mapping on the Entity Framework context's connection. It reports the outcome
 * as a detailed JSON response with a success flag and message. Two nested classes hold serial
 * listings and flat serial fields.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Data.Entity.Infrastructure;
using Microsoft.AspNetCore.Http.Features;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ComponentModel;
using Microsoft.AspNetCore.Authorization;
using System.Data.Common;
using Dapper;

namespace Cyrivel.Api.Controllers.V1.Development
{ 
    public partial class SpeedTestController : Controller
    {
        [Route("DeadlockSimulation")]
        [HttpPost]
        public async Task<JsonResult> DeadlockSimulation(int totalrecords, int mode)
        {
            // The same df is used on the success and failure paths, so the catch overwrites its
            // Success and Message before adding it.
            JsonDetailedResponse mJsonDetailedResponse = new JsonDetailedResponse();
            DetailedResponseFormat df = new DetailedResponseFormat();
            try
            {
                // The using block disposes the underlying connection. Dapper opens a closed
                // connection for the query and closes it again afterwards.
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    // select * must return the header columns, then the detail columns, then the
                    // serial columns, so that the splitOn names below fall at each table's first
                    // column.
                    string sql = "select * from a_receiving header ";
                    sql += "inner join a_receiving_detail detail on detail.ReceivingId = header.ReceivingId ";
                    sql += "inner join a_receiving_serial serial on serial.ReceivingDetailId = detail.ReceivingDetailId ";
                    sql += "where header.ReceivingId = @ReceivingId ";
                    // Columns before ReceivingDetailId map to a_receiving, columns from
                    // ReceivingDetailId to a_receiving_serial's ReceivingSerialId map to the
                    // detail, and the rest map to the serial. Dapper builds fresh objects for each
                    // row. For example, one header with two details of three serials each gives
                    // six list entries, each holding one detail with one serial.
                    var list =
                   conn.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(sql,
                   (header, detail, serial) =>
                   {
                       // A collection is created only when the mapped object has none, so the Add
                       // always has a target.
                       header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                       header.a_receiving_detail.Add(detail);

                       detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();
                       detail.a_receiving_serial.Add(serial);

                       return header;
                   }, new { ReceivingId = 774 }
                   , splitOn: "ReceivingDetailId, ReceivingSerialId").ToList();

                    foreach (var mx in list)
                    {
                    }
                }

                df.Success = true;
                df.Message = "Success";
                mJsonDetailedResponse.responseDetail.Add(df);
            }
            catch (Exception err)
            {
                df.Success = false;
                // The caller gets the exception text in the JSON body, not an HTTP error status.
                df.Message = LogHelper.GetExceptionMessage(err);
                mJsonDetailedResponse.responseDetail.Add(df);
            }
            return new JsonResult(mJsonDetailedResponse);
        }

        public class Query_Serial
        {
            public Query_Serial()
            {
                // Both lists start empty so callers can append without null checks.
                Serial_Listing = new List<a_item_serial>();
                Json_Listing = new List<Json_Serial>();
            }
            public bool Success { get; set; }
            public string Message { get; set; }
            public List<a_item_serial> Serial_Listing { get; set; }
            public List<Json_Serial> Json_Listing { get; set; }
        }
        public class Json_Serial
        {
            public string Serial { get; set; }
            public string SKU { get; set; }
            public string Description { get; set; }
            public string Bin { get; set; }
            public string Zone { get; set; }
            public string Warehouse { get; set; }
            public string Uom { get; set; }
        }

    }
}
