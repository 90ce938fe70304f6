/*
 * Gets an OAuth2 token for a company and caches it as JSON in a per-company system parameter row,
 * so later calls can reuse it. GetTokenResponseAsync reads that row first. With no row it requests
 * a new token using the password grant. With a cached token older than its lifetime it uses the
 * refresh-token grant. Each newly obtained token is saved through StoreTokenResponse together with
 * the local time it was received. HTTP failures are logged to the console and come back as null,
 * and that null is passed on to the caller.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using JsonDataClass;
using Newtonsoft.Json;
using p = System.Collections.Generic.KeyValuePair<string, string>;

namespace Cyrivel.Api.Models.Pelvilix
{
    /// <summary>
    ///     OAuth2 Client specifically for Pelvilix webservice
    /// </summary>
    public class OAuth2Client
    {
        /// <summary>
        /// GetTokenAsync sets this as HttpClient.BaseAddress and resolves _tokenEndpoint against
        /// it, while RefreshTokenAsync joins the two strings directly, so the two paths build the
        /// request URL in different ways.
        /// </summary>
        private readonly string _baseUri;
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _password;
        private readonly string _tokenEndpoint;
        private readonly string _username;

        /// <summary>
        ///     Instantiate OAuth2 Client
        /// </summary>
        /// <param name="baseUri"></param>
        /// <param name="tokenEndpoint"></param>
        /// <param name="clientId"></param>
        /// <param name="clientSecret"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public OAuth2Client(string baseUri, string tokenEndpoint, string clientId, string clientSecret, string username,
            string password)
        {
            _baseUri = baseUri;
            _tokenEndpoint = tokenEndpoint;
            _clientId = clientId;
            _clientSecret = clientSecret;
            _username = username;
            _password = password;
        }

        /// <summary>
        ///     Get Token asynchronously
        /// </summary>
        /// <param name="compId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<TokenResponse> GetTokenResponseAsync(int compId, int userId)
        {
            using (var db = new CyrivelDataEntities())
            {
                // The cache is looked up only by company and a fixed name, so every user of one
                // company shares the same stored token.
                var parameter = db.a_system_parameter.FirstOrDefault(s =>
                    s.CompanyId == compId && s.Name == "OAuth2TokenResponse");
                if (parameter == null)
                {
                    // TOKEN NOT FOUND? REQUEST TOKEN!
                    var tokenResponse = await GetTokenAsync();
                    if (tokenResponse is null)
                    {
                        Console.WriteLine("Error while requesting token");
                        return null;
                    }

                    await StoreTokenResponse(compId, userId, tokenResponse, DateTime.Now);
                    return tokenResponse;
                }

                // The stored JSON has the shape {tokenResponse, receivedTime} written by
                // StoreTokenResponse, and the dynamic member access depends on those exact
                // property names.
                dynamic tokenResponseObj = JsonConvert.DeserializeObject(parameter.StringValue);
                var token = tokenResponseObj.tokenResponse.ToObject<TokenResponse>();
                var receivedTime = tokenResponseObj.receivedTime.ToObject<DateTime>();
                // ExpiresIn is compared as seconds. For example, a token received at 10:00:00 with
                // ExpiresIn 3600 is still returned at 10:59:59, since 3599 is not greater than
                // 3600. At 11:00:01 it is refreshed, and an elapsed time of exactly 3600 does not
                // trigger a refresh.
                if ((DateTime.Now - receivedTime).TotalSeconds > token.ExpiresIn)
                {
                    // If the refresh fails, null is returned and the row keeps the old token, so
                    // the next call tries to refresh again with the same refresh token. This
                    // method never falls back to the password grant.
                    token = await RefreshTokenAsync(token.RefreshToken);
                    if (token == null)
                    {
                        Console.WriteLine("Error while refreshing token");
                        return null;
                    }

                    // Storing DateTime.Now after the refresh completes starts a new expiry window
                    // measured from this moment.
                    await StoreTokenResponse(compId, userId, token, DateTime.Now);
                }

                return token;
            }
        }
        
        /// <summary>
        /// Request new token (asynchronously) using data run time provided
        /// </summary>
        /// <returns></returns>
        private async Task<TokenResponse> GetTokenAsync()
        {
            try
            {
                // Each request creates its own HttpClient and disposes it when the call ends.
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(_baseUri);
                    var request = new HttpRequestMessage(HttpMethod.Post, _tokenEndpoint);
                    request.Content = new FormUrlEncodedContent(new[]
                    {
                        new p("grant_type", "password"),
                        new p("client_id", _clientId),
                        new p("client_secret", _clientSecret),
                        new p("username", _username),
                        new p("password", _password)
                    });
                    var response = await client.SendAsync(request);
                    // A non-success status returns null without reading the body. Exceptions from
                    // the network, the URI or JSON parsing land in the catch below and also give
                    // null.
                    if (!response.IsSuccessStatusCode) return null;
                    var content = await response.Content.ReadAsStringAsync();
                    var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(content);
                    return tokenResponse;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while requesting token: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Sends the stored refresh token with the client credentials and returns the parsed
        /// response, or null on failure, in the same way as GetTokenAsync.
        /// </summary>
        private async Task<TokenResponse> RefreshTokenAsync(string refreshToken)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, _baseUri + _tokenEndpoint);
                    request.Content = new FormUrlEncodedContent(new[]
                    {
                        new p("grant_type", "refresh_token"),
                        new p("client_id", _clientId),
                        new p("client_secret", _clientSecret),
                        new p("refresh_token", refreshToken)
                    });
                    var response = await client.SendAsync(request);
                    if (!response.IsSuccessStatusCode) return null;
                    var content = await response.Content.ReadAsStringAsync();
                    var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(content);
                    return tokenResponse;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while refreshing token: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Uses its own data context, separate from the caller's, so it loads the row again. It
        /// then inserts a new row if none exists or overwrites the existing one.
        /// </summary>
        private static async Task StoreTokenResponse(int compId, int userId, TokenResponse tokenResponse,
            DateTime receivedTime)
        {
            using (var db = new CyrivelDataEntities())
            {
                var parameter = await db.a_system_parameter.FirstOrDefaultAsync(s =>
                    s.CompanyId == compId && s.Name == "OAuth2TokenResponse");
                if (parameter is null)
                {
                    var stringValue =
                        JsonConvert.SerializeObject(new {tokenResponse, receivedTime});
                    var newParameter = new a_system_parameter
                    {
                        CompanyId = compId,
                        Name = "OAuth2TokenResponse",
                        Type = 2,
                        StringValue = stringValue
                    };
                    db.a_system_parameter.Add(newParameter);
                }
                else
                {
                    parameter.StringValue =
                        JsonConvert.SerializeObject(new {tokenResponse, receivedTime});
                    // Marking the entry Modified makes sure the new StringValue is written by
                    // SaveChangesAsync.
                    db.Entry(parameter).State = System.Data.Entity.EntityState.Modified;
                }

                await db.SaveChangesAsync();
            }
        }
    }
}
