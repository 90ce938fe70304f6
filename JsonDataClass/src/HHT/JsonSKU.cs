/*
 * Represents one SKU line of an order with its item, unit, batch and location, the ordered,
 * available, reserved, pending and scanned quantities, and the serials attached to it. Only
 * ReservedQty, ScannedReservedQty, PendingQty and ScannedQty raise PropertyChanged, so a bound
 * view follows those counts as scanning changes them; nothing here derives one quantity from
 * another.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace JsonDataClass.HHT
{
    public class JsonSKU : INotifyPropertyChanged
    {
        public JsonSKU()
        {
            // Starting with an empty list lets callers add serials without first checking for
            // null.
            OrderSerialList = new List<JsonOrderSerial>();
        }

        public int LineNo { get; set; }
        public UInt64 ItemMasterId { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemMasterDesc { get; set; }
        public UInt64 ItemUomId { get; set; }
        public string ItemUomCode { get; set; }
        public int Multiplier { get; set; }
        public int ItemBrandId { get; set; }
        public string Batch { get; set; }
        public int AvailQty { get; set; }
        private UInt32 _reservedQty { get; set; }
        /// <summary>
        /// The quantity setters neither clamp nor compare, so PendingQty is not recomputed when
        /// ScannedQty changes; the caller must update each one, and subtracting past zero on these
        /// UInt32 values wraps or throws depending on checked context.
        /// </summary>
        public UInt32 ReservedQty
        {
            get { return _reservedQty; }
            set
            {
                _reservedQty = value;
                OnPropertyChanged("ReservedQty");
            }
        }

        private UInt32 _scannedReservedQty { get; set; }
        public UInt32 ScannedReservedQty
        {
            get { return _scannedReservedQty; }
            set
            {
                _scannedReservedQty = value;
                OnPropertyChanged("ScannedReservedQty");
            }
        }

        /// <summary>
        /// OrderQty has no notifying setter, so a view will not see it change after binding.
        /// </summary>
        public UInt32 OrderQty { get; set; }

        private UInt32 _pendingQty { get; set; }
        public UInt32 PendingQty
        {
            get { return _pendingQty; }
            set
            {
                _pendingQty = value;
                OnPropertyChanged("PendingQty");
            }
        }

        private UInt32 _scannedQty { get; set; }
        public UInt32 ScannedQty
        {
            get { return _scannedQty; }
            set
            {
                _scannedQty = value;
                OnPropertyChanged("ScannedQty");
            }
        }

        public UInt64 OrderId { get; set; }
        public string OrderNo { get; set; }
        public UInt64 DetailId { get; set; }
        public string Remark { get; set; }
        public decimal Volume { get; set; }
        public decimal Weight { get; set; }
        public int UnitPrice { get; set; }

        #region For matching
        public string Barcode { get; set; }
        /// <summary>
        /// Location ids are UInt32 here but int in JsonOrderSerial, so comparing the two needs a
        /// cast.
        /// </summary>
        public UInt32 BinId { get; set; }
        public string BinCode { get; set; }
        public UInt32 ZoneId { get; set; }
        public string ZoneCode { get; set; }
        public UInt32 WarehouseId { get; set; }
        public string WarehouseCode { get; set; }
        #endregion

        #region Serial
        public List<JsonOrderSerial> OrderSerialList { get; set; }
        #endregion

        #region Event
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
