/*
 * Line of a sales return for APS, with product, tax and unit codes, quantity, rate, gross and
 * reason code.
 */
namespace JsonDataClass.APS
{
    public class APSSalesReturnDetailJson
    {
        public string Product__Code { get; set; }
        public string Description { get; set; }
        public string TaxCode__Code { get; set; }
        public string Unit__Code { get; set; }
        public decimal Quantity { get; set; }
        public decimal Rate { get; set; }
        /// <summary>
        /// Gross is its own field and is not computed from Quantity and Rate.
        /// </summary>
        public decimal Gross { get; set; }
        public string Reason__Code { get; set; }
    }
}
