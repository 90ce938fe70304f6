/*
 * Keeps one authenticated RestSharp client per process for calls to an internal API. Login posts
 * credentials with a fixed client that has no authenticator. On a 200 reply it builds the shared
 * client, with the endpoint as base address and the JWT taken from the Token response header.
 * UpdateCounter sends its request through that shared client, so it must follow a successful
 * Login. Both methods run synchronously despite their async signatures, and each folds failures
 * into the object it returns.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Data.Entity.Validation;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;
using JsonDataClass.Standard;
using Dapper;
using Serilog;
using System.Security.Policy;
using System.ComponentModel.Design.Serialization;

namespace Cyrivel.Core.V1.Logics.Internal
{
    public static class TagControl
    {
        /// <summary>
        /// Null until Login succeeds. Each successful Login replaces both fields, which affects
        /// every later caller.
        /// </summary>
        public static RestClientOptions restOptions;
        public static RestClient restClient;
        public static RestClientOptions restOptionsAuth = new RestClientOptions()
        {
            ThrowOnAnyError = true,
            MaxTimeout = 60000,
            ThrowOnDeserializationError = true
        };
        /// <summary>
        /// Has no base address, so Login passes a full URL built from the endpoint.
        /// </summary>
        public static RestClient restClientAuth = new RestClient(restOptionsAuth);
        public static async Task<JsonAuthResponse> Login(JsonAuth authorize, string endpoint)
        {
            var response = new JsonAuthResponse() { };

            try
            {
                RestRequest msgRequest = new RestRequest(endpoint + "/api/v2/Authenticate/ApiLogin", Method.Post);
                msgRequest.AddJsonBody<JsonAuth>(authorize);

                RestResponse msgResponse = RestClientExtensions.Execute(restClientAuth, msgRequest);
                if (msgResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // The body fills the returned object, but the token is read from the Token
                    // header, not from the body.
                    response = JsonConvert.DeserializeObject<JsonAuthResponse>(msgResponse.Content);
                    restOptions = new RestClientOptions(endpoint)
                    {
                        ThrowOnAnyError = true,
                        MaxTimeout = 180000,
                        ThrowOnDeserializationError = true,
                        Authenticator = new JwtAuthenticator(msgResponse.Headers.FirstOrDefault(x => x.Name == "Token").Value.ToString()),
                    };
                    restClient = new RestClient(restOptions);

                }
                else { response.Success = false; response.Message = msgResponse.ErrorMessage; }

            }
            catch (Exception ex)
            {
                response.Success = false; response.Message = ex.Message;
            }

            return response;
        }
        public static async Task<JsonSimpleResponse> UpdateCounter(int increaseQty)
        {
            var response = new JsonSimpleResponse() { };

            try
            {
                //GET /api/v1/internal/TagControl/UpdateCounter
                var request = new RestRequest("/api/v1/internal/TagControl/UpdateCounter", Method.Get);
                // On a GET request RestSharp sends this as a query-string value, for example
                // increaseQty=5.
                request.AddParameter("increaseQty", increaseQty);

                // Uses the client built by Login. If Login has not succeeded, restClient is null
                // and the resulting exception text comes back as the message.
                RestResponse restResponse = RestClientExtensions.Execute(restClient, request);
                if (restResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    response = JsonConvert.DeserializeObject<JsonSimpleResponse>(restResponse.Content);
                }
                else { response.success = false; response.message = restResponse.ErrorMessage; }

            }
            catch (Exception ex) { response.success = false; response.message = ex.Message; }

            return response;
        }
    }
}
