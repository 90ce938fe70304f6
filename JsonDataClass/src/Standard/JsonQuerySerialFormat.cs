/*
 * Describes one serial's state under lower-case property names: identifiers, unit, a decimal
 * quantity and a set of independent status flags; nothing here stops several flags from being true
 * at once.
 */
namespace JsonDataClass.Standard
{
    public class JsonQuerySerialFormat
    {
        public string serial { get; set; }
        public string epc { get; set; }
        public string sku { get; set; }
        public string uom { get; set; }
        public decimal qty { get; set; }
        public bool isactive { get; set; }
        public bool isreceived { get; set; }
        public bool ispicked { get; set; }
        public bool isissued { get; set; }
        public bool istransfertransit { get; set; }
        public bool issold { get; set; }
        public bool ismissing { get; set; }
        public bool isdisposaltransit { get; set; }
        public bool isdisposed { get; set; }
    }
}
