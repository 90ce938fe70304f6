using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// The stored serials a transfer receiving run scanned: every serial whose Serial or
        /// EncodedEPC is a scanned serial number, EPC or item code (the item's aggregate serial),
        /// one row per receiving serial it has (its a_receiving_serial holding that one), or one
        /// row with none.
        /// </summary>
        private static List<a_item_serial> GetReceivingItemSerials(JsonItemSerialList receivingList, DbConnection conn)
        {
            var keys = receivingList.ItemSerialList.SelectMany(x => new[] { x.SerialNo, x.EpcNo, x.ItemMasterCode })
                .Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            if (keys.Count == 0)
                return new List<a_item_serial>();

            return conn.Query<a_item_serial, a_receiving_serial, a_item_serial>(@"SELECT s.*, rs.* FROM a_item_serial s
                    LEFT JOIN a_receiving_serial rs ON rs.ItemSerialId = s.ItemSerialId
                    WHERE s.Serial IN @Keys OR s.EncodedEPC IN @Keys",
                (serial, rcvSerial) =>
                {
                    if (rcvSerial != null)
                        serial.a_receiving_serial.Add(rcvSerial);
                    return serial;
                }, new { Keys = keys }, splitOn: "ReceivingSerialId").ToList();
        }

        /// <summary>
        /// Replaces the serial number the handheld generated for each RFID scan with the one on
        /// record for its EPC, and notes that serial's id; a tag not on record keeps its number and
        /// gets ItemSerialId 0. The EPCs are looked up batchSize at a time.
        /// </summary>
        private static void ReplacingRfidSerials(List<JsonItemSerial> rfidSerials, int batchSize, DbConnection conn, DbTransaction transaction)
        {
            for (int i = 0; i < rfidSerials.Count; i += batchSize)
            {
                var batch = rfidSerials.Skip(i).Take(batchSize).ToList();
                var stored = conn.Query<a_item_serial>("SELECT ItemSerialId, Serial, EncodedEPC FROM a_item_serial WHERE EncodedEPC IN @Epcs",
                    new { Epcs = batch.Select(x => x.EpcNo).Distinct() }, transaction).ToList();

                foreach (var serial in batch)
                {
                    var match = stored.FirstOrDefault(x => x.EncodedEPC == serial.EpcNo);
                    serial.ItemSerialId = match != null ? match.ItemSerialId : 0;
                    if (match != null)
                        serial.SerialNo = match.Serial;
                }
            }
        }
    }
}
