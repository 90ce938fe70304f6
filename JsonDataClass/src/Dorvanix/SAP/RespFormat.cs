/*
 * One serial row with sku, epc and updateddate, all strings under lowercase names.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class RespFormat
    {
        public string sku { get; set; }
        public string epc { get; set; }
        public string updateddate { get; set; }
    }
}
