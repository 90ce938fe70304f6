/*
 * Names one cancelled item by its 64-bit serial id.
 */
namespace JsonDataClass.LorveDex
{
    public class JsonUnpairReceivingCancelItem
    {
        public long ItemSerialId { get; set; }
    }
}
