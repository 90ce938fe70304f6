using Cyrivel.Core.Helpers;
using Dapper;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Turns scanned RFID tags (hex SGTIN-96 EPCs) into item serials of this database.
    /// </summary>
    public static class DecodeHelper
    {
        /// <summary>
        /// Decodes each EPC with epcDecoder and finds the item of its GTIN. With matchBarcode
        /// (the VSF/VCS brands, whose items carry their UPC in a_sku_barcode_map) the GTIN is
        /// matched against the item barcodes; otherwise against the item master Code. The GTIN is
        /// tried as GTIN-14, EAN-13 and UPC-12. The returned list holds only the tags that decoded
        /// to a known item, one entry per tag (Qty 1), EpcNo the raw tag and SerialNo its serial.
        /// </summary>
        public static List<JsonItemSerial> DecodeEpc(List<string> epcs, bool matchBarcode, DbConnection connection)
        {
            var results = new List<JsonItemSerial>();
            if (epcs == null || epcs.Count == 0)
                return results;

            var decoded = new List<(string Epc, string Serial, List<string> Gtins)>();
            foreach (var epc in epcs.Where(x => !String.IsNullOrWhiteSpace(x)).Select(x => x.Trim()))
            {
                // SGTIN-96: 24 hex digits with header 0x30.
                if (epc.Length != 24 || !epc.StartsWith("30"))
                    continue;

                try
                {
                    var decoder = new epcDecoder(epc);
                    if (String.IsNullOrEmpty(decoder.gtinSerial))
                        continue;

                    var gtin = decoder.gtinSerial;
                    decoded.Add((epc, decoder.serial, new List<string> { gtin, gtin.Substring(1), gtin.Substring(2) }));
                }
                catch
                {
                    // Not a hex tag, or a partition with no table row: the tag does not decode.
                }
            }

            if (decoded.Count == 0)
                return results;

            var codes = decoded.SelectMany(x => x.Gtins).Distinct().ToList();

            var items = matchBarcode
                ? connection.Query<(string Code, int ItemMasterId, string ItemMasterCode)>(
                    @"SELECT b.Barcode, m.ItemMasterId, m.Code
                      FROM a_sku_barcode_map b INNER JOIN a_item_master m ON m.ItemMasterId = b.ItemMasterId
                      WHERE b.Barcode IN @Codes AND m.IsActive = 1", new { Codes = codes }).ToList()
                : connection.Query<(string Code, int ItemMasterId, string ItemMasterCode)>(
                    @"SELECT Code, ItemMasterId, Code
                      FROM a_item_master
                      WHERE Code IN @Codes AND IsActive = 1", new { Codes = codes }).ToList();

            var byCode = items.GroupBy(x => x.Code).ToDictionary(x => x.Key, x => x.First());

            foreach (var tag in decoded)
            {
                var code = tag.Gtins.FirstOrDefault(x => byCode.ContainsKey(x));
                if (code == null)
                    continue;

                var item = byCode[code];
                results.Add(new JsonItemSerial
                {
                    EpcNo = tag.Epc,
                    SerialNo = tag.Serial,
                    ItemMasterId = item.ItemMasterId,
                    ItemMasterCode = item.ItemMasterCode,
                    Qty = 1
                });
            }

            return results;
        }
    }
}
