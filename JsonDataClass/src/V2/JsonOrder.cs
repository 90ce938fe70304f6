/*
 * Holds an order header for data binding in which only RowCheck raises PropertyChanged; every
 * other property is a plain auto-property whose changes are not reported to bound views.
 */
using System;
using System.Collections.Generic;

namespace JsonDataClass.V2
{
    public class JsonOrder : System.ComponentModel.INotifyPropertyChanged
    {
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
        public long OrderId { get; set; }
        public int IntegrationKey { get; set; }
        public string Transporter { get; set; }
        /// <summary>
        /// OrderIds, OrderNos and PalletSerials are never created in this class, so they stay null
        /// until a caller assigns a list.
        /// </summary>
        public List<long> OrderIds { get; set; }
        public string OrderNo { get; set; }
        public List<string> OrderNos { get; set; }
        public JsonVehicle Vehicle { get; set; }
        public string VehicleNo { get; set; }
        public string VehicleDescription { get; set; }
        public string ReservationNo { get; set; }
        public string ReservationNos { get; set; }
        public DateTime CreatedDate { get; set; }
        public string Remark { get; set; }
        public bool IsClosed { get; set; }
        public bool IsIssued { get; set; }
        public bool IsCompleted { get; set; }
        public bool IsPosted { get; set; }
        public string FromLocation { get; set; }
        public string ToLocation { get; set; }

        public int TotalPallet { get; set; }

        public List<int> PalletSerials { get; set; }

        public int PalletSerial { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the event only when a handler is attached, passing the exact name string it
        /// receives, so that string must match the property name.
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
