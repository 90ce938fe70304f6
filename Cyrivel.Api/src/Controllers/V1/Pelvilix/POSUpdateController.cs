/*
 * Serves point-of-sale and RFID gate requests, backed either by MongoDB collections or by the SQL
 * database through Entity Framework, Dapper and Dapper Plus. The read endpoints look up a reader's
 * buffer time, collect EPCs read inside that window, match them to item serials and return item
 * codes, then delete the consumed raw reads. UpdatePOSTransaction records sales and returns in
 * Mongo on a non-cloud server and otherwise hands off to UpdatePOSTransaction_Old, which changes
 * SQL serial rows and writes inventory transactions. Two more endpoints store anti-theft gate
 * events, one in Mongo and one in SQL.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Mongo;
using JsonDataClass.Sync;
using JsonDataClass.Pelvilix;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using MongoLogHelper = Cyrivel.Core.V2.Helpers.LogHelper;

namespace Cyrivel.Api.Controllers.V1.Pelvilix
{
    /// <summary>
    /// The [controller] token resolves to "POSUpdate", so each action is reached at
    /// api/v1/pelvilix/POSUpdate/ followed by its own Route segment, such as GetPOSDetails or
    /// UpdateItemSerials.
    /// </summary>
    [Route("api/v1/pelvilix/[controller]")]
    [ApiController]
    public class POSUpdateController : ControllerBase
    {
        /// <summary>
        /// Supplies the username, company, company id, user id and warehouse id. The SQL-backed
        /// actions use these for ACL checks, LogHelper entries and inventory transactions. The
        /// Mongo-backed paths of GetPOSDetails, GetPOSDetails_V2, UpdatePOSTransaction,
        /// UpdatePOSTransaction_V2 and UpdateAntiTheftLogging do not call it.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// Only UpdatePOSTransaction_Old calls this service. It does so after a successful bulk
        /// update, to save the processed request record.
        /// </summary>
        private ILocalDataService _localDataService;
        /// <summary>
        /// Mongo database handle injected by the container. Every Mongo collection read or written
        /// here (a_rfid_raw, a_rfid_reader, a_item_serial, a_sold_serial, a_anti_theft_log) is
        /// opened from it, and MongoLogHelper writes its request and exception logs through it.
        /// </summary>
        private IMongoDatabase database;

        /// <summary>
        /// Receives the user service and Mongo database from dependency injection.
        /// </summary>
        public POSUpdateController(IUserService userService, IMongoDatabase _database)
        {
            this._userService = userService;
            // The local data service is constructed directly with new instead of being injected,
            // so each controller instance gets its own LocalDataService.
            this._localDataService = new LocalDataService();
            database = _database;
        }

        /// <summary>
        /// Anonymous GET that returns the items whose tags a POS reader saw recently. The reader
        /// document whose Model equals PosId sets the window as now minus its BufferTime seconds.
        /// Raw reads for that PosId inside the window are matched by EPC against a_item_serial, and
        /// every matched serial becomes one detail. Only when at least one serial matches are the
        /// request's store code, PosId and RefNo echoed and the PosId's raw reads deleted. Every
        /// other outcome returns Success false with a message.
        /// </summary>
        [AllowAnonymous]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Get POS SKU information")]
        [Route("GetPOSDetails")]
        [HttpGet]
        public async Task<PelvilixJsonGetPOSResp> GetPOSDetails(PelvilixJsonGetPOSRaw record)
        {
            var db = new CyrivelDataEntities();
            var resp = new PelvilixJsonGetPOSResp();
            try
            {
                if (record != null)
                {
                    // The incoming request is logged before any validation, so calls that are
                    // rejected for an empty PosId still leave a log entry.
                    MongoLogHelper.LogMongo(database, "GetEpcInformationsByPos", "pos", record.PosId,
                        $"Incoming Request: PosId {{ {record.PosId} }}");
                    // A null or empty PosId stops processing before any collection is queried.
                    if (!string.IsNullOrEmpty(record.PosId))
                    {
                        // The three collections play separate roles: a_rfid_raw holds individual
                        // tag reads per POS, a_rfid_reader holds reader settings keyed by Model,
                        // and a_item_serial maps an EPC to its item master code.
                        IMongoCollection<JsonDataClass.Mongo.RawSerialModel> rawSerialCollection =
                            database.GetCollection<JsonDataClass.Mongo.RawSerialModel>("a_rfid_raw");
                        IMongoCollection<ReaderModel> rfidReaderCollection =
                            database.GetCollection<ReaderModel>("a_rfid_reader");
                        IMongoCollection<SerialModel> itemSerialCollection =
                            database.GetCollection<SerialModel>("a_item_serial");

                        //Get Rfid Reader
                        var rfidReaderFilter =
                            Builders<ReaderModel>.Filter.Eq(x => x.Model, record.PosId);

                        // FirstOrDefault means that when several reader documents share this
                        // Model, the first one the server returns supplies the buffer time. When
                        // none matches, the response says "Reader settings is empty".
                        var rfidReader = rfidReaderCollection
                            .Find(rfidReaderFilter)
                            .FirstOrDefault();
                        if (rfidReader != null)
                        {
                            // Subtract the BufferTime (in seconds) from the current time
                            var adjustedTime = DateTime.Now.AddSeconds(-rfidReader.BufferTime);

                            // Both conditions must hold: the read came from the requested PosId,
                            // and it falls inside the buffer window.
                            var rawSerialFilter = Builders<JsonDataClass.Mongo.RawSerialModel>.Filter.And
                            (
                                Builders<JsonDataClass.Mongo.RawSerialModel>.Filter.Eq(x => x.PosId, record.PosId),
                                Builders<JsonDataClass.Mongo.RawSerialModel>.Filter.Gte(x => x.CreatedDate, adjustedTime)
                            );

                            List<JsonDataClass.Mongo.RawSerialModel> rawSerials = rawSerialCollection
                                .Find(rawSerialFilter)
                                .ToList();

                            // An empty window produces the same "No serials found" failure as
                            // reads whose EPCs match no serial, so a caller cannot tell the two
                            // cases apart from the message.
                            if (rawSerials != null && rawSerials.Count > 0 && rfidReader != null)
                            {
                                // The In filter collapses repeated reads of one tag. For example,
                                // raw EPCs [A, A, B] return at most the serial documents for A and
                                // B. EPCs with no a_item_serial document are dropped without a
                                // message.
                                var serialFilter =
                                    Builders<SerialModel>.Filter.In(x => x.Epc,
                                        rawSerials.Select(x => x.Epc));

                                List<SerialModel> serials = itemSerialCollection
                                    .Find(serialFilter)
                                    .ToList();

                                if (serials.Count > 0)
                                {
                                    // Each matched serial document yields exactly one detail with
                                    // Quantity 1. In the [A, A, B] example with both tags known,
                                    // the response carries two details.
                                    resp.Details = serials.Select(x => new JsonDataClass.Pelvilix.POSRawRespDetails
                                    {
                                        EPC = x.Epc,
                                        ItemCode = x.ItemMasterCode,
                                        Quantity = 1
                                    }).ToList();
                                    resp.Success = true;
                                    resp.StoreCode = record.StoreCode;
                                    resp.PosId = record.PosId;
                                    resp.RefNo = record.RefNo;

                                    // Remove the raw reads of this PosId once they have been returned
                                    var removeFilter =
                                        Builders<JsonDataClass.Mongo.RawSerialModel>.Filter.Where(x =>
                                            x.PosId == record.PosId);
                                    // Deletion matches on PosId alone, without the time window.
                                    // Every stored read for this PosId is removed, including reads
                                    // older than the buffer window. It runs only on this success
                                    // path, so reads that match no serial are kept.
                                    rawSerialCollection.DeleteMany(removeFilter);
                                }
                                else
                                {
                                    // Reads existed in the window, but none of their EPCs has a
                                    // document in a_item_serial.
                                    resp.Details = null;
                                    resp.Success = false;
                                    resp.Message = "No serials found for PosId: " + record.PosId;
                                }
                            }
                            else
                            {
                                // No raw reads for this PosId fell inside the buffer window.
                                resp.Details = null;
                                resp.Success = false;
                                resp.Message = "No serials found for PosId: " + record.PosId;
                            }
                        }
                        else
                        {
                            // No a_rfid_reader document has a Model equal to the requested PosId.
                            resp.Details = null;
                            resp.Success = false;
                            resp.Message = "Reader settings is empty";
                        }
                    }
                    else
                    {
                        // The record arrived but PosId was null or empty.
                        resp.Details = null;
                        resp.Success = false;
                        resp.Message = "PosId parameter is empty";
                    }
                }
                else
                {
                    // The record itself was null, so no request log was written.
                    resp.Success = false;
                    resp.Message = "No data!";
                }
            }
            catch (Exception ex)
            {
                // Any exception from the Mongo driver or the mapping is hidden behind a generic
                // message. The exception itself goes to the Mongo log.
                resp.Success = false;
                resp.Message = "Please contact administrator";
                MongoLogHelper.LogMongoException(database, "GetEpcInformationsByPos", "pos", ex);
            }

            // The serialized response, including every returned detail, is logged after each call
            // under the same operation name as the request log.
            MongoLogHelper.LogMongo(database, "GetEpcInformationsByPos", "pos", record.PosId,
                "Outgoing Response: " + Newtonsoft.Json.JsonConvert.SerializeObject(resp));
            return resp;
        }

        /// <summary>
        /// Anonymous GET that works like GetPOSDetails but takes no parameters and covers every POS
        /// at once. Each detail also carries the PosId that read the tag and the serial's
        /// WarehouseCode as its StoreCode. On success, it deletes the raw reads of every PosId that
        /// contributed a read.
        /// </summary>
        [AllowAnonymous]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Get POS SKU information")]
        [Route("GetPOSDetails_V2")]
        [HttpGet]
        public async Task<PelvilixJsonGetPOSResp_V2> GetPOSDetails_V2()
        {
            var db = new CyrivelDataEntities();
            var resp = new PelvilixJsonGetPOSResp_V2();
            try
            {
                // The request log has no PosId because this action takes none.
                MongoLogHelper.LogMongo(database, "GetEpcInformationsByPos", "pos", "",
                    $"Incoming Request: PosId {{  }}");
                IMongoCollection<JsonDataClass.Mongo.RawSerialModel> rawSerialCollection =
                    database.GetCollection<JsonDataClass.Mongo.RawSerialModel>("a_rfid_raw");
                IMongoCollection<ReaderModel> rfidReaderCollection =
                    database.GetCollection<ReaderModel>("a_rfid_reader");
                IMongoCollection<SerialModel> itemSerialCollection =
                    database.GetCollection<SerialModel>("a_item_serial");

                //Get Rfid Reader
                var rfidReader = rfidReaderCollection.AsQueryable().FirstOrDefault();

                if (rfidReader != null)
                {
                    // Subtract the BufferTime (in seconds) from the current time
                    var adjustedTime = DateTime.Now.AddSeconds(-rfidReader.BufferTime);

                    // Filter.And wraps a single clause, so the query is just CreatedDate at or
                    // after adjustedTime, with no PosId condition.
                    var rawSerialFilter = Builders<JsonDataClass.Mongo.RawSerialModel>.Filter.And
                    (
                        Builders<JsonDataClass.Mongo.RawSerialModel>.Filter.Gte(x => x.CreatedDate, adjustedTime)
                    );

                    List<JsonDataClass.Mongo.RawSerialModel> rawSerials = rawSerialCollection
                        .Find(rawSerialFilter)
                        .ToList();

                    // Zero reads in the window gives the same "No serials found" message as reads
                    // whose EPCs match no serial.
                    if (rawSerials != null && rawSerials.Count > 0 && rfidReader != null)
                    {
                        // The In filter collapses duplicate EPCs across POS, so one tag read by
                        // two POS still yields one serial and therefore one detail.
                        var serialFilter =
                            Builders<SerialModel>.Filter.In(x => x.Epc,
                                rawSerials.Select(x => x.Epc));

                        List<SerialModel> serials = itemSerialCollection
                            .Find(serialFilter)
                            .ToList();

                        if (serials.Count > 0)
                        {
                            // Create a dictionary to map EPC to PosId
                            var epcToPosIdMap = rawSerials.GroupBy(x => x.Epc)
                                .ToDictionary(g => g.Key, g => g.First().PosId);

                            // Every matched serial becomes one detail with Quantity 1. PosId comes
                            // from the map, and StoreCode comes from the serial document itself
                            // rather than from a request.
                            resp.Details = serials.Select(x => new JsonDataClass.Pelvilix.POSRawRespDetails_V2
                            {
                                EPC = x.Epc,
                                ItemCode = x.ItemMasterCode,
                                Quantity = 1,
                                PosId = epcToPosIdMap.ContainsKey(x.Epc) ? epcToPosIdMap[x.Epc] : null,
                                StoreCode = x.WarehouseCode
                            }).ToList();

                            // Collect all the PosIds that were used to get the serials
                            var posIdsUsed = rawSerials.Select(x => x.PosId).Where(id => id != null).Distinct().ToList();

                            // Remove raw serials associated with the collected PosIds
                            if (posIdsUsed.Any())
                            {
                                // Deletion matches PosId only, not the time window. Every stored
                                // read of each contributing PosId is removed, including reads
                                // older than the buffer window.
                                var removeFilter = Builders<JsonDataClass.Mongo.RawSerialModel>.Filter.In(x => x.PosId, posIdsUsed);
                                rawSerialCollection.DeleteMany(removeFilter);
                            }

                            resp.Success = true;
                        }
                        else
                        {
                            resp.Details = null;
                            resp.Success = false;
                            // The message ends after the colon because this action has no single
                            // PosId to name.
                            resp.Message = "No serials found for PosId: ";
                        }
                    }
                    else
                    {
                        resp.Details = null;
                        resp.Success = false;
                        resp.Message = "No serials found for PosId: ";
                    }
                }
                else
                {
                    resp.Details = null;
                    resp.Success = false;
                    resp.Message = "Reader settings is empty";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Please contact administrator";
                MongoLogHelper.LogMongoException(database, "GetEpcInformationsByPos", "pos", ex);
            }

            // The outgoing response is logged with "0" as its PosId.
            MongoLogHelper.LogMongo(database, "GetEpcInformationsByPos", "pos", "0",
                "Outgoing Response: " + Newtonsoft.Json.JsonConvert.SerializeObject(resp));
            return resp;
        }

        /// <summary>
        /// POST from a POS system reporting a sale or a return. On a non-cloud server, each
        /// detail's EPC gets an upserted a_sold_serial document holding the sale data and an IsSold
        /// update in a_item_serial. On a cloud server, the whole request goes to
        /// UpdatePOSTransaction_Old, which validates it and updates SQL rows instead.
        /// </summary>
        [AnonymousOrTokenAuthorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Update Transaction from POS System")]
        [Route("UpdatePOSTransaction")]
        [HttpPost]
        public async Task<JsonResult> UpdatePOSTransaction(JsonDataClass.Pelvilix.PelvilixJsonPOSUpdate postBody)
        {
            var db = new CyrivelDataEntities();
            var resp = new JsonSimpleResponse();
            try
            {
                if (!Startup.ServerMode.IsCloud)
                {
                    // Both a non-empty Details list and a POSId are required. This also guarantees
                    // the BulkWrite calls below never receive an empty list. A null Details throws
                    // here, and the catch block reports the exception message.
                    if (postBody.Details.Count > 0 && !string.IsNullOrEmpty(postBody.POSId))
                    {
                        MongoLogHelper.LogMongo(database, "UpdateItemSerials", "pos", postBody.POSId,
                            "Incoming Post: " + Newtonsoft.Json.JsonConvert.SerializeObject(postBody));
                        // Both lists are filled in the same loop, so each holds exactly one write
                        // per detail, in request order.
                        List<WriteModel<JsonDataClass.Mongo.MarkSoldSerialModel>> MarkSoldSerialModels =
                            new List<WriteModel<JsonDataClass.Mongo.MarkSoldSerialModel>>();
                        List<WriteModel<SerialModel>> serialModels = new List<WriteModel<SerialModel>>();

                        IMongoCollection<JsonDataClass.Mongo.MarkSoldSerialModel> markSoldSerialCollection =
                            database.GetCollection<JsonDataClass.Mongo.MarkSoldSerialModel>("a_sold_serial");
                        IMongoCollection<JsonDataClass.Mongo.SerialModel> itemSerialCollection =
                            database.GetCollection<JsonDataClass.Mongo.SerialModel>("a_item_serial");

                        // SalesDate must match yyyyMMdd exactly, or ParseExact throws and the
                        // catch reports the error. The date is reformatted as yyyy-MM-dd and
                        // joined to SalesTime with a space. DateTime.Parse then reads that text
                        // with the current culture, so an unparsable SalesTime also throws.
                        string str_date = DateTime.ParseExact(postBody.SalesDate, "yyyyMMdd",
                            CultureInfo.InvariantCulture).ToString("yyyy-MM-dd") + " " + postBody.SalesTime;
                        var validDate = DateTime.Parse(str_date);

                        if (validDate != DateTime.MinValue)
                        {
                            foreach (var detail in postBody.Details)
                            {
                                // Keyed by EPC alone, so a later transaction for the same tag
                                // replaces the earlier sold record, whatever POS or reference it
                                // came from.
                                var MarkSoldSerialFilter =
                                    Builders<JsonDataClass.Mongo.MarkSoldSerialModel>.Filter.Eq(x => x.Epc, detail.EPC);

                                // ReplaceOne with IsUpsert inserts the sold record when none
                                // exists for this EPC and otherwise replaces the whole document.
                                // Only the latest sale or return is kept for each tag.
                                var MarkSoldSerialModel = new ReplaceOneModel<JsonDataClass.Mongo.MarkSoldSerialModel>
                                    (MarkSoldSerialFilter, new JsonDataClass.Mongo.MarkSoldSerialModel()
                                    {
                                        Epc = detail.EPC,
                                        ItemMasterCode = detail.ItemCode,
                                        Remark = postBody.RefNo,
                                        CreatedDate = DateTime.Parse(str_date),
                                        Qty = postBody.IsReturn ? -1 : 1,
                                        PosId = postBody.POSId
                                    })
                                    {
                                        IsUpsert = true
                                    };
                                MarkSoldSerialModels.Add(MarkSoldSerialModel);

                                // Sets IsSold to the opposite of IsReturn on the matching serial.
                                // No upsert is requested, so an EPC missing from a_item_serial
                                // changes nothing there, while a_sold_serial still gets its
                                // record.
                                var serialModel = new UpdateOneModel<JsonDataClass.Mongo.SerialModel>
                                    (Builders<JsonDataClass.Mongo.SerialModel>.Filter.Eq(x => x.Epc, detail.EPC),
                                        Builders<JsonDataClass.Mongo.SerialModel>.Update
                                            .Set(x => x.IsSold, postBody.IsReturn ? false : true));
                                serialModels.Add(serialModel);
                            }

                            // The two BulkWrite calls are separate and not wrapped in a
                            // transaction. If the a_item_serial write throws, the a_sold_serial
                            // writes already applied stay in place, and the catch reports the
                            // error.
                            markSoldSerialCollection.BulkWrite(MarkSoldSerialModels);
                            itemSerialCollection.BulkWrite(serialModels);

                            resp.success = true;
                            resp.message = "Successfully updated!";
                        }
                        else if (DateTime.Parse(postBody.SalesDate) == DateTime.MinValue)
                        {
                            resp.success = false;
                            resp.message = "Please check serials sale date";
                        }

                        // The outgoing response is logged only on this validated path. It is
                        // logged under the GetEpcInformationsByPos name, while the incoming post
                        // uses UpdateItemSerials.
                        MongoLogHelper.LogMongo(database, "GetEpcInformationsByPos", "pos", postBody.POSId,
                            "Outgoing Response: " + Newtonsoft.Json.JsonConvert.SerializeObject(resp));
                    }
                    else
                    {
                        // The message is the same whether Details is empty or POSId is missing.
                        resp.success = false;
                        resp.message = "Serials field is empty";
                    }
                }
                else
                {
                    // UpdatePOSTransaction_Old runs its own ACL check, field validation and
                    // logging, and returns a JsonSimpleResponse that replaces the one built here.
                    resp = await UpdatePOSTransaction_Old(postBody);
                }
            }
            catch (Exception ex)
            {
                resp.success = false;
                // The client receives the text that LogHelper.GetExceptionMessage extracts from
                // the exception, rather than a generic message.
                resp.message = LogHelper.GetExceptionMessage(ex);
                MongoLogHelper.LogMongoException(database, "GetEpcInformationsByPos", "pos", ex);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// POST that performs the Mongo sale or return write of UpdatePOSTransaction whatever the
        /// server mode, reading the body explicitly from the request body. It also stores the
        /// request's StoreCode on each sold record. An empty Details list or missing POSId is
        /// handed to UpdatePOSTransaction_Old instead of being rejected. That method then applies
        /// its own ACL and field checks, for example answering "Error! POSId cannot be empty!" when
        /// StoreCode is present but POSId is not.
        /// </summary>
        [AnonymousOrTokenAuthorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Update Transaction from POS System")]
        [Route("UpdatePOSTransaction_V2")]
        [HttpPost]
        public async Task<JsonResult> UpdatePOSTransaction_V2(
            [FromBody] JsonDataClass.Pelvilix.PelvilixJsonPOSUpdate postBody)
        {
            var db = new CyrivelDataEntities();
            var resp = new JsonSimpleResponse();
            try
            {
                // A null postBody or null Details throws on this line, and the catch block reports
                // the exception message.
                if (postBody.Details.Count > 0 && !string.IsNullOrEmpty(postBody.POSId))
                {
                    MongoLogHelper.LogMongo(database, "UpdateItemSerials", "pos", postBody.POSId,
                        "Incoming Post: " + Newtonsoft.Json.JsonConvert.SerializeObject(postBody));
                    List<WriteModel<JsonDataClass.Mongo.MarkSoldSerialModel>> MarkSoldSerialModels =
                        new List<WriteModel<JsonDataClass.Mongo.MarkSoldSerialModel>>();
                    List<WriteModel<SerialModel>> serialModels = new List<WriteModel<SerialModel>>();

                    IMongoCollection<JsonDataClass.Mongo.MarkSoldSerialModel> markSoldSerialCollection =
                        database.GetCollection<JsonDataClass.Mongo.MarkSoldSerialModel>("a_sold_serial");
                    IMongoCollection<JsonDataClass.Mongo.SerialModel> itemSerialCollection =
                        database.GetCollection<JsonDataClass.Mongo.SerialModel>("a_item_serial");

                    // This is the same date handling as UpdatePOSTransaction. SalesDate must be
                    // exactly yyyyMMdd, and the combined "yyyy-MM-dd SalesTime" text is parsed
                    // with the current culture, so either value can throw into the catch.
                    string str_date = DateTime.ParseExact(postBody.SalesDate, "yyyyMMdd",
                        CultureInfo.InvariantCulture).ToString("yyyy-MM-dd") + " " + postBody.SalesTime;
                    var validDate = DateTime.Parse(str_date);

                    if (validDate != DateTime.MinValue)
                    {
                        foreach (var detail in postBody.Details)
                        {
                            var MarkSoldSerialFilter =
                                Builders<JsonDataClass.Mongo.MarkSoldSerialModel>.Filter.Eq(x => x.Epc, detail.EPC);

                            // Upserts by EPC, so only the latest sale or return for each tag
                            // remains in a_sold_serial. Unlike the first version, StoreCode is
                            // copied from the request.
                            var MarkSoldSerialModel = new ReplaceOneModel<JsonDataClass.Mongo.MarkSoldSerialModel>
                                (MarkSoldSerialFilter, new JsonDataClass.Mongo.MarkSoldSerialModel()
                                {
                                    Epc = detail.EPC,
                                    ItemMasterCode = detail.ItemCode,
                                    Remark = postBody.RefNo,
                                    CreatedDate = DateTime.Parse(str_date),
                                    Qty = postBody.IsReturn ? -1 : 1,
                                    PosId = postBody.POSId,
                                    StoreCode = postBody.StoreCode
                                })
                                {
                                    IsUpsert = true
                                };
                            MarkSoldSerialModels.Add(MarkSoldSerialModel);

                            // Only serials already present in a_item_serial are changed, because
                            // no upsert is requested. IsSold becomes false for a return and true
                            // for a sale.
                            var serialModel = new UpdateOneModel<JsonDataClass.Mongo.SerialModel>
                                (Builders<JsonDataClass.Mongo.SerialModel>.Filter.Eq(x => x.Epc, detail.EPC),
                                    Builders<JsonDataClass.Mongo.SerialModel>.Update.Set(x => x.IsSold,
                                        postBody.IsReturn ? false : true));
                            serialModels.Add(serialModel);
                        }

                        // Details is known to be non-empty here, so neither BulkWrite receives an
                        // empty list. The writes are not atomic across the two collections.
                        markSoldSerialCollection.BulkWrite(MarkSoldSerialModels);
                        itemSerialCollection.BulkWrite(serialModels);

                        resp.success = true;
                        resp.message = "Successfully updated!";
                    }
                    else if (DateTime.Parse(postBody.SalesDate) == DateTime.MinValue)
                    {
                        resp.success = false;
                        resp.message = "Please check serials sale date";
                    }

                    MongoLogHelper.LogMongo(database, "GetEpcInformationsByPos", "pos", postBody.POSId,
                        "Outgoing Response: " + Newtonsoft.Json.JsonConvert.SerializeObject(resp));
                }
                else
                {
                    // The fallback receives the same body. Its JsonSimpleResponse becomes this
                    // action's response, and its logging goes through LogHelper rather than
                    // MongoLogHelper.
                    resp = await UpdatePOSTransaction_Old(postBody);
                }
            }
            catch (Exception ex)
            {
                // The client receives the exception text, and the exception is also written to the
                // Mongo log.
                resp.success = false;
                resp.message = LogHelper.GetExceptionMessage(ex);
                MongoLogHelper.LogMongoException(database, "GetEpcInformationsByPos", "pos", ex);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Authorized POST that applies a batch of POS serial movements to SQL a_item_serial rows.
        /// Serials are grouped into postings by CreatedDate and Remark, and each posting is
        /// validated. Each valid posting is then split by Qty: Qty 1 marks items sold and any other
        /// Qty records a sales return. Every matched serial gets an inventory transaction, and the
        /// changed rows of each Qty group are written with one BulkUpdate.
        /// </summary>
        [Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Update Transaction from POS System")]
        [Route("UpdateItemSerials")]
        [HttpPost]
        public async Task<JsonResult> UpdateItemSerials(JsonDataClass.Sync.JsonPosting postBody)
        {
            var db = new CyrivelDataEntities();
            var resp = new JsonSimpleResponse();
            // Success starts true and is checked before each posting is processed. Once a posting
            // fails validation, every later posting is skipped, while postings processed earlier
            // stay applied.
            resp.success = true;
            // Every LogHelper entry from this action carries this controller name, the client IP
            // and the username.
            var Logger = new LogHelper()
            {
                Controller = "VPosUpdate API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create"
            };
            try
            {
                // The full incoming body is logged only when the company's EnableDebugMode is set.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Incoming",
                        "Pelvilix Incoming POS Update " + JsonConvert.SerializeObject(postBody));
                }

                // Access requires the user to hold the InventoryIn action on the POSUpdate
                // controller from this client IP. Otherwise the response is "Unauthenticated
                // Access!" and nothing is changed.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                        JsonDataClass.ActionType.InventoryIn.ToString(),
                        JsonDataClass.ControllerType.POSUpdate.ToString(),
                        HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (postBody != null)
                    {
                        var provider = CultureInfo.InvariantCulture;

                        DateTime datePart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0,
                            0);
                        TimeSpan timePart = (new TimeSpan(0, 0, 0));

                        //Group by sale date and reference
                        var posting = postBody.Serials.GroupBy(x => new
                                {
                                    x.CreatedDate,
                                    x.Remark
                                })
                            .Select(i => new JsonDataClass.Sync.JsonPosting()
                            {
                                Remark = i.Key.Remark,
                                SalesDate = i.Key.CreatedDate,
                                Serials = i.ToList()
                            });

                        foreach (var pos in posting)
                        {
                            // An empty Remark or a MinValue SalesDate fails this posting. Because
                            // resp.success is now false, every later posting is skipped as well.
                            if (string.IsNullOrEmpty(pos.Remark))
                            {
                                resp.success = false;
                                resp.message = "Error! RefNo cannot be empty!";
                            }
                            else if (pos.SalesDate == DateTime.MinValue)
                            {
                                resp.success = false;
                                resp.message = "Error! SalesDate cannot be empty!";
                            }
                            else
                            {
                                var companyId = _userService.GetUserCompanyId();
                                var userId = _userService.GetUserId();
                                var wh_id = _userService.GetUserWarehouseId();

                                // This is false when an earlier posting failed validation, so that
                                // posting's error message survives in the response.
                                if (resp.success)
                                {
                                    // ReSharper disable once DisposeOnUsingVariable
                                    using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                                    {
                                        // The reference is the current time down to milliseconds.
                                        // It is shared by every inventory transaction recorded in
                                        // this posting.
                                        var reference = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                        List<a_item_serial> itemSerials = new List<a_item_serial>();

                                        // Groups by the posted Qty value. Key 1 takes the sale
                                        // branch below, and every other key, including -1, takes
                                        // the sales-return branch.
                                        var sales = pos.Serials.GroupBy(x => x.Qty);
                                        foreach (var serials in sales)
                                        {
                                            string sql = "select * from a_item_serial serial ";

                                            // A key of -1 queries without joins. Any other key,
                                            // including 1, joins a_bin and a_zone, so only serials
                                            // sitting in a bin that belongs to a zone are found.
                                            if (serials.Key == -1)
                                            {
                                                // Dapper expands each list into an IN list. Item
                                                // codes are also compared with EncodedEPC, which
                                                // finds rows whose EncodedEPC holds a code instead
                                                // of a tag. Only IsActive rows are returned.
                                                sql += "where (serial.EncodedEPC in @Serials or serial.EncodedEPC in @ArticleNo) and serial.IsActive";
                                                itemSerials = conn.Query<a_item_serial>(sql, new
                                                {
                                                    Serials = serials.Select(s => s.Epc),
                                                    ArticleNo = serials.Select(s => s.ItemMasterCode)
                                                }).ToList();
                                            }
                                            else
                                            {
                                                sql += "inner join a_bin bin on bin.BinId = serial.BinId ";
                                                sql += "inner join a_zone zone on zone.ZoneId = bin.ZoneId ";
                                                sql += "where (serial.EncodedEPC in @Serials or serial.EncodedEPC in @ArticleNo) and serial.IsActive";
                                                itemSerials = conn.Query<a_item_serial>(sql, new
                                                {
                                                    Serials = serials.Select(s => s.Epc),
                                                    ArticleNo = serials.Select(s => s.ItemMasterCode)
                                                }).ToList();
                                            }

                                            var updateSerials = new List<a_item_serial>();
                                            foreach (var item in serials)
                                            {
                                                // A non-empty EPC is looked up first. Otherwise
                                                // ItemMasterCode is matched against EncodedEPC.
                                                // FirstOrDefault takes the first row when several
                                                // share a value.
                                                a_item_serial serial = new a_item_serial();
                                                if (!string.IsNullOrEmpty(item.Epc))
                                                {
                                                    serial = itemSerials.FirstOrDefault(s => s.EncodedEPC == item.Epc);
                                                }
                                                else
                                                {
                                                    serial =
                                                        itemSerials.FirstOrDefault(s =>
                                                            s.EncodedEPC == item.ItemMasterCode);
                                                }

                                                if (serial != null)
                                                {
                                                    if (serials.Key == 1)
                                                    {
                                                        // An EncodedEPC of 24 characters or more is handled
                                                        // as a single tagged item whose status flags flip.
                                                        // Shorter values are handled as a quantity row that
                                                        // loses one unit and is clamped at zero. For
                                                        // example, Qty 1 becomes 0, and Qty 0 becomes -1,
                                                        // then 0.
                                                        if (serial.EncodedEPC.Length >= 24)
                                                        {
                                                            serial.IsPicked = true;
                                                            serial.IsIssued = true;
                                                            serial.IsReceived = false;
                                                            serial.IsSold = true;
                                                        }
                                                        else
                                                        {
                                                            serial.Qty -= 1;

                                                            if (serial.Qty < 0)
                                                            {
                                                                serial.Qty = 0;
                                                            }
                                                        }

                                                        // When the same row is matched twice in one group,
                                                        // it is added twice and decremented twice on the
                                                        // same object. Two code-only entries take Qty 5 to
                                                        // 3.
                                                        updateSerials.Add(serial);

                                                        // Each matched serial records a MarkSold transaction
                                                        // with quantity 1, the user's warehouse, the
                                                        // request-level postBody.Remark and the posting's
                                                        // SalesDate. Pallets pass their Packages count and
                                                        // other serials pass 0.
                                                        Cyrivel.Core.Helpers.InventoryHelper.UpdateSerialTransaction(
                                                            reference,
                                                            "Mark Sold",
                                                            serial.ItemSerialId,
                                                            serial.IsPallet ? (int)serial.Packages : 0,
                                                            1,
                                                            wh_id,
                                                            _userService.GetUserId(),
                                                            postBody.Remark,
                                                            JsonDataClass.TransactionType.MarkSold,
                                                            serial.ItemSerialId,
                                                            null,
                                                            null,
                                                            pos.SalesDate
                                                        );
                                                    }
                                                    else
                                                    {
                                                        // The return branch clears the picked and issued
                                                        // flags and sets IsReceived. IsSold is left
                                                        // unchanged here.
                                                        if (serial.EncodedEPC.Length >= 24)
                                                        {
                                                            serial.IsPicked = false;
                                                            serial.IsIssued = false;
                                                            serial.IsReceived = true;
                                                        }
                                                        else
                                                        {
                                                            // A quantity row gains one unit. The clamp only
                                                            // changes a value that was already below -1, for
                                                            // example -5 becomes -4, then 0.
                                                            serial.Qty += 1;

                                                            if (serial.Qty < 0)
                                                            {
                                                                serial.Qty = 0;
                                                            }
                                                        }

                                                        updateSerials.Add(serial);

                                                        // Records a SalesReturn transaction with the same
                                                        // arguments as the sale case apart from its label
                                                        // and type.
                                                        Cyrivel.Core.Helpers.InventoryHelper.UpdateSerialTransaction(
                                                            reference,
                                                            "Sales Return",
                                                            serial.ItemSerialId,
                                                            serial.IsPallet ? (int)serial.Packages : 0,
                                                            1,
                                                            wh_id,
                                                            _userService.GetUserId(),
                                                            postBody.Remark,
                                                            JsonDataClass.TransactionType.SalesReturn,
                                                            serial.ItemSerialId,
                                                            null,
                                                            null,
                                                            pos.SalesDate
                                                        );
                                                    }
                                                }
                                                else
                                                {
                                                    // An unmatched entry is only logged. It does not
                                                    // fail the posting, and the response still reports
                                                    // success.
                                                    Logger.Log(_userService.GetUserCompanyId(), "Process",
                                                        "Pelvilix POS Transaction Processing [ Serial not found, Code: " +
                                                        item.ItemMasterCode + " EPC: " + item.Epc +
                                                        " ]");
                                                }
                                            }

                                            // Writes this Qty group's changed rows in one batch.
                                            // The success message is then reset after every group,
                                            // so it reflects the last group processed.
                                            conn.BulkUpdate(updateSerials);
                                            Logger.Log(_userService.GetUserCompanyId(), "Create",
                                                "Pelvilix POS Transaction Updated Successfully");
                                            resp.success = true;
                                            resp.message =
                                                " POS transaction(s) updated successfully!";
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A null body leaves nothing to process.
                        resp.success = false;
                        resp.message = "No data!";
                        Logger.Log(_userService.GetUserCompanyId(), "Create", resp.message);
                    }
                }
                else
                {
                    resp.success = false;
                    resp.message = "Unauthenticated Access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Create", resp.message);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the remaining processing. Postings and Qty groups already
                // written stay in place.
                resp.success = false;
                resp.message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Create", resp.message);
            }

            // The final response is always logged, whatever branch produced it.
            Logger.Log(_userService.GetUserCompanyId(), "Outgoing",
                "Pelvilix Outgoing POS Update Response" + JsonConvert.SerializeObject(resp));
            return new JsonResult(resp);
        }

        /// <summary>
        /// Performs the SQL-side POS update for UpdatePOSTransaction on a cloud server and for
        /// UpdatePOSTransaction_V2 on empty input. After the ACL check, it requires StoreCode,
        /// POSId, RefNo, SalesDate and SalesTime in that order. It resolves the store within the
        /// user's company, checks the date and time formats, then adjusts matched a_item_serial
        /// rows by each detail's Quantity. It records inventory transactions, bulk-updates the rows
        /// and saves the request as local data.
        /// </summary>
        protected async Task<JsonSimpleResponse> UpdatePOSTransaction_Old(
            JsonDataClass.Pelvilix.PelvilixJsonPOSUpdate record)
        {
            var db = new CyrivelDataEntities();
            var resp = new JsonSimpleResponse();
            // Processing continues only while success is true and no message has been set. Each
            // failed check below sets both.
            resp.success = true;
            var Logger = new LogHelper()
            {
                Controller = "VPosUpdate API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create"
            };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Incoming",
                        "Pelvilix Incoming POS Update " + JsonConvert.SerializeObject(record));
                }

                // It uses the same ACL rule as UpdateItemSerials: InventoryIn on POSUpdate from
                // the caller's IP.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                        JsonDataClass.ActionType.InventoryIn.ToString(),
                        JsonDataClass.ControllerType.POSUpdate.ToString(),
                        HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (record != null)
                    {
                        var provider = CultureInfo.InvariantCulture;
                        DateTime datePart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0,
                            0);
                        TimeSpan timePart = (new TimeSpan(0, 0, 0));
                        // Only the first missing field is reported, because the checks form a
                        // single else-if chain.
                        if (string.IsNullOrEmpty(record.StoreCode))
                        {
                            resp.success = false;
                            resp.message = "Error! StoreCode cannot be empty!";
                        }
                        else if (string.IsNullOrEmpty(record.POSId))
                        {
                            resp.success = false;
                            resp.message = "Error! POSId cannot be empty!";
                        }
                        else if (string.IsNullOrEmpty(record.RefNo))
                        {
                            resp.success = false;
                            resp.message = "Error! RefNo cannot be empty!";
                        }
                        else if (string.IsNullOrEmpty(record.SalesDate))
                        {
                            resp.success = false;
                            resp.message = "Error! SalesDate cannot be empty!";
                        }
                        else if (string.IsNullOrEmpty(record.SalesTime))
                        {
                            resp.success = false;
                            resp.message = "Error! SalesTime cannot be empty!";
                        }
                        else
                        {
                            var companyId = _userService.GetUserCompanyId();
                            var userId = _userService.GetUserId();
                            // The warehouse must match StoreCode and belong to the caller's
                            // company through its entity and entity group. A miss marks failure,
                            // but the date and time checks still run and can overwrite the
                            // message. For example, an invalid StoreCode with a bad SalesDate
                            // reports the date error.
                            var wh = await db.a_warehouse.FirstOrDefaultAsync(s => s.Code == record.StoreCode && s.a_entity.a_entity_group.CompanyId == companyId);
                            if (wh == null)
                            {
                                resp.success = false;
                                resp.message = "Error! Invalid StoreCode!";
                            }

                            try
                            {
                                // SalesDate must be exactly eight digits in yyyyMMdd order under
                                // the invariant culture. A failure is caught here and blocks
                                // processing without throwing further.
                                datePart = DateTime.ParseExact(record.SalesDate, "yyyyMMdd",
                                    provider, System.Globalization.DateTimeStyles.None);
                            }
                            catch (Exception)
                            {
                                resp.success = false;
                                resp.message = "Error! Invalid SalesDate, please make sure its in YYYYMMDD format!";
                            }

                            try
                            {
                                // SalesTime must be hours, minutes and seconds separated by
                                // colons. The escaped colons in the pattern are required by
                                // TimeSpan custom formats.
                                timePart = TimeSpan.ParseExact(record.SalesTime, "hh\\:mm\\:ss",
                                    provider);
                            }
                            catch (Exception)
                            {
                                resp.success = false;
                                resp.message = "Error! Invalid SalesTime, please make sure its in HH:MM:SS format!";
                            }

                            // Both conditions are needed, because every failed check above sets
                            // success to false and sets a message.
                            if (resp.success && string.IsNullOrEmpty(resp.message))
                            {
                                // ReSharper disable once DisposeOnUsingVariable
                                using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                                {
                                    // The timestamp reference down to milliseconds groups every
                                    // transaction written by this call.
                                    var reference =
                                        DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                    List<a_item_serial> itemSerials = new List<a_item_serial>();

                                    string sql = "select * from a_item_serial serial ";

                                    // Returns look for serials in any bin of any warehouse owned
                                    // by the caller's company. Sales, in the else branch, are
                                    // limited to zones of the resolved store warehouse.
                                    if (record.IsReturn)
                                    {
                                        sql += "where (serial.EncodedEPC in @Serials or serial.EncodedEPC in @ArticleNo) and serial.BinId in (select bin.BinId from a_bin bin inner join a_zone zone on zone.ZoneId = bin.ZoneId inner join a_warehouse wh on wh.WarehouseId = zone.WarehouseId inner join a_entity e on e.EntityId = wh.EntityId inner join a_entity_group eg on eg.EntityGroupId = e.EntityGroupId where eg.CompanyId = @CompanyId) and serial.IsActive";
                                        itemSerials = conn.Query<a_item_serial>(sql, new
                                        {
                                            CompanyId = companyId,
                                            Serials = record.Details.Select(s => s.EPC),
                                            ArticleNo = record.Details.Select(s => s.ItemCode)
                                        }).ToList();
                                    }
                                    else
                                    {
                                        sql += "inner join a_bin bin on bin.BinId = serial.BinId ";
                                        sql += "inner join a_zone zone on zone.ZoneId = bin.ZoneId ";
                                        // EPCs and item codes are both compared with EncodedEPC,
                                        // and only active rows in the store's zones are returned.
                                        sql += "where (serial.EncodedEPC in @Serials or serial.EncodedEPC in @ArticleNo) and zone.WarehouseId = @WarehouseId and serial.IsActive";
                                        itemSerials = conn.Query<a_item_serial>(sql, new
                                        {
                                            WarehouseId = wh.WarehouseId,
                                            Serials = record.Details.Select(s => s.EPC),
                                            ArticleNo = record.Details.Select(s => s.ItemCode)
                                        }).ToList();
                                    }

                                    var updateSerials = new List<a_item_serial>();
                                    // Each detail is processed in request order. A repeated detail
                                    // hits the same row object again, so its quantity change
                                    // applies once per occurrence.
                                    foreach (var item in record.Details)
                                    {
                                        a_item_serial serial = new a_item_serial();
                                        // A non-empty EPC is matched first, and otherwise ItemCode
                                        // is matched against EncodedEPC. The first matching row is
                                        // used.
                                        if (!string.IsNullOrEmpty(item.EPC))
                                        {
                                            serial = itemSerials.FirstOrDefault(s => s.EncodedEPC == item.EPC);
                                        }
                                        else
                                        {
                                            serial =
                                                itemSerials.FirstOrDefault(s => s.EncodedEPC == item.ItemCode);
                                        }

                                        if (serial != null)
                                        {
                                            if (!record.IsReturn)
                                            {
                                                // Tagged items, with an EncodedEPC of 24 characters
                                                // or more, only flip flags, and IsSold is not
                                                // touched. Quantity rows subtract item.Quantity and
                                                // are clamped. For example, Qty 3 with a Quantity of
                                                // 5 gives -2, stored as 0.
                                                if (serial.EncodedEPC.Length >= 24)
                                                {
                                                    serial.IsPicked = true;
                                                    serial.IsIssued = true;
                                                    serial.IsReceived = false;
                                                }
                                                else
                                                {
                                                    serial.Qty -= item.Quantity;

                                                    if (serial.Qty < 0)
                                                    {
                                                        serial.Qty = 0;
                                                    }
                                                }

                                                updateSerials.Add(serial);

                                                // Unlike UpdateItemSerials, the transaction uses the
                                                // detail's Quantity, the resolved store warehouse
                                                // and RefNo, and passes no sales date.
                                                Cyrivel.Core.Helpers.InventoryHelper.UpdateSerialTransaction(
                                                    reference,
                                                    "Mark Sold",
                                                    serial.ItemSerialId,
                                                    serial.IsPallet ? (int)serial.Packages : 0,
                                                    item.Quantity,
                                                    wh.WarehouseId,
                                                    _userService.GetUserId(),
                                                    record.RefNo,
                                                    JsonDataClass.TransactionType.MarkSold,
                                                    serial.ItemSerialId
                                                );
                                            }
                                            else
                                            {
                                                if (serial.EncodedEPC.Length >= 24)
                                                {
                                                    serial.IsPicked = false;
                                                    serial.IsIssued = false;
                                                    serial.IsReceived = true;
                                                }
                                                else
                                                {
                                                    // A return adds item.Quantity back to a quantity
                                                    // row. The clamp only matters when the row was
                                                    // already negative.
                                                    serial.Qty += item.Quantity;

                                                    if (serial.Qty < 0)
                                                    {
                                                        serial.Qty = 0;
                                                    }
                                                }

                                                updateSerials.Add(serial);

                                                Cyrivel.Core.Helpers.InventoryHelper.UpdateSerialTransaction(
                                                    reference,
                                                    "Sales Return",
                                                    serial.ItemSerialId,
                                                    serial.IsPallet ? (int)serial.Packages : 0,
                                                    item.Quantity,
                                                    wh.WarehouseId,
                                                    _userService.GetUserId(),
                                                    record.RefNo,
                                                    JsonDataClass.TransactionType.SalesReturn,
                                                    serial.ItemSerialId
                                                );
                                            }
                                        }
                                        else
                                        {
                                            // A detail with no matching serial is logged and
                                            // skipped, and the call still reports success.
                                            Logger.Log(_userService.GetUserCompanyId(), "Process",
                                                "Pelvilix POS Transaction Processing [ Serial not found, Code: " +
                                                item.ItemCode + " EPC: " + item.EPC +
                                                " ]");
                                        }
                                    }

                                    // The changed rows are written in one batch after every detail
                                    // has been examined and its transaction recorded.
                                    conn.BulkUpdate(updateSerials);
                                    Logger.Log(_userService.GetUserCompanyId(), "Create",
                                        "Pelvilix POS Transaction Updated Successfully");
                                    resp.success = true;
                                    resp.message =
                                        "POS transaction(s) updated successfully!";

                                    // The local data copy is saved only after the bulk update
                                    // succeeds. It is tagged "UpdatePOSTransaction" whichever
                                    // public action led here.
                                    _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(),
                                        _userService.GetUserId(),
                                        record, _userService.GetUsername(), "UpdatePOSTransaction");
                                }
                            }
                        }
                    }
                    else
                    {
                        resp.success = false;
                        resp.message = "No data!";
                        Logger.Log(_userService.GetUserCompanyId(), "Create", resp.message);
                    }
                }
                else
                {
                    resp.success = false;
                    resp.message = "Unauthenticated Access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Create", resp.message);
                }
            }
            catch (Exception ex)
            {
                resp.success = false;
                resp.message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Create", resp.message);
            }

            Logger.Log(_userService.GetUserCompanyId(), "Outgoing",
                "Pelvilix Outgoing POS Update Response" + JsonConvert.SerializeObject(resp));
            // The response is returned unwrapped, and the calling action turns it into a
            // JsonResult.
            return resp;
        }

        /// <summary>
        /// Authorized GET, the SQL counterpart of GetPOSDetails. It validates StoreCode and PosId,
        /// checks that a warehouse with that code and an a_rfid_reader whose Model equals PosId
        /// both exist, and collects distinct unprocessed EPCs read inside the reader's station
        /// buffer time. It maps those EPCs to item codes through a_item_master, then deletes every
        /// a_rfid_raw row of that reader.
        /// </summary>
        [Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Get POS SKU information")]
        [Route("GetPOSDetails_Old")]
        [HttpGet]
        public async Task<PelvilixJsonGetPOSResp> GetPOSDetails_Old(PelvilixJsonGetPOSRaw record)
        {
            var db = new CyrivelDataEntities();
            var resp = new PelvilixJsonGetPOSResp();
            // Success starts true and no message is set. Any failed lookup below sets both and
            // blocks the query block.
            resp.Success = true;
            var Logger = new LogHelper()
            {
                Controller = "VPosGet API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create"
            };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Incoming",
                        "Pelvilix Incoming POS Get " + JsonConvert.SerializeObject(record));
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                        JsonDataClass.ActionType.InventoryIn.ToString(),
                        JsonDataClass.ControllerType.POSUpdate.ToString(),
                        HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (record != null)
                    {
                        var provider = CultureInfo.InvariantCulture;
                        DateTime datePart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0,
                            0);
                        DateTime timePart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0,
                            0);
                        if (string.IsNullOrEmpty(record.StoreCode))
                        {
                            resp.Success = false;
                            resp.Message = "Error! StoreCode cannot be empty!";
                        }
                        else if (string.IsNullOrEmpty(record.PosId))
                        {
                            resp.Success = false;
                            resp.Message = "Error! PosID cannot be empty!";
                        }
                        else
                        {
                            var companyId = _userService.GetUserCompanyId();
                            var userId = _userService.GetUserId();
                            // The warehouse lookup matches on Code only, without the company
                            // restriction used in UpdatePOSTransaction_Old. It serves only as a
                            // validity check.
                            var wh = await db.a_warehouse.FirstOrDefaultAsync(s => s.Code == record.StoreCode);
                            if (wh == null)
                            {
                                resp.Success = false;
                                resp.Message = "Error! Invalid StoreCode!";
                            }

                            // Here the PosId is matched against the reader's Model column, as in
                            // the Mongo version.
                            var readers = await db.a_rfid_reader.FirstOrDefaultAsync(s => s.Model == record.PosId);
                            if (readers == null)
                            {
                                resp.Success = false;
                                resp.Message = "Error! Invalid PosID!";
                            }

                            if (resp.Success && string.IsNullOrEmpty(resp.Message))
                            {
                                // ReSharper disable once DisposeOnUsingVariable
                                using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                                {
                                    var time = DateTime.Now;
                                    // The window length comes from the reader's a_rfid_station
                                    // BufferTime, not from the reader row itself.
                                    var adjustedTime =
                                        time.AddSeconds(-readers.a_rfid_station.BufferTime);
                                    String sql = "";

                                    // Only rows for this reader with IsProcessed false and a
                                    // CreatedDate at or after the window start count. DISTINCT
                                    // collapses repeated reads of one tag.
                                    sql += "select distinct Epc from a_rfid_raw where !IsProcessed and CreatedDate >= @from_time and RfidReaderId = @ReaderId";

                                    List<string> existsEpc = conn.Query<string>(sql, new
                                    {
                                        ReaderId = readers.RfidReaderId,
                                        from_time = adjustedTime
                                    }).ToList();

                                    List<POSRawRespDetails> itemSerials = new List<POSRawRespDetails>();
                                    // With no EPCs the details list stays empty and Success
                                    // remains true. The Mongo version reports failure in the same
                                    // case.
                                    if (existsEpc.Count > 0)
                                    {
                                        sql = "";
                                        sql += "select * from a_item_serial serial ";
                                        sql += "inner join a_item_master master on master.ItemMasterId = serial.ItemMasterId ";
                                        sql += "where serial.EncodedEPC in @Listing";
                                        // Each joined row yields one detail holding the serial's
                                        // EncodedEPC, the master's Code and Quantity 1. An EPC
                                        // shared by several serial rows therefore appears several
                                        // times.
                                        itemSerials = conn.Query<a_item_serial, a_item_master, POSRawRespDetails>
                                        (sql,
                                            (serial, master) =>
                                            {
                                                POSRawRespDetails detail = new POSRawRespDetails();
                                                detail.EPC = serial.EncodedEPC;
                                                detail.ItemCode = master.Code;
                                                detail.Quantity = 1;
                                                return detail;
                                            }, new
                                            {
                                                Listing = existsEpc
                                            }, splitOn: "ItemMasterId")
                                            .ToList();
                                    }

                                    resp.Details = itemSerials;
                                    resp.StoreCode = record.StoreCode;
                                    resp.PosId = record.PosId;
                                    resp.RefNo = record.RefNo;

                                    sql = "";
                                    // Every raw row of the reader is deleted, whether processed,
                                    // outside the window or unmatched, and whether or not any
                                    // detail was found.
                                    sql += "delete from a_rfid_raw where RfidReaderId = @ReaderId ";
                                    conn.Execute(sql, new { ReaderId = readers.RfidReaderId });
                                }
                            }
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No data!";
                        Logger.Log(_userService.GetUserCompanyId(), "Create", resp.Message);
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated Access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Create", resp.Message);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Create", resp.Message);
            }

            Logger.Log(_userService.GetUserCompanyId(), "Outgoing",
                "Pelvilix Outgoing POS Get Response" + JsonConvert.SerializeObject(resp));
            return resp;
        }

        /// <summary>
        /// POST that stores anti-theft gate events in the Mongo a_anti_theft_log collection,
        /// inserting one document per detail. It writes only when the server is not in cloud mode.
        /// In cloud mode it returns the response as constructed, without writing anything or
        /// setting a message.
        /// </summary>
        [AnonymousOrTokenAuthorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Update anti theft logging")]
        [Route("UpdateAntiTheftLogging")]
        [HttpPost]
        public async Task<JsonResult> UpdateAntiTheftLogging(PelvilixJsonAntiTheftLoggingUpdate postBody)
        {
            var db = new CyrivelDataEntities();
            var resp = new JsonSimpleResponse();
            try
            {
                if (!Startup.ServerMode.IsCloud)
                {
                    // A non-empty list guarantees BulkWrite receives at least one model. A null
                    // Details throws into the catch.
                    if (postBody.Details.Count > 0)
                    {
                        List<WriteModel<AntiTheftLogModel>> models = new List<WriteModel<AntiTheftLogModel>>();
                        IMongoCollection<AntiTheftLogModel> collection = database.GetCollection<AntiTheftLogModel>("a_anti_theft_log");

                        foreach (AntiTheftLog log in postBody.Details)
                        {
                            // The store code, EPC, alarm flag and creation date are copied
                            // unchanged from the posted log.
                            AntiTheftLogModel model = new AntiTheftLogModel()
                            {
                                StoreCode = log.StoreCode,
                                Epc = log.EPC,
                                IsAlarmTriggered = log.IsAlarmTriggered,
                                CreatedDate = log.CreatedDate
                            };
                            var serialModel = new InsertOneModel<AntiTheftLogModel>(model);
                            models.Add(serialModel);
                        }

                        // Plain inserts are used, so posting the same events twice stores them
                        // twice.
                        collection.BulkWrite(models);

                        resp.success = true;
                        resp.message = "Successfully updated!";
                    }
                    else
                    {
                        resp.success = false;
                        resp.message = "Serials field is empty";
                    }
                }
            }
            catch (Exception ex)
            {
                resp.success = false;
                resp.message = LogHelper.GetExceptionMessage(ex);
                // Failures are logged to Mongo under the GetEpcInformationsByPos name, and the
                // exception text is returned.
                MongoLogHelper.LogMongoException(database, "GetEpcInformationsByPos", "pos", ex);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Authorized POST that stores anti-theft events in the SQL a_anti_theft_log table. Two
        /// batch queries resolve each posted EPC to an ItemSerialId and each warehouse code to a
        /// WarehouseId. One log row is built per posted serial, keeping null ids where nothing
        /// matched, and all rows are bulk-inserted at once.
        /// </summary>
        [Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Update anti theft logging from local server")]
        [Route("UpdateAntiTheftLoggingMySql")]
        [HttpPost]
        public async Task<JsonResult> UpdateAntiTheftLoggingMySql(JsonDataClass.Sync.JsonPosting postBody)
        {
            var db = new CyrivelDataEntities();
            var resp = new JsonSimpleResponse();
            resp.success = true;
            var Logger = new LogHelper()
            {
                Controller = "AntiTheftUpdate API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create"
            };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Incoming",
                        "Pelvilix Incoming Anti Theft Logging Update " + JsonConvert.SerializeObject(postBody));
                }

                // It uses the same ACL rule as the POS update actions: InventoryIn on POSUpdate
                // from the client IP.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                        JsonDataClass.ActionType.InventoryIn.ToString(),
                        JsonDataClass.ControllerType.POSUpdate.ToString(),
                        HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (postBody != null)
                    {
                        var provider = CultureInfo.InvariantCulture;
                        // ReSharper disable once DisposeOnUsingVariable
                        using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                        {
                            string sql = "";
                            // Only ItemSerialId and EncodedEPC are selected, which is all the loop
                            // below reads. There is no company filter, so a matching EPC from any
                            // company is used.
                            sql += @"SELECT 
                                                ItemSerialId, EncodedEPC
                                            FROM
                                                a_item_serial
                                            WHERE
                                                encodedepc IN @epc_listing";

                            List<a_item_serial> items = conn.Query<a_item_serial>(sql, new
                            {
                                epc_listing = postBody.Serials.Select(s => s.Epc).ToList()
                            }).ToList();

                            sql = "";
                            sql += @"SELECT 
                                        WarehouseId, Code
                                    FROM
                                        a_warehouse
                                    WHERE
                                        Code IN @warehouse_listing";

                            // Warehouse codes are likewise resolved without a company filter,
                            // reading only WarehouseId and Code.
                            List<a_warehouse> warehouses = conn.Query<a_warehouse>(sql, new
                            {
                                warehouse_listing = postBody.Serials.Select(s => s.WarehouseCode).ToList()
                            }).ToList();

                            List<a_anti_theft_log> logs = new List<a_anti_theft_log>();

                            foreach (var log in postBody.Serials)
                            {
                                // The first match wins when an EPC or code matches several rows. A
                                // miss leaves the corresponding id null, and the log row is still
                                // written.
                                var item = items.FirstOrDefault(s => s.EncodedEPC == log.Epc);
                                var warehouse = warehouses.FirstOrDefault(s => s.Code == log.WarehouseCode);
                                bool result;
                                // The alarm flag travels in Remark as text. "true" in any letter
                                // case gives true, and anything else, including null or unparsable
                                // text, gives false.
                                bool isSuccess = Boolean.TryParse(log.Remark, out result);
                                a_anti_theft_log antiTheft = new a_anti_theft_log()
                                {
                                    Epc = log.Epc,
                                    ItemSerialId = item == null ? null : item.ItemSerialId,
                                    WarehouseId = warehouse == null ? null : warehouse.WarehouseId,
                                    ReaderIdentifier = log.PosId,
                                    CreatedDate = log.CreatedDate,
                                    IsAlarmTriggered = result ? result : false
                                };

                                logs.Add(antiTheft);
                            }

                            // There is one log row per posted serial, so this only skips the
                            // insert when Serials is empty.
                            if (logs.Count > 0)
                            {
                                conn.BulkInsert(logs);
                            }

                            // Success is reported once the insert finishes, regardless of how many
                            // EPCs or codes failed to resolve.
                            Logger.Log(_userService.GetUserCompanyId(), "Create",
                                "Pelvilix Anti Theft Logging Updated Successfully");
                            resp.success = true;
                            resp.message =
                                " Anti theft logging updated successfully!";
                        }
                    }
                    else
                    {
                        resp.success = false;
                        resp.message = "No data!";
                        Logger.Log(_userService.GetUserCompanyId(), "Create", resp.message);
                    }
                }
                else
                {
                    resp.success = false;
                    resp.message = "Unauthenticated Access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Create", resp.message);
                }
            }
            catch (Exception ex)
            {
                resp.success = false;
                resp.message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Create", resp.message);
            }

            // The final response is always logged, whatever branch produced it.
            Logger.Log(_userService.GetUserCompanyId(), "Outgoing",
                "Pelvilix Outgoing Anti Theft Logging Response" + JsonConvert.SerializeObject(resp));
            return new JsonResult(resp);
        }
    }
}
