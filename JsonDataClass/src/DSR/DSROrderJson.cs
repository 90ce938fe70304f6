/*
 * One order sent to DSR, with delivery address and time, order id, state, type, product lines, and
 * store and user info.
 */
using System.Collections.Generic;

namespace JsonDataClass.DSR
{
    public class DSROrderJson
    {
        public string deliveryAddress { get; set; }
        public string deliveryTime { get; set; }
        public string orderId { get; set; }
        /// <summary>
        /// orderState is an int while orderType is a string.
        /// </summary>
        public int orderState { get; set; }
        public string orderType { get; set; }
        public List<Products> Products { get; set; }
        public DSROrderStoreInfoJson StoreInfo { get; set; }
        public DSROrderUserInfoJson UserInfo { get; set; }
    }
}
