/*
 * Holds one order line's item, unit, quantities, remark and serial list, and raises
 * PropertyChanged only when ScannedQty is assigned, so a bound view can refresh the scanned count
 * while the other properties change silently.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace JsonDataClass.HHT
{
    public class JsonItemDetail : INotifyPropertyChanged
    {
        public JsonItemDetail()
        {
            // Starts with an empty list so serials can be added at once, though the public setter
            // can still replace it.
            OrderSerialList = new List<JsonOrderSerial>();
        }
        public ulong OrderId { get; set; }
        public string OrderNo { get; set; }
        public ulong OrderDetailId { get; set; }
        public ulong ItemMasterId { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemMasterDesc { get; set; }
        public ulong ItemUomId { get; set; }
        public string ItemUomCode { get; set; }
        public uint OrderQty { get; set; }
        public uint PendingQty { get; set; }

        private uint _scannedQty { get; set; }
        public uint ScannedQty
        {
            get { return _scannedQty; }
            set
            {
                _scannedQty = value;
                // Raised on every assignment, even when the value is unchanged.
                OnPropertyChanged("ScannedQty");
            }
        }
        public string Remark { get; set; }
        public List<JsonOrderSerial> OrderSerialList
        {
            get; set;
        }


        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Skips raising when nothing is subscribed, since invoking a null event throws.
            if (PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
