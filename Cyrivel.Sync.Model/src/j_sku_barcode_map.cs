/*
 * Plain record pairing an ItemMasterId with a Barcode string plus creator and creation date;
 * nothing here prevents several barcodes per item.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_sku_barcode_map
    {
        public int SkuBarcodeMapId { get; set; }

        public int ItemMasterId { get; set; }
        public string Barcode { get; set; }

        public int CreatedBy { get; set; }

        public DateTime CreatedDate { get; set; }
    }
}
