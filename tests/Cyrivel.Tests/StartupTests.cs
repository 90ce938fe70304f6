using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Cyrivel.Api;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Starts the program through its own Program and Startup against the local MariaDB (seeded by scripts/mariadb.sh).</summary>
    public class StartupTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly WebApplicationFactory<Program> _factory;

        public StartupTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
        }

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
            Assert.Contains("/api/v1/Data/GetAllWarehouse", body);
        }

        [Fact]
        public async Task Authorized_route_refuses_a_call_without_token()
        {
            HttpClient client = _factory.CreateClient();
            HttpResponseMessage response = await client.PutAsync("/api/v1/Data/GetAllWarehouse", Json("{\"Warehouse\":{\"Code\":\"WH01\"}}"));

            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        [Fact]
        public async Task Api_login_returns_a_token_for_the_seeded_user_and_refuses_a_wrong_password()
        {
            HttpClient client = _factory.CreateClient();

            HttpResponseMessage ok = await client.PostAsync("/api/v1/Authenticate/ApiLogin", Json("{\"Username\":\"admin\",\"Password\":\"Cyrivel#Admin1\"}"));
            JObject okBody = JObject.Parse(await ok.Content.ReadAsStringAsync());
            Assert.True((bool)okBody["success"], okBody.ToString());
            Assert.False(string.IsNullOrEmpty(ok.Headers.GetValues("Token").Single()));

            HttpResponseMessage bad = await client.PostAsync("/api/v1/Authenticate/ApiLogin", Json("{\"Username\":\"admin\",\"Password\":\"wrong\"}"));
            JObject badBody = JObject.Parse(await bad.Content.ReadAsStringAsync());
            Assert.False((bool)badBody["success"]);
            Assert.False(bad.Headers.Contains("Token"));
        }
    }
}
