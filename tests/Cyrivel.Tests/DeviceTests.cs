/*
 * Checks the RFID reader routes over HTTP against the test host. Each test inserts its own
 * station, reader and antenna rows. It then calls a route with either a logged-in client or a
 * client carrying the API key. Finally it reads back the rows the route wrote or the JSON it
 * returned.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>RFID readers and gateways that call in with the configured API key instead of a login.</summary>
    [Collection("Cyrivel")]
    public class DeviceTests : JobTest
    {
        public DeviceTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Reader_antenna_setting_is_updated_with_the_api_key_and_refused_without_it()
        {
            // In cloud mode the key's user is made from the rootadmin user the first time the key is used.
            if (Scalar("SELECT UserId FROM a_user WHERE Username = 'rootadmin'") == null)
                Insert("a_user", new { EntityId = 1, WarehouseId = WarehouseId, UserGroupId, Username = "rootadmin", Password = Unique("X"), IsActive = 1, CreatedBy = 1 });
            // The route finds the reader by readerName, so the station and the reader are both
            // named with this one value.
            string reader = Unique("FX");
            long station = Insert("a_rfid_station", new { WarehouseId, Name = reader, BufferTime = 5, IsActive = 1, CreatedBy = 1 });
            long readerId = Insert("a_rfid_reader", new { RfidStationId = station, WarehouseId, Model = reader, ReaderName = reader, IsActive = 1, CreatedBy = 1 });
            // Antenna 2 starts at power 10 and RSSI -70. The route below asks for 27 and -55.5 on
            // the same antenna number.
            long cfgId = Insert("a_rfid_reader_cfg", new { RfidReaderId = readerId, AntNo = 2, Power = 10, RSSI = -70, IsActive = 1, CreatedBy = 1 });
            string route = "/api/v2/rfid/Reader/UpdateReaderSetting?readerName=" + reader + "&antNo=2&power=27&rssi=-55.5";
            // One client serves both calls: the first is sent bare, then the key header is added
            // to this same client.
            HttpClient client = Factory.CreateClient();

            // Sent with neither a key nor a login, the call must be answered 401.
            HttpResponseMessage refused = await client.PostAsync(route, null);
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            // Count returns the query's single value, which here is the Power column itself. A
            // result of 10 shows that the refused call wrote nothing.
            Assert.Equal(10L, Count("SELECT Power FROM a_rfid_reader_cfg WHERE RfidReaderCfgId = @cfgId", new { cfgId }));

            client.DefaultRequestHeaders.Add("X-API-Key", ApiKey);
            // Success and the stored values are checked separately, so a route that reports
            // success without writing still fails the test.
            JObject updated = await CallAsync(client, HttpMethod.Post, route);
            Assert.True((bool)updated["success"], updated.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_rfid_reader_cfg WHERE RfidReaderCfgId = @cfgId AND Power = 27 AND RSSI = -55.5", new { cfgId }));
            // An active user named 'local' is expected to exist after this first use of the key.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_user WHERE Username = 'local' AND IsActive = 1"));
        }

        /// <summary>
        /// Sends a status report for one reader with two antennas, then an error report that names
        /// the reader by its IP and port.
        /// </summary>
        [Fact]
        public async Task Reader_status_sets_each_reader_and_antenna_as_reported_and_a_reader_error_is_logged_with_success()
        {
            string reader = Unique("FX"), ip = Unique("IP");
            long station = Insert("a_rfid_station", new { WarehouseId, Name = reader, BufferTime = 5, IsActive = 1, CreatedBy = 1 });
            long readerId = Insert("a_rfid_reader", new { RfidStationId = station, WarehouseId, Model = reader, ReaderName = reader, IpAddress = ip, Port = 5084, IsActive = 1, IsOnline = 1, CreatedBy = 1 });
            foreach (int antenna in new[] { 1, 2 })
                Insert("a_rfid_reader_cfg", new { RfidReaderId = readerId, AntNo = antenna, IsActive = 1, IsOnline = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The report sets the reader offline, antenna 1 offline and antenna 2 online.
            JObject updated = await CallAsync(client, HttpMethod.Post, "/api/v2/rfid/Reader/UpdateRFIDReaderStatus", new
            {
                SyncDate = System.DateTime.Now,
                Readers = new[] { new { ReaderId = readerId, IsOnline = false, Antennas = new[] { new { AntNo = 1, IsOnline = false }, new { AntNo = 2, IsOnline = true } } } }
            });
            Assert.True((bool)updated["success"], updated.ToString());
            // OfflineDate IS NOT NULL checks that going offline also records when it happened.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_rfid_reader WHERE RfidReaderId = @readerId AND IsOnline = 0 AND OfflineDate IS NOT NULL", new { readerId }));
            // A count of 2 under the OR condition requires each antenna to match its own reported
            // state.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_rfid_reader_cfg WHERE RfidReaderId = @readerId AND ((AntNo = 1 AND IsOnline = 0) OR (AntNo = 2 AND IsOnline = 1))", new { readerId }));

            // The error call uses a client with the API key and no login. The reader is found by
            // the IP and port it was inserted with, not by its id.
            JObject logged = await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v2/rfid/Reader/ReaderErrorData?readerIp=" + ip + "&readerPort=5084&errorCode=E42&errorMessage=antenna");
            Assert.True((bool)logged["success"], logged.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_rfid_reader_log WHERE RfidReaderId = @readerId AND ErrorCode = 'E42' AND ErrorMessage = 'antenna'", new { readerId }));
        }

        /// <summary>
        /// Lists one station's setup in three ways: by station id, by station name, and by the
        /// station's operation.
        /// </summary>
        [Fact]
        public async Task Reader_settings_configs_and_gpios_of_a_station_are_listed()
        {
            // Station name and operation are separate values, so each route is shown to find the
            // station by its own parameter.
            string station = Unique("ST"), operation = Unique("OP"), reader = Unique("FX");
            long stationId = Insert("a_rfid_station", new { WarehouseId, Name = station, Description = station, Operation = operation, BufferTime = 3, IsActive = 1, CreatedBy = 1 });
            Insert("a_rfid_settings", new { RfidStationId = stationId, ConfigName = "Beep", BitValue = 1 });
            Insert("a_rfid_settings", new { RfidStationId = stationId, ConfigName = "Interval", IntValue = 250 });
            long readerId = Insert("a_rfid_reader", new { RfidStationId = stationId, WarehouseId, Model = reader, ReaderName = reader, IsActive = 1, CreatedBy = 1 });
            Insert("a_rfid_reader_cfg", new { RfidReaderId = readerId, AntNo = 1, AntName = "door", Power = 25, RSSI = -60, SeenCount = 2, TagHoldSecond = 4, IsActive = 1, CreatedBy = 1 });
            Insert("a_rfid_reader_gpio", new { RfidReaderId = readerId, IoNo = 1, IoName = "beam", AntNo = 1, Type = "IN", Action = "START", Enable = 1 });
            HttpClient client = await LoginAsync();

            JObject settings = await CallAsync(client, HttpMethod.Get, "/api/v2/rfid/Reader/GetRfidSettings?stationId=" + stationId);
            // The names are sorted before comparing, so the order the route returns them in does
            // not matter.
            Assert.Equal(new[] { "Beep", "Interval" }, settings["settings"].Select(x => (string)x["configName"]).OrderBy(x => x));

            JObject readers = await CallAsync(ApiKeyClient(), HttpMethod.Get, "/api/v2/rfid/Reader/GetRFIDReadersByStation?station=" + station);
            // Single throws if the station yields more than one reader, or a reader has more than
            // one config or GPIO.
            JToken config = readers["readers"].Single();
            Assert.Equal("door", (string)config["configs"].Single()["antName"]);
            Assert.Equal("beam", (string)config["gpios"].Single()["ioName"]);

            // This route finds the station by its operation. Power 25 and tagHoldSecond 4 come
            // from the antenna config row inserted above.
            JObject middleware = await CallAsync(client, HttpMethod.Get, "/api/v1/prilenor/middleware/Data/GetReaderSettings?operationMode=" + operation);
            Assert.Equal(25, (int)middleware["readerSettings"]["power"]);
            Assert.Equal(4, (int)middleware["readerSettings"]["tagHoldSecond"]);
        }
    }
}
