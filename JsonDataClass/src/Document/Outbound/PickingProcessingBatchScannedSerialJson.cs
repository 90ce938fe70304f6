/*
 * One scanned serial, identified only by its long picking status id.
 */
namespace JsonDataClass.Document.Outbound
{
    public class PickingProcessingBatchScannedSerialJson
    {
        public long PickingStatusId { get; set; }
    }
}
