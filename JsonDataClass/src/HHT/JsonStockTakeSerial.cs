/*
 * Records a serial and EPC seen during a stock take along with an attempt count; no property
 * raises PropertyChanged, so bindings see only initial values.
 */
using System.ComponentModel;

namespace JsonDataClass.HHT
{
    public class JsonStockTakeSerial : INotifyPropertyChanged
    {
        public string Serial { get; set; }
        public string EPC { get; set; }
        public int Attempt { get; set; }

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
