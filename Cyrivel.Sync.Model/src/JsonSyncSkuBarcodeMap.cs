/*
 * Envelope pairing a success flag and message with a j_sku_barcode_map list, which the constructor
 * starts empty rather than null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncSkuBarcodeMap
    {
        public JsonSyncSkuBarcodeMap()
        {
            SkuBarcodeMap = new List<j_sku_barcode_map>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_sku_barcode_map> SkuBarcodeMap { get; set; }
    }
}
