/*
 * Pairs an order's id and number with the list of its item details; the constructor starts that
 * list empty so callers can add to it without a null check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace JsonDataClass.HHT
{
    public class JsonOrderDetail : INotifyPropertyChanged
    {
        public JsonOrderDetail()
        {
            OrderDetailList = new List<JsonItemDetail>();
        }

        [Required(ErrorMessage = "Order ID is required")]
        public UInt64 OrderId { get; set; }
        [Required(ErrorMessage = "Order number is required")]
        public string OrderNo { get; set; }
        public List<JsonItemDetail> OrderDetailList { get; set; }

        #region Event
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// No property here calls this, so PropertyChanged fires only if a derived class does.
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
