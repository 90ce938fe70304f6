/*
 * Gathers the lists a reconciliation view needs: a_receiving, a_order and a_delivery_order
 * documents, SKUs, serials with quantities, and picking headers with their detail rows. The
 * constructor gives every list an empty instance, so views can enumerate them without null checks.
 * EnableUnitCost defaults to false.
 */
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Models
{
    public class ReconciliationModel
    {
        public ReconciliationModel()
        {
            ReceivingOrderList = new List<a_receiving>();
            ReservationOrderList = new List<a_order>();
            DeliveryOrderList = new List<a_delivery_order>();
            SKUList = new List<a_item_master>();
            SerialList = new List<ItemMasterSerial>();
            PickingList = new List<PickingList>();
            PickingDetailsList = new List<PickingDetailsList>();
        }
        public List<a_receiving> ReceivingOrderList { get; set; }
        public List<a_order> ReservationOrderList { get; set; }
        public List<a_delivery_order> DeliveryOrderList { get; set; }
        public List<a_item_master> SKUList { get; set; }
        public List<ItemMasterSerial> SerialList { get; set; }
        public List<PickingList> PickingList { get; set; }
        public List<PickingDetailsList> PickingDetailsList { get; set; }
        public bool EnableUnitCost { get; set; }
    }
    public class PickingList
    {
        public long PickingId { get; set; }
        public string RefNo { get; set; }
        public string Status { get; set; }
        public string CreatedDate { get; set; }
        public string CreatedBy { get; set; }
    }
    /// <summary>
    /// Detail rows carry no PickingId, so linking a row to its PickingList header is left to
    /// whoever fills the lists.
    /// </summary>
    public class PickingDetailsList
    {
        public long PickingDetailId { get; set; }
        public string SKU { get; set; }
        public string UOM { get; set; }
        public decimal Qty { get; set; }
        /// <summary>
        /// Qty and PickedQty are both stored and nothing here computes what is outstanding; 10
        /// ordered and 4 picked gives 6 only if the caller subtracts.
        /// </summary>
        public decimal PickedQty { get; set; }
        public string CreatedDate { get; set; }
        public string CreatedBy { get; set; }
    }

    public class ItemMasterSerial
    {
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        public decimal Qty { get; set; }
    }
}
