using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Sync.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Edge sync: rows that the master's Remote Get actions give are pushed into an edge database through LocalController.</summary>
    [Collection("Cyrivel")]
    public class EdgeSyncTests : JobTest
    {
        public EdgeSyncTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Local_upsert_merges_the_rows_a_remote_get_gave_as_gzip_base64()
        {
            string first = Unique("BR"), second = Unique("BR");
            long firstId = Insert("a_item_brand", new { CompanyId, Code = first, Description = "old", IsActive = 1, CreatedBy = 1 });
            long secondId = Insert("a_item_brand", new { CompanyId, Code = second, Description = "old", IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The master's answer: its two newest brands, changed there after this edge last synced.
            JObject remote = await CallAsync(client, HttpMethod.Get, "/edge/sync/Remote/GetItemBrand?lastSyncDate=2000-01-01&fullSync=true");
            JArray rows = new JArray(remote["brands"].Where(x => (string)x["code"] == first || (string)x["code"] == second));
            Assert.Equal(2, rows.Count);
            foreach (JToken row in rows)
                row["description"] = "from master " + row["code"];
            Scalar("DELETE FROM a_item_brand WHERE ItemBrandId = @secondId", new { secondId });
            string batch = Convert.ToBase64String(CompressionHelper.CompressJson(new JObject { ["Brands"] = rows }));

            bool isMaster = SyncDatabase.IsMaster, allowOverride = SyncDatabase.AllowOverride;
            SyncDatabase.IsMaster = false;
            SyncDatabase.AllowOverride = true;
            try
            {
                JObject merged = await CallAsync(client, HttpMethod.Post, "/edge/sync/Local/UpsertItemBrand", new { CompressedBase64Str = batch });
                Assert.True((bool)merged["success"], merged.ToString());
            }
            finally
            {
                SyncDatabase.IsMaster = isMaster;
                SyncDatabase.AllowOverride = allowOverride;
            }
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_brand WHERE ItemBrandId = @firstId AND Code = @first AND Description = CONCAT('from master ', @first)", new { firstId, first }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_brand WHERE ItemBrandId = @secondId AND Code = @second AND Description = CONCAT('from master ', @second)", new { secondId, second }));
        }
    }
}
