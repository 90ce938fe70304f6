/*
 * Plain detail row linked to a j_stock_count_complete by StockCountCompleteId, identified by an
 * optional ItemSerialId or an EPC string. It stores the system-side location and status flags next
 * to the counted-side location and quantities. AdjustQty is only stored; nothing here computes it
 * from SystemQty and CountedQty.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_stock_count_complete_detail
    {
        public long StockCountCompleteDetailId { get; set; }

        public long StockCountCompleteId { get; set; }
        public long? ItemSerialId { get; set; }
        public int SystemPackage { get; set; }

        public decimal? SystemQty { get; set; }
        public bool IsCounted { get; set; }

        public int? CountedPackage { get; set; }

        /// <summary>
        /// CountedQty is non-nullable, so a row that was never counted still reads 0; IsCounted is
        /// a separate flag.
        /// </summary>
        public decimal CountedQty { get; set; }
        public int? CountedBy { get; set; }

        public DateTime? CountedDate { get; set; }

        public decimal? AdjustQty { get; set; }

        public string EPC { get; set; }

        public bool IsRFID { get; set; }



        /// <summary>
        /// The System-prefixed location and status fields are all nullable and each can be left
        /// null apart from the Counted-prefixed ones.
        /// </summary>
        public int? SystemWarehouseId { get; set; }

        public int? SystemZoneId { get; set; }
        public int? SystemBinId { get; set; }
        public bool? SystemIsActive { get; set; }
        public bool? SystemIsIssued { get; set; }
        public bool? SystemIsDisposed { get; set; }

        public bool? SystemIsWriteOff { get; set; }

        public int? CountedWarehouseId { get; set; }
        public int? CountedZoneId { get; set; }
        public int? CountedBinId { get; set; }

        public string Remark { get; set; }

        public string VirtualZone { get; set; }
    }
}
