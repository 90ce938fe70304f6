/*
 * RFID adjustment container; the header is created up front, but the detail list is null until
 * assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class StockAdjustmentRFIDPOSTSimple
    {
        public List<AcRFIDCyrivelStockAdjustmentDPOSTSimple> DocumentDetails { get; set; }
        public StockAdjustmentRFIDPOSTSimpleDocumentHeader DocumentHeader { get; set; } = new StockAdjustmentRFIDPOSTSimpleDocumentHeader();
    }
}
