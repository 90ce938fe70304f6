/*
 * Holds the serial fields used during a stock count: ids, serial and EPC numbers, quantities, item
 * codes, a pallet flag and remarks. Its properties are plain get/set values that never call
 * OnPropertyChanged, so the notification event only fires if a subclass raises it. Dispose only
 * sets a flag.
 */
using System;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations.Schema;
using MongoDB.Bson.Serialization.Attributes;

namespace JsonDataClass
{
    public class JsonStockCountItemSerial : INotifyPropertyChanged, IDisposable
    {
        public long ItemSerialId { get; set; }
        public string SerialNo { get; set; }
        public string EpcNo { get; set; }
        public int? PackageQty { get; set; }
        public decimal Qty { get; set; }
        public decimal CountedQty { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemUomCode { get; set; }
        public bool IsPallet { get; set; }
        public string Remarks { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Invokes PropertyChanged with the given name only when a handler is attached, and derived
        /// classes may override it.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #region IDispose
        private bool disposedValue;
        /// <summary>
        /// The first call marks the object disposed and later calls do nothing, and there are no
        /// resources to free in either case.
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
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
