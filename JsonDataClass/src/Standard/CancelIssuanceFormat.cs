/*
 * Names the issuance by its DeliveryRefNo only.
 */
namespace JsonDataClass.Standard
{
    public class CancelIssuanceFormat
    {
        public string DeliveryRefNo { get; set; }
    }
}
