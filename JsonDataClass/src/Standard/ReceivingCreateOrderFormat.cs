/*
 * Holds the input for creating a receiving order: header codes and remarks, a list of detail
 * lines, and two separate enum fields, DocType and Type.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class ReceivingCreateOrderFormat
    {
        /// <summary>
        /// Not initialized, so the list stays null until a caller assigns it.
        /// </summary>
        public List<ReceivingCreateOrderDetailFormat> Details { get; set; }
        public ReceivingDocType DocType { get; set; }
        public string EntityCode { get; set; }
        public string RefNo { get; set; }
        public string Remark { get; set; }
        public string Remark2 { get; set; }
        public DocType Type { get; set; }
        public string VendorCode { get; set; }
        public string WarehouseCode { get; set; }
    }
}
