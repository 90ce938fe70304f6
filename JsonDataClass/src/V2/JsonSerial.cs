/*
 * Describes one serial with its item identity and codes, EPC and serial numbers, and parent and
 * child links. It also holds order, picking, delivery and receiving ids, status flags, prices and
 * quantities. It is the element type of JsonSerialResponse.SerialNos and the payload of
 * JsonSingleSerialResponse.
 */
using System;
using System.Collections.Generic;

namespace JsonDataClass.V2
{
    public class JsonSerial
    {
        public string Batch { get; set; }
        public int BinId { get; set; }
        public string Brand { get; set; }
        /// <summary>
        /// ChildEpcs and both id lists start null; ChildSerial and ParentSerial are single strings
        /// stored next to ParentSerialId.
        /// </summary>
        public List<string> ChildEpcs { get; set; }
        public string ChildSerial { get; set; }
        public string Color { get; set; }
        public long DeliveryOrderSerialId { get; set; }
        /// <summary>
        /// A list of ids stored next to the single DeliveryOrderSerialId. PickingIds sits beside
        /// PickingId the same way, and JsonSerialSerialPosting carries the same two lists.
        /// </summary>
        public List<long> DeliveryOrderSerialIds { get; set; }
        public string Description { get; set; }
        public long DetailId { get; set; }
        public decimal DisplayQty { get; set; }
        public string EpcNo { get; set; }
        public string Image { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// A string here, while JsonSku.IsFA is a bool.
        /// </summary>
        public string IsFA { get; set; }
        public bool IsInvalid { get; set; }
        public bool IsIssued { get; set; }
        public bool IsPicked { get; set; }
        public bool IsReceived { get; set; }
        public bool IsRfid { get; set; }
        public string ItemCategory { get; set; }
        public string ItemMasterCode { get; set; }
        /// <summary>
        /// ItemMasterId and ItemUomId are nullable, so a serial can carry item codes with no
        /// resolved ids.
        /// </summary>
        public int? ItemMasterId { get; set; }
        public long ItemSerialId { get; set; }
        public string ItemUomCode { get; set; }
        public int? ItemUomId { get; set; }
        public int LineNo { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// All six price fields are strings, not decimals.
        /// </summary>
        public string NormalPrice1 { get; set; }
        public string NormalPrice2 { get; set; }
        public string NormalPrice3 { get; set; }
        public long OrderId { get; set; }
        public bool OrderIsIssued { get; set; }
        public string OrderNo { get; set; }
        /// <summary>
        /// OriginalQty, DisplayQty and Qty are separate decimals; nothing here derives one from
        /// another.
        /// </summary>
        public decimal OriginalQty { get; set; }
        public string ParentSerial { get; set; }
        public long ParentSerialId { get; set; }
        public long PickingId { get; set; }
        public List<long> PickingIds { get; set; }
        public string PromoPrice1 { get; set; }
        public string PromoPrice2 { get; set; }
        public string PromoPrice3 { get; set; }
        public decimal Qty { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public long ReceivingSerialId { get; set; }
        public string Remarks { get; set; }
        public string SerialNo { get; set; }
        public string Size { get; set; }
        public string Status { get; set; }
        public DateTime? TransferDate { get; set; }
        public string TransferOrder { get; set; }
        public decimal Weight { get; set; }
        public string RegradedSerialNo { get; set; }
        public string RegradedItemMasterCode { get; set; }
    }
}
