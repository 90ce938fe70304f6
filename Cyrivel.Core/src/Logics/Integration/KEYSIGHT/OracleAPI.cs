/*
 * Sends JSON payloads by HTTP POST with basic authentication and turns the reply into a result for
 * the caller. PostToJitterBit takes its address and credentials from static fields that callers
 * set beforehand. It reports success only when the reply's TYP value is SCANACK.
 * OracleEpcTestPrint takes the address and credentials as arguments and hands back the raw reply
 * body or an error text.
 */
#region namespace
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Data.Entity;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
#endregion

namespace Cyrivel.Core.Logics.Integration.KEYSIGHT
{
    public class OracleAPI
    {
        /// <summary>
        /// Shared by every PostToJitterBit call: Url, Username and Password must all be set before
        /// the first call, because the client options and the authenticator are built from them on
        /// each call.
        /// </summary>
        public static string Username;
        public static string Password;
        public static string Url;

        public static JsonDefaultResponse PostToJitterBit(JsonOraclePosting model)
        {
            var response = new JsonDefaultResponse() { };
            JitterBitResp jitterBitResp = new JitterBitResp { };

            try
            {
                var options = new RestClientOptions(Url)
                {
                    ThrowOnAnyError = true,
                    MaxTimeout = -1,
                    Authenticator = new HttpBasicAuthenticator(Username, Password),
                };
                string jsonstring = JsonConvert.SerializeObject(model);
                var client = new RestClient(options);
                // The body is the serialized model, sent with an application/javascript content
                // type rather than application/json.
                var request = new RestRequest(Url, Method.Post).AddHeader("Content-Type", "application/javascript");
                request.AddParameter("application/javascript", jsonstring, ParameterType.RequestBody);
                RestResponse restResponse = client.Execute(request);
                // Any status other than 200 gives the generic message. Errors RestSharp throws
                // because of ThrowOnAnyError, and a null or unreadable body, land in the catch
                // with the exception text instead.
                if (restResponse.StatusCode == HttpStatusCode.OK)
                {
                    jitterBitResp = JsonConvert.DeserializeObject<JitterBitResp>(restResponse.Content);
                    // For example, a reply whose TYP is SCANACK gives Success true and no message.
                    // Any other TYP, including null, gives Success false with that TYP value as
                    // the message.
                    response.Success = jitterBitResp.TYP == "SCANACK" ? true : false;
                    if (!response.Success)
                    {
                        response.Message = jitterBitResp.TYP;
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Unexpected error occured";
                }

            }
            catch (Exception pex) { response.Success = false; response.Message = pex.Message; }

            return response;
        }

        public static string OracleEpcTestPrint(string url, string username, string password, OracleQueryReq data)
        {
            string response = "";

            try
            {
                // These ServicePointManager settings are process-wide and stay in effect after
                // this method returns. The callback accepts a certificate only when there are no
                // policy errors.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(
                    (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
                );
                var options = new RestClientOptions(url)
                {
                    ThrowOnAnyError = true,
                    MaxTimeout = -1,
                    Authenticator = new HttpBasicAuthenticator(username, password),
                };
                string jsonstring = JsonConvert.SerializeObject(data);
                var client = new RestClient(options);
                var request = new RestRequest(url, Method.Post).AddHeader("Content-Type", "application/json");
                request.AddParameter("application/json", jsonstring, ParameterType.RequestBody);
                RestResponse restResponse = client.Execute(request);
                // A non-200 reply that does not throw leaves the empty string, so callers cannot
                // tell it apart from an empty body.
                if (restResponse.StatusCode == HttpStatusCode.OK)
                {
                    response = restResponse.Content;
                }
                client.Dispose();
            }
            catch (Exception ex)
            {
                response = ex.Message;
                // Appends the inner exception text, one level deep, after a single space.
                if (ex.InnerException != null) { response += " " + ex.InnerException.Message; }
            }
            return response;
        }
    }
}
