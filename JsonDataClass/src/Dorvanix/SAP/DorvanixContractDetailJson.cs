/*
 * One contract line by SKU, unit and country, with quantity held both as nullable int OrderedQty
 * and as decimal QtyOrdered.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixContractDetailJson
    {
        public string Country { get; set; }
        public int? OrderedQty { get; set; }
        public decimal QtyOrdered { get; set; }
        public string Sku { get; set; }
        public string UOM { get; set; }
    }
}
