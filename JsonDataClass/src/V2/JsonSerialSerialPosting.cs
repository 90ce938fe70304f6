/*
 * Identifies one item serial by id, together with the lists of picking ids and delivery-order
 * serial ids posted with it.
 */
using System.Collections.Generic;

namespace JsonDataClass.V2
{
    public class JsonSerialSerialPosting
    {
        public List<long> DeliveryOrderSerialIds { get; set; }
        public long ItemSerialId { get; set; }
        public List<long> PickingIds { get; set; }
    }
}
