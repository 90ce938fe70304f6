/*
 * Boots the whole API in-process through WebApplicationFactory and checks facts about the program
 * as a whole: the Swagger document, unique route and verb pairs, the token gate on a route, a
 * database read, and login. CyrivelFactory adds a startup filter whose middleware runs before the
 * program's own pipeline and sets every request's remote address to loopback. The tests share that
 * factory through the "Cyrivel" collection and send bodies built by Json.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Cyrivel.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>
    /// Starts the program once through its own Program and Startup against the local MariaDB (seeded by
    /// scripts/mariadb.sh). The test server has no socket, so the client address that the controllers log
    /// is set as Kestrel would.
    /// </summary>
    public class CyrivelFactory : WebApplicationFactory<Program>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Startup filters registered in services wrap the program's own Configure. That lets
            // the test host insert middleware without changing Startup.
            builder.ConfigureServices(services => services.AddSingleton<IStartupFilter>(new LoopbackClientFilter()));
        }

        private class LoopbackClientFilter : IStartupFilter
        {
            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
            {
                return app =>
                {
                    // Registered before next(app), so this middleware runs ahead of everything the
                    // program adds. Calling next first would put it after the program's pipeline,
                    // and the address would be set too late for the controllers.
                    app.Use((context, nextMiddleware) =>
                    {
                        context.Connection.RemoteIpAddress = IPAddress.Loopback;
                        return nextMiddleware();
                    });
                    next(app);
                };
            }
        }
    }

    [Collection("Cyrivel")]
    public class StartupTests
    {
        private readonly CyrivelFactory _factory;

        public StartupTests(CyrivelFactory factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// UTF-8 content with the application/json media type, so JSON input formatters read the
        /// body.
        /// </summary>
        private static StringContent Json(string json)
        {
            return new StringContent(json, Encoding.UTF8, "application/json");
        }

        [Fact]
        public async Task Swagger_document_lists_the_controllers()
        {
            HttpClient client = _factory.CreateClient();
            HttpResponseMessage response = await client.GetAsync("/swagger/v1/swagger.json");
            string body = await response.Content.ReadAsStringAsync();

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("/api/v1/Authenticate/ApiLogin", body);
            // Both an authentication route and a data route must appear in the generated document.
            // Each is checked as a plain substring of the JSON text.
            Assert.Contains("/api/v1/PRILENOR/Data/GetSerialByEpcList", body);
        }

        [Fact]
        public void No_two_actions_answer_the_same_route_and_verb()
        {
            // Creating a client starts the host before its services are read.
            _factory.CreateClient();
            // Turns each endpoint into "VERB pattern" keys. An endpoint with no verb metadata is
            // labelled ANY. The pattern is trimmed of slashes and lower-cased, so
            // "/api/v1/Data/X/" and "api/v1/data/x" give the same key. Note that an ANY key never
            // matches a GET key for the same pattern.
            var pairs = _factory.Services.GetServices<EndpointDataSource>().SelectMany(s => s.Endpoints).OfType<RouteEndpoint>()
                .SelectMany(e => (e.Metadata.GetMetadata<HttpMethodMetadata>()?.HttpMethods ?? new[] { "ANY" })
                    .Select(verb => verb + " " + e.RoutePattern.RawText.Trim('/').ToLowerInvariant()));

            // Groups equal keys and keeps those seen more than once. On failure the assertion
            // reports exactly the duplicated keys.
            Assert.Empty(pairs.GroupBy(x => x).Where(g => g.Count() > 1).Select(g => g.Key));
        }

        [Fact]
        public async Task Authorized_route_refuses_a_call_without_token_and_lets_a_token_through()
        {
            HttpClient client = _factory.CreateClient();
            const string route = "/api/v1/PRILENOR/Data/GetSerialByEpcList";
            // An empty list against warehouse WH01 is enough, since only the status code is
            // checked.
            const string query = "{\"Warehouse\":{\"Code\":\"WH01\"},\"ItemSerials\":[]}";

            HttpResponseMessage refused = await client.PutAsync(route, Json(query));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

            // Logs in as the seeded admin. The token comes back in a "Token" response header, not
            // in the body, and Single requires exactly one such header.
            HttpResponseMessage login = await client.PostAsync("/api/v1/Authenticate/ApiLogin", Json("{\"Username\":\"admin\",\"Password\":\"Cyrivel#Admin1\"}"));
            var request = new HttpRequestMessage(HttpMethod.Put, route) { Content = Json(query) };
            request.Headers.Add("Authorization", "Bearer " + login.Headers.GetValues("Token").Single());
            HttpResponseMessage passed = await client.SendAsync(request);
            // Any status other than 401 passes. A 400 or 500 for this empty query still shows the
            // token was accepted.
            Assert.NotEqual(HttpStatusCode.Unauthorized, passed.StatusCode);
        }

        [Fact]
        public async Task Warehouse_read_reaches_the_seeded_rows_through_ef6()
        {
            HttpClient client = _factory.CreateClient();
            HttpResponseMessage login = await client.PostAsync("/api/v1/Authenticate/ApiLogin", Json("{\"Username\":\"admin\",\"Password\":\"Cyrivel#Admin1\"}"));
            var request = new HttpRequestMessage(HttpMethod.Put, "/api/v1/Data/GetAllWarehouse") { Content = Json("{\"Warehouse\":{\"Code\":\"WH01\"}}") };
            request.Headers.Add("Authorization", "Bearer " + login.Headers.GetValues("Token").Single());

            JObject body = JObject.Parse(await (await client.SendAsync(request)).Content.ReadAsStringAsync());

            Assert.True((bool)body["success"], body.ToString());
            // Single fails unless exactly one returned location has code WH01. Its entity must be
            // the seeded "HQ".
            JToken location = body["locations"].Single(x => (string)x["code"] == "WH01");
            Assert.Equal("HQ", (string)location["entity"]);
        }

        [Fact]
        public async Task Api_login_returns_a_token_for_the_seeded_user_and_refuses_a_wrong_password()
        {
            HttpClient client = _factory.CreateClient();

            HttpResponseMessage ok = await client.PostAsync("/api/v1/Authenticate/ApiLogin", Json("{\"Username\":\"admin\",\"Password\":\"Cyrivel#Admin1\"}"));
            JObject okBody = JObject.Parse(await ok.Content.ReadAsStringAsync());
            Assert.True((bool)okBody["success"], okBody.ToString());
            // A successful login must both report success and carry a non-empty Token header.
            Assert.False(string.IsNullOrEmpty(ok.Headers.GetValues("Token").Single()));

            HttpResponseMessage bad = await client.PostAsync("/api/v1/Authenticate/ApiLogin", Json("{\"Username\":\"admin\",\"Password\":\"wrong\"}"));
            JObject badBody = JObject.Parse(await bad.Content.ReadAsStringAsync());
            Assert.False((bool)badBody["success"]);
            // A failed login must send no Token header at all, not merely an empty one.
            Assert.False(bad.Headers.Contains("Token"));
        }
    }
}
