/*
 * One order shape that spans header, customer, supplier, warehouse and location fields, dates,
 * quantities and several ns_ reference ids, plus three line collections. items uses
 * OrderDetailsFormat, details uses OrderDetailFormat and do_details uses OrderDoDetailFormat.
 * Property names mix snake_case and camelCase, and with default serializer settings each JSON key
 * is the name as written.
 */
using System;
using System.Collections.Generic;

namespace JsonDataClass.Garvonia
{
    public class OrderFormat
    {
        public decimal amount { get; set; }
        public long co_guid_id { get; set; }
        public string code { get; set; }
        public string customer { get; set; }
        public string customer_email { get; set; }
        public string customer_no { get; set; }
        /// <summary>
        /// A non-nullable DateTime, so a payload without it leaves default(DateTime), which is
        /// DateTime.MinValue.
        /// </summary>
        public DateTime defaultExpectedDeliveryDate { get; set; }
        /// <summary>
        /// Delivery date and delivery time are kept as separate strings and are not parsed here.
        /// </summary>
        public string delivery_date { get; set; }
        public string delivery_time { get; set; }
        public List<OrderDetailFormat> details { get; set; }
        public List<OrderDoDetailFormat> do_details { get; set; }
        public string do_number { get; set; }
        public decimal do_qty { get; set; }
        /// <summary>
        /// entities and entity are two distinct wrapper types, and each holds only a name.
        /// </summary>
        public OrderEntityFormat entities { get; set; }
        public OrderEntityFormatItem entity { get; set; }
        public string from_location { get; set; }
        public long id { get; set; }
        public bool is_allow_tagging { get; set; }
        public bool is_cancelled { get; set; }
        public bool is_nominate_partial { get; set; }
        public decimal item_quantity { get; set; }
        public List<OrderDetailsFormat> items { get; set; }
        public string location { get; set; }
        public string memo { get; set; }
        public string name { get; set; }
        public string ns_poid { get; set; }
        public string ns_raid { get; set; }
        public string ns_soid { get; set; }
        public string ns_toid { get; set; }
        public string ns_vraid { get; set; }
        public string ns_woid { get; set; }
        /// <summary>
        /// The order date appears twice: order_date here as a string and orderDate below as a
        /// DateTime, and the two are set independently.
        /// </summary>
        public string order_date { get; set; }
        public string order_no { get; set; }
        public string orderCode { get; set; }
        public DateTime orderDate { get; set; }
        public string orderKey { get; set; }
        public string po_expected_date { get; set; }
        public string po_partial_desc { get; set; }
        public string po_received_date { get; set; }
        public string procurement_id { get; set; }
        public string purchase_no { get; set; }
        public int qty { get; set; }
        /// <summary>
        /// The @ prefix lets the C# keyword ref serve as the property name, so both the property
        /// and its key are named ref.
        /// </summary>
        public string @ref { get; set; }
        public string remark { get; set; }
        public string sales_order { get; set; }
        public string sales_order_date { get; set; }
        public string sales_order_date_time { get; set; }
        public string sku { get; set; }
        public string so_type { get; set; }
        public string status { get; set; }
        public long storeId { get; set; }
        public string subsidiary { get; set; }
        public OrderSupplierFormat supplier { get; set; }
        public string syncGuid { get; set; }
        public string to_location { get; set; }
        public string transaction_ref { get; set; }
        public string transaction_type { get; set; }
        public string transcation { get; set; }
        public decimal unitLengthPrice { get; set; }
        public string vendor { get; set; }
        public OrderWarehouseFormat warehouse { get; set; }
        public string warehouse_code { get; set; }
    }
}
