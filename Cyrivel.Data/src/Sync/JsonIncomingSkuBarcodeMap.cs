/*
 * Carries a Success flag, a Message and a list of a_sku_barcode_map rows; the property name is
 * singular, and the constructor starts the list empty.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingSkuBarcodeMap
    {
        public JsonIncomingSkuBarcodeMap()
        {
            SkuBarcodeMap = new List<a_sku_barcode_map>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_sku_barcode_map> SkuBarcodeMap { get; set; }
    }
}
