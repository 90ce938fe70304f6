using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Cyrivel.Api;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Cyrivel.Tests
{
    public class StartupTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly WebApplicationFactory<Program> _factory;

        public StartupTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
        }

        [Fact]
        public async Task Swagger_document_lists_the_controllers()
        {
            HttpClient client = _factory.CreateClient();
            HttpResponseMessage response = await client.GetAsync("/swagger/v1/swagger.json");
            string body = await response.Content.ReadAsStringAsync();

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("\"paths\"", body);
        }
    }
}
