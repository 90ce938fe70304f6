/*
 * Posts warehouse transactions to a remote HTTP API and reads delivery order numbers back from it.
 * The transactions are goods receipts, PO closing, DODN requests, transfer-in confirmations,
 * inventory adjustments and AddDOPick shipment postings. Each public method fetches a fresh OAuth2
 * bearer token, sends one or more GET requests whose query strings are built from model fields,
 * parses each XML reply, saves it under TextLogPrefix and writes status text onto the model it was
 * given. Multi-step postings carry the MSGN value from one reply into the next request, so their
 * calls must stay in order. Failures add a_api_retry rows through WriteApiRetry, which can also
 * trigger an email, and some successful postings start background tasks that raise posted
 * quantities in the local database.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Pelvilix;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using Z.Dapper.Plus;
using TokenResponse = Cyrivel.Core.Models.Pelvilix.TokenResponse;
using GetM3DOModel = Cyrivel.Core.Models.Pelvilix.GetM3DOModel;
using GoodsReceivingModel = Cyrivel.Core.Models.Pelvilix.GoodsReceivingModel;
using GoodsReceivingDetails = Cyrivel.Core.Models.Pelvilix.GoodsReceivingDetails;
using DODNAdjustmentModel = Cyrivel.Core.Models.Pelvilix.DODNAdjustmentModel;
using DODNAdjustmentDetails = Cyrivel.Core.Models.Pelvilix.DODNAdjustmentDetails;
using DODNAdjustmentConfirmationModel = Cyrivel.Core.Models.Pelvilix.DODNAdjustmentConfirmationModel;

namespace Cyrivel.Core.V1.Logics.Integration.PELVILIX
{
    /// <summary>
    /// Every member is static, so the class holds no per-instance state. The configuration fields
    /// are the state shared between concurrent postings. Tokens, emailed flags and responses are
    /// locals, so each call keeps its own copy.
    /// </summary>
    public class PelvilixAPI
    {
        /// <summary>
        /// These are shared by all calls and read on every request, so they must be set before any
        /// posting method runs. Changing them mid-run affects postings in flight.
        /// </summary>
        public static string BaseURI;
        /// <summary>
        /// Each request helper joins BaseURI + ":" + Port into the HttpClient base address. BaseURI
        /// must therefore be a scheme and host with no trailing slash and no port of its own. Port
        /// must be a number, or the Uri constructor throws into the caller's catch.
        /// </summary>
        public static string Port;
        /// <summary>
        /// This is passed to OAuth2Client together with BaseURI. Port is not among the arguments
        /// the token client receives.
        /// </summary>
        public static string TokenEndpoint;
        /// <summary>
        /// ClientID through Token_Password are handed to a new OAuth2Client on every posting and on
        /// every retry attempt of the DO lookups. A changed value is therefore used from the next
        /// token request on.
        /// </summary>
        public static string ClientID;
        public static string ClientSecret;
        public static string Token_Username;
        public static string Token_Password;
        /// <summary>
        /// Endpoint values are relative paths. Each helper appends "?" and the encoded query to one
        /// of them and resolves the result against the base address. AddDOEndpoint serves both DODN
        /// requests and inventory adjustments. PrcWhsTranEndpoint serves DODN confirmation,
        /// transfer-in and adjustments.
        /// </summary>
        public static string AddPOReceiptEndpoint;
        public static string FinishMarkEndpoint;
        public static string AddDOEndpoint;
        public static string PrcWhsTranEndpoint;
        public static string AddWhsLineEndpoint;
        public static string AddWhsHeadEndpoint;
        public static string AddWhsPackEndpoint;
        public static string AddDOPickEndpoint;
        /// <summary>
        /// GetDONumber queries LstDOHeadEndpoint with a single MGRORN. GetDONumber2 queries
        /// LstGetDELEndpoint with an F_RORN to T_RORN range. Both replies are read as a list of
        /// MIRecord elements.
        /// </summary>
        public static string LstDOHeadEndpoint;
        public static string LstGetDELEndpoint;
        /// <summary>
        /// Every saved XML path is built under this folder plus a step name and the document
        /// number.
        /// </summary>
        public static string TextLogPrefix = "C:\\Integration\\";

        /// <summary>
        /// Takes a token and sends one AddPoReceipt request per receiving line, in list order. Each
        /// line's TRAN_STATUS is set from its HTTP status and its XML reply. Every line is sent
        /// even after earlier ones fail, and resp.Success ends false if any step failed. type and
        /// id are used only for error emails and to pick the receiving row in the background
        /// update. An empty GoodsReceivingDetails list sends nothing and still returns "Posted
        /// successfully!".
        /// </summary>
        public async static Task<JsonDefaultResponse> GoodsReceiving(int CompId, int UserId, string Username, GoodsReceivingModel model, bool EnableDebugMode = true, string type = null, long? id = null)
        {
            //Log Setting
            string TextLogPath = TextLogPrefix + "GRN\\" + model.SUDO + "\\";

            //Declare return response
            JsonDefaultResponse resp = new JsonDefaultResponse();

            //Logging
            LogHelper Logger = new LogHelper() { Controller = "GRN_POSTING API", Username = Username, Action = "Create" };

            // Everything after the log path and logger setup runs inside this try. A throw from
            // any step (token, HTTP, XML parse, file save) ends the posting with the generic
            // message. Status fields already written onto the caller's model stay there.
            try
            {
                //Start logging here
                if (EnableDebugMode)
                {
                    // The start log gets the model before any status is set, so it shows the input
                    // exactly as the caller built it. TextLogPath is handed to LogHelper along
                    // with the text.
                    Logger.Log(CompId, "GRN_POSTING_START", "Pelvilix GRN Posting Start " + JsonConvert.SerializeObject(model), TextLogPath);
                }

                //Start of code
                resp.Success = true;

                //POST - Retrieve access token
                var c = new OAuth2Client(BaseURI, TokenEndpoint, ClientID, ClientSecret, Token_Username, Token_Password);
                // A new OAuth2Client and a new token are requested for every posting, and nothing
                // is cached between calls. Each posting therefore costs one token request on top
                // of its API calls.
                var tokenResponse = await c.GetTokenResponseAsync(CompId, UserId);
                // A missing token only marks the failure. The next request then reads AccessToken
                // from null and throws into the outer catch.
                if (tokenResponse == null)
                {
                    string errorMessage = "Failed to get access token";
                    // The retry row is written before TOKEN_STATUS is set on the next line. The
                    // JSON stored with it therefore still shows TOKEN_STATUS as it was on entry.
                    WriteApiRetry(model, Username, errorMessage);
                    model.TOKEN_STATUS = "Error retrieving access token";
                    resp.Success = false;
                }
                else
                {
                    model.TOKEN_STATUS = "Successfully retrieve token!";
                }

                //POST - AddPoReceipt
                var response = new HttpResponseMessage();
                // Only the first ErrorMessage reply in one posting asks for an email. Later errors
                // in the same call still write retry rows but pass email as false.
                bool emailed = false;
                // Lines are posted one after another, each awaited before the next starts. Request
                // order, saved file order and retry row order all follow the list. Three lines
                // mean three GET requests and three saved XML files in the GRN\<SUDO>\ folder.
                foreach (var item in model.GoodsReceivingDetails)
                {
                    // AddPoReceipt disposes its HttpClient before returning. SendAsync has already
                    // buffered the body under its default completion option, so reading Content
                    // afterwards still works.
                    response = await AddPoReceipt(model, BaseURI, Port, AddPOReceiptEndpoint, tokenResponse, item);

                    // The HTTP check and the XML check are separate. A failed line whose body is
                    // an ErrorMessage therefore writes two retry rows: one with the fixed "GRN
                    // posting failed" text and no email, and one with the reply's own message.
                    if (!response.IsSuccessStatusCode)
                    {
                        string errorMessage = "GRN posting failed";
                        WriteApiRetry(model, Username, errorMessage);
                        // StatusCode.ToString gives the enum name. A 400 reply is stored as
                        // "Error! BadRequest" and a 500 as "Error! InternalServerError". A code
                        // without a name shows as its number.
                        item.TRAN_STATUS = "Error! " + response.StatusCode.ToString();
                        resp.Success = false;
                    }
                    else
                    {
                        item.TRAN_STATUS = "Success";
                    }

                    // The body is parsed whatever the HTTP status, so a non-XML error body throws
                    // and lands in the outer catch. An ErrorMessage reply sets TRAN_STATUS last,
                    // and any other reply keeps an HTTP error status already set.
                    XDocument xd = XDocument.Parse(await response.Content.ReadAsStringAsync());
                    // The timestamp runs down to ten-thousandths of a second so replies saved in
                    // one loop get distinct names. The numeric prefix orders the steps within a
                    // folder.
                    xd.Save(TextLogPath + DateTime.Now.ToString("yyyyMMddHHmmss_ffff_") + "1_AddPoReceipt.xml");
                    // The namespace is read from the reply's own root, so the Message and MIRecord
                    // lookups match whatever namespace the server uses. A bare "Message" name
                    // would find nothing in a namespaced reply.
                    XNamespace ns = xd.Root.Name.Namespace;
                    if (xd.Root.Name.LocalName == "ErrorMessage")
                    {
                        // An ErrorMessage root must have a Message child. Without one, Element
                        // returns null and reading Value throws into the outer catch, which ends
                        // the whole posting, remaining lines included.
                        string errordescription = xd.Root.Element(ns + "Message").Value;
                        // Runs of whitespace become one space. "Item  X\n  not found" becomes
                        // "Item X not found" before it reaches the retry row and TRAN_STATUS.
                        errordescription = Regex.Replace(errordescription, @"\s+", " ");
                        if (emailed == false)
                        {
                            // tranType is null here, so WriteApiRetry's CallerMemberName sets both
                            // TranType and Action to "GoodsReceiving". Passing compId, type and id
                            // is what allows an email at all.
                            WriteApiRetry(model, Username, errordescription, null, true, CompId, type, id);
                            emailed = true;
                        }
                        else
                        {
                            WriteApiRetry(model, Username, errordescription, null, false, CompId, type, id);
                        }
                        // This overwrites any "Error! <status>" text left by the HTTP check. An
                        // ErrorMessage reply therefore always leaves its message on the line, not
                        // the status name.
                        item.TRAN_STATUS = "Error! " + errordescription;
                        resp.Success = false;
                    }
                    else if (response.IsSuccessStatusCode)
                    {
                        item.TRAN_STATUS = "Success";
                    }
                }
                // The update is not awaited, so the response can return before PostedQty changes.
                // It reads each item's TRAN_STATUS, which must be final before this point.
                Task.Run(() =>
                {
                    // This task starts once the loop ends, whatever resp.Success is. The update
                    // skips lines whose TRAN_STATUS is not "Success". The lambda captures model
                    // and id, so changes the caller makes to the model after this method returns
                    // may be seen by the update.
                    UpdateGRNPostedQty(model, id);
                });

                //End of logging
                if (EnableDebugMode)
                {
                    // The end log runs after every line has its final TRAN_STATUS, so it records
                    // the per-line outcome. It can be written before or after the background
                    // update finishes.
                    Logger.Log(CompId, "GRN_POSTING_END", "Pelvilix GRN Posting End " + JsonConvert.SerializeObject(model), TextLogPath);
                }

                // Example: with three lines where the second returns an ErrorMessage, lines one
                // and three read "Success" and the second reads "Error! <message>". The caller
                // gets Success false with "Posting failed! Please check log for more information".
                if (resp.Success)
                {
                    resp.Message = "Posted successfully!";
                }
                else
                {
                    resp.Message = "Posting failed! Please check log for more information";
                }
            }
            catch (Exception ex)
            {
                // The exception detail goes only to the debug log. With EnableDebugMode false the
                // caller gets the generic text and this method writes no log line about the cause.
                resp.Success = false;
                resp.Message = "Exception occurred! please contact the administrator";

                //End of logging
                if (EnableDebugMode)
                {
                    Logger.Log(CompId, "GRN_POSTING_EXCEPTION", "Pelvilix GRN Exception " + LogHelper.GetExceptionMessage(ex), TextLogPath);
                }
            }
            //Return Response
            return resp;
        }

        /// <summary>
        /// One GET per receipt line. Header fields repeat on every line, and line fields come from
        /// item.
        /// </summary>
        private async static Task<HttpResponseMessage> AddPoReceipt(GoodsReceivingModel model, string baseUri, string port, string endpoint, TokenResponse tokenResponse, GoodsReceivingDetails item)
        {
            // Each helper builds and disposes its own HttpClient, so no headers or base address
            // carry over between requests. The bearer header is added to the request message, not
            // to the client's default headers.
            using (var client = new HttpClient())
            {
                // SendAsync resolves the relative endpoint and query against this base address.
                // Under standard Uri resolution, an endpoint starting with "/" replaces any path
                // that BaseURI carries.
                client.BaseAddress = new Uri(baseUri + ":" + port);
                // A value of -1 ms is HttpClient's infinite timeout, so a hung ERP call blocks the
                // posting with no limit.
                client.Timeout = TimeSpan.FromMilliseconds(-1);

                // ParseQueryString(string.Empty) gives a collection whose ToString URL-encodes
                // each value. Null values are left out of the string.
                var queryString = HttpUtility.ParseQueryString(string.Empty);
                // Query keys go out exactly as written and in this order. They are the field names
                // the remote API reads, so renaming a key changes what the server receives.
                queryString["PRFL"] = model.PRFL;
                queryString["CONO"] = model.CONO;
                queryString["WHLO"] = model.WHLO;
                queryString["E0PA"] = model.E0PA;
                queryString["E065"] = model.E065;
                queryString["SUDO"] = model.SUDO;
                queryString["WHSL"] = model.WHSL;
                queryString["SUNO"] = model.SUNO;
                queryString["BRE2"] = model.BRE2;
                queryString["SUTY"] = model.SUTY;
                queryString["RIDN"] = item.RIDN;
                queryString["RIDL"] = item.RIDL;
                queryString["ITNO"] = item.ITNO;
                // QTY is sent as the raw string. UpdateGRNPostedQty later parses the same string
                // with decimal.TryParse, so its format decides both what the server books and what
                // is added to PostedQty.
                queryString["QTY"] = item.QTY;
                queryString["PACN"] = item.PACN;
                queryString["GEDT"] = item.GEDT;
                queryString["OEND"] = item.OEND;

                // All data travels in the URL of a GET. The endpoint is joined with a literal "?",
                // so an endpoint that already carried a query would end up with two.
                var requestRtn = new HttpRequestMessage(HttpMethod.Get, endpoint + "?" + queryString);
                // Reading AccessToken here is where a null token surfaces as an exception.
                requestRtn.Headers.Add("Authorization", "Bearer " + tokenResponse.AccessToken);
                // The response is returned whatever its status. GoodsReceiving judges each line
                // from both the status code and the XML root name.
                return await client.SendAsync(requestRtn);
            }
        }

        /// <summary>
        /// Closes one PO by sending a single FinishMark request with CONO and PUNO, then sets
        /// TRAN_STATUS from the reply. Unlike the receiving and transfer flows, it starts no
        /// background database update and does not retry.
        /// </summary>
        public async static Task<JsonDefaultResponse> POClose(int CompId, int UserId, string Username, POCloseModel model, bool EnableDebugMode = true, string type = null, long? id = null)
        {
            //Log Setting
            string TextLogPath = TextLogPrefix + "CLOSE_PO\\" + model.PUNO + "\\";

            //Declare return response
            JsonDefaultResponse resp = new JsonDefaultResponse();

            //Logging
            LogHelper Logger = new LogHelper() { Controller = "PO_CLOSING API", Username = Username, Action = "Create" };

            try
            {
                //Start logging here
                if (EnableDebugMode)
                {
                    Logger.Log(CompId, "PO_CLOSING_START", "Pelvilix PO Closing Posting Start " + JsonConvert.SerializeObject(model), TextLogPath);
                }

                //Start of code
                resp.Success = true;

                //POST - Retrieve access token
                var c = new OAuth2Client(BaseURI, TokenEndpoint, ClientID, ClientSecret, Token_Username, Token_Password);
                // TOKEN_STATUS and TRAN_STATUS are fields of POCloseModel itself. The caller reads
                // the per-step outcome from the model it passed in, not from resp.
                var tokenResponse = await c.GetTokenResponseAsync(CompId, UserId);
                if (tokenResponse == null)
                {
                    string errorMessage = "Failed to get access token";
                    WriteApiRetry(model, Username, errorMessage);
                    model.TOKEN_STATUS = "Error retrieving access token";
                    resp.Success = false;
                }
                else
                {
                    model.TOKEN_STATUS = "Successfully retrieve token!";
                }

                //POST - FinishMark
                var response = new HttpResponseMessage();
                // PO closing is a single call per PUNO, so this method always asks for an email on
                // an ErrorMessage reply.
                response = await FinishMark(model, BaseURI, Port, FinishMarkEndpoint, tokenResponse);
                // A failing status with an ErrorMessage body produces two retry rows. The first
                // carries the fixed "PO closing posting failed" text and no email; the second
                // carries the reply text and asks for an email.
                if (!response.IsSuccessStatusCode)
                {
                    string errorMessage = "PO closing posting failed";
                    WriteApiRetry(model, Username, errorMessage);
                    model.TRAN_STATUS = "Error! " + response.StatusCode.ToString();
                    resp.Success = false;
                }
                else
                {
                    model.TRAN_STATUS = "Success";
                }

                // If this reply is not an ErrorMessage, TRAN_STATUS is reset to Success even when
                // the HTTP status was an error. resp.Success stays false in that case.
                XDocument xd = XDocument.Parse(await response.Content.ReadAsStringAsync());
                // XDocument.Save does not create folders, so CLOSE_PO\<PUNO>\ under TextLogPrefix
                // must already exist, or the save throws into the outer catch. File names follow
                // the pattern yyyyMMddHHmmss_ffff_1_FinishMark.xml.
                xd.Save(TextLogPath + DateTime.Now.ToString("yyyyMMddHHmmss_ffff_") + "1_FinishMark.xml");
                XNamespace ns = xd.Root.Name.Namespace;
                // Only the root's local name is compared, so an ErrorMessage in any namespace is
                // recognised. Any other root name counts as a reply without an error.
                if (xd.Root.Name.LocalName == "ErrorMessage")
                {
                    string errordescription = xd.Root.Element(ns + "Message").Value;
                    errordescription = Regex.Replace(errordescription, @"\s+", " ");
                    WriteApiRetry(model, Username, errordescription, null, true, CompId, type, id);
                    model.TRAN_STATUS = "Error! " + errordescription;
                    resp.Success = false;
                }
                else
                {
                    model.TRAN_STATUS = "Success";
                }

                //End of logging
                if (EnableDebugMode)
                {
                    Logger.Log(CompId, "PO_CLOSING_END", "Pelvilix PO Closing Posting End " + JsonConvert.SerializeObject(model), TextLogPath);
                }

                if (resp.Success)
                {
                    resp.Message = "Posted successfully!";
                }
                else
                {
                    resp.Message = "Posting failed! Please check log for more information";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Exception occured! please contact the administrator";

                //End of logging
                if (EnableDebugMode)
                {
                    Logger.Log(CompId, "PO_CLOSING_EXCEPTION", "Pelvilix PO Closing Exception " + LogHelper.GetExceptionMessage(ex), TextLogPath);
                }
            }

            //Return Response
            return resp;
        }

        /// <summary>
        /// Sends only CONO and PUNO. Every other field of POCloseModel stays local and appears only
        /// in logs and retry rows.
        /// </summary>
        private async static Task<HttpResponseMessage> FinishMark(POCloseModel model, string baseUri, string port, string endpoint, TokenResponse tokenResponse)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(baseUri + ":" + port);
                client.Timeout = TimeSpan.FromMilliseconds(-1);

                var queryString = HttpUtility.ParseQueryString(string.Empty);
                queryString["CONO"] = model.CONO;
                queryString["PUNO"] = model.PUNO;

                var requestRtn = new HttpRequestMessage(HttpMethod.Get, endpoint + "?" + queryString);
                requestRtn.Headers.Add("Authorization", "Bearer " + tokenResponse.AccessToken);
                return await client.SendAsync(requestRtn);
            }
        }

        /// <summary>
        /// Posts each DODN detail through AddDO, carrying the MSGN from each reply into the next
        /// request, then sends one confirmation with the last MSGN. The confirmation runs only when
        /// a MSGN came back and no line cleared all_success through a failed HTTP status, the first
        /// ErrorMessage or a missing MSGN. A background task then adds DLQT to the order lines when
        /// confirmation succeeded and IsClose is false.
        /// </summary>
        public async static Task<JsonDefaultResponse> DODNRequest(int CompId, int UserId, string Username, DODNAdjustmentModel model, bool EnableDebugMode = true, string type = null, long? id = null, bool IsClose = false)
        {
            //Log Setting
            string TextLogPath = TextLogPrefix + "DODN_REQUEST\\" + model.RORN + "\\";

            //Declare return response
            JsonDefaultResponse resp = new JsonDefaultResponse();

            //Logging
            LogHelper Logger = new LogHelper() { Controller = "DODN_REQ API", Username = Username, Action = "Create" };

            try
            {
                //Start logging here
                if (EnableDebugMode)
                {
                    Logger.Log(CompId, "DODN_REQ_POSTING_START", "Pelvilix DODN Request Posting Start " + JsonConvert.SerializeObject(model), TextLogPath);
                }

                //Start of code
                resp.Success = true;
                // This holds the last MSGN read in the loop. It gates and feeds the confirmation
                // step.
                string MSGN_Returned = "";

                //POST - Retrieve access token
                var c = new OAuth2Client(BaseURI, TokenEndpoint, ClientID, ClientSecret, Token_Username, Token_Password);
                var tokenResponse = await c.GetTokenResponseAsync(CompId, UserId);
                if (tokenResponse == null)
                {
                    string errorMessage = "Failed to get access token";
                    WriteApiRetry(model, Username, errorMessage);
                    model.TOKEN_STATUS = "Error retrieving access token";
                    resp.Success = false;
                }
                else
                {
                    model.TOKEN_STATUS = "Successfully retrieve token!";
                }

                //POST - AddDO
                var response = new HttpResponseMessage();
                // all_success is kept apart from resp.Success. A token failure lowers only
                // resp.Success, while all_success tracks just the line results that decide whether
                // the confirmation is sent.
                bool all_success = true;
                bool emailed = false;
                // With an empty detail list no AddDO is sent and MSGN_Returned stays empty. The
                // confirmation is then skipped, and the result is still "Posted successfully!".
                foreach (var item in model.DODNAdjustmentDetails)
                {
                    // AddDO sends model.MSGN. After the first reply sets it, later lines go out
                    // under that same message number.
                    response = await AddDO(model, BaseURI, Port, AddDOEndpoint, tokenResponse, item);
                    // An HTTP failure clears all_success every time it occurs, not only the first
                    // time. Any single line with a failing status therefore blocks the
                    // confirmation.
                    if (!response.IsSuccessStatusCode)
                    {
                        string errorMessage = "DODN request posting failed";
                        WriteApiRetry(model, Username, errorMessage);
                        item.TRAN_STATUS = "Error! " + response.StatusCode.ToString();
                        resp.Success = false;
                        all_success = false;
                    }
                    else
                    {
                        item.TRAN_STATUS = "Success";
                        // This records the MSGN that was sent with this line, before the reply can
                        // change model.MSGN.
                        item.MSGN_SENT = model.MSGN;
                    }

                    XDocument xd = XDocument.Parse(await response.Content.ReadAsStringAsync());
                    xd.Save(TextLogPath + DateTime.Now.ToString("yyyyMMddHHmmss_ffff_") + "1_AddDO.xml");
                    XNamespace ns = xd.Root.Name.Namespace;
                    if (xd.Root.Name.LocalName == "ErrorMessage")
                    {
                        string errordescription = xd.Root.Element(ns + "Message").Value;
                        errordescription = Regex.Replace(errordescription, @"\s+", " ");
                        if (emailed == false)
                        {
                            WriteApiRetry(model, Username, errordescription, null, true, CompId, type, id);
                            emailed = true;
                            // all_success is cleared only on the first ErrorMessage reply. Once an
                            // email has gone, later ErrorMessage replies leave it unchanged, and
                            // the confirmation can still run.
                            all_success = false;
                        }
                        else
                        {
                            WriteApiRetry(model, Username, errordescription, null, false, CompId, type, id);
                        }
                        item.TRAN_STATUS = "Error! " + errordescription;
                        resp.Success = false;
                    }
                    else
                    {
                        // This else has no status check. A line whose HTTP call failed but whose
                        // body is not an ErrorMessage ends with TRAN_STATUS "Success", while
                        // all_success and resp.Success stay false.
                        item.TRAN_STATUS = "Success";
                    }

                    //capture MSGN
                    if (xd.Root.Element(ns + "MIRecord") != null)
                    {
                        // The MSGN is taken from the first NameValue whose Name child reads
                        // exactly "MSGN". A NameValue with no Name child makes this query throw
                        // into the outer catch.
                        var ResultMessageNumber = xd.Root.Element(ns + "MIRecord").Elements(ns + "NameValue").Where(x => x.Element(ns + "Name").Value == "MSGN").FirstOrDefault();
                        if (ResultMessageNumber == null)
                        {
                            string errorMessage = "MSGN not found";
                            WriteApiRetry(model, Username, errorMessage);
                            item.MSGN_STATUS = "Error! " + errorMessage;
                            resp.Success = false;
                            all_success = false;
                        }
                        else
                        {
                            // The null-conditional read turns a NameValue without a Value child
                            // into a null MSGN. That null clears model.MSGN and drops MSGN from
                            // the next query string. If it is the last MSGN read, the confirmation
                            // is skipped.
                            MSGN_Returned = ResultMessageNumber.Element(ns + "Value")?.Value;
                            // Example: the first line goes out with the caller's MSGN and its
                            // reply returns A, so the second line is sent with A. If the second
                            // reply returns B, the third line and the confirmation use B.
                            model.MSGN = MSGN_Returned;
                            item.MSGN_STATUS = "Success";
                        }
                    }
                }

                //POST - PrcWhsTran
                if (!string.IsNullOrEmpty(MSGN_Returned) & all_success == true)
                {
                    // The confirmation model is built with only MSGN set, so CONO and PRFL are
                    // sent as whatever its defaults are.
                    response = await DODNAdjustmentConfirmation(new DODNAdjustmentConfirmationModel() { MSGN = MSGN_Returned }, BaseURI, Port, PrcWhsTranEndpoint, tokenResponse);
                    // This branch is reached only when no line cleared all_success. The
                    // CONF_STATUS set from this reply decides whether the background update runs.
                    if (!response.IsSuccessStatusCode)
                    {
                        string errorMessage = "Failed to get PrcWhsTran";
                        WriteApiRetry(model, Username, errorMessage);
                        // An HTTP failure here sets CONF_STATUS and marks the response as failed.
                        model.CONF_STATUS = "Error! " + errorMessage;
                        resp.Success = false;
                    }
                    else
                    {
                        model.CONF_STATUS = "Success";
                    }

                    // The confirmation reply is saved as 2_PrcWhsTran.xml in the same
                    // DODN_REQUEST\<RORN>\ folder. The numeric prefix places it after the 1_AddDO
                    // files.
                    XDocument xd = XDocument.Parse(await response.Content.ReadAsStringAsync());
                    xd.Save(TextLogPath + DateTime.Now.ToString("yyyyMMddHHmmss_ffff_") + "2_PrcWhsTran.xml");
                    XNamespace ns = xd.Root.Name.Namespace;
                    if (xd.Root.Name.LocalName == "ErrorMessage")
                    {
                        string errordescription = xd.Root.Element(ns + "Message").Value;
                        errordescription = Regex.Replace(errordescription, @"\s+", " ");
                        // No earlier ErrorMessage can have occurred when this branch runs, because
                        // the first one clears all_success. emailed is therefore still false, and
                        // a confirmation ErrorMessage always asks for an email.
                        if (emailed == false)
                        {
                            WriteApiRetry(model, Username, errordescription, null, true, CompId, type, id);
                            emailed = true;
                        }
                        else
                        {
                            WriteApiRetry(model, Username, errordescription, null, false, CompId, type, id);
                        }
                        model.CONF_STATUS = "Error! " + errordescription;
                        resp.Success = false;
                    }
                    else if (response.IsSuccessStatusCode)
                    {
                        model.CONF_STATUS = "Success";
                    }
                }
                // Posted quantities change only after a confirmed request and only when this is
                // not a close. If confirmation was skipped, CONF_STATUS is never "Success".
                Task.Run(() =>
                {
                    // CONF_STATUS is read inside the task, so it holds whatever was set by the
                    // time the task runs. All writes to it happen before Task.Run.
                    if (model.CONF_STATUS == "Success" && !IsClose)
                    {
                        // UpdateDODNPostedQty reads each item's TRAN_STATUS, so only lines marked
                        // "Success" add their DLQT.
                        UpdateDODNPostedQty(model, id);
                    }
                });

                //End of logging
                if (EnableDebugMode)
                {
                    Logger.Log(CompId, "DODN_REQ_POSTING_END", "Pelvilix DODN Request Posting End " + JsonConvert.SerializeObject(model), TextLogPath);
                }

                if (resp.Success)
                {
                    resp.Message = "Posted successfully!";
                }
                else
                {
                    resp.Message = "Posting failed! Please check log for more information";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Exception occured! please contact the administrator";

                //End of logging
                if (EnableDebugMode)
                {
                    Logger.Log(CompId, "DODN_REQ_EXCEPTION", "Pelvilix DODN REQ Exception " + LogHelper.GetExceptionMessage(ex), TextLogPath);
                }
            }

            //Return Response
            return resp;
        }

        /// <summary>
        /// This is the DODN variant of AddDO. It also sends TWSL, which the adjustment variant does
        /// not.
        /// </summary>
        private async static Task<HttpResponseMessage> AddDO(DODNAdjustmentModel model, string baseUri, string port, string endpoint, TokenResponse tokenResponse, DODNAdjustmentDetails item)
        {
            // Header fields come from the model and the four quantity fields from item. MSGN is
            // the value left by the previous reply, or the caller's value for the first line.
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(baseUri + ":" + port);
                client.Timeout = TimeSpan.FromMilliseconds(-1);

                var queryString = HttpUtility.ParseQueryString(string.Empty);

                queryString["CONO"] = model.CONO;
                queryString["PACN"] = model.PACN;
                queryString["E0PA"] = model.E0PA;
                queryString["E0PB"] = model.E0PB;
                queryString["E065"] = model.E065;
                queryString["WHSL"] = model.WHSL;
                queryString["TWSL"] = model.TWSL;
                queryString["WHLO"] = model.WHLO;
                queryString["CUNO"] = model.CUNO;
                queryString["RESP"] = model.RESP;
                queryString["RPDT"] = model.RPDT;
                queryString["RORN"] = model.RORN;
                // A null MSGN is left out of the query string. The first line of a request whose
                // model has no MSGN is therefore sent without that key.
                queryString["MSGN"] = model.MSGN;

                queryString["ITNO"] = item.ITNO;
                queryString["ALQT"] = item.ALQT;
                queryString["DLQT"] = item.DLQT;
                queryString["TRTP"] = item.TRTP;

                var requestRtn = new HttpRequestMessage(HttpMethod.Get, endpoint + "?" + queryString);
                requestRtn.Headers.Add("Authorization", "Bearer " + tokenResponse.AccessToken);
                return await client.SendAsync(requestRtn);
            }
        }

        /// <summary>
        /// Sends the three confirmation fields. The DODN caller sets only MSGN on this model.
        /// </summary>
        private async static Task<HttpResponseMessage> DODNAdjustmentConfirmation(DODNAdjustmentConfirmationModel model, string baseUri, string port, string endpoint, TokenResponse tokenResponse)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(baseUri + ":" + port);
                client.Timeout = TimeSpan.FromMilliseconds(-1);

                var queryString = HttpUtility.ParseQueryString(string.Empty);

                queryString["CONO"] = model.CONO;
                queryString["MSGN"] = model.MSGN;
                queryString["PRFL"] = model.PRFL;

                var requestRtn = new HttpRequestMessage(HttpMethod.Get, endpoint + "?" + queryString);
                requestRtn.Headers.Add("Authorization", "Bearer " + tokenResponse.AccessToken);
                return await client.SendAsync(requestRtn);
            }
        }

        /// <summary>
        /// The four steps run in a fixed order: head, pack, each line, then process. Each reply's
        /// MSGN replaces model.MSGN, which the next step sends, so the order cannot change.
        /// </summary>
        public async static Task<JsonDefaultResponse> TransferInConfirmation(int CompId, int UserId, string Username, TransferInConfirmationModel model, bool EnableDebugMode = true, string type = null, long? id = null, bool IsClose = false)
        {
            //Log Setting
            string TextLogPath = TextLogPrefix + "TRANSFER_IN_CONFIRMATION\\" + model.RIDN + "\\";

            //Declare return response
            JsonDefaultResponse resp = new JsonDefaultResponse();

            //Logging
            LogHelper Logger = new LogHelper() { Controller = "TRF_IN_POSTING API", Username = Username, Action = "Create" };

            try
            {
                //Start logging here
                if (EnableDebugMode)
                {
                    Logger.Log(CompId, "TRF_IN_POSTING_START", "Pelvilix Transfer In Posting Start " + JsonConvert.SerializeObject(model), TextLogPath);
                }

                //Start of code
                resp.Success = true;

                //POST - Retrieve access token
                var c = new OAuth2Client(BaseURI, TokenEndpoint, ClientID, ClientSecret, Token_Username, Token_Password);
                // A null token still lets the method reach AddWhsHead, where reading AccessToken
                // throws. The catch then ends the posting before pack, lines or PrcWhsTran are
                // sent.
                var tokenResponse = await c.GetTokenResponseAsync(CompId, UserId);
                if (tokenResponse == null)
                {
                    string errorMessage = "Failed to get access token";
                    WriteApiRetry(model, Username, errorMessage);
                    model.TOKEN_STATUS = "Error retrieving access token";
                    resp.Success = false;
                }
                else
                {
                    model.TOKEN_STATUS = "Successfully retrieve token!";
                }

                //POST - AddWhsHead
                bool emailed = false;
                // The head is always posted first because its reply carries the MSGN that pack,
                // lines and PrcWhsTran send.
                var response = await AddWhsHead(model, BaseURI, Port, AddWhsHeadEndpoint, tokenResponse);
                // No step here gates the next one. Head, pack, every line and PrcWhsTran are all
                // sent even after a failure, each with whatever MSGN the model holds at that
                // moment.
                if (!response.IsSuccessStatusCode)
                {
                    string errorMessage = string.Format("Failed to get AddWhsHead. Status Code: {0}", response.StatusCode);
                    WriteApiRetry(model, Username, errorMessage);
                    model.HEAD_STATUS = "Error! " + response.StatusCode.ToString();
                    resp.Success = false;
                }
                else
                {
                    model.HEAD_STATUS = "Success";
                }

                XDocument xd = XDocument.Parse(await response.Content.ReadAsStringAsync());
                xd.Save(TextLogPath + DateTime.Now.ToString("yyyyMMddHHmmss_ffff_") + "1_AddWhsHead.xml");
                // This namespace is taken from the head reply and reused for all later replies in
                // this method. Replies in a different namespace would find no Message or MIRecord.
                XNamespace ns = xd.Root.Name.Namespace;
                // One emailed flag is shared by all four steps. At most one email is requested per
                // transfer-in posting, from the first step that returns an ErrorMessage.
                if (xd.Root.Name.LocalName == "ErrorMessage")
                {
                    string errordescription = xd.Root.Element(ns + "Message").Value;
                    errordescription = Regex.Replace(errordescription, @"\s+", " ");
                    if (emailed == false)
                    {
                        WriteApiRetry(model, Username, errordescription, null, true, CompId, type, id);
                        emailed = true;
                    }
                    else
                    {
                        WriteApiRetry(model, Username, errordescription, null, false, CompId, type, id);
                    }
                    model.HEAD_STATUS = "Error! " + errordescription;
                    resp.Success = false;
                }
                else
                {
                    // This else resets HEAD_STATUS to "Success" for any body that is not an
                    // ErrorMessage, even after an HTTP error set it above. resp.Success stays
                    // false in that case.
                    model.HEAD_STATUS = "Success";
                }

                //capture MSGN
                if (xd.Root.Element(ns + "MIRecord") != null)
                {
                    // MSGN_STATUS on the model is shared by the head and the pack, so the pack
                    // result overwrites what the head wrote. Lines record their own MSGN_STATUS on
                    // each item.
                    var ResultMessageNumber = xd.Root.Element(ns + "MIRecord").Elements(ns + "NameValue").Where(x => x.Element(ns + "Name").Value == "MSGN").FirstOrDefault();
                    if (ResultMessageNumber == null)
                    {
                        string errorMessage = "MSGN not found";
                        WriteApiRetry(model, Username, errorMessage);
                        model.MSGN_STATUS = "Error! " + errorMessage;
                        resp.Success = false;
                    }
                    else
                    {
                        model.MSGN_STATUS = "Success";
                        // .Value is read without a null check here, so a NameValue without Value
                        // throws into the outer catch.
                        model.MSGN = ResultMessageNumber.Element(ns + "Value").Value;
                    }
                }

                //POST - AddWhsPack
                response = await AddWhsPack(model, BaseURI, Port, AddWhsPackEndpoint, tokenResponse);
                // The pack is sent with the MSGN the head reply supplied. If the head reply had no
                // MIRecord, model.MSGN still holds the caller's value.
                if (!response.IsSuccessStatusCode)
                {
                    string errorMessage = "Failed to get AddWhsPack";
                    WriteApiRetry(model, Username, errorMessage);
                    model.PACK_STATUS = "Error! " + response.StatusCode.ToString();
                    resp.Success = false;
                }
                else
                {
                    model.PACK_STATUS = "Success";
                    // This records the MSGN sent with the pack. The reply below may replace
                    // model.MSGN.
                    model.PACK_MSGN_SENT = model.MSGN;
                }

                xd = XDocument.Parse(await response.Content.ReadAsStringAsync());
                xd.Save(TextLogPath + DateTime.Now.ToString("yyyyMMddHHmmss_ffff_") + "2_AddWhsPack.xml");
                if (xd.Root.Name.LocalName == "ErrorMessage")
                {
                    string errordescription = xd.Root.Element(ns + "Message").Value;
                    errordescription = Regex.Replace(errordescription, @"\s+", " ");
                    if (emailed == false)
                    {
                        WriteApiRetry(model, Username, errordescription, null, true, CompId, type, id);
                        emailed = true;
                    }
                    else
                    {
                        WriteApiRetry(model, Username, errordescription, null, false, CompId, type, id);
                    }
                    model.PACK_STATUS = "Error! " + errordescription;
                    resp.Success = false;
                }
                else
                {
                    model.PACK_STATUS = "Success";
                }

                //capture MSGN
                if (xd.Root.Element(ns + "MIRecord") != null)
                {
                    // A pack reply without MIRecord leaves model.MSGN as the head set it. The
                    // lines are then sent under the head's value.
                    var ResultMessageNumber = xd.Root.Element(ns + "MIRecord").Elements(ns + "NameValue").Where(x => x.Element(ns + "Name").Value == "MSGN").FirstOrDefault();
                    if (ResultMessageNumber == null)
                    {
                        string errorMessage = "MSGN not found";
                        WriteApiRetry(model, Username, errorMessage);
                        model.MSGN_STATUS = "Error! " + errorMessage;
                        resp.Success = false;
                    }
                    else
                    {
                        model.MSGN_STATUS = "Success";
                        model.MSGN = ResultMessageNumber.Element(ns + "Value").Value;
                    }
                }

                // Lines are posted one by one with the current model.MSGN, and each line's reply
                // may replace it for the next line.
                foreach (var item in model.TransferInConfirmationDetails)
                {
                    //POST - AddWhsLine
                    response = await AddWhsLine(model, BaseURI, Port, AddWhsLineEndpoint, tokenResponse, item);
                    // Each line is sent with the model-level CONO, WHLO, PACN, QLFR, RIDN,
                    // Fixed_WHSL and TTYP plus its own fields. The current model.MSGN is stamped
                    // on the item as MSGN_SENT only when the HTTP call succeeds.
                    if (!response.IsSuccessStatusCode)
                    {
                        string errorMessage = "Failed to get AddWhsLine";
                        WriteApiRetry(model, Username, errorMessage);
                        item.TRAN_STATUS = "Error! " + response.StatusCode.ToString();
                        resp.Success = false;
                    }
                    else
                    {
                        item.TRAN_STATUS = "Success";
                        item.MSGN_SENT = model.MSGN;
                    }

                    xd = XDocument.Parse(await response.Content.ReadAsStringAsync());
                    xd.Save(TextLogPath + DateTime.Now.ToString("yyyyMMddHHmmss_ffff_") + "3_AddWhsLine.xml");
                    if (xd.Root.Name.LocalName == "ErrorMessage")
                    {
                        string errordescription = xd.Root.Element(ns + "Message").Value;
                        errordescription = Regex.Replace(errordescription, @"\s+", " ");
                        if (emailed == false)
                        {
                            WriteApiRetry(model, Username, errordescription, null, true, CompId, type, id);
                            emailed = true;
                        }
                        else
                        {
                            WriteApiRetry(model, Username, errordescription, null, false, CompId, type, id);
                        }
                        item.TRAN_STATUS = "Error! " + errordescription;
                        resp.Success = false;
                    }
                    else if (response.IsSuccessStatusCode)
                    {
                        item.TRAN_STATUS = "Success";
                    }

                    //capture MSGN
                    if (xd.Root.Element(ns + "MIRecord") != null)
                    {
                        // If a line's reply has no MSGN entry, item.MSGN_STATUS records the error
                        // but model.MSGN keeps its previous value. The next line and PrcWhsTran
                        // then reuse that value.
                        var ResultMessageNumber = xd.Root.Element(ns + "MIRecord").Elements(ns + "NameValue").Where(x => x.Element(ns + "Name").Value == "MSGN").FirstOrDefault();
                        if (ResultMessageNumber == null)
                        {
                            string errorMessage = "MSGN not found";
                            WriteApiRetry(model, Username, errorMessage);
                            item.MSGN_STATUS = "Error! " + errorMessage;
                            resp.Success = false;
                        }
                        else
                        {
                            item.MSGN_STATUS = "Success";
                            // A line's reply overwrites the shared MSGN. The last line's value is
                            // what PrcWhsTran sends.
                            model.MSGN = ResultMessageNumber.Element(ns + "Value").Value;
                        }
                    }
                }

                //POST - PrcWhsTran
                response = await PrcWhsTran(model, BaseURI, Port, PrcWhsTranEndpoint, tokenResponse);
                // PrcWhsTran is sent once after all lines, with the MSGN left by the last reply
                // that supplied one. Example: the head gives A, the pack gives B and two lines
                // give C and D, so the confirmation sends D.
                if (!response.IsSuccessStatusCode)
                {
                    string errorMessage = "Failed to get PrcWhsTran";
                    WriteApiRetry(model, Username, errorMessage);
                    model.CONF_STATUS = "Error! " + response.StatusCode.ToString();
                    resp.Success = false;
                }
                else
                {
                    model.CONF_STATUS = "Success";
                }

                // 4_PrcWhsTran.xml completes the numbered set in TRANSFER_IN_CONFIRMATION\<RIDN>\:
                // 1 for the head, 2 for the pack, 3 for each line and 4 for the confirmation.
                xd = XDocument.Parse(await response.Content.ReadAsStringAsync());
                xd.Save(TextLogPath + DateTime.Now.ToString("yyyyMMddHHmmss_ffff_") + "4_PrcWhsTran.xml");
                if (xd.Root.Name.LocalName == "ErrorMessage")
                {
                    string errordescription = xd.Root.Element(ns + "Message").Value;
                    errordescription = Regex.Replace(errordescription, @"\s+", " ");
                    if (emailed == false)
                    {
                        WriteApiRetry(model, Username, errordescription, null, true, CompId, type, id);
                        emailed = true;
                    }
                    else
                    {
                        WriteApiRetry(model, Username, errordescription, null, false, CompId, type, id);
                    }
                    model.CONF_STATUS = "Error! " + errordescription;
                    resp.Success = false;
                }
                else if (response.IsSuccessStatusCode)
                {
                    model.CONF_STATUS = "Success";
                }

                //Database
                Task.Run(() =>
                {
                    // This is the TransferInConfirmationModel overload, chosen by the model type.
                    // It runs only when processing succeeded and IsClose is false.
                    if (model.CONF_STATUS == "Success" && !IsClose)
                    {
                        UpdateGRNPostedQty(model, id);
                    }
                });

                //End of logging
                if (EnableDebugMode)
                {
                    // The end log records every status field after all four steps, including the
                    // MSGN_SENT and MSGN_STATUS values on each item.
                    Logger.Log(CompId, "TRF_IN_POSTING_END", "Pelvilix Transfer In Posting End " + JsonConvert.SerializeObject(model), TextLogPath);
                }

                if (resp.Success)
                {
                    resp.Message = "Posted successfully!";
                }
                else
                {
                    resp.Message = "Posting failed! Please check log for more information";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Exception occured! please contact the administrator";

                //End of logging
                if (EnableDebugMode)
                {
                    Logger.Log(CompId, "TRF_IN_EXCEPTION", "Pelvilix TRF IN Exception " + LogHelper.GetExceptionMessage(ex), TextLogPath);
                }
            }

            //Return Response
            return resp;
        }

        /// <summary>
        /// The head request sends no MSGN. It is the step whose reply supplies the first MSGN for
        /// the rest of the sequence.
        /// </summary>
        private async static Task<HttpResponseMessage> AddWhsHead(TransferInConfirmationModel model, string baseUri, string port, string endpoint, TokenResponse tokenResponse)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(baseUri + ":" + port);
                client.Timeout = TimeSpan.FromMilliseconds(-1);

                var queryString = HttpUtility.ParseQueryString(string.Empty);

                queryString["CONO"] = model.CONO;
                queryString["E0PA"] = model.E0PA;
                queryString["E0PB"] = model.E0PB;
                queryString["QLFR"] = model.QLFR;
                queryString["E065"] = model.E065;
                queryString["SUNO"] = model.SUNO;
                queryString["WHLO"] = model.WHLO;

                var requestRtn = new HttpRequestMessage(HttpMethod.Get, endpoint + "?" + queryString);
                requestRtn.Headers.Add("Authorization", "Bearer " + tokenResponse.AccessToken);
                return await client.SendAsync(requestRtn);
            }
        }

        /// <summary>
        /// Sends the head's MSGN together with PACN. A null MSGN is left out of the query.
        /// </summary>
        private async static Task<HttpResponseMessage> AddWhsPack(TransferInConfirmationModel model, string baseUri, string port, string endpoint, TokenResponse tokenResponse)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(baseUri + ":" + port);
                client.Timeout = TimeSpan.FromMilliseconds(-1);

                var queryString = HttpUtility.ParseQueryString(string.Empty);

                queryString["CONO"] = model.CONO;
                queryString["QLFR"] = model.QLFR;
                queryString["MSGN"] = model.MSGN;
                queryString["PACN"] = model.PACN;
                queryString["SUNO"] = model.SUNO;
                queryString["WHLO"] = model.WHLO;

                var requestRtn = new HttpRequestMessage(HttpMethod.Get, endpoint + "?" + queryString);
                requestRtn.Headers.Add("Authorization", "Bearer " + tokenResponse.AccessToken);
                return await client.SendAsync(requestRtn);
            }
        }

        /// <summary>
        /// Each call posts one transfer-in line. The model fields repeat on every line, and RIDI,
        /// DLIX, RIDL, ITNO, RVQA and RPDT come from item.
        /// </summary>
        private async static Task<HttpResponseMessage> AddWhsLine(TransferInConfirmationModel model, string baseUri, string port, string endpoint, TokenResponse tokenResponse, TransferInConfirmationDetail item)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(baseUri + ":" + port);
                client.Timeout = TimeSpan.FromMilliseconds(-1);

                var queryString = HttpUtility.ParseQueryString(string.Empty);

                queryString["CONO"] = model.CONO;
                queryString["WHLO"] = model.WHLO;
                queryString["MSGN"] = model.MSGN;
                queryString["PACN"] = model.PACN;
                queryString["QLFR"] = model.QLFR;
                queryString["RIDN"] = model.RIDN;
                // WHSL is taken from Fixed_WHSL, not from a WHSL field.
                queryString["WHSL"] = model.Fixed_WHSL;
                queryString["TTYP"] = model.TTYP;
                queryString["RIDI"] = item.RIDI;
                queryString["DLIX"] = item.DLIX;
                queryString["RIDL"] = item.RIDL;
                queryString["ITNO"] = item.ITNO;
                queryString["RVQA"] = item.RVQA;
                queryString["RPDT"] = item.RPDT;

                var requestRtn = new HttpRequestMessage(HttpMethod.Get, endpoint + "?" + queryString);
                requestRtn.Headers.Add("Authorization", "Bearer " + tokenResponse.AccessToken);
                return await client.SendAsync(requestRtn);
            }
        }

        /// <summary>
        /// This overload also sends PACN, which the adjustment overload does not. The compiler
        /// picks the overload from the model type at the call site.
        /// </summary>
        private async static Task<HttpResponseMessage> PrcWhsTran(TransferInConfirmationModel model, string baseUri, string port, string endpoint, TokenResponse tokenResponse)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(baseUri + ":" + port);
                client.Timeout = TimeSpan.FromMilliseconds(-1);

                var queryString = HttpUtility.ParseQueryString(string.Empty);

                queryString["CONO"] = model.CONO;
                queryString["MSGN"] = model.MSGN;
                queryString["PACN"] = model.PACN;
                queryString["PRFL"] = model.PRFL;

                var requestRtn = new HttpRequestMessage(HttpMethod.Get, endpoint + "?" + queryString);
                requestRtn.Headers.Add("Authorization", "Bearer " + tokenResponse.AccessToken);
                return await client.SendAsync(requestRtn);
            }
        }

        /// <summary>
        /// Posts each adjustment line through the AddDO endpoint, carrying MSGN from reply to
        /// request, then sends PrcWhsTran once if all_success held. A background task then marks
        /// the matching serials as posted when confirmation reported "Success". There is no IsClose
        /// parameter, so nothing suppresses that update the way DODN and transfer-in do.
        /// </summary>
        public async static Task<JsonDefaultResponse> SyncInventoryAdjustment(int CompId, int UserId, string Username, SyncInventoryAdjustmentModel model, bool EnableDebugMode = true, string type = null, long? id = null)
        {
            //Log Setting
            string TextLogPath = TextLogPrefix + "ADJUSTMENT\\" + model.RORN + "\\";

            //Declare return response
            JsonDefaultResponse resp = new JsonDefaultResponse();

            //Logging
            LogHelper Logger = new LogHelper() { Controller = "ADJ_POSTING API", Username = Username, Action = "Create" };

            try
            {
                //Start logging here
                if (EnableDebugMode)
                {
                    Logger.Log(CompId, "ADJ_POSTING_START", "Pelvilix Adjustment Posting Start " + JsonConvert.SerializeObject(model), TextLogPath);
                }

                //Start of code
                resp.Success = true;

                //POST - Retrieve access token
                var c = new OAuth2Client(BaseURI, TokenEndpoint, ClientID, ClientSecret, Token_Username, Token_Password);
                var tokenResponse = await c.GetTokenResponseAsync(CompId, UserId);
                if (tokenResponse == null)
                {
                    string errorMessage = "Failed to get access token";
                    WriteApiRetry(model, Username, errorMessage);
                    model.TOKEN_STATUS = "Error retrieving access token";
                    resp.Success = false;
                }
                else
                {
                    model.TOKEN_STATUS = "Successfully retrieve token!";
                }

                //POST - AddDO
                var response = new HttpResponseMessage();
                bool emailed = false;
                // all_success starts true. With no lines, the confirmation is still sent, carrying
                // whatever MSGN the caller put on the model.
                bool all_success = true;
                // Same flow as DODN, except confirmation needs only all_success, not a captured
                // MSGN.
                foreach (SyncInventoryAdjustmentDetail item in model.SyncInventoryAdjustmentDetails)
                {
                    response = await AddDO(model, BaseURI, Port, AddDOEndpoint, tokenResponse, item);
                    if (!response.IsSuccessStatusCode)
                    {
                        string errorMessage = "Failed to get AddDO";
                        WriteApiRetry(model, Username, errorMessage);
                        item.TRAN_STATUS = "Error! " + response.StatusCode.ToString();
                        resp.Success = false;
                        all_success = false;
                    }
                    else
                    {
                        item.TRAN_STATUS = "Success";
                        // Lines that fail their HTTP call keep MSGN_SENT unchanged, even though
                        // their request did carry model.MSGN.
                        item.MSGN_SENT = model.MSGN;
                    }

                    XDocument xd = XDocument.Parse(await response.Content.ReadAsStringAsync());
                    xd.Save(TextLogPath + DateTime.Now.ToString("yyyyMMddHHmmss_ffff_") + "1_AddDO.xml");
                    XNamespace ns = xd.Root.Name.Namespace;
                    if (xd.Root.Name.LocalName == "ErrorMessage")
                    {
                        string errordescription = xd.Root.Element(ns + "Message").Value;
                        errordescription = Regex.Replace(errordescription, @"\s+", " ");
                        if (emailed == false)
                        {
                            WriteApiRetry(model, Username, errordescription, null, true, CompId, type, id);
                            emailed = true;
                            all_success = false;
                        }
                        else
                        {
                            WriteApiRetry(model, Username, errordescription, null, false, CompId, type, id);
                        }
                        item.TRAN_STATUS = "Error! " + errordescription;
                        resp.Success = false;
                    }
                    else
                    {
                        item.TRAN_STATUS = "Success";
                    }

                    //capture MSGN
                    if (xd.Root.Element(ns + "MIRecord") != null)
                    {
                        var ResultMessageNumber = xd.Root.Element(ns + "MIRecord").Elements(ns + "NameValue").Where(x => x.Element(ns + "Name").Value == "MSGN").FirstOrDefault();
                        if (ResultMessageNumber == null)
                        {
                            string errorMessage = "MSGN not found";
                            WriteApiRetry(model, Username, errorMessage);
                            item.MSGN_STATUS = "Error! " + errorMessage;
                            resp.Success = false;
                            all_success = false;
                        }
                        else
                        {
                            item.MSGN_STATUS = "Success";
                            // The last MSGN read here is the one PrcWhsTran sends.
                            model.MSGN = ResultMessageNumber.Element(ns + "Value").Value;
                        }
                    }
                }

                //POST - PrcWhsTran
                if (all_success == true)
                {
                    // Uses the same PrcWhsTranEndpoint as transfer-in, but through the adjustment
                    // overload, which sends only CONO, MSGN and PRFL.
                    response = await PrcWhsTran(model, BaseURI, Port, PrcWhsTranEndpoint, tokenResponse);
                    if (!response.IsSuccessStatusCode)
                    {
                        string errorMessage = "Failed to get PrcWhsTran";
                        WriteApiRetry(model, Username, errorMessage);
                        model.CONF_STATUS = "Error! " + response.StatusCode.ToString();
                        resp.Success = false;
                    }
                    else
                    {
                        model.CONF_STATUS = "Success";
                    }

                    XDocument xd = XDocument.Parse(await response.Content.ReadAsStringAsync());
                    xd.Save(TextLogPath + DateTime.Now.ToString("yyyyMMddHHmmss_ffff_") + "2_PrcWhsTran.xml");
                    XNamespace ns = xd.Root.Name.Namespace;
                    if (xd.Root.Name.LocalName == "ErrorMessage")
                    {
                        string errordescription = xd.Root.Element(ns + "Message").Value;
                        errordescription = Regex.Replace(errordescription, @"\s+", " ");
                        if (emailed == false)
                        {
                            WriteApiRetry(model, Username, errordescription, null, true, CompId, type, id);
                            emailed = true;
                        }
                        else
                        {
                            WriteApiRetry(model, Username, errordescription, null, false, CompId, type, id);
                        }
                        model.CONF_STATUS = "Error! " + errordescription;
                        resp.Success = false;
                    }
                    else if (response.IsSuccessStatusCode)
                    {
                        model.CONF_STATUS = "Success";
                    }
                }

                //End of logging
                if (EnableDebugMode)
                {
                    Logger.Log(CompId, "ADJ_POSTING_END", "Pelvilix Adjustment Posting End " + JsonConvert.SerializeObject(model), TextLogPath);
                }
                // This is started after the end log, so that log never reflects the update. The
                // update runs only when confirmation reported Success.
                Task.Run(() =>
                {
                    // CONF_STATUS is set only when confirmation runs. Otherwise the value the
                    // model arrived with decides whether the update runs.
                    if (model.CONF_STATUS == "Success")
                    {
                        // UserId is passed so that PostedBy on the serials, and on the header when
                        // it is flagged, records who posted.
                        UpdateAdjustmentPostedQty(model, id, UserId);
                    }
                });

                if (resp.Success)
                {
                    resp.Message = "Posted successfully!";
                }
                else
                {
                    resp.Message = "Posting failed! Please check log for more information";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Exception occured! please contact the administrator";

                //End of logging
                if (EnableDebugMode)
                {
                    Logger.Log(CompId, "ADJ_EXCEPTION", "Pelvilix ADJ Exception " + LogHelper.GetExceptionMessage(ex), TextLogPath);
                }
            }

            //Return Response
            return resp;
        }

        /// <summary>
        /// Same endpoint as the DODN overload but without TWSL. This overload is chosen because the
        /// model is a SyncInventoryAdjustmentModel.
        /// </summary>
        private async static Task<HttpResponseMessage> AddDO(SyncInventoryAdjustmentModel model, string baseUri, string port, string endpoint, TokenResponse tokenResponse, SyncInventoryAdjustmentDetail item)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(baseUri + ":" + port);
                client.Timeout = TimeSpan.FromMilliseconds(-1);

                var queryString = HttpUtility.ParseQueryString(string.Empty);

                queryString["CONO"] = model.CONO;
                queryString["PACN"] = model.PACN;
                queryString["E0PA"] = model.E0PA;
                queryString["E0PB"] = model.E0PB;
                queryString["E065"] = model.E065;
                queryString["WHSL"] = model.WHSL;
                queryString["WHLO"] = model.WHLO;
                queryString["CUNO"] = model.CUNO;
                queryString["RORN"] = model.RORN;
                queryString["RESP"] = model.RESP;
                queryString["RPDT"] = model.RPDT;

                queryString["ITNO"] = item.ITNO;
                queryString["ALQT"] = item.ALQT;
                queryString["TRTP"] = item.TRTP;
                queryString["DLQT"] = item.DLQT;
                // MSGN is placed last, but parameter order in the query does not matter. It is
                // still the value the previous reply set.
                queryString["MSGN"] = model.MSGN;

                var requestRtn = new HttpRequestMessage(HttpMethod.Get, endpoint + "?" + queryString);
                requestRtn.Headers.Add("Authorization", "Bearer " + tokenResponse.AccessToken);
                return await client.SendAsync(requestRtn);
            }
        }

        private async static Task<HttpResponseMessage> PrcWhsTran(SyncInventoryAdjustmentModel model, string baseUri, string port, string endpoint, TokenResponse tokenResponse)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(baseUri + ":" + port);
                client.Timeout = TimeSpan.FromMilliseconds(-1);

                var queryString = HttpUtility.ParseQueryString(string.Empty);

                queryString["CONO"] = model.CONO;
                queryString["MSGN"] = model.MSGN;
                queryString["PRFL"] = model.PRFL;

                var requestRtn = new HttpRequestMessage(HttpMethod.Get, endpoint + "?" + queryString);
                requestRtn.Headers.Add("Authorization", "Bearer " + tokenResponse.AccessToken);
                return await client.SendAsync(requestRtn);
            }
        }

        /// <summary>
        /// Sends one AddDOPick request built from the model alone and records TRAN_STATUS. There is
        /// no detail loop, no MSGN handling, no retry and no database update afterwards. The
        /// SHIPMENT\&lt;RIDN&gt;\ folder receives the single reply file.
        /// </summary>
        public async static Task<JsonDefaultResponse> SyncShipmentAdjustment(int CompId, int UserId, string Username, SyncShipmentModel model, bool EnableDebugMode = true, string type = null, long? id = null)
        {
            //Log Setting
            string TextLogPath = TextLogPrefix + "SHIPMENT\\" + model.RIDN + "\\";

            //Declare return response
            JsonDefaultResponse resp = new JsonDefaultResponse();

            //Logging
            LogHelper Logger = new LogHelper() { Controller = "PPCFM_POSTING API", Username = Username, Action = "Create" };

            try
            {
                //Start logging here
                if (EnableDebugMode)
                {
                    Logger.Log(CompId, "PPCFM_POSTING_START", "Pelvilix PP Confirm Posting Start " + JsonConvert.SerializeObject(model), TextLogPath);
                }

                //Start of code
                resp.Success = true;

                //POST - Retrieve access token
                var c = new OAuth2Client(BaseURI, TokenEndpoint, ClientID, ClientSecret, Token_Username, Token_Password);
                var tokenResponse = await c.GetTokenResponseAsync(CompId, UserId);
                if (tokenResponse == null)
                {
                    string errorMessage = "Failed to get access token";
                    WriteApiRetry(model, Username, errorMessage);
                    model.TOKEN_STATUS = "Error retrieving access token";
                    resp.Success = false;
                }
                else
                {
                    model.TOKEN_STATUS = "Successfully retrieve token!";
                }

                //POST - AddDOPick
                var response = new HttpResponseMessage();
                // A pick confirmation is one call per shipment model, so an ErrorMessage always
                // asks for an email.
                response = await AddDOPick(model, BaseURI, Port, AddDOPickEndpoint, tokenResponse);
                // An HTTP failure here writes a retry row with no email. An ErrorMessage body
                // writes a second row that does ask for one.
                if (!response.IsSuccessStatusCode)
                {
                    string errorMessage = "Failed to get AddDOPick";
                    WriteApiRetry(model, Username, errorMessage);
                    model.TRAN_STATUS = "Error! " + response.StatusCode.ToString();
                    resp.Success = false;
                }
                else
                {
                    model.TRAN_STATUS = "Success";
                }

                XDocument xd = XDocument.Parse(await response.Content.ReadAsStringAsync());
                xd.Save(TextLogPath + DateTime.Now.ToString("yyyyMMddHHmmss_ffff_") + "1_AddDOPick.xml");
                XNamespace ns = xd.Root.Name.Namespace;
                if (xd.Root.Name.LocalName == "ErrorMessage")
                {
                    string errordescription = xd.Root.Element(ns + "Message").Value;
                    errordescription = Regex.Replace(errordescription, @"\s+", " ");
                    WriteApiRetry(model, Username, errordescription, null, true, CompId, type, id);
                    model.TRAN_STATUS = "Error! " + errordescription;
                    resp.Success = false;
                }
                else
                {
                    model.TRAN_STATUS = "Success";
                }

                //End of logging
                if (EnableDebugMode)
                {
                    Logger.Log(CompId, "PPCFM_POSTING_END", "Pelvilix PP Confirm Posting End " + JsonConvert.SerializeObject(model), TextLogPath);
                }

                if (resp.Success)
                {
                    resp.Message = "Posted successfully!";
                }
                else
                {
                    resp.Message = "Posting failed! Please check log for more information";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Exception occured! please contact the administrator";

                //End of logging
                if (EnableDebugMode)
                {
                    Logger.Log(CompId, "PPCFM_EXCEPTION", "Pelvilix PPCFM Exception " + LogHelper.GetExceptionMessage(ex), TextLogPath);
                }
            }

            //Return Response
            return resp;
        }

        /// <summary>
        /// Every field, including line-level ones such as RIDL, ITNO and QTYP, comes from the
        /// model, so one call posts one line.
        /// </summary>
        private async static Task<HttpResponseMessage> AddDOPick(SyncShipmentModel model, string baseUri, string port, string endpoint, TokenResponse tokenResponse)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(baseUri + ":" + port);
                client.Timeout = TimeSpan.FromMilliseconds(-1);

                var queryString = HttpUtility.ParseQueryString(string.Empty);

                queryString["PRFL"] = model.PRFL;
                queryString["WHLO"] = model.WHLO;
                queryString["E0PA"] = model.E0PA;
                queryString["E065"] = model.E065;
                queryString["WHSL"] = model.WHSL;
                queryString["RIDN"] = model.RIDN;
                queryString["PACT"] = model.PACT;
                queryString["PLSX"] = model.PLSX;
                queryString["OEND"] = model.OEND;
                queryString["RIDL"] = model.RIDL;
                queryString["ITNO"] = model.ITNO;
                queryString["QTYP"] = model.QTYP;
                queryString["RIDI"] = model.RIDI;

                var requestRtn = new HttpRequestMessage(HttpMethod.Get, endpoint + "?" + queryString);
                requestRtn.Headers.Add("Authorization", "Bearer " + tokenResponse.AccessToken);
                return await client.SendAsync(requestRtn);
            }
        }

        /// <summary>
        /// This fetches delivery rows for MGRORN, retrying the whole sequence, token included. It
        /// maps the result onto the local delivery order only when UpdateCYRIVEL is set.
        /// </summary>
        public async static Task<PelvilixJsonDOResponse> GetDONumber(int CompId, int UserId, string Username, GetM3DOModel model, bool EnableDebugMode = true, string type = null, long? id = null, bool UpdateCYRIVEL = false)
        {
            //Declare return response
            PelvilixJsonDOResponse resp = new PelvilixJsonDOResponse();

            //Logging
            LogHelper Logger = new LogHelper() { Controller = "GET_M3_DO API", Username = Username, Action = "Create" };

            // The outer try covers loading the retry config and the mapping after the loop. Each
            // attempt has its own inner try, so an exception in one attempt moves on to the next
            // attempt instead of ending the method.
            try
            {
                //Retry Logic
                var retryConfig = StandardHelper.GetIntegrationRetryConfig();
                // Without a config row the call gets one attempt and no delay. The IntValue is
                // cast straight to int.
                int max_attempt = retryConfig.Exists(s => s.Name == "IntegrationRetryAttempt") ? (int)retryConfig.Find(s => s.Name == "IntegrationRetryAttempt").IntValue : 1;
                // With IntegrationRetryDelayMS at 0, Task.Delay(0) completes at once and attempts
                // follow each other without a pause.
                int delay_ms = retryConfig.Exists(s => s.Name == "IntegrationRetryDelayMS") ? (int)retryConfig.Find(s => s.Name == "IntegrationRetryDelayMS").IntValue : 0;
                // cur_count counts attempts from 1. The loop relies on a new
                // PelvilixJsonDOResponse starting with Success false, so that the first attempt
                // runs.
                int cur_count = 1;
                // emailed spans all attempts, so only the first ErrorMessage reply across every
                // retry asks for an email. The "No MIRecord" and XML-format paths pass email true
                // on every attempt regardless of it.
                bool emailed = false;

                // Each attempt sets Success to true and then only lowers it, so the loop stops at
                // the first attempt with no failure at any step. Details are never cleared, so
                // rows from an attempt that failed later stay in the list.
                while (!resp.Success && cur_count <= max_attempt)
                {
                    try
                    {
                        //Start logging here
                        if (EnableDebugMode)
                        {
                            // No TextLogPath is passed, so this method saves no XML replies,
                            // unlike GetDONumber2.
                            Logger.Log(CompId, "GET_M3_DO_START", "Pelvilix Get M3 DO Posting Start " + JsonConvert.SerializeObject(model));
                        }

                        //Start of code
                        resp.Success = true;

                        //POST - Retrieve access token
                        var c = new OAuth2Client(BaseURI, TokenEndpoint, ClientID, ClientSecret, Token_Username, Token_Password);
                        // A token is requested anew on every attempt. A later attempt can
                        // therefore succeed after a token failure in an earlier one.
                        var tokenResponse = await c.GetTokenResponseAsync(CompId, UserId);
                        if (tokenResponse == null)
                        {
                            string errorMessage = "Failed to get access token";
                            WriteApiRetry(model, Username, errorMessage);
                            model.TOKEN_STATUS = "Error retrieving access token";
                            resp.Success = false;
                        }
                        else
                        {
                            model.TOKEN_STATUS = "Successfully retrieve token!";
                        }

                        //POST - DO NO
                        var response = new HttpResponseMessage();
                        // The DO lookup sends only MGRORN. With a null token it throws here into
                        // the inner catch, and that counts as a failed attempt.
                        response = await LstDOHead(model, BaseURI, Port, LstDOHeadEndpoint, tokenResponse);
                        if (!response.IsSuccessStatusCode)
                        {
                            string errorMessage = "M3 DO retrieval failed";
                            WriteApiRetry(model, Username, errorMessage);
                            model.TRAN_STATUS = "Error! " + response.StatusCode.ToString();
                            resp.Success = false;
                        }
                        else
                        {
                            model.TRAN_STATUS = "Success";
                        }

                        // A body that is not XML makes Parse throw into the inner catch, which
                        // also counts as a failed attempt. This method saves no reply file.
                        XDocument xd = XDocument.Parse(await response.Content.ReadAsStringAsync());
                        XNamespace ns = xd.Root.Name.Namespace;

                        if (xd.Root.Name.LocalName == "ErrorMessage")
                        {
                            string errordescription = xd.Root.Element(ns + "Message").Value;
                            errordescription = Regex.Replace(errordescription, @"\s+", " ");
                            if (emailed == false)
                            {
                                WriteApiRetry(model, Username, errordescription, null, true, CompId, type, id);
                                emailed = true;
                            }
                            else
                            {
                                WriteApiRetry(model, Username, errordescription, null, false, CompId, type, id);
                            }
                            model.TRAN_STATUS = "Error! " + errordescription;
                            resp.Success = false;
                        }
                        else
                        {
                            model.TRAN_STATUS = "Success";
                        }

                        // Only MIRecord presence is tested here. A reply that is both an
                        // ErrorMessage and lacks MIRecord logs a retry twice and overwrites
                        // TRAN_STATUS with the "No MIRecord" text.
                        if (xd.Root.Element(ns + "MIRecord") != null)
                        {
                            try
                            {
                                //Data Prep
                                var list = xd.Root.Elements(ns + "MIRecord").ToList();
                                // Every MIRecord in the reply becomes one row. A reply with three
                                // records adds three rows to Details on this attempt.
                                foreach (var item in list)
                                {
                                    // Each record must carry RowIndex and NameValues named MGRORN,
                                    // MGTRNR, MGWHLO and MGTWLO. If one is missing, the lookup
                                    // yields null and the next Element call throws. The catch
                                    // below then records a format error, and rows already added
                                    // stay in Details.
                                    ResponseList rl = new ResponseList
                                    {
                                        Index = item.Element(ns + "RowIndex").Value,
                                        MGRORN = item.Elements(ns + "NameValue").FirstOrDefault(s => s.Element(ns + "Name").Value == "MGRORN").Element(ns + "Value").Value,
                                        MGTRNR = item.Elements(ns + "NameValue").FirstOrDefault(s => s.Element(ns + "Name").Value == "MGTRNR").Element(ns + "Value").Value,
                                        MGWHLO = item.Elements(ns + "NameValue").FirstOrDefault(s => s.Element(ns + "Name").Value == "MGWHLO").Element(ns + "Value").Value,
                                        MGTWLO = item.Elements(ns + "NameValue").FirstOrDefault(s => s.Element(ns + "Name").Value == "MGTWLO").Element(ns + "Value").Value
                                    };

                                    resp.Details.Add(rl);
                                }

                                // MIRecord exists at this point, so the list is never empty. This
                                // branch fires only if parsing added no rows.
                                if (resp.Details.Count <= 0)
                                {
                                    string errordescription = "DO number not found in XML";
                                    if (emailed == false)
                                    {
                                        WriteApiRetry(model, Username, errordescription, null, true, CompId, type, id);
                                        emailed = true;
                                    }
                                    else
                                    {
                                        WriteApiRetry(model, Username, errordescription, null, false, CompId, type, id);
                                    }
                                    model.RETRIEVAL_STATUS = "Error! " + errordescription;
                                    resp.Success = false;
                                }
                                else
                                {
                                    model.RETRIEVAL_STATUS = "Success";
                                }
                            }
                            catch (Exception exp2)
                            {
                                string errordescription = LogHelper.GetExceptionMessage(exp2);
                                // The email carries a fixed text. The exception detail goes only
                                // into RETRIEVAL_STATUS.
                                WriteApiRetry(model, Username, "Incorrect format of XML detected", null, true, CompId, type, id);
                                model.RETRIEVAL_STATUS = "Error! " + errordescription;
                                resp.Success = false;
                            }
                        }
                        else
                        {
                            // This branch passes email true without checking emailed. Every
                            // attempt whose reply has no MIRecord asks for its own email.
                            string errordescription = "No MIRecord found in XML";
                            WriteApiRetry(model, Username, errordescription, null, true, CompId, type, id);
                            model.TRAN_STATUS = "Error! " + errordescription;
                            resp.Success = false;
                        }

                        // The statuses are copied to resp only in debug mode, so callers see them
                        // only then.
                        if (EnableDebugMode)
                        {
                            resp.TOKEN_STATUS = model.TOKEN_STATUS;
                            resp.TRAN_STATUS = model.TRAN_STATUS;
                            resp.RETRIEVAL_STATUS = model.RETRIEVAL_STATUS;
                            Logger.Log(CompId, "GET_M3_DO_END", "Pelvilix Get M3 DO Posting End " + JsonConvert.SerializeObject(resp));
                        }
                    }
                    catch (Exception exp)
                    {
                        // The message set here is overwritten after the loop by the success or
                        // failure text. Callers see it only if the outer catch also runs.
                        resp.Success = false;
                        resp.Message = "Exception occured! please contact the administrator";

                        if (EnableDebugMode)
                        {
                            Logger.Log(CompId, "GET_M3_DO_EXCEPTION", "Pelvilix Get M3 DO Exception " + LogHelper.GetExceptionMessage(exp));
                        }

                    }

                    // This check runs before the increment, so a failed last attempt still waits
                    // once. With 3 attempts and 500 ms that means at most 3 calls and 3 waits of
                    // 500 ms.
                    if (!resp.Success && cur_count <= max_attempt)
                    {
                        // Example with two attempts where the second succeeds: attempt 1 fails,
                        // cur_count becomes 2 and the delay runs. Attempt 2 succeeds, this block
                        // is skipped and the loop exits.
                        cur_count++;
                        //Pause before next API Call
                        await Task.Delay(delay_ms);
                    }
                }

                // The mapping runs once, after retries, using the first detail whose MGRORN
                // matches the request.
                if (resp.Success)
                {
                    // With UpdateCYRIVEL false, the method only returns the rows and writes
                    // nothing to the database.
                    if (UpdateCYRIVEL == true)
                    {
                        using (CyrivelDataEntities db = new CyrivelDataEntities())
                        {
                            // ANTZDOId selects the local delivery order. A missing row or match is
                            // only logged, and Success stays true.
                            var deliveryorder = db.a_delivery_order.FirstOrDefault(s => s.DeliveryOrderId == model.ANTZDOId);
                            if (deliveryorder != null)
                            {
                                // The match is an exact, case-sensitive string comparison on
                                // MGRORN. When several attempts added rows, the earliest matching
                                // row wins.
                                var item = resp.Details.FirstOrDefault(s => s.MGRORN == model.MGRORN);
                                if (item != null)
                                {
                                    // SealNo must take the old DeliveryRefNo before the next line
                                    // overwrites it. This keeps the local number, which the
                                    // success log prints as the CYRIVEL DO#.
                                    deliveryorder.SealNo = deliveryorder.DeliveryRefNo;
                                    // DeliveryRefNo takes MGTRNR from the matched row, which is
                                    // the value the success log prints as M3 DO#.
                                    deliveryorder.DeliveryRefNo = item.MGTRNR;
                                    deliveryorder.IsSynced = true;
                                    deliveryorder.SyncedDate = DateTime.Now;
                                    var deliveryOrderRow = deliveryorder;
                                    // SyncCount is nullable, so a null count stays null (null + 1
                                    // is null) and a count of 3 becomes 4. The "?? (int?)null"
                                    // does not change either result.
                                    deliveryOrderRow.SyncCount = deliveryOrderRow.SyncCount + 1 ?? null;
                                    // a_order is assumed non-null here. A null value throws into
                                    // the outer catch and flips Success to false after retrieval
                                    // had succeeded.
                                    var order = deliveryorder.a_order;
                                    // The order follows the delivery order's pattern: its old
                                    // RefNo moves to Remark before MGTRNR overwrites it, so the
                                    // previous local number survives in Remark.
                                    order.Remark = order.RefNo;
                                    order.RefNo = item.MGTRNR;
                                    order.IsSynced = true;
                                    order.SyncedDate = DateTime.Now;
                                    order.SyncCount = order.SyncCount + 1 ?? null;

                                    // Every picking of the order takes the ERP number, and its old
                                    // RefNo moves to Remark first.
                                    foreach (a_picking p in deliveryorder.a_order.a_picking.ToList())
                                    {
                                        // Unlike GetDONumber2, pickings here get only Remark and
                                        // RefNo. Their IsSynced, SyncedDate and SyncedBy are left
                                        // as they were.
                                        p.Remark = p.RefNo;
                                        p.RefNo = item.MGTRNR;
                                    }

                                    // Delivery order details are only flagged as synced with the
                                    // current time. Their reference fields are not changed.
                                    foreach (a_delivery_order_detail dtl in deliveryorder.a_delivery_order_detail.ToList())
                                    {
                                        dtl.IsSynced = true;
                                        dtl.SyncedDate = DateTime.Now;
                                    }
                                    // Only the delivery order is marked Modified. The order,
                                    // pickings and details are saved through change tracking on
                                    // the same context.
                                    db.Entry(deliveryorder).State = EntityState.Modified;
                                    // One SaveChangesAsync writes the delivery order, the order,
                                    // the pickings and the details together. If it throws, the
                                    // outer catch reports a failure even though retrieval itself
                                    // succeeded.
                                    await db.SaveChangesAsync();
                                    if (EnableDebugMode)
                                    {
                                        Logger.Log(CompId, "GET_M3_DO_MAP_SUCCESS", "Pelvilix Get M3 DO Map Successfully [M3 DO#: " + deliveryorder.DeliveryRefNo + " CYRIVEL DO#: " + deliveryorder.SealNo + "]");
                                    }
                                }
                                else
                                {
                                    if (EnableDebugMode)
                                    {
                                        Logger.Log(CompId, "GET_M3_DO_MAP_ERROR", "Pelvilix Get M3 DO Error! Unable find matching MGRORN in M3 returned results");
                                    }
                                }
                            }
                            else
                            {
                                if (EnableDebugMode)
                                {
                                    Logger.Log(CompId, "GET_M3_DO_MAP_ERROR", "Pelvilix Get M3 DO Error! Unable to retrieve DO with ID: " + model.ANTZDOId.ToString());
                                }
                            }
                        }
                    }
                    resp.Message = "Retrieved successfully!";
                }
                else
                {
                    resp.Message = "Retrieval failed! Please check log for more information";
                }
            }
            catch (Exception exp)
            {
                resp.Success = false;
                resp.Message = "Exception occured! please contact the administrator";
                if (EnableDebugMode)
                {
                    Logger.Log(CompId, "GET_M3_DO_EXCEPTION", "Pelvilix Get M3 DO Exception " + LogHelper.GetExceptionMessage(exp));
                }
            }

            return resp;
        }

        /// <summary>
        /// Only MGRORN is sent. F_RORN and T_RORN on the same model are not used by this lookup.
        /// </summary>
        private async static Task<HttpResponseMessage> LstDOHead(GetM3DOModel model, string baseUri, string port, string endpoint, TokenResponse tokenResponse)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(baseUri + ":" + port);
                client.Timeout = TimeSpan.FromMilliseconds(-1);

                var queryString = HttpUtility.ParseQueryString(string.Empty);
                queryString["MGRORN"] = model.MGRORN;

                var requestRtn = new HttpRequestMessage(HttpMethod.Get, endpoint + "?" + queryString);
                requestRtn.Headers.Add("Authorization", "Bearer " + tokenResponse.AccessToken);
                return await client.SendAsync(requestRtn);
            }
        }

        /// <summary>
        /// This is the same flow as GetDONumber but calls LstGetDEL with a from and to order range.
        /// It also maps OQDLIX into ContainerNo and PORefNo, and stamps SyncedBy.
        /// </summary>
        public async static Task<PelvilixJsonDOResponse> GetDONumber2(int CompId, int UserId, string Username, GetM3DOModel model, bool EnableDebugMode = true, string type = null, long? id = null, bool UpdateCYRIVEL = false)
        {
            //Log Setting
            string TextLogPath = TextLogPrefix + "GET_DO_NO\\" + model.MGRORN + "\\";

            //Declare return response
            PelvilixJsonDOResponse resp = new PelvilixJsonDOResponse();

            //Logging
            LogHelper Logger = new LogHelper() { Controller = "GET_M3_DO2 API", Username = Username, Action = "Create" };

            try
            {
                //Retry Logic
                var retryConfig = StandardHelper.GetIntegrationRetryConfig();
                // These are the same defaults as in GetDONumber: 1 attempt and 0 ms when the named
                // config rows are absent.
                int max_attempt = retryConfig.Exists(s => s.Name == "IntegrationRetryAttempt") ? (int)retryConfig.Find(s => s.Name == "IntegrationRetryAttempt").IntValue : 1;
                int delay_ms = retryConfig.Exists(s => s.Name == "IntegrationRetryDelayMS") ? (int)retryConfig.Find(s => s.Name == "IntegrationRetryDelayMS").IntValue : 0;
                int cur_count = 1;
                bool emailed = false;

                // Details keeps growing across attempts. Rows from a failed attempt remain, and
                // the MGRORN lookup after the loop takes the first match among them.
                while (!resp.Success && cur_count <= max_attempt)
                {
                    try
                    {
                        //Start logging here
                        if (EnableDebugMode)
                        {
                            // Unlike GetDONumber, TextLogPath is passed to each log call here,
                            // under GET_DO_NO\<MGRORN>\. Its reply files are saved in the same
                            // folder.
                            Logger.Log(CompId, "GET_M3_DO2_START", "Pelvilix Get M3 DO2 Posting Start " + JsonConvert.SerializeObject(model), TextLogPath);
                        }

                        //Start of code
                        resp.Success = true;

                        //POST - Retrieve access token
                        var c = new OAuth2Client(BaseURI, TokenEndpoint, ClientID, ClientSecret, Token_Username, Token_Password);
                        var tokenResponse = await c.GetTokenResponseAsync(CompId, UserId);
                        if (tokenResponse == null)
                        {
                            string errorMessage = "Failed to get access token";
                            WriteApiRetry(model, Username, errorMessage);

                            model.TOKEN_STATUS = "Error retrieving access token";
                            resp.Success = false;
                        }
                        else
                        {
                            model.TOKEN_STATUS = "Successfully retrieve token!";
                        }

                        //POST - DO NO
                        var response = new HttpResponseMessage();
                        // LstGetDEL sends the F_RORN to T_RORN range, so one reply can hold rows
                        // for several orders. Only the row matching model.MGRORN is mapped after
                        // the loop.
                        response = await LstGetDEL(model, BaseURI, Port, LstGetDELEndpoint, tokenResponse);
                        if (!response.IsSuccessStatusCode)
                        {
                            string errorMessage = "M3 DO2 retrieval failed";
                            WriteApiRetry(model, Username, errorMessage);
                            model.TRAN_STATUS = "Error! " + response.StatusCode.ToString();
                            resp.Success = false;
                        }
                        else
                        {
                            model.TRAN_STATUS = "Success";
                        }

                        XDocument xd = XDocument.Parse(await response.Content.ReadAsStringAsync());
                        // Each attempt saves its own reply file, so retries leave one file per
                        // attempt.
                        xd.Save(TextLogPath + DateTime.Now.ToString("yyyyMMddHHmmss_ffff_") + "1_LstGetDEL.xml");
                        XNamespace ns = xd.Root.Name.Namespace;

                        if (xd.Root.Name.LocalName == "ErrorMessage")
                        {
                            string errordescription = xd.Root.Element(ns + "Message").Value;
                            errordescription = Regex.Replace(errordescription, @"\s+", " ");
                            if (emailed == false)
                            {
                                WriteApiRetry(model, Username, errordescription, null, true, CompId, type, id);
                                emailed = true;
                            }
                            else
                            {
                                WriteApiRetry(model, Username, errordescription, null, false, CompId, type, id);
                            }
                            model.TRAN_STATUS = "Error! " + errordescription;
                            resp.Success = false;
                        }
                        else
                        {
                            model.TRAN_STATUS = "Success";
                        }

                        if (xd.Root.Element(ns + "MIRecord") != null)
                        {
                            try
                            {
                                //Data Prep
                                var list = xd.Root.Elements(ns + "MIRecord").ToList();
                                foreach (var item in list)
                                {
                                    // OQDLIX is a fifth required NameValue. A record without it
                                    // throws and is reported as a format error. A value that is
                                    // present but empty passes here and is replaced by MGTRNR
                                    // during mapping.
                                    ResponseList rl = new ResponseList
                                    {
                                        Index = item.Element(ns + "RowIndex").Value,
                                        MGRORN = item.Elements(ns + "NameValue").FirstOrDefault(s => s.Element(ns + "Name").Value == "MGRORN").Element(ns + "Value").Value,
                                        MGTRNR = item.Elements(ns + "NameValue").FirstOrDefault(s => s.Element(ns + "Name").Value == "MGTRNR").Element(ns + "Value").Value,
                                        MGWHLO = item.Elements(ns + "NameValue").FirstOrDefault(s => s.Element(ns + "Name").Value == "MGWHLO").Element(ns + "Value").Value,
                                        MGTWLO = item.Elements(ns + "NameValue").FirstOrDefault(s => s.Element(ns + "Name").Value == "MGTWLO").Element(ns + "Value").Value,
                                        OQDLIX = item.Elements(ns + "NameValue").FirstOrDefault(s => s.Element(ns + "Name").Value == "OQDLIX").Element(ns + "Value").Value
                                    };

                                    resp.Details.Add(rl);
                                }

                                if (resp.Details.Count <= 0)
                                {
                                    string errordescription = "DO number not found in XML";
                                    if (emailed == false)
                                    {
                                        WriteApiRetry(model, Username, errordescription, null, true, CompId, type, id);
                                        emailed = true;
                                    }
                                    else
                                    {
                                        WriteApiRetry(model, Username, errordescription, null, false, CompId, type, id);
                                    }
                                    model.RETRIEVAL_STATUS = "Error! " + errordescription;
                                    resp.Success = false;
                                }
                                else
                                {
                                    model.RETRIEVAL_STATUS = "Success";
                                }
                            }
                            catch (Exception exp2)
                            {
                                string errordescription = LogHelper.GetExceptionMessage(exp2);
                                WriteApiRetry(model, Username, "Incorrect format of XML detected", null, true, CompId, type, id);
                                model.RETRIEVAL_STATUS = "Error! " + errordescription;
                                resp.Success = false;
                            }
                        }
                        else
                        {
                            string errordescription = "No MIRecord found in XML";
                            WriteApiRetry(model, Username, errordescription, null, true, CompId, type, id);
                            model.TRAN_STATUS = "Error! " + errordescription;
                            resp.Success = false;
                        }

                        if (EnableDebugMode)
                        {
                            resp.TOKEN_STATUS = model.TOKEN_STATUS;
                            resp.TRAN_STATUS = model.TRAN_STATUS;
                            resp.RETRIEVAL_STATUS = model.RETRIEVAL_STATUS;
                            Logger.Log(CompId, "GET_M3_DO2_END", "Pelvilix Get M3 DO2 Posting End " + JsonConvert.SerializeObject(resp), TextLogPath);
                        }
                    }
                    catch (Exception exp)
                    {
                        resp.Success = false;
                        resp.Message = "Exception occured! please contact the administrator";

                        if (EnableDebugMode)
                        {
                            Logger.Log(CompId, "GET_M3_DO2_EXCEPTION", "Pelvilix Get M3 DO2 Exception " + LogHelper.GetExceptionMessage(exp), TextLogPath);
                        }

                    }

                    // As in GetDONumber, the wait also follows a failed final attempt. The loop
                    // then ends because cur_count has passed max_attempt.
                    if (!resp.Success && cur_count <= max_attempt)
                    {
                        cur_count++;
                        //Pause before next API Call
                        await Task.Delay(delay_ms);
                    }
                }

                if (resp.Success)
                {
                    if (UpdateCYRIVEL == true)
                    {
                        using (CyrivelDataEntities db = new CyrivelDataEntities())
                        {
                            var deliveryorder = db.a_delivery_order.FirstOrDefault(s => s.DeliveryOrderId == model.ANTZDOId);
                            if (deliveryorder != null)
                            {
                                var item = resp.Details.FirstOrDefault(s => s.MGRORN == model.MGRORN);
                                if (item != null)
                                {
                                    // Some rows come back with an empty OQDLIX. MGTRNR is used in
                                    // its place, so ContainerNo and PORefNo always receive a
                                    // value.
                                    if (string.IsNullOrEmpty(item.OQDLIX))
                                    {
                                        // Example: a row with MGTRNR T1 and an empty OQDLIX writes
                                        // T1 into DeliveryRefNo, ContainerNo and PORefNo alike.
                                        item.OQDLIX = item.MGTRNR;
                                    }
                                    // The old DeliveryRefNo has to be copied to SealNo before
                                    // MGTRNR replaces it, or the local number is lost.
                                    deliveryorder.SealNo = deliveryorder.DeliveryRefNo;
                                    deliveryorder.DeliveryRefNo = item.MGTRNR;
                                    // ContainerNo receives OQDLIX, a field only this variant maps.
                                    // The success log prints it as M3 DN#.
                                    deliveryorder.ContainerNo = item.OQDLIX;
                                    deliveryorder.IsSynced = true;
                                    deliveryorder.SyncedDate = DateTime.Now;
                                    var deliveryOrderRow = deliveryorder;
                                    deliveryOrderRow.SyncCount = deliveryOrderRow.SyncCount + 1 ?? null;
                                    deliveryOrderRow.SyncedBy = UserId;
                                    var order = deliveryorder.a_order;
                                    order.Remark = order.RefNo;
                                    order.RefNo = item.MGTRNR;
                                    // After mapping, the order holds MGTRNR in RefNo, OQDLIX in
                                    // PORefNo and its previous RefNo in Remark.
                                    order.PORefNo = item.OQDLIX;
                                    order.IsSynced = true;
                                    order.SyncedDate = DateTime.Now;
                                    order.SyncCount = order.SyncCount + 1 ?? null;
                                    // This sets SyncedBy on the delivery order again. The order
                                    // row itself gets no SyncedBy.
                                    deliveryOrderRow.SyncedBy = UserId;

                                    // Pickings here also get IsSynced, SyncedDate and SyncedBy.
                                    // GetDONumber leaves those three fields untouched.
                                    foreach (a_picking p in deliveryorder.a_order.a_picking.ToList())
                                    {
                                        p.Remark = p.RefNo;
                                        p.RefNo = item.MGTRNR;
                                        p.IsSynced = true;
                                        p.SyncedDate = DateTime.Now;
                                        p.SyncedBy = UserId;
                                    }
                                    foreach (a_delivery_order_detail dtl in deliveryorder.a_delivery_order_detail.ToList())
                                    {
                                        dtl.IsSynced = true;
                                        dtl.SyncedDate = DateTime.Now;
                                        dtl.SyncedBy = UserId;
                                    }
                                    // Each DateTime.Now call above reads the clock separately, so
                                    // SyncedDate values on the delivery order, order, pickings and
                                    // details can differ by a few ticks.
                                    db.Entry(deliveryorder).State = EntityState.Modified;
                                    await db.SaveChangesAsync();
                                    if (EnableDebugMode)
                                    {
                                        Logger.Log(CompId, "GET_M3_DO2_MAP_SUCCESS", "Pelvilix Get M3 DO2 Map Successfully [M3 Ref#: " + deliveryorder.DeliveryRefNo + " M3 DN#: " + deliveryorder.ContainerNo + " CYRIVEL DO#: " + deliveryorder.SealNo + "]");
                                    }
                                }
                                else
                                {
                                    if (EnableDebugMode)
                                    {
                                        Logger.Log(CompId, "GET_M3_DO2_MAP_ERROR", "Pelvilix Get M3 DO2 Error! Unable find matching MGRORN in M3 returned results");
                                    }
                                }
                            }
                            else
                            {
                                if (EnableDebugMode)
                                {
                                    Logger.Log(CompId, "GET_M3_DO2_MAP_ERROR", "Pelvilix Get M3 DO2 Error! Unable to retrieve DO with ID: " + model.ANTZDOId.ToString());
                                }
                            }
                        }
                    }
                    resp.Message = "Retrieved successfully!";
                }
                else
                {
                    resp.Message = "Retrieval failed! Please check log for more information";
                }
            }
            catch (Exception exp)
            {
                resp.Success = false;
                resp.Message = "Exception occured! please contact the administrator";

                if (EnableDebugMode)
                {
                    Logger.Log(CompId, "GET_M3_DO2_EXCEPTION", "Pelvilix Get M3 DO2 Exception " + LogHelper.GetExceptionMessage(exp));
                }
            }

            return resp;
        }

        /// <summary>
        /// F_RORN and T_RORN form the whole query. A null bound is left out of the query string.
        /// </summary>
        private async static Task<HttpResponseMessage> LstGetDEL(GetM3DOModel model, string baseUri, string port, string endpoint, TokenResponse tokenResponse)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(baseUri + ":" + port);
                client.Timeout = TimeSpan.FromMilliseconds(-1);

                var queryString = HttpUtility.ParseQueryString(string.Empty);

                // The range comes from F_RORN and T_RORN, not MGRORN, yet the mapping below
                // matches rows by model.MGRORN.
                queryString["F_RORN"] = model.F_RORN;
                queryString["T_RORN"] = model.T_RORN;

                var requestRtn = new HttpRequestMessage(HttpMethod.Get, endpoint + "?" + queryString);
                requestRtn.Headers.Add("Authorization", "Bearer " + tokenResponse.AccessToken);
                return await client.SendAsync(requestRtn);
            }
        }

        /// <summary>
        /// The caller's method name fills Action, and it fills TranType when tranType is null.
        /// Every row therefore records which step failed. The whole model is stored as JSON so the
        /// posting can be retried from it.
        /// </summary>
        private static void WriteApiRetry(object model, string user, string errorMessage = "", string tranType = null, bool email = false, int? compId = null, string type = null, long? id = null, [CallerMemberName] string memberName = "")
        {
            // This logger is used only when writing the retry row fails. It logs under the fixed
            // name posting_user, while the caller's user goes into CreatedBy.
            LogHelper Logger = new LogHelper() { Controller = "VPosting API", ClientIP = "", Username = "posting_user", Action = "Posting" };

            try
            {
                // The model is serialized at the moment of the call, so Data holds only the
                // statuses set so far. Later status changes on the model do not reach this row.
                string json = JsonConvert.SerializeObject(model);
                // Each call opens its own context and saves at once. Every retry row is committed
                // on its own, whatever the posting does afterwards.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // Whitespace, including the line breaks in replies, is collapsed to single
                    // spaces so Description is stored as one line.
                    errorMessage = Regex.Replace(errorMessage, @"\s+", " ");
                    // Example: a call from SyncInventoryAdjustment with tranType null stores
                    // "SyncInventoryAdjustment" as both TranType and Action.
                    a_api_retry retry = new a_api_retry()
                    {
                        TranType = tranType ?? memberName,
                        Action = memberName,
                        Description = errorMessage,
                        Data = json,
                        CreatedBy = user,
                        CreatedDate = DateTime.Now
                    };

                    db.a_api_retry.Add(retry);
                    db.SaveChanges();

                    // An email is considered only when compId, type and id are all given. The
                    // token and HTTP-status failure calls pass none of them, so only ErrorMessage
                    // replies and XML problems can send mail.
                    if (email && compId != null && !string.IsNullOrEmpty(type) && id != null)
                    {
                        // An email also needs an active a_notification row named "M3 Error
                        // Response" for that company. Without one, the retry row is still saved
                        // and no mail is sent.
                        var notification = db.a_notification.FirstOrDefault(s => s.Name == "M3 Error Response" && s.CompanyId == compId && s.IsActive == true);
                        if (notification != null)
                        {
                            // The email task is not awaited. The retry row is already saved, and a
                            // send failure cannot reach this catch.
                            Task.Run(async () => await V2.Helpers.EmailHelper.SendM3ErrorResponseEmail(errorMessage, (int)compId, type, (long)id));
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // A failure to write the retry row is only logged and never thrown, so the posting
                // goes on even when nothing was recorded.
                string errorMessage2 = LogHelper.GetExceptionMessage(exp);
                // Logged with company id 1 whatever compId was passed.
                Logger.Log(1, "Posting", errorMessage2);
            }
        }

        /// <summary>
        /// This runs on a background task after GoodsReceiving. It adds each successful line's QTY
        /// to PostedQty and bulk-writes only the changed lines.
        /// </summary>
        private static void UpdateGRNPostedQty(GoodsReceivingModel model, long? id)
        {
            // Db loads the receiving and its lines through navigation properties. The changes made
            // to them are not saved through Db; BulkUpdate writes them.
            CyrivelDataEntities Db = new CyrivelDataEntities();
            LogHelper Logger = new LogHelper() { Controller = "VPosting API", ClientIP = "", Username = "posting_user", Action = "Posting" };

            try
            {
                // Logs here use company id 1 and are written whether or not anything gets updated.
                Logger.Log(1, "UpdateGRNPosted", "Commencing the updating of GRN posted qty");
                // The bulk update uses the connection of a second context. Db, which loaded the
                // rows, is never disposed here.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    List<a_receiving_detail> details = new List<a_receiving_detail>();
                    // With an id the receiving is taken as is. Without one it must be an active,
                    // open, uncancelled receiving whose ref matches SUDO in warehouse WHLO.
                    var receiving = id != null ? Db.a_receiving.FirstOrDefault(s => s.ReceivingId == id) : Db.a_receiving.FirstOrDefault(s => s.ReceivingRefNo == model.SUDO && s.a_warehouse.Code == model.WHLO && s.IsActive == true && s.IsCancelled == false && s.IsClosed == false);
                    // Example: with id null, SUDO R100 and WHLO W1, the first active, open,
                    // uncancelled receiving with ReceivingRefNo R100 in warehouse W1 is used. With
                    // id 42 the receiving is taken by id alone, including when it is closed or
                    // cancelled.
                    if (receiving != null)
                    {

                        foreach (GoodsReceivingDetails item in model.GoodsReceivingDetails)
                        {
                            // LineNo is compared as text with RIDL, so "01" does not match line 1.
                            var receivingDetail = receiving.a_receiving_detail.FirstOrDefault(s => s.LineNo.ToString() == item.RIDL && s.IsActive == true);
                            if (receivingDetail != null)
                            {
                                // Lines with any other TRAN_STATUS are skipped without a log. Only
                                // lines the remote API accepted add quantity.
                                if (item.TRAN_STATUS == "Success")
                                {
                                    // Unparsable QTY leaves qty at 0. The line is still added and
                                    // written with an unchanged PostedQty. For example, PostedQty
                                    // 5 with QTY "2.5" becomes 7.5.
                                    decimal qty; decimal.TryParse(item.QTY, out qty);
                                    receivingDetail.PostedQty = receivingDetail.PostedQty + qty;
                                    details.Add(receivingDetail);
                                }
                            }
                            else
                            {
                                // The RIDL is joined to the text without a space, so RIDL "3" logs
                                // as "3not found!".
                                Logger.Log(1, "UpdateGRNPosted", item.RIDL + "not found!");
                            }
                        }

                        // An empty list is still passed when no line succeeded.
                        connection.BulkUpdate(details);
                        // This message is logged after BulkUpdate returns, including when the list
                        // was empty.
                        Logger.Log(1, "UpdateGRNPosted", "All GRN posted qty has been updated!");
                    }
                    else
                    {
                        Logger.Log(1, "UpdateGRNPosted", model.SUDO + "not found!");
                    }
                }
            }
            catch (Exception exp)
            {
                string errorMessage = LogHelper.GetExceptionMessage(exp);
                Logger.Log(1, "UpdateGRNPosted", errorMessage);
            }
        }

        /// <summary>
        /// This overload serves transfer-in. It tries a receiving first and falls back to a
        /// delivery order with the same id, and both need id. Receiving lines match on RIDL,
        /// delivery lines on item code.
        /// </summary>
        private static void UpdateGRNPostedQty(TransferInConfirmationModel model, long? id)
        {
            CyrivelDataEntities Db = new CyrivelDataEntities();
            LogHelper Logger = new LogHelper() { Controller = "VPosting API", ClientIP = "", Username = "posting_user", Action = "Posting" };

            try
            {
                Logger.Log(1, "UpdateTRFINPosted", "Commencing the updating of TRF IN posted qty");
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // A null id skips both lookups, so only the "not found" log is written.
                    var receiving = id != null ? Db.a_receiving.FirstOrDefault(s => s.ReceivingId == id && s.ReceivingRefNo == model.RIDN && s.a_warehouse.Code == model.WHLO) : null;
                    // Both lookups run even when a receiving is found. The receiving then wins and
                    // the delivery result goes unused.
                    var delivery = id != null ? Db.a_delivery_order.FirstOrDefault(s => s.DeliveryOrderId == id && s.DeliveryRefNo == model.RIDN) : null;

                    // Example: with id 42 and RIDN D7, receiving 42 with ref D7 in warehouse WHLO
                    // updates receiving lines. Failing that, delivery order 42 with DeliveryRefNo
                    // D7 updates its lines. Otherwise only "D7 not found!" is logged.
                    if (receiving != null)
                    {
                        List<a_receiving_detail> details = new List<a_receiving_detail>();

                        foreach (TransferInConfirmationDetail item in model.TransferInConfirmationDetails)
                        {
                            // As in the GRN overload, LineNo.ToString must equal RIDL exactly.
                            var receivingDetail = receiving.a_receiving_detail.FirstOrDefault(s => s.LineNo.ToString() == item.RIDL && s.IsActive == true);
                            if (receivingDetail != null)
                            {
                                if (item.TRAN_STATUS == "Success")
                                {
                                    // The quantity added here is RVQA, where the GRN overload uses
                                    // QTY. An unparsable value adds 0.
                                    decimal qty; decimal.TryParse(item.RVQA, out qty);
                                    receivingDetail.PostedQty = receivingDetail.PostedQty + qty;
                                    details.Add(receivingDetail);
                                }
                            }
                            else
                            {
                                Logger.Log(1, "UpdateTRFINPosted", item.RIDL + " (NON_VSFA) not found!");
                            }
                        }

                        connection.BulkUpdate(details);
                        Logger.Log(1, "UpdateTRFINPosted", "All TRFIN (NON_VSFA) posted qty has been updated!");
                    }
                    else if (delivery != null)
                    {
                        List<a_delivery_order_detail> details = new List<a_delivery_order_detail>();

                        foreach (TransferInConfirmationDetail item in model.TransferInConfirmationDetails)
                        {
                            // Delivery lines are matched by item code only. With two lines for one
                            // item, the first gets the whole quantity each time.
                            var deliveryDetail = delivery.a_delivery_order_detail.FirstOrDefault(s => s.a_item_master.Code == item.ITNO);
                            if (deliveryDetail != null)
                            {
                                if (item.TRAN_STATUS == "Success")
                                {
                                    decimal qty; decimal.TryParse(item.RVQA, out qty);
                                    deliveryDetail.PostedQty = deliveryDetail.PostedQty + qty;
                                    details.Add(deliveryDetail);
                                }
                            }
                            else
                            {
                                // The log shows RIDL even though the match was by ITNO. Search by
                                // item code when tracing these entries.
                                Logger.Log(1, "UpdateTRFINPosted", item.RIDL + " (VSFA) not found!");
                            }
                        }

                        connection.BulkUpdate(details);
                        Logger.Log(1, "UpdateTRFINPosted", "All TRFIN (VSFA) posted qty has been updated!");
                    }
                    else
                    {
                        Logger.Log(1, "UpdateTRFINPosted", model.RIDN + " not found!");
                    }
                }
            }
            catch (Exception exp)
            {
                string errorMessage = LogHelper.GetExceptionMessage(exp);
                Logger.Log(1, "UpdateTRFINPosted", errorMessage);
            }
        }

        /// <summary>
        /// This updates transfer-out PostedQty from DLQT. Requests containing any ST3 line are
        /// skipped entirely, with no log.
        /// </summary>
        private static void UpdateDODNPostedQty(DODNAdjustmentModel model, long? id)
        {
            CyrivelDataEntities Db = new CyrivelDataEntities();
            LogHelper Logger = new LogHelper() { Controller = "VPosting API", ClientIP = "", Username = "posting_user", Action = "Posting" };

            try
            {
                if (!model.DODNAdjustmentDetails.Any(s => s.TRTP == "ST3"))
                {
                    Logger.Log(1, "UpdateTRFOUTPosted", "Commencing the updating of TRF OUT posted qty");
                    using (var connection = new CyrivelDataEntities().Database.Connection)
                    {
                        List<a_order_detail> details = new List<a_order_detail>();
                        // The order must match id and RORN and be active, open and uncancelled. A
                        // null id matches nothing.
                        var order = Db.a_order.FirstOrDefault(s => s.OrderId == id && s.RefNo == model.RORN && s.IsActive == true && s.IsCancelled == false && s.IsClosed == false);
                        if (order != null)
                        {
                            foreach (DODNAdjustmentDetails item in model.DODNAdjustmentDetails)
                            {
                                // Lines are matched by item code among active lines. Repeated
                                // items add to the first match.
                                var orderDetail = order.a_order_detail.FirstOrDefault(s => s.a_item_master.Code == item.ITNO && s.IsActive == true);
                                if (orderDetail != null)
                                {
                                    if (item.TRAN_STATUS == "Success")
                                    {
                                        // DLQT is added, not ALQT, although AddDO sends both. An
                                        // unparsable DLQT adds 0.
                                        decimal qty; decimal.TryParse(item.DLQT, out qty);
                                        orderDetail.PostedQty = orderDetail.PostedQty + qty;
                                        details.Add(orderDetail);
                                    }
                                }
                                else
                                {
                                    // Unmatched items are logged with their code and no space
                                    // before "not found!".
                                    Logger.Log(1, "UpdateTRFOUTPosted", item.ITNO + "not found!");
                                }
                            }
                            // As in the other updates, BulkUpdate writes only the lines collected
                            // above. Db.SaveChanges is not called in this method.
                            connection.BulkUpdate(details);
                            Logger.Log(1, "UpdateTRFOUTPosted", "All GRN posted qty has been updated!");
                        } else
                        {
                            Logger.Log(1, "UpdateTRFOUTPosted", $"OrderId[{id}] not found!");
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                string errorMessage = LogHelper.GetExceptionMessage(exp);
                Logger.Log(1, "UpdateTRFOUTPosted", errorMessage);
            }
        }

        /// <summary>
        /// This marks unposted, active serials of each successful item as posted. The header is
        /// flagged once all its serials, inactive ones included, are posted.
        /// </summary>
        private static void UpdateAdjustmentPostedQty(SyncInventoryAdjustmentModel model, long? id, int userId)
        {
            CyrivelDataEntities Db = new CyrivelDataEntities();
            LogHelper Logger = new LogHelper() { Controller = "VPosting API", ClientIP = "", Username = "posting_user", Action = "Posting" };

            try
            {
                Logger.Log(1, "UpdateADJPosted", "Commencing the updating of ADJ posted qty");
                // Db's own connection is used and disposed by this using, after SaveChanges has
                // run.
                using (var connection = Db.Database.Connection)
                {
                    List<a_adjustment_serial> details = new List<a_adjustment_serial>();
                    // Only active, uncancelled adjustments match. Unlike the order lookup, there
                    // is no closed check.
                    var adjustment = Db.a_adjustment.FirstOrDefault(s => s.AdjustmentId == id && s.IsActive == true && s.IsCancelled == false);
                    if (adjustment != null)
                    {
                        foreach (SyncInventoryAdjustmentDetail item in model.SyncInventoryAdjustmentDetails)
                        {
                            // Only lines with TRAN_STATUS "Success" are considered. Serials are
                            // chosen by their item's code, not by a line number.
                            if (item.TRAN_STATUS == "Success")
                            {
                                // ToList copies the matches before their IsPosted changes. If two
                                // lines share an item code, the second finds nothing, because the
                                // first already set IsPosted in memory and this filter runs over
                                // the loaded collection.
                                foreach (var adj in adjustment.a_adjustment_serial.Where(s => s.a_item_serial.a_item_master.Code == item.ITNO && s.IsActive == true && s.IsPosted == false).ToList())
                                {
                                    adj.IsPosted = true;
                                    // A null PostedCount stays null, and 2 becomes 3.
                                    adj.PostedCount = adj.PostedCount + 1 ?? null;
                                    adj.PostedDate = DateTime.Now;
                                    adj.PostedBy = userId;
                                    details.Add(adj);
                                }
                            }
                        }

                        // This check counts serials whose flag was just set in memory, so a full
                        // post marks the header before the bulk write of the serials.
                        if (adjustment.a_adjustment_serial.All(s => s.IsPosted == true))
                        {
                            // Example: an adjustment whose serials S1 and S2 both belong to
                            // successful items has both flagged, so All is true and the header is
                            // saved. If S2's item line failed, the header stays unposted.
                            adjustment.IsPosted = true;
                            adjustment.PostedBy = userId;
                            adjustment.PostedDate = DateTime.Now;

                            // The header is saved through EF first, and the serials follow by
                            // BulkUpdate. If the bulk write fails, the header stays posted.
                            Db.Entry(adjustment).State = EntityState.Modified;
                            // SaveChanges also sends the serial changes Db is tracking, since the
                            // serials were loaded through the same context. BulkUpdate below
                            // writes them again.
                            Db.SaveChanges();
                        }

                        // When the header is not flagged, this BulkUpdate is the only write of the
                        // serial changes.
                        connection.BulkUpdate(details);
                        Logger.Log(1, "UpdateADJPosted", "All ADJ posted qty has been updated!");
                    }
                    else
                    {
                        // The text says OrderId, but the id here is an AdjustmentId.
                        Logger.Log(1, "UpdateADJPosted", $"OrderId[{id}] not found!");
                    }
                }
            }
            catch (Exception exp)
            {
                string errorMessage = LogHelper.GetExceptionMessage(exp);
                // Exceptions here are logged under the UpdateTRFOUTPosted label. Search for that
                // label when tracing adjustment failures.
                Logger.Log(1, "UpdateTRFOUTPosted", errorMessage);
            }
        }
    }

}
