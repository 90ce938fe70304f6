/*
 * Holds one serial-numbered stock item as a data object whose properties cover item, order,
 * location, package, RFID and count details. Most properties are plain get/set values with no
 * logic. IsActive, IsActive2, Qty, CountedQty, PackageCountedQty, RowCheck, AdjustedQty and
 * BoxColor instead store into a private backing member and raise PropertyChanged through
 * OnPropertyChanged, so a bound view sees their changes. Dispose only sets a flag and releases
 * nothing.
 */
using System;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations.Schema;
using MongoDB.Bson.Serialization.Attributes;

namespace JsonDataClass
{
    /// <summary>
    /// Each instance describes one serial or package line, and a nested JsonScannedSerial can be
    /// attached through ItemMasterSerial.
    /// </summary>
    public class JsonItemSerial : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Leaves every member at its default: strings, lists and nullable values start as null,
        /// numbers at zero, and BoxColor at "#000000". Callers must create ItemMasters, ItemUoms,
        /// Images or ItemUomList before adding to them.
        /// </summary>
        public JsonItemSerial()
        {
        }

        public string ItemMasterCode { get; set; }
        public string ItemUomCode { get; set; }
        public List<string> ItemMasters { get; set; } // for packing app
        public List<string> ItemUoms { get; set; } // for packing app
        public string OrderNo { get; set; }
        public string DeliveryOrderNo { get; set; }
        public string Vendor { get; set; }
        public string Brand { get; set; }
        public string Description { get; set; }
        public string SerialNo { get; set; }
        public string EpcNo { get; set; }
        public List<string> Images { get; set; }
        public bool IsPackage { get; set; }
        public bool IsPallet { get; set; }
        /// <summary>
        /// The backing store is a private auto-property rather than a field, and the public
        /// IsActive wrapper reads and writes it directly.
        /// </summary>
        private bool _isActive { get; set; }
        public bool IsActive
        {
            get => _isActive;
            // No equality check is made, so assigning the same value again still raises
            // PropertyChanged.
            set
            {
                _isActive = value;
                OnPropertyChanged(nameof(IsActive));
            }
        }
        private bool _isActive2 { get; set; }
        public bool IsActive2
        {
            get => _isActive2;
            set
            {
                _isActive2 = value;
                OnPropertyChanged(nameof(IsActive2));
            }
        }
        public bool HasPallet { get; set; }
        public int LineNo { get; set; }
        private decimal _qty { get; set; }
        /// <summary>
        /// Qty notifies listeners, while the related DisposeQty, DisplayQty and PickQty below do
        /// not, so a view bound to those will not refresh when they are set.
        /// </summary>
        public decimal Qty
        {
            get => _qty;
            set
            {
                _qty = value;
                OnPropertyChanged(nameof(Qty));
            }
        }
        /// <summary>
        /// Nullable, so "no package quantity" (null) is kept apart from a package quantity of 0.
        /// </summary>
        public int? PackageQty { get; set; }
        public string PackageSerial { get; set; } // this field is used to store package serial no if there are Qty = 1 with multiple serials 
        public string WarehouseCode { get; set; }
        private decimal _countedQty { get; set; }
        public decimal CountedQty
        {
            get => _countedQty;
            set
            {
                _countedQty = value;
                // The name is passed as a string literal, so renaming CountedQty without editing
                // this text leaves bindings listening for a name that is never raised.
                OnPropertyChanged("CountedQty");
            }
        }
        private int _packageCountedQty { get; set; }
        public int PackageCountedQty // used for storing picked qty in package item in packing app
        {
            get => _packageCountedQty;
            set
            {
                _packageCountedQty = value;
                OnPropertyChanged("PackageCountedQty");
            }
        }

        public decimal Weight { get; set; } // used for storing weight per item , used in stock count in checking serial
        public string Remarks { get; set; }
        public string SuggestedLocations { get; set; }
        public string Location { get; set; }
        public string PalletSerial { get; set; }
        public string RegradedSerialNo { get; set; }
        public string RegradedItemMasterCode { get; set; }
        /// <summary>
        /// This backing member is a true field, unlike the auto-property backings used by the other
        /// notifying properties.
        /// </summary>
        private bool _rowCheck;
        public bool RowCheck // for tracking if the serial is completed packed etc...
        {
            get => _rowCheck; // is used in view
            set
            {
                _rowCheck = value;
                // Uses a string literal like CountedQty, so it must be kept in step with the
                // property name.
                OnPropertyChanged("RowCheck");
            }
        }
        private decimal _adjustedQty { get; set; }
        public decimal AdjustedQty // used for stock adjustment
        {
            get => _adjustedQty;
            set
            {
                _adjustedQty = value;
                OnPropertyChanged("AdjustedQty");
            }
        }
        public decimal DisposeQty { get; set; }
        public decimal DisplayQty { get; set; } // used in packing app to replace pack qty		

        public List<JsonUomModel> ItemUomList { get; set; }

        public decimal PickQty { get; set; }
        public bool IsSpare { get; set; }
        public string Remarks2 { get; set; }

        public long ItemSerialId { get; set; }

        public int UniqueId { get; set; }
        public long PickingSerialId { get; set; }
        public long DeliveryOrderSerialId { get; set; }
        public long DetailId { get; set; }
        public bool IsRfid { get; set; }
        public int? ItemMasterId { get; set; }
        public int? ItemUomId { get; set; }
        public decimal? OriginalQty { get; set; }
        public long OrderId { get; set; }
        public int BinId { get; set; }
        public string Batch { get; set; }
        public string VirtualZone { get; set; }
        public long ReceivingSerialId { get; set; }
        public int WarehouseId { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsDuplicate { get; set; } // flag for checking whether serial duplicate in receiving when done on packing app with EPC

        /// <summary>
        /// Starts at "#000000", so an item whose color is never assigned still returns that string
        /// rather than null.
        /// </summary>
        private string _boxColor = "#000000";
        public string BoxColor // field used for storing package color code
        {
            get => _boxColor;
            set
            {
                _boxColor = value;
                // Uses nameof, so this notification name follows a rename of BoxColor
                // automatically.
                OnPropertyChanged(nameof(BoxColor));
            }
        }
        public int ProductRecordId { get; set; }
        public string ItemCategory { get; set; }
        public string Color { get; set; }
        public string Size { get; set; }
        public string Image { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public string Status { get; set; }
        public bool IsInvalid { get; set; }

        public long PickingId { get; set; }
        public bool IsDamaged { get; set; }
        public DateTime AdjustedDate { get; set; }
        public string AdjustedReasonCode { get; set; }
        public bool AutoGenSerial { get; set; }
        /// <summary>
        /// Typed as object, so it accepts any value, and code reading it must check or cast the
        /// runtime type.
        /// </summary>
        public object Bin { get; set; }
        public string BinCode { get; set; }
        public int BrandId { get; set; }
        public string BrandName { get; set; }
        public string ChasisNo { get; set; }
        public int CompanyId { get; set; }
        public decimal DocQty { get; set; }
        public string EncodedEPC { get; set; }
        public string EngineNo { get; set; }
        public string EPCType { get; set; }
        public long GRNDId { get; set; }
        public long GRNId { get; set; }
        public string InvFactorySerial { get; set; }
        public long IPODId { get; set; }
        public bool IsAdjusted { get; set; }
        public bool IsCancel { get; set; }
        public bool IsChecked { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsDisposed { get; set; }
        public bool IsLot { get; set; }
        public bool IsProblemSerial { get; set; }
        public bool IsQuarantine { get; set; }
        public bool IsQuarantined { get; set; }
        public bool IsRead { get; set; }
        public bool IsSelected { get; set; }
        public bool IsSerial { get; set; }
        public bool IsSet { get; set; }
        public bool IsSO { get; set; }
        public bool IsSTC { get; set; }
        public string IssuanceBinCode { get; set; }
        public int IssuanceBinId { get; set; }
        public string ItemCode { get; set; }
        public long ItemId { get; set; }
        public string ItemMasterBarcode { get; set; }
        /// <summary>
        /// Changes to this nested object's Qty raise PropertyChanged on that object, not on this
        /// JsonItemSerial.
        /// </summary>
        public JsonScannedSerial ItemMasterSerial { get; set; }
        public string IUom { get; set; }
        public long ModelId { get; set; }
        public string ModelName { get; set; }
        public long OldItemSerialId { get; set; }
        public long OrderDetailId { get; set; }
        public string OrderDocNo { get; set; }
        public string OrderType { get; set; }
        public int PackingTypeId { get; set; }
        public int PackSize { get; set; }
        public string ParentSerialNo { get; set; }
        public string PickerUser { get; set; }
        public long PickingDetailId { get; set; }
        public string ProductBarcode { get; set; }
        public string ProductCategory { get; set; }
        public string ProductCode { get; set; }
        public string ProductGroup { get; set; }
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public string Reason { get; set; }
        public decimal ReceivedQty { get; set; }
        public long ReceivingDetailId { get; set; }
        public string Remark { get; set; }
        public string RFIDChipId { get; set; }
        public string RfidTag { get; set; }
        public string Serial { get; set; }
        public string SerialEncode { get; set; }
        /// <summary>
        /// A list of unsigned 64-bit ids, while the single-id members such as ItemSerialId are
        /// signed long, so moving values between them needs a range check.
        /// </summary>
        public List<ulong> SerialId { get; set; }
        public long STCDId { get; set; }
        public long StockTakeSerialId { get; set; }
        public int SubWarehouseId { get; set; }
        public string SupplierName { get; set; }
        public string UOM { get; set; }
        public long? UomId { get; set; }
        public string Upc11 { get; set; }
        public int UpdatedBy { get; set; }
        public DateTime UpdatedDate { get; set; }
        public string WarehouseBinCode { get; set; }
        public string EPC { get; set; }
        /// <summary>
        /// Held as a string, unlike ReceivedDate which is a DateTime?, and the nullable IsExpired
        /// allows an "unknown" state besides true and false.
        /// </summary>
        public string ExpiryDate { get; set; }
        public bool? IsExpired { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name only when at least one handler is attached,
        /// and does nothing when none is.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #region IDispose
        /// <summary>
        /// Set once by the first Dispose call, so later calls skip the body of Dispose(bool).
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// Ignores the disposing argument, so a call with true or false has the same effect: it
        /// marks the object disposed and releases nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            // Stops the runtime from running a finalizer for this object, which only has an effect
            // if a derived class adds one.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
