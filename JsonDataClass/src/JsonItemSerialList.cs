/*
 * Broad payload with fields for receiving, picking, pairing, palletizing, stock count and
 * adjustment, alongside warehouse, bin, zone and document references. Serials can arrive in
 * several lists, of which only ItemSerialList starts non-null. HasItemSerialList and CheckAdmin
 * both read ItemSerialList alone. The three Valrito predicates all compare a record's
 * ProductRecordId with that of ReceivingDetail and return false while ReceivingDetail is null.
 */
using System;
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonItemSerialList
    {
        /// <summary>
        /// AdjustmentDate, DocDateTimestamp and ExternalReferenceDate are non-nullable and read as
        /// DateTime.MinValue when never set; PickingDate is the only nullable date here.
        /// </summary>
        public DateTime AdjustmentDate { get; set; }
        public string Bin { get; set; }
        public string BinCode { get; set; }
        public int BinId { get; set; }
        public int CarrierId { get; set; }
        public JsonItemSerialListCompany company { get; set; }
        public int CompId { get; set; }
        public string CountingReferenceCode { get; set; }
        public string CustomerCode { get; set; }
        public JsonItemSerialListDestinationBin DestinationBin { get; set; }
        public JsonItemSerialListDestinationLocation DestinationLocation { get; set; }
        public JsonItemSerialListDestinationSubWarehouse DestinationSubWarehouse { get; set; }
        public List<string> DetailIds { get; set; }
        public List<JsonItemSerialListDetail> Details { get; set; }
        public DateTime DocDateTimestamp { get; set; }
        public long DocId { get; set; }
        public decimal DocTotal { get; set; }
        public int DocTypeId { get; set; }
        public string DocumentNo { get; set; }
        public long DoDnId { get; set; }
        public bool EnableWMSFirebaseNotification { get; set; }
        public DateTime ExternalReferenceDate { get; set; }
        public string ExternalReferenceNo { get; set; }
        public string FileName { get; set; }
        public string GroupCode { get; set; }
        public string Image { get; set; }
        /// <summary>
        /// These Is flags are independent bools; several may be true together, and none is derived
        /// from the lists below.
        /// </summary>
        public bool IsChildSplit { get; set; }
        public bool IsEvnenor { get; set; }
        public bool IsNewAttempt { get; set; }
        public bool IsNormalPairing { get; set; }
        public bool IsPairing { get; set; }
        public bool IsPalletize { get; set; }
        public bool IsPicking { get; set; }
        public bool IsReceiving { get; set; }
        public bool IsSerial { get; set; }
        public JsonItemSerialListIssuanceDetail IssuanceDetail { get; set; }
        public List<JsonItemSerial> ItemList { get; set; }
        public JsonItemSerial ItemSerial { get; set; }
        /// <summary>
        /// Initialized here, so a new instance passes the null check in HasItemSerialList and
        /// CheckAdmin yet still fails the count check.
        /// </summary>
        public List<JsonItemSerial> ItemSerialList { get; set; } = new List<JsonItemSerial>();
        /// <summary>
        /// Untyped, unlike the typed serial lists beside it, so its contents have no fixed shape.
        /// </summary>
        public object ItemSerials { get; set; }
        public int LabelQty { get; set; }
        public JsonItemSerial Master { get; set; }
        public string MobileDeviceSerial { get; set; }
        public long OrderId { get; set; }
        public string OrderNo { get; set; }
        public List<string> OrderNos { get; set; }
        public JsonItemSerialListOwner Owner { get; set; }
        public string PairingSerial { get; set; }
        public string PalletSerial { get; set; }
        public DateTime? PickingDate { get; set; }
        public string PickingMode { get; set; }
        public string PickingType { get; set; }
        public int PickingTypeId { get; set; }
        public JsonItemSerialListPickingWarehouse PickingWarehouse { get; set; }
        public int Qty { get; set; }
        /// <summary>
        /// rcvDate is kept as a string, unlike the DateTime fields, and rcvSerialIds allows null
        /// entries through long?.
        /// </summary>
        public string rcvDate { get; set; }
        public List<long?> rcvSerialIds { get; set; }
        public string Reason { get; set; }
        public List<JsonItemSerialListReceivedDetail> ReceivedDetail { get; set; }
        public List<JsonItemSerialListReceivedItemSerial> ReceivedItemSerialList { get; set; }
        public JsonItemSerialListReceiving Receiving { get; set; }
        public List<long> ReceivingClerkUserIds { get; set; }
        /// <summary>
        /// Supplies the ProductRecordId that the Valrito predicates below compare against.
        /// </summary>
        public JsonItemSerial ReceivingDetail { get; set; }
        public long ReceivingDetailId { get; set; }
        /// <summary>
        /// Nullable, while ReceivingDetailId beside it is not and defaults to zero.
        /// </summary>
        public long? ReceivingId { get; set; }
        public List<long> ReceivingIds { get; set; }
        public string RefDocNo { get; set; }
        public string Remark { get; set; }
        public string Remarks { get; set; }
        public string RoNo { get; set; }
        public JsonItemSerialListSelectedUOM SelectedUOM { get; set; }
        public string Serial { get; set; }
        public List<JsonItemSerial> SerialList { get; set; }
        public long ShardingId { get; set; }
        public string Signature { get; set; }
        public JsonItemSerialListSourceBin SourceBin { get; set; }
        public string StockCountType { get; set; }
        public int SubconId { get; set; }
        public long SubmissionId { get; set; }
        public JsonItemSerialListSubWarehouse SubWarehouse { get; set; }
        public string SyncSerial { get; set; }
        public int TotalSerials { get; set; }
        public string TransactionId { get; set; }
        public JsonItemSerialListType Type { get; set; }
        public int UploadType { get; set; }
        public int VersionChange { get; set; }
        public JsonItemSerialListWarehouse Warehouse { get; set; }
        /// <summary>
        /// The warehouse can be given three ways here, as the Warehouse object, WarehouseCode and
        /// WarehouseId; nothing in this type keeps them in agreement.
        /// </summary>
        public string WarehouseCode { get; set; }
        public int WarehouseId { get; set; }
        public List<JsonItemSerial> WrongSerialList { get; set; }
        public JsonItemSerialListZone Zone { get; set; }

        /// <summary>
        /// True only when ItemSerialList is non-null and holds at least one entry; e.g. a fresh
        /// instance gives false because the list starts empty.
        /// </summary>
        public bool HasItemSerialList()
        {
            return ItemSerialList != null && ItemSerialList.Count > 0;
        }

        /// <summary>
        /// True when any entry in ItemSerialList has IsAdmin set; false for a null or empty list,
        /// and Exists stops at the first match.
        /// </summary>
        public bool CheckAdmin()
        {
            return ItemSerialList != null && ItemSerialList.Exists(x => x.IsAdmin);
        }

        /// <summary>
        /// The Valrito product record that matches the scanned receiving detail. The batch, the
        /// charge number and the received quantity are all taken from or added to that record.
        /// </summary>
        public Func<Valrito.JsonRecord, bool> isValritoRecord
        {
            // Each read builds a new delegate that captures this instance, so it reads
            // ReceivingDetail when called, not when fetched; changing ReceivingDetail in between
            // changes which record matches.
            get { return x => ReceivingDetail != null && x.ProductRecordId == ReceivingDetail.ProductRecordId; }
        }

        /// <summary>
        /// Returns the same predicate as isValritoRecord, so charge number lookups also match on
        /// ProductRecordId.
        /// </summary>
        public Func<Valrito.JsonRecord, bool> isValritoChargeNumber
        {
            get { return isValritoRecord; }
        }

        /// <summary>
        /// Also forwards to isValritoRecord, so all three predicates behave identically.
        /// </summary>
        public Func<Valrito.JsonRecord, bool> isValritoProduct
        {
            get { return isValritoRecord; }
        }
    }
}
