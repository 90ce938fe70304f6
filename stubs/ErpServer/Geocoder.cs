// Local stand-in for Google's geocoding web service, which the DSR home-delivery orders ask for the buyer's position
// (GoogleGeocoding:URISettings:GeocodeUrl, GET ...?address=...&key=...). The coordinates are worked out from the
// address text itself: its words lowercased and joined by single spaces, hashed with SHA-256; the first eight bytes
// give the latitude in [-80, 80), the next eight the longitude in [-180, 180), so the same address always lands on
// the same point and different addresses spread over the map. A key other than GoogleGeocoding:AuthSettings:ApiKey
// answers REQUEST_DENIED, an empty address INVALID_REQUEST, as the real service does. Each request is kept in
// Requests. The port is the one of GeocodeUrl (5120).
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ErpServer
{
    public static class Geocoder
    {
        const string S = "GoogleGeocoding:";

        public static Service Build()
        {
            var s = new Service("Geocoder");
            s.Ports.Add(Settings.Port(null, S + "URISettings:GeocodeUrl", 5120));
            string path = Uri.TryCreate(Settings.Get(S + "URISettings:GeocodeUrl") ?? "", UriKind.Absolute, out var u) ? u.AbsolutePath : "maps/api/geocode/json";
            s.Map("GET", path, Geocode);
            return s;
        }

        static Task Geocode(Ctx c)
        {
            string address = c.Query("address"), key = c.Query("key");
            c.Store.Add("Requests", new JsonObject { ["address"] = address, ["Received"] = DateTime.UtcNow.ToString("o") });
            if (!Tokens.SameSecret(key, Settings.Get(S + "AuthSettings:ApiKey")))
                return c.SendJson(200, new JsonObject { ["results"] = new JsonArray(), ["status"] = "REQUEST_DENIED", ["error_message"] = "The provided API key is invalid." });
            string text = string.Join(" ", (address ?? "").ToLowerInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            if (text.Length == 0)
                return c.SendJson(200, new JsonObject { ["results"] = new JsonArray(), ["status"] = "INVALID_REQUEST", ["error_message"] = "Invalid request. Missing the 'address' parameter." });

            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            double lat = Math.Round(-80 + 160.0 * (BitConverter.ToUInt64(hash, 0) / 18446744073709551616.0), 7);
            double lng = Math.Round(-180 + 360.0 * (BitConverter.ToUInt64(hash, 8) / 18446744073709551616.0), 7);
            var result = new JsonObject
            {
                ["formatted_address"] = text,
                ["geometry"] = new JsonObject
                {
                    ["location"] = new JsonObject { ["lat"] = lat, ["lng"] = lng },
                    ["location_type"] = "APPROXIMATE",
                },
                ["place_id"] = Convert.ToHexString(hash, 16, 8).ToLowerInvariant(),
                ["types"] = new JsonArray("street_address"),
            };
            return c.SendJson(200, new JsonObject { ["results"] = new JsonArray(result), ["status"] = "OK" });
        }
    }
}
