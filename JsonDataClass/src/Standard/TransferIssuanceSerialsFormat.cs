/*
 * Wraps a single serial string as one entry of an issuance detail.
 */
namespace JsonDataClass.Standard
{
    public class TransferIssuanceSerialsFormat
    {
        public string Serials { get; set; }
    }
}
