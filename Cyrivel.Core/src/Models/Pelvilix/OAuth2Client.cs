/*
 * Fetches OAuth2 access tokens with the password grant and caches the latest response for each
 * company in an a_system_parameter row named OAuth2TokenResponse. GetTokenResponseAsync is the
 * public entry point. It returns the cached token while it is within 75% of its lifetime.
 * Otherwise it calls GetTokenAsync and saves the new response through StoreTokenResponse. The
 * instance keeps only the six values set by the constructor, and each HTTP call creates its own
 * HttpClient. A failed token request reaches the caller as a null result.
 */
using Cyrivel.Data.Model;
using JsonDataClass;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using TokenResponse = Cyrivel.Core.Models.Pelvilix.TokenResponse;

namespace Cyrivel.Core.Models.Pelvilix
{
    public class OAuth2Client
    {
        /// <summary>
        /// The base URI and the endpoint are combined on each request, and the credentials are
        /// posted as form fields every time a token is requested.
        /// </summary>
        private readonly string _baseUri;
        private readonly string _tokenEndpoint;
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _username;
        private readonly string _password;

        public OAuth2Client(string baseUri, string tokenEndpoint, string clientId, string clientSecret, string username, string password)
        {
            _baseUri = baseUri;
            _tokenEndpoint = tokenEndpoint;
            _clientId = clientId;
            _clientSecret = clientSecret;
            _username = username;
            _password = password;
        }

        /// <summary>
        /// Posts a password-grant form to _tokenEndpoint, resolved against _baseUri, and
        /// deserializes the JSON body into a TokenResponse. A non-success status or any exception,
        /// including an invalid base URI, is logged and returns null, so callers must check for
        /// null.
        /// </summary>
        private async Task<TokenResponse> GetTokenAsync()
        {
            var Logger = new Helpers.LogHelper { Controller = "RETRIEVE_TOKEN API", Action = "Create" };
            try
            {
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(_baseUri);

                    var request = new HttpRequestMessage(HttpMethod.Post, _tokenEndpoint)
                    {
                        Content = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("grant_type", "password"),
                        new KeyValuePair<string, string>("client_id", _clientId),
                        new KeyValuePair<string, string>("client_secret", _clientSecret),
                        new KeyValuePair<string, string>("username", _username),
                        new KeyValuePair<string, string>("password", _password)
                    })
                    };

                    var response = await client.SendAsync(request);

                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Log(1, "RETRIEVE_TOKEN", "Failed to retrieve token!");
                        return null;
                    }
                    else
                    {
                        return JsonConvert.DeserializeObject<TokenResponse>(await response.Content.ReadAsStringAsync());
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.Log(1, "RETRIEVE_TOKEN", "Exception encountered during token retrieval!");
                return null;
            }
        }

        private async Task<TokenResponse> RefreshTokenAsync(string refreshToken)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, _baseUri + _tokenEndpoint)
                    {
                        Content = new FormUrlEncodedContent(new[]
                        {
                        new KeyValuePair<string, string>("grant_type", "refresh_token"),
                        new KeyValuePair<string, string>("client_id", _clientId),
                        new KeyValuePair<string, string>("client_secret", _clientSecret),
                        new KeyValuePair<string, string>("refresh_token", refreshToken)
                    })
                    };

                    var response = await client.SendAsync(request);

                    if (!response.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    else
                    {
                        return JsonConvert.DeserializeObject<TokenResponse>(await response.Content.ReadAsStringAsync());
                    }
                }
            }
            catch (Exception Ex)
            {
                Console.WriteLine("Error while refreshing token: " + Ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Inserts or updates the company's OAuth2TokenResponse row. Its string value is JSON
        /// holding a tokenResponse member and a receivedTime member.
        /// </summary>
        private async static Task StoreTokenResponse(int compId, int userId, TokenResponse tokenResponse, DateTime receivedTime)
        {
            using (var db = new CyrivelDataEntities())
            {
                var param = await db.a_system_parameter.FirstOrDefaultAsync(s => s.CompanyId == compId && s.Name == "OAuth2TokenResponse");
                if (param == null)
                {
                    // Add a_system_parameter OAuth2 Token
                    a_system_parameter NewParam = new a_system_parameter();
                    NewParam.CompanyId = compId;
                    NewParam.Name = "OAuth2TokenResponse";
                    NewParam.Type = (int)SystemParameterType.StringType;
                    // The member names come from the anonymous object, and GetTokenResponseAsync
                    // reads them back as doc.tokenResponse and doc.receivedTime, so renaming
                    // either one breaks that lookup.
                    NewParam.StringValue = JsonConvert.SerializeObject(new { tokenResponse, receivedTime });
                    db.a_system_parameter.Add(NewParam);
                }
                else
                {
                    // Update a_system_parameter OAuth2 Token
                    param.StringValue = JsonConvert.SerializeObject(new { tokenResponse, receivedTime });
                    // Marks the whole tracked row as changed so that SaveChangesAsync writes the
                    // new value.
                    db.Entry(param).State = System.Data.Entity.EntityState.Modified;
                }
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Requests a token only when no row is cached or the cached token is past 75% of its
        /// ExpiresIn. If that request fails, it returns null and leaves the stored row unchanged.
        /// </summary>
        public async Task<TokenResponse> GetTokenResponseAsync(int compId, int userId)
        {
            using (var db = new CyrivelDataEntities())
            {
                var param = db.a_system_parameter.FirstOrDefault(s => s.CompanyId == compId && s.Name == "OAuth2TokenResponse");
                if (param == null)
                {
                    // Obtain a new access token
                    var tokenResponse = await GetTokenAsync();
                    if (tokenResponse == null)
                    {
                        Console.WriteLine("Error while requesting token");
                        return null;
                    }
                    await StoreTokenResponse(compId, userId, tokenResponse, DateTime.Now);
                    return tokenResponse;
                }
                else
                {
                    // Parses the stored JSON dynamically and converts both members back to their
                    // types.
                    dynamic doc = JsonConvert.DeserializeObject(param.StringValue);
                    var tokenResponse = doc.tokenResponse.ToObject<TokenResponse>();
                    var receivedTime = doc.receivedTime.ToObject<DateTime>();
                    try
                    {
                        // Shortens the lifetime so the token is renewed early. For example, 3600
                        // becomes 2700, and the cached token is returned with this reduced value,
                        // which is not written back.
                        tokenResponse.ExpiresIn = (int)((double)tokenResponse.ExpiresIn * 0.75);
                    }
                    catch (Exception Ex){}
                    // With receivedTime at 10:00:00 and 2700 s, a call at 10:45:01 is 2701 s later
                    // and fetches a new token. A call at 10:44:00 (2640 s) returns the cached one.
                    // Both times come from DateTime.Now.
                    if ((DateTime.Now - receivedTime).TotalSeconds > tokenResponse.ExpiresIn)
                    {
                        tokenResponse = await GetTokenAsync();
                        if (tokenResponse == null)
                        {
                            Console.WriteLine("Error while requesting token");
                            return null;
                        }
                        // The fresh token is stored and returned with its full, unscaled
                        // ExpiresIn.
                        await StoreTokenResponse(compId, userId, tokenResponse, DateTime.Now);
                    }
                    return tokenResponse;
                }
            }
        }
    }
}
