/*
 * Groups the scanned serial entries for one batch of a picking.
 */
using System.Collections.Generic;

namespace JsonDataClass.Document.Outbound
{
    public class PickingProcessingBatchScannedJson
    {
        public List<PickingProcessingBatchScannedSerialJson> Serials { get; set; }
    }
}
