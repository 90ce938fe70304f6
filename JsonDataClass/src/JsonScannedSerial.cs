/*
 * Holds one scanned serial with its quantity and RFID flag. Only Qty notifies listeners, and it
 * does so through SetField, which skips unchanged values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace JsonDataClass
{
    public class JsonScannedSerial : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compares with the default equality comparer for T. Setting Qty from 3 to 3 returns false
        /// and raises nothing, while 3 to 4 stores the value, raises the event and returns true.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public string Serial { get; set; }
        private int _qty;
        public int Qty
        {
            get => _qty;
            // No property name is passed, so listeners receive a null name, which binding
            // frameworks commonly treat as "all properties changed".
            set => this.SetField(ref _qty, value);
        }
        public bool IsRFID { get; set; }
    }
}
