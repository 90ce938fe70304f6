/*
 * Same header fields as PelvilixJsonDODN, but its Details hold POASNDetailFormat lines.
 */
using System.Collections.Generic;

namespace JsonDataClass.Pelvilix
{
    public class PelvilixJsonPOASN
    {
        /// <summary>
        /// Has no initializer, so Details is null until assigned and callers check it before
        /// iterating.
        /// </summary>
        public List<POASNDetailFormat> Details { get; set; }
        public string DocDate { get; set; }
        public string DocType { get; set; }
        public string OrderDate { get; set; }
        public string ReceivingRefNo { get; set; }
        public string Remark { get; set; }
        public string VendorId { get; set; }
        public string WarehouseId { get; set; }
    }
}
