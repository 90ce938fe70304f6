/*
 * Plain record of one scan within a stock count: an optional ItemSerialId or an EPC, package and
 * quantity counts, the scanned location, who scanned and when, and the Attempt and VirtualZone it
 * belongs to.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_stock_count_entry
    {
        public j_stock_count_entry()
        {
        }

        public long StockCountEntryId { get; set; }

        public long StockCountId { get; set; }
        public long? ItemSerialId { get; set; }
        public int? PackageCount { get; set; }

        /// <summary>
        /// Count is a non-nullable decimal and reads 0 when unset, unlike the nullable
        /// PackageCount.
        /// </summary>
        public decimal Count { get; set; }

        public int? WarehouseId { get; set; }

        public int? ZoneId { get; set; }

        public int? BinId { get; set; }

        public string Remark { get; set; }
        public int ScannedBy { get; set; }

        public DateTime ScannedDate { get; set; }

        public int Attempt { get; set; }
        public string VirtualZone { get; set; }

        public string EPC { get; set; }

        public bool IsRFID { get; set; }
    }
}
