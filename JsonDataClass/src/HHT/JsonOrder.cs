/*
 * Holds one order header for display: identity, zone and remarks are plain data, while Background,
 * Label and IsSelected raise PropertyChanged on every set, even to the same value, so a bound row
 * can redraw.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace JsonDataClass.HHT
{
    public class JsonOrder : INotifyPropertyChanged
    {
        /// <summary>
        /// Required is only checked when DataAnnotations validation is run; for OrderNo it rejects
        /// null, empty and whitespace-only strings.
        /// </summary>
        [Required(ErrorMessage = "Order number is required")]
        public string OrderNo { get; set; }
        [Required(ErrorMessage = "Order ID is required")]
        public UInt64 OrderId { get; set; }
        /// <summary>
        /// Remarks start as "-" rather than null, so an order built without them still has text to
        /// show.
        /// </summary>
        public string Remark { get; set; } = "-";
        public string Remark2 { get; set; } = "-";
        public string Remark3 { get; set; } = "-";
        public string ZoneId { get; set; }
        private string _background { get; set; }
        public string Background
        {
            get { return _background; }
            set
            {
                _background = value;
                OnPropertyChanged("Background");
            }
        }

        private string _label { get; set; }
        public string Label
        {
            get { return _label; }
            set
            {
                _label = value;
                OnPropertyChanged("Label");
            }
        }

        private bool _isSelected { get; set; }
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public bool IsManual { get; set; }

        #region Event
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no subscribers nothing is raised; the name passed must match a property's name for
        /// bindings to react.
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
