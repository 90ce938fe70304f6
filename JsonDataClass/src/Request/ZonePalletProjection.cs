/*
 * A pallet within a zone, identified by ItemSerialId and PalletNo, listing its SerialProjection
 * rows in Zone_Pallet_Serial.
 */
using System.Collections.Generic;

namespace JsonDataClass.Request
{
    public class ZonePalletProjection
    {
        public long ItemSerialId { get; set; }
        public string PalletNo { get; set; }
        public string ZoneCode { get; set; }
        public List<SerialProjection> Zone_Pallet_Serial { get; set; }
    }
}
