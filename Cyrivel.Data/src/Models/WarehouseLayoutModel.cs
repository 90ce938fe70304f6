/*
 * Describes a warehouse layout entry keyed by MasterId and ItemCode. WarehouseLayoutModel carries
 * item and rack labels plus two string-keyed maps of WarehouseLocationQty, and each
 * WarehouseLocationQty holds a bin's quantities, capacity, occupancy and display hints.
 */
using System.Collections.Generic;

namespace Cyrivel.Data.Models
{
    public class WarehouseLayoutModel
    {
        public WarehouseLayoutModel()
        {
            // Both maps start empty; string keys compare ordinally and case-sensitively by
            // default, and Add throws on a duplicate key while the indexer overwrites it.
            LocDistrib = new Dictionary<string, WarehouseLocationQty>();
            NoLocDistrib = new Dictionary<string, WarehouseLocationQty>();
        }
        public int MasterId { get; set; }
        public string Description { get; set; }
        public string ItemCode { get; set; }
        public string BinDef { get; set; }
        public string RackCode { get; set; }
        public Dictionary<string, WarehouseLocationQty> LocDistrib { get; set; }
        public Dictionary<string, WarehouseLocationQty> NoLocDistrib { get; set; }
    }

    public class WarehouseLocationQty
    {
        public string BinCode { get; set; }
        public int BinID { get; set; }
        public int? RackID { get; set; }
        public string RackCode { get; set; }
        public int MasterID { get; set; }
        public int Sequence { get; set; }
        public bool IsStaging { get; set; }
        public bool IsRack { get; set; }
        public decimal Qty { get; set; }
        public decimal AvailableQty { get; set; }
        public decimal MaxQty { get; set; }
        /// <summary>
        /// Stored, not derived: nothing here computes it from Qty and MaxQty, so it is only as
        /// current as its last assignment.
        /// </summary>
        public decimal OccupiedPercentage { get; set; }
        public decimal PalletQty { get; set; }
        public bool Highlighted { get; set; }
        public string Color { get; set; }
    }
}
