/*
 * Names the transfer issuance by its DeliveryRefNo only.
 */
namespace JsonDataClass.Standard
{
    public class CancelTransferIssuanceFormat
    {
        public string DeliveryRefNo { get; set; }
    }
}
