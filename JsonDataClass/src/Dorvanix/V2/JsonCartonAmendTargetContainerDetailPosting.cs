/*
 * Target detail reference made of an unsigned DetailId and a signed ItemMasterId.
 */
namespace JsonDataClass.Dorvanix.V2
{
    public class JsonCartonAmendTargetContainerDetailPosting
    {
        public ulong DetailId { get; set; }
        public long ItemMasterId { get; set; }
    }
}
