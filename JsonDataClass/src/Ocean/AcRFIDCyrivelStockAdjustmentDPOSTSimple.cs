/*
 * Adjustment line carrying a double quantity plus a RFIDSerialNumbers string list, which is null
 * until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class AcRFIDCyrivelStockAdjustmentDPOSTSimple
    {
        public string AcStockID { get; set; }
        public string AcStockUOMID { get; set; }
        public int ItemNo { get; set; }
        public double ItemQuantity { get; set; }
        public string ItemRemark1 { get; set; }
        public List<string> RFIDSerialNumbers { get; set; }
    }
}
