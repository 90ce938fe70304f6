/*
 * Holds one order line as a mutable object for data binding: quantities, row selection, the RFID
 * flag and box color raise PropertyChanged when set, while the other properties are plain
 * auto-properties that change silently. Each notifying setter stores the value, then calls
 * OnPropertyChanged with its own name, even when the new value equals the old one.
 */
using System;
using System.Collections.Generic;

namespace JsonDataClass.V2
{
    public class JsonDetail : System.ComponentModel.INotifyPropertyChanged
    {
        public JsonDetail()
        {
            // Starts SkuMapList empty so entries can be added at once; the public setter can still
            // replace it, null included.
            this.SkuMapList = new List<string>();
        }

        /// <summary>
        /// Row selection flag, false on a new object; the setter notifies so a bound checkbox
        /// follows it.
        /// </summary>
        private bool _rowCheck = false;
        public bool RowCheck
        {
            get { return _rowCheck; }
            set
            {
                _rowCheck = value;
                OnPropertyChanged("RowCheck");
            }
        }
        /// <summary>
        /// DetailId and Multiplier are auto-properties, so changing them after binding raises no
        /// PropertyChanged.
        /// </summary>
        public long DetailId { get; set; }
        public decimal Multiplier { get; set; }
        
        private decimal _orderQty;
        /// <summary>
        /// As with every notifying quantity below, the value is stored before notifying, so a
        /// handler reading OrderQty sees the new value.
        /// </summary>
        public decimal OrderQty
        {
            get { return _orderQty; }
            set
            {
                _orderQty = value;
                OnPropertyChanged("OrderQty");
            }
        }
        
        private decimal _displayQty;
        public decimal DisplayQty
        {
            get { return _displayQty; }
            set
            {
                _displayQty = value;
                OnPropertyChanged("DisplayQty");
            }
        }
        
        private decimal _generatedQty;
        public decimal GeneratedQty
        {
            get { return _generatedQty; }
            set
            {
                _generatedQty = value;
                OnPropertyChanged("GeneratedQty");
            }
        }
        
        private decimal _receivedQty;
        public decimal ReceivedQty
        {
            get { return _receivedQty; }
            set
            {
                _receivedQty = value;
                OnPropertyChanged("ReceivedQty");
            }
        }
        
        private decimal _pickedQty;
        public decimal PickedQty
        {
            get { return _pickedQty; }
            set
            {
                _pickedQty = value;
                OnPropertyChanged("PickedQty");
            }
        }
        
        private decimal _discrepancyQty;
        public decimal DiscrepancyQty
        {
            get { return _discrepancyQty; }
            set
            {
                _discrepancyQty = value;
                OnPropertyChanged("DiscrepancyQty");
            }
        }
        
        private decimal _displayPickedQty;
        public decimal DisplayPickedQty
        {
            get { return _displayPickedQty; }
            set
            {
                _displayPickedQty = value;
                OnPropertyChanged("DisplayPickedQty");
            }
        }
        
        private decimal _remainingQty;
        public decimal RemainingQty
        {
            get { return _remainingQty; }
            set
            {
                _remainingQty = value;
                OnPropertyChanged("RemainingQty");
            }
        }

        public string Description { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemUomCode { get; set; }
        public string CtnNo { get; set; }
        public string Remark { get; set; }
        public int LineNo { get; set; }
        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }


        /// <summary>
        /// The field is public, so writing _isRfid directly bypasses the IsRfid setter and raises
        /// no notification; null, true and false are distinct states.
        /// </summary>
        public bool? _isRfid;
        public bool? IsRfid
        {
            get { return _isRfid; }
            set
            {
                _isRfid = value;
                OnPropertyChanged("IsRfid");
            }
        }
        public bool? IsFA { get; set; }
        public bool IsInvalid { get; set; }
        public bool IsExcess { get; set; }
        /// <summary>
        /// Starts as the hex color string #000000; the setter stores any string as given, with no
        /// format check.
        /// </summary>
        private string _boxColor = "#000000";
        public string BoxColor
        {
            get { return _boxColor; }
            set
            {
                _boxColor = value;
                OnPropertyChanged("BoxColor");
            }
        }
        /// <summary>
        /// Unlike RemainingQty, RemainingGenerated is an auto-property and raises no notification.
        /// </summary>
        public decimal RemainingGenerated { get; set; }
        public long OrderId { get; set; }
        public string Batch { get; set; }
        public List<string> SkuMapList { get; set; }
        public DateTime UpdatedDate { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no handler is attached. Listeners match on the string, so it must
        /// equal the property name exactly; being protected virtual, a subclass can override it to
        /// act on every notification.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
