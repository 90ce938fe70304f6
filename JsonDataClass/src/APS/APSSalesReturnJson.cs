/*
 * Header of an APS sales return, naming branch, customer account, salesman and warehouse by code,
 * with document and invoice numbers and a narration.
 */
namespace JsonDataClass.APS
{
    public class APSSalesReturnJson
    {
        public string Branch__Code { get; set; }
        public string CustomerAC__Code { get; set; }
        /// <summary>
        /// Date is a string, so nothing here parses it or fixes its format.
        /// </summary>
        public string Date { get; set; }
        public string DocNo { get; set; }
        public string Invoice_No { get; set; }
        public string Salesman__Code { get; set; }
        public string sNarration { get; set; }
        public string Warehouse__Code { get; set; }
    }
}
