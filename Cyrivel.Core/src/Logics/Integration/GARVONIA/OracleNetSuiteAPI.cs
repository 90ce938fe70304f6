/*
 * Sends inventory transactions to remote RESTlet endpoints as OAuth 1.0 signed JSON POSTs, and
 * creates local master records and consignment attachments through Entity Framework. The three
 * Post methods share the static connection fields, which must be set before any call. Each one
 * picks an endpoint from the transaction type, retries server errors and timeouts, and after the
 * last attempt stores the body through WriteApiRetry. The Register methods each open their own
 * data context and look for an existing active record by code. They validate input in a fixed
 * order and report the first failing rule in the response message. Exceptions raised inside each
 * method's try block come back as a failed response instead of propagating.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using JsonDataClass;
using JsonDataClass.Garvonia;
using Newtonsoft.Json;
using RestSharp.Authenticators;
using RestSharp;
using System;
using System.Data.Entity;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.IO;
using System.Net;
using System.Net.Http;
using static System.Collections.Specialized.BitVector32;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {
        /// <summary>
        /// Shared connection settings that every Post method reads on each call, so they must be
        /// assigned before the first call. A null Realm makes the Realm check throw, and the
        /// method's catch turns that into a failed response.
        /// </summary>
        public static string Realm;
        /// <summary>Base address of the account's RESTlets (ABJ:BaseUrl), e.g. https://{Realm}.restlets.api.netsuite.com/.</summary>
        public static string BaseUrl;
        /// <summary>
        /// Consumer and access-token credentials. Each Post method builds a new authenticator from
        /// them that signs with HMAC-SHA256, so a change to these fields takes effect on the next
        /// call.
        /// </summary>
        public static string Token;
        public static string TokenSecret;
        public static string ConsumerKey;
        public static string ConsumerSecret;

        /// <summary>
        /// Posts a goods receipt for the model's transaction type and returns the remote reply, or
        /// a failed response with an error message. The request body and the final response are
        /// both logged. When retries run out, the early return skips the second log entry.
        /// </summary>
        public static ResponseModel PostItemReceipt(IntegrationModel model)
        {
            var log = new LogHelper
            {
                Controller = nameof(OracleNetSuiteAPI),
                ClientIP = "",
                Username = "SystemLog",
                Action = nameof(PostItemReceipt)
            };

            // Starts as a default instance that the failure branches fill in. A 200 reply replaces
            // it entirely with the deserialized body.
            ResponseModel response = new ResponseModel();

            try
            {
                // Each of the three recognised types maps to its own script and deployment. Any
                // other type leaves url empty, and the request is still built from it.
                string url = "";
                if (model.TransactionType == TransactionType.PurchaseOrder)
                {
                    url = BaseUrl + "app/site/hosting/restlet.nl?script=164&deploy=9";
                }
                else if(model.TransactionType == TransactionType.AdvancedReceiving)
                {
                    url = BaseUrl + "app/site/hosting/restlet.nl?script=164&deploy=1";
                }
                else if (model.TransactionType == TransactionType.BatchRecord)
                {
                    url = BaseUrl + "app/site/hosting/restlet.nl?script=273&deploy=1";
                }

                OAuth1Authenticator auth = OAuth1Authenticator.ForAccessToken(
                    ConsumerKey,
                    ConsumerSecret,
                    Token,
                    TokenSecret,
                    RestSharp.Authenticators.OAuth.OAuthSignatureMethod.HmacSha256
                );

                // A realm containing a hyphen is upper-cased and its hyphens become underscores,
                // e.g. "1234567-sb1" becomes "1234567_SB1". A realm without a hyphen is passed
                // unchanged, so "abc" stays lower-case here but not in PostItemAdjustment.
                if(Realm.Contains('-'))
                {
                    auth.Realm = Realm.ToUpper().Replace('-', '_');
                }
                else
                {
                    auth.Realm = Realm;
                }
                  
                // A MaxTimeout of -1 sets no client-side time limit, so one attempt can wait as
                // long as the server keeps the connection open.
                var options = new RestClientOptions(url)
                {
                    ThrowOnAnyError = false,
                    MaxTimeout = -1,
                    Authenticator = auth
                };

                // This is a static setting shared across the application, so assigning it here
                // also affects later connections made elsewhere in the process.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                var client = new RestClient(options);
                // The request repeats the full url as its resource. The authenticator signs the
                // request each time it is executed, so every retry carries a fresh signature.
                var request = new RestRequest(url, Method.Post).AddHeader("Content-Type", "application/json");

                // BatchRecord sends only the purchase order id and the first item's quantity. An
                // empty items list makes FirstOrDefault return null, and a null list makes it
                // throw; in both cases the exception ends in the outer catch.
                string jsonBody = "";
                if (model.TransactionType == TransactionType.BatchRecord)
                {
                    jsonBody = JsonConvert.SerializeObject(new { 
                        poid = model.ItemReceiptModel.poid,
                        qty = model.ItemReceiptModel.items.FirstOrDefault().qty
                    });
                }
                else
                {
                    jsonBody = JsonConvert.SerializeObject(model.ItemReceiptModel);
                }

                request.AddParameter("application/javascript", jsonBody, ParameterType.RequestBody);

                // The outgoing body is logged before the first attempt, so it is recorded even
                // when every attempt fails.
                log.Log(1, nameof(PostItemReceipt), jsonBody);

                // Worked count: attempts run with retryCount 0 through 5. A server that keeps
                // answering 503 is called six times, with five one-second pauses, before the body
                // is stored for retry.
                int retryCount = 0;
                while (true)
                {
                    try
                    {
                        // The same request object is sent again on every retry. With
                        // ThrowOnAnyError off, error statuses come back as status codes instead
                        // of exceptions. HttpRequestException ends the loop at once
                        // without a retry, and any other exception is caught by the outer handler.
                        RestResponse restResponse = client.Execute(request);

                        // Only 5xx and 408 are retried. Any other non-200 status, such as 400 or
                        // 404, fails at once and writes no retry record.
                        if ((int)restResponse.StatusCode >= 500 || restResponse.StatusCode == HttpStatusCode.RequestTimeout)
                        {
                            if (retryCount >= 5)
                            {
                                response.Success = false;
                                response.Message = "Retry more than 5 times";
                                // Keeps the exact JSON that was sent, tagged with the transaction
                                // type and this method's name. The explicit name takes the place
                                // of the CallerMemberName default.
                                WriteApiRetry(model, jsonBody, nameof(PostItemReceipt));
                                return response;
                            }

                            // Blocks the calling thread for one second. The same client and
                            // request are used again for the next attempt.
                            System.Threading.Thread.Sleep(1000);
                            retryCount++;
                            continue;
                        }
                        else
                        {
                            if (restResponse.StatusCode == HttpStatusCode.OK)
                            {
                                // Whatever Success and Message the 200 body carries is returned
                                // as-is, so a 200 reply that reports failure stays a failure. A
                                // body Json.NET cannot parse throws and is reported by the outer
                                // catch.
                                response = JsonConvert.DeserializeObject<ResponseModel>(restResponse.Content);
                            }
                            else
                            {
                                response.Success = false;
                                response.Message = "Unexpected error occurred";
                            }
                        }

                        break;
                    }
                    catch (HttpRequestException ex)
                    {
                        response.Success = false;
                        response.Message = ex.Message;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception, from building the request, serializing the body, parsing
                // the reply or writing the retry record, becomes a failed response with that
                // exception's message.
                response.Success = false;
                response.Message = ex.Message;
            }

            // Records the final outcome, whether it came from the remote reply or from one of the
            // failure branches above.
            log.Log(1, nameof(PostItemReceipt), JsonConvert.SerializeObject(response));

            return response;
            
        }

        /// <summary>
        /// Same flow as PostItemReceipt for outgoing stock. It picks the deployment from the
        /// transaction type, sends the fulfillment model whole and applies the same retry and
        /// failure rules.
        /// </summary>
        public static ResponseModel PostItemFulfillment(IntegrationModel model)
        {
            var log = new LogHelper
            {
                Controller = nameof(OracleNetSuiteAPI),
                ClientIP = "",
                Username = "SystemLog",
                Action = nameof(PostItemFulfillment)
            };

            ResponseModel response = new ResponseModel();

            try
            {
                string url = "";
                // StockOut and StockOutRepack share one deployment, while BatchIssue and
                // IntraTransfer each have their own. Any other type leaves url empty.
                if (model.TransactionType == TransactionType.StockOut || model.TransactionType == TransactionType.StockOutRepack)
                {
                    url = BaseUrl + "app/site/hosting/restlet.nl?script=165&deploy=1";
                }
                else if (model.TransactionType == TransactionType.BatchIssue)
                {
                    url = BaseUrl + "app/site/hosting/restlet.nl?script=165&deploy=2";
                }
                else if (model.TransactionType == TransactionType.IntraTransfer)
                {
                    url = BaseUrl + "app/site/hosting/restlet.nl?script=165&deploy=3";
                }

                OAuth1Authenticator auth = OAuth1Authenticator.ForAccessToken(
                    ConsumerKey,
                    ConsumerSecret,
                    Token,
                    TokenSecret,
                    RestSharp.Authenticators.OAuth.OAuthSignatureMethod.HmacSha256
                );

                // Same realm rule as PostItemReceipt, written as assign-then-override: only a
                // hyphenated realm is upper-cased and rewritten.
                auth.Realm = Realm;
                if (Realm.Contains('-'))
                {
                    auth.Realm = Realm.ToUpper().Replace('-', '_');
                }

                var options = new RestClientOptions(url)
                {
                    ThrowOnAnyError = false,
                    MaxTimeout = -1,
                    Authenticator = auth
                };

                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                var client = new RestClient(options);
                var request = new RestRequest(url, Method.Post).AddHeader("Content-Type", "application/json");

                // Every transaction type sends the whole fulfillment model; there is no per-type
                // trimming like the BatchRecord case in PostItemReceipt.
                string jsonBody = JsonConvert.SerializeObject(model.ItemFullfillmentModel);

                request.AddParameter("application/javascript", jsonBody, ParameterType.RequestBody);

                log.Log(1, nameof(PostItemFulfillment), jsonBody);

                // Same limit as PostItemReceipt: a further 5xx or 408 at retryCount 5 ends the
                // loop after six calls and stores the body through WriteApiRetry.
                int retryCount = 0;
                while (true)
                {
                    try
                    {
                        RestResponse restResponse = client.Execute(request);

                        if ((int)restResponse.StatusCode >= 500 || restResponse.StatusCode == HttpStatusCode.RequestTimeout)
                        {
                            if (retryCount >= 5)
                            {
                                response.Success = false;
                                response.Message = "Retry more than 5 times";
                                WriteApiRetry(model, jsonBody, nameof(PostItemFulfillment));
                                return response;
                            }

                            System.Threading.Thread.Sleep(1000);
                            retryCount++;
                            continue;
                        }
                        else
                        {
                            if (restResponse.StatusCode == HttpStatusCode.OK)
                            {
                                response = JsonConvert.DeserializeObject<ResponseModel>(restResponse.Content);
                            }
                            else
                            {
                                response.Success = false;
                                response.Message = "Unexpected error occurred";
                            }
                        }

                        break;
                    }
                    catch (HttpRequestException ex)
                    {
                        response.Success = false;
                        response.Message = ex.Message;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = ex.Message;
            }

            log.Log(1, nameof(PostItemFulfillment), JsonConvert.SerializeObject(response));

            return response;
        }

        /// <summary>
        /// Posts an inventory adjustment to one fixed deployment whatever the transaction type,
        /// with the same retry and failure handling as the other Post methods.
        /// </summary>
        public static ResponseModel PostItemAdjustment(IntegrationModel model)
        {
            var log = new LogHelper
            {
                Controller = nameof(OracleNetSuiteAPI),
                ClientIP = "",
                Username = "SystemLog",
                Action = nameof(PostItemAdjustment)
            };

            ResponseModel response = new ResponseModel();
            
            try
            {
                string url = BaseUrl + "app/site/hosting/restlet.nl?script=171&deploy=1";

                OAuth1Authenticator auth = OAuth1Authenticator.ForAccessToken(
                    ConsumerKey,
                    ConsumerSecret,
                    Token,
                    TokenSecret,
                    RestSharp.Authenticators.OAuth.OAuthSignatureMethod.HmacSha256
                );

                // Unlike the other Post methods, this always upper-cases the realm, hyphen or not:
                // "abc" becomes "ABC" and "123-sb1" becomes "123_SB1".
                auth.Realm = Realm.ToUpper().Replace('-', '_');

                var options = new RestClientOptions(url)
                {
                    ThrowOnAnyError = false,
                    MaxTimeout = -1,
                    Authenticator = auth
                };

                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                var client = new RestClient(options);
                var request = new RestRequest(url, Method.Post).AddHeader("Content-Type", "application/json");
                string jsonBody = JsonConvert.SerializeObject(model.InventoryAdjsModel);
                request.AddParameter("application/javascript", jsonBody, ParameterType.RequestBody);

                log.Log(1, nameof(PostItemAdjustment), jsonBody);

                // Matches the other Post methods: at most six calls with one-second pauses, then a
                // retry record.
                int retryCount = 0;
                while (true)
                {
                    try
                    {
                        RestResponse restResponse = client.Execute(request);

                        if ((int)restResponse.StatusCode >= 500 || restResponse.StatusCode == HttpStatusCode.RequestTimeout)
                        {
                            if (retryCount >= 5)
                            {
                                response.Success = false;
                                response.Message = "Retry more than 5 times";
                                WriteApiRetry(model, jsonBody, nameof(PostItemAdjustment));
                                return response;
                            }

                            System.Threading.Thread.Sleep(1000);
                            retryCount++;
                            continue;
                        }
                        else
                        {
                            if (restResponse.StatusCode == HttpStatusCode.OK)
                            {
                                response = JsonConvert.DeserializeObject<ResponseModel>(restResponse.Content);
                            }
                            else
                            {
                                response.Success = false;
                                response.Message = "Unexpected error occurred";
                            }
                        }

                        break;
                    }
                    catch (HttpRequestException ex)
                    {
                        response.Success = false;
                        response.Message = ex.Message;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = ex.Message;
            }

            log.Log(1, nameof(PostItemAdjustment), JsonConvert.SerializeObject(response));

            return response;
        }

        /// <summary>
        /// Saves one a_api_retry row with the transaction type name, the calling method name, the
        /// JSON body, the creating user's name and the local time. The context is disposed whether
        /// the save succeeds or throws. Nothing here catches exceptions, so a failure reaches the
        /// calling Post method's outer catch and replaces the retry message.
        /// </summary>
        private static void WriteApiRetry(IntegrationModel model, string jsonBody, [CallerMemberName] string memberName = "")
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                a_api_retry api_retry = new a_api_retry()
                {
                    TranType = model.TransactionType.ToString(),
                    Action = memberName,
                    Data = jsonBody,
                    CreatedBy = AclHelper.GetUserName(model.UserId),
                    CreatedDate = DateTime.Now
                };

                db.a_api_retry.Add(api_retry);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Creates an active item master for data.name together with its base unit of measure,
        /// unless an active item with that code already exists. The user id is stored as creator on
        /// both records; compid is stored only on the unit.
        /// </summary>
        public static async Task<JsonDefaultResponse> RegisterItemMaster(ItemMasterFormat data, int userid, int compid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // Only active items are checked, so an inactive item with the same code does not
                // block a new one.
                a_item_master item_master = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == data.name && s.IsActive);

                if (item_master == null)
                {
                    // Rules run in this order: name present, name at most 100 characters,
                    // description at most 250, unit present. A null description throws at .Length
                    // and is reported through the catch.
                    if (string.IsNullOrEmpty(data.name))
                    {
                        response.Success = false;
                        response.Message = "Error! Name cannot be empty!";
                    }
                    else if (data.name.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Code cannot be more than 25 characters!";
                    }
                    else if (data.description.Length > 250)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                    }
                    else if (string.IsNullOrEmpty(data.unit))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_item_uom_Code + " cannot be empty!";
                    }
                    else
                    {
                        // The query has no ordering, so it takes whichever active group and brand
                        // come back first. Nothing in the input chooses the group or the brand.
                        a_item_group item_group = await db.a_item_group.FirstOrDefaultAsync(x => x.IsActive);
                        a_item_brand item_brand = await db.a_item_brand.FirstOrDefaultAsync(x => x.IsActive);

                        if (item_group == null)
                        {
                            response.Success = false;
                            response.Message = "Error! " + Resources.Localization.a_item_group_Code + " not found!";
                        }
                        else if (item_brand == null)
                        {
                            response.Success = false;
                            response.Message = "Error! " + Resources.Localization.a_item_brand_Code + " not found!";
                        }
                        else
                        {
                            item_master = new a_item_master()
                            {
                                Code = data.name,
                                Description = data.description,
                                ItemGroupId = item_group.ItemGroupId,
                                ItemBrandId = item_brand.ItemBrandId,
                                PrintingTemplateId = 1,
                                IsActive = true,
                                CreatedBy = userid,
                                CreatedDate = DateTime.Now
                            };
                            db.a_item_master.Add(item_master);
                            // Saved before the unit is built so the database-generated
                            // ItemMasterId is available. The two saves are not wrapped in a
                            // transaction, so if the second fails the item master stays, and a
                            // later call with the same name gets the already-exist reply.
                            await db.SaveChangesAsync();

                            // The unit is the base unit with multiplier 1, and its code and
                            // description both come from data.unit.
                            a_item_uom uom = new a_item_uom()
                            {
                                CompanyId = compid,
                                Code = data.unit,
                                Description = data.unit,
                                ItemMasterId = item_master.ItemMasterId,
                                IsActive = true,
                                CreatedBy = userid,
                                CreatedDate = DateTime.Now,
                                IsBase = true,
                                Multiplier = 1
                            };
                            db.a_item_uom.Add(uom);
                            await db.SaveChangesAsync();

                            response.Success = true;
                            response.Message = Resources.Localization.a_item_master_Code + " code {" + data.name + "} created successfully!";
                        }
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_item_master_Code + " code {" + data.name + "} already exist!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                // The message adds the exception text from LogHelper.GetExceptionMessage. Anything
                // already saved before the exception is kept.
                response.Message = Resources.Localization.a_item_master_Code + " code {" + data.name + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }

            return response;
        }

        /// <summary>
        /// Creates one active entity from the subsidiary code and description under the first
        /// active entity group, unless an active entity with that code already exists.
        /// </summary>
        public static async Task<JsonDefaultResponse> RegisterEntity(EntityFormat data, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                a_entity entity = await db.a_entity.FirstOrDefaultAsync(s => s.Code == data.subsidiary_code && s.IsActive);

                if (entity == null)
                {
                    // Checks run in this order: code present, code at most 25 characters,
                    // description at most 100, an active group exists. A null description throws
                    // and is reported through the catch.
                    if (string.IsNullOrEmpty(data.subsidiary_code))
                    {
                        response.Success = false;
                        response.Message = "Error! Code cannot be empty!";
                    }
                    else if (data.subsidiary_code.Length > 25)
                    {
                        response.Success = false;
                        response.Message = "Error! Code cannot be more than 25 characters!";
                    }
                    else if (data.subsidiary_desc.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                    }
                    else if (!await db.a_entity_group.AnyAsync(x => x.IsActive))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_entity_group_Code + "not found!";
                    }
                    else
                    {
                        // Takes the first active group returned, with no ordering. The null branch
                        // is reached only if this second query finds no active group.
                        a_entity_group entity_group = await db.a_entity_group.FirstOrDefaultAsync(x => x.IsActive);

                        if (entity_group == null)
                        {
                            response.Success = false;
                            response.Message = "Error! " + Resources.Localization.a_entity_group_Code + " not found!";
                        }
                        else
                        {
                            entity = new a_entity()
                            {
                                Code = data.subsidiary_code,
                                Description = data.subsidiary_desc,
                                EntityGroupId = entity_group.EntityGroupId,
                                IsActive = true,
                                CreatedBy = userid,
                                CreatedDate = DateTime.Now
                            };
                            db.a_entity.Add(entity);
                            // One save is enough here, because nothing else needs the generated
                            // id.
                            await db.SaveChangesAsync();

                            response.Success = true;
                            response.Message = Resources.Localization.a_entity_Code + " code {" + data.subsidiary_code + "} created successfully!";
                        }
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_entity_Code + " code {" + data.subsidiary_code + "} already exist!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_entity_Code + " code {" + data.subsidiary_code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }

            return response;
        }

        /// <summary>
        /// Creates a warehouse under an existing active entity. It then adds a DEFAULT zone, a
        /// DEFAULT bin type if no active one exists, and three staging bins for receiving, picking
        /// and issuance.
        /// </summary>
        public static async Task<JsonDefaultResponse> RegisterWarehouse(WarehouseFormat data, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // Duplicates are judged per entity: the same active warehouse code under a
                // different subsidiary code does not count as existing.
                a_warehouse warehouse = await db.a_warehouse.FirstOrDefaultAsync(s => s.Code == data.warehouse_code && s.IsActive && s.a_entity.Code == data.subsidiary_code);

                if (warehouse == null)
                {
                    // Checks run in this order: warehouse code present, subsidiary code present,
                    // an active region exists, code at most 100 characters, description at most
                    // 100. A null description throws at .Length.
                    if (string.IsNullOrEmpty(data.warehouse_code))
                    {
                        response.Success = false;
                        response.Message = "Error! Code cannot be empty!";
                    }
                    else if (string.IsNullOrEmpty(data.subsidiary_code))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_entity_Code + " cannot be empty!";
                    }
                    else if (!await db.a_region.AnyAsync(x => x.IsActive))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_entity_group_Code + "not found!";
                    }
                    else if (data.warehouse_code.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Code cannot be more than 100 characters!";
                    }
                    else if (data.warehouse_desc.Length > 100)
                    {
                        response.Success = false;
                        response.Message = "Error! Description cannot be more than 100 characters!";
                    }
                    else
                    {
                        bool any_entity = await db.a_entity.AnyAsync(x => x.Code == data.subsidiary_code && x.IsActive);
                        // Uses the first active region returned, with no ordering. Nothing in the
                        // input selects the region.
                        a_region region = await db.a_region.FirstOrDefaultAsync(x => x.IsActive);

                        if (!any_entity)
                        {
                            response.Success = false;
                            response.Message = "Error! " + Resources.Localization.a_entity_Code + " not found!";
                        }
                        else if (region == null)
                        {
                            response.Success = false;
                            response.Message = "Error! " + Resources.Localization.a_region_Code + " not found!";
                        }
                        else
                        {
                            // The active entity with the given subsidiary code supplies EntityId
                            // for the new warehouse.
                            a_entity entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.subsidiary_code && x.IsActive);

                            warehouse = new a_warehouse()
                            {
                                Code = data.warehouse_code,
                                Description = data.warehouse_desc,
                                EntityId = entity.EntityId,
                                RegionId = region.RegionId,
                                IsTrackInventory = true,
                                IsActive = true,
                                CreatedBy = userid,
                                CreatedDate = DateTime.Now
                            };
                            db.a_warehouse.Add(warehouse);
                            // Saved first so that warehouse.WarehouseId exists for the zone.
                            await db.SaveChangesAsync();

                            a_zone zone = new a_zone
                            {
                                WarehouseId = warehouse.WarehouseId,
                                Code = "DEFAULT",
                                Description = "DEFAULT",
                                IsActive = true,
                                CreatedBy = userid,
                                CreatedDate = DateTime.Now
                            };
                            db.a_zone.Add(zone);
                            await db.SaveChangesAsync();

                            // An existing active DEFAULT bin type is reused, so this creates one
                            // only when none is active. It is saved before the bins so that its
                            // BinTypeId is set.
                            a_bin_type existBinType = db.a_bin_type.FirstOrDefault(s => s.Code == "DEFAULT" && s.IsActive);

                            if (existBinType == null)
                            {
                                existBinType = new a_bin_type()
                                {
                                    Code = "DEFAULT",
                                    Description = "DEFAULT",
                                    CapacityMethod = "S",
                                    IsActive = true,
                                    CreatedBy = userid,
                                    CreatedDate = DateTime.Now
                                };

                                db.a_bin_type.Add(existBinType);
                                await db.SaveChangesAsync();
                            }

                            // The three bins differ only in code, description and which staging
                            // flag is set. All three use the DEFAULT bin type.
                            a_bin bin = new a_bin
                            {
                                Code = "Receiving Staging",
                                Description = "Receiving Staging",
                                BinTypeId = existBinType.BinTypeId,
                                IsReceivingStaging = true,
                                IsActive = true,
                                CreatedBy = userid,
                                CreatedDate = DateTime.Now
                            };
                            db.a_bin.Add(bin);
                            await db.SaveChangesAsync();

                            a_bin bin2 = new a_bin
                            {
                                Code = "Picking Staging",
                                Description = "Picking Staging",
                                BinTypeId = existBinType.BinTypeId,
                                IsPickingStaging = true,
                                IsActive = true,
                                CreatedBy = userid,
                                CreatedDate = DateTime.Now
                            };
                            db.a_bin.Add(bin2);
                            await db.SaveChangesAsync();

                            a_bin bin3 = new a_bin
                            {
                                Code = "Issuance Staging",
                                Description = "Issuance Staging",
                                BinTypeId = existBinType.BinTypeId,
                                IsIssuanceStaging = true,
                                IsActive = true,
                                CreatedBy = userid,
                                CreatedDate = DateTime.Now
                            };
                            db.a_bin.Add(bin3);
                            // Each step saves separately, with no surrounding transaction. A
                            // failure part-way keeps the rows saved so far, and a retry with the
                            // same codes then reports the warehouse as existing.
                            await db.SaveChangesAsync();

                            response.Success = true;
                            response.Message = Resources.Localization.a_warehouse_Code + " code {" + data.warehouse_code + "} created successfully!";
                        }
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_warehouse_Code + " code {" + data.warehouse_code + "} already exist!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_warehouse_Code + " code {" + data.warehouse_code + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }

            return response;
        }

        /// <summary>
        /// Decodes a base64 consignment note and writes it to a month folder under the working
        /// directory, named after the document number. The file's full path is then stored on the
        /// matching active order.
        /// </summary>
        public static async Task<JsonDefaultResponse> RegisterConsignment(ConsignmentFormat data, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                a_order order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.document_no && s.IsActive);

                if (order != null)
                {
                    // Invalid base64 throws FormatException, which the catch reports before any
                    // folder or file is touched.
                    byte[] bytes = Convert.FromBase64String(data.consignment_note);

                    // The folder name is the local date as a two-digit year followed by a
                    // two-digit month, so notes are grouped by month. CreateDirectory returns the
                    // existing folder if it is already there.
                    string folder = DateTime.Now.ToString("yyMM");
                    // The base is the process's current directory, so where files land depends on
                    // how the process was started.
                    string dir = Directory.CreateDirectory(System.Environment.CurrentDirectory + "/Content/" + folder).FullName;
                    // GetFullPath resolves any ".." segments in the document number. Path.Combine
                    // returns the second argument alone when it is rooted, so an absolute document
                    // number resolves outside dir.
                    string filename = Path.GetFullPath(Path.Combine(dir, data.document_no));
                    // A trailing separator is added so the prefix check rejects sibling folders
                    // whose names only start with the same text, e.g. a folder F2 next to F.
                    string root = dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? dir : dir + Path.DirectorySeparatorChar;

                    // Rejects any name that resolves outside the month folder, leaving the order
                    // unchanged. For example, "../x" resolves to x in the Content folder, and "."
                    // resolves to dir itself without the trailing separator.
                    if (!filename.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        response.Success = false;
                        response.Message = "Error! Consignment note {" + data.document_no + "} has an invalid file name!";
                        return response;
                    }

                    // FileMode.Create overwrites an earlier note with the same document number in
                    // the same month folder.
                    using (var stream = new FileStream(filename, FileMode.Create))
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }

                    // The file is written before the order is saved. If the save fails, the file
                    // stays on disk and the stored order keeps its previous Attachment value.
                    order.Attachment = filename;
                    // Marking the entry Modified makes the save update every mapped column of the
                    // order, not only Attachment.
                    db.Entry(order).State = EntityState.Modified;
                    await db.SaveChangesAsync();
                    response.Success = true;
                    response.Message = "Consignment note {" + data.document_no + "} updated successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_order_RefNo + " code {" + data.document_no + "} does not exist!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_order_RefNo + " code {" + data.document_no + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }

            return response;
        }
    }
}
