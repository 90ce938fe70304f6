/*
 * Describes one serial-tracked unit as used on an order: its HHT state flags, the BE identity,
 * item and location data, and references back to the owning order and detail. Ten of the state
 * flags raise PropertyChanged on each set so a bound view updates; every other member is plain
 * data with no notification. No member computes or checks anything, so keeping flags, ids and
 * quantities consistent is up to the code that fills the object.
 */
using System;
using System.ComponentModel;

namespace JsonDataClass.HHT
{
    public class JsonOrderSerial : INotifyPropertyChanged
    {
        #region HHT Property
        /// <summary>
        /// Status, Container and CartonId don't notify, so a view bound to them won't refresh when
        /// they change after binding.
        /// </summary>
        public string Status { get; set; }
        public string Container { get; set; }
        /// <summary>
        /// CartonId is nullable, so an unset carton is null instead of the 0 that the non-nullable
        /// ids default to.
        /// </summary>
        public long? CartonId { get; set; }
        private bool _isActive { get; set; }
        /// <summary>
        /// Each flag setter assigns and raises the event even when the value is unchanged; the
        /// flags are independent, so setting one never clears another.
        /// </summary>
        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                _isActive = value;
                OnPropertyChanged("IsActive");
            }
        }

        private bool _isReserved { get; set; }
        public bool IsReserved
        {
            get { return _isReserved; }
            set
            {
                _isReserved = value;
                OnPropertyChanged("IsReserved");
            }
        }

        private bool _isPicked { get; set; }
        public bool IsPicked
        {
            get { return _isPicked; }
            set
            {
                _isPicked = value;
                OnPropertyChanged("IsPicked");
            }
        }

        private bool _isTransferTransit { get; set; }
        public bool IsTransferTransit
        {
            get { return _isTransferTransit; }
            set
            {
                _isTransferTransit = value;
                OnPropertyChanged("IsTransferTransit");
            }
        }

        private bool _isIssued { get; set; }
        public bool IsIssued
        {
            get { return _isIssued; }
            set
            {
                _isIssued = value;
                OnPropertyChanged("IsIssued");
            }
        }

        private bool _isSold { get; set; }
        public bool IsSold
        {
            get { return _isSold; }
            set
            {
                _isSold = value;
                OnPropertyChanged("IsSold");
            }
        }

        private bool _isReceived { get; set; }
        public bool IsReceived
        {
            get { return _isReceived; }
            set
            {
                _isReceived = value;
                OnPropertyChanged("IsReceived");
            }
        }

        private bool _isMissing { get; set; }
        public bool IsMissing
        {
            get { return _isMissing; }
            set
            {
                _isMissing = value;
                OnPropertyChanged("IsMissing");
            }
        }

        private bool _isScan { get; set; }
        public bool IsScan
        {
            get { return _isScan; }
            set
            {
                _isScan = value;
                OnPropertyChanged("IsScan");
            }
        }

        private bool _isAcceptInvalid { get; set; }
        public bool IsAcceptInvalid
        {
            get { return _isAcceptInvalid; }
            set
            {
                _isAcceptInvalid = value;
                OnPropertyChanged("IsAcceptInvalid");
            }
        }

        /// <summary>
        /// IsVirtual has no notifying setter, unlike the flags above it.
        /// </summary>
        public bool IsVirtual { get; set; }
        #endregion

        #region BE Property
        /// <summary>
        /// These ids are UInt64 while DetailId and OrderId below are long, so copying between them
        /// needs an explicit cast, which overflows for values above long.MaxValue.
        /// </summary>
        public UInt64 ItemSerialId { get; set; }
        public int ItemBrandId { get; set; }
        public UInt64 OrderSerialId { get; set; }
        public UInt64 PickingSerialId { get; set; }
        public string Serial { get; set; }
        public string EPC { get; set; }
        public UInt64 ItemMasterId { get; set; }
        public UInt64 ItemUomId { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemUomCode { get; set; }
        /// <summary>
        /// Multiplier is a string here while JsonSKU holds it as an int, so moving it between the
        /// two needs parsing.
        /// </summary>
        public string Multiplier { get; set; }
        public string Batch { get; set; }
        public bool IsPallet { get; set; }
        public bool IsCompleted { get; set; }
        public bool IsApproved { get; set; }
        public bool IsRejected { get; set; }
        public UInt64 ParentSerialId { get; set; }
        public string ParentSerial { get; set; }
        public int PalletTypeId { get; set; }
        public bool HasChild { get; set; }
        public bool IsNew { get; set; }
        /// <summary>
        /// BaseQty is unsigned, so it cannot hold a negative quantity; Qty below is decimal.
        /// </summary>
        public UInt32 BaseQty { get; set; }
        public int BinId { get; set; }
        public string BinCode { get; set; }
        public int ZoneId { get; set; }
        public string ZoneCode { get; set; }
        public int WarehouseId { get; set; }
        public string WarehouseCode { get; set; }
        public int EntityId { get; set; }
        public bool IsPendingAdj { get; set; }
        public string Remark { get; set; }
        public string Remark2 { get; set; }
        /// <summary>
        /// Weight and Volume are float here but decimal in JsonSKU, so values passed between them
        /// are converted and can lose precision.
        /// </summary>
        public float Weight { get; set; }
        public float Volume { get; set; }
        public float ShelfLife { get; set; }
        public float ShelfLifeRemaining { get; set; }
        public bool IsPendingSorting { get; set; }
        #endregion

        #region Parent PK reference
        public long DetailId { get; set; }
        /// <summary>
        /// OrderId here is long, while JsonOrder and JsonSKU hold it as UInt64.
        /// </summary>
        public long OrderId { get; set; }
        public string OrderNo { get; set; }
        public bool IsClaimed { get; set; }
        public bool IsOld { get; set; }
        public decimal Qty { get; set; }
        public int UpdatedBy { get; set; }
        /// <summary>
        /// UpdatedDate is nullable, so an object never updated carries null rather than
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? UpdatedDate { get; set; }
        public string ItemMasterDesc { get; set; }
        #endregion

        #region Event
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Sends the name passed in; a misspelled name leaves the bound property stale, and with no
        /// subscribers nothing is raised.
        /// </summary>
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
