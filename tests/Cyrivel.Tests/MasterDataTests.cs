using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Master data that outside systems push in through the integration API.</summary>
    [Collection("Cyrivel")]
    public class MasterDataTests : JobTest
    {
        public MasterDataTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Integration_bins_are_created_in_their_zone_with_one_issuance_staging_bin_a_warehouse()
        {
            Grant("Rfid_Raw_API", "API");
            string wh = Unique("WH"), zone = Unique("Z"), first = Unique("B"), second = Unique("B");
            long warehouseId = Warehouse(wh);
            long zoneId = Insert("a_zone", new { WarehouseId = warehouseId, Code = zone, Description = zone, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/Integration/MasterData/Bins", new
            {
                Bin = new[]
                {
                    new { Code = first, Description = first, Zone = zone, Warehouse = wh, Entity = "HQ", Staging = "Issuance" },
                    new { Code = second, Description = second, Zone = zone, Warehouse = wh, Entity = "HQ", Staging = "Issuance" }
                }
            });

            JToken[] results = created["responseDetail"].ToArray();
            Assert.True((bool)results[0]["success"], created.ToString());
            Assert.False((bool)results[1]["success"], created.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_bin WHERE ZoneId = @zoneId AND Code = @first AND IsIssuanceStaging = 1 AND IsActive = 1", new { zoneId, first }));
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_bin WHERE Code = @second", new { second }));
        }
    }
}
