/*
 * Plain link row mapping a WarehouseId to a PriceTypeId, with creator and creation date; the class
 * stores the pair without checking for duplicates.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_warehouse_price_type_map
    {
        public int WarehousePriceTypeMapId { get; set; }

        public int WarehouseId { get; set; }
        public int PriceTypeId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
