/*
 * Holds a list of item master records under Sku_List, each one an instance of the nested
 * DorvanixItemMasterJson.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixItemMasterListJson
    {
        /// <summary>
        /// Null until assigned. With default serializer settings the key keeps the underscore as
        /// written.
        /// </summary>
        public List<DorvanixItemMasterJson> Sku_List { get; set; }

        public class DorvanixItemMasterJson
        {
            public string Sku { get; set; }
            public string ItemDescription { get; set; }
            public string Status { get; set; }
            public string Season { get; set; }
            public string SeasonYear { get; set; }
            public string TaxCode { get; set; }
            public string Remark { get; set; }
            /// <summary>
            /// Every field, RetailPrice and SeasonYear included, is a string, so any numeric use
            /// needs parsing first.
            /// </summary>
            public string RetailPrice { get; set; }
            public string UPC { get; set; }
            public string MerchandiseCategory { get; set; }
            public string ArticleHierarchy { get; set; }
            public string SizeCode { get; set; }
            public string ColorCode { get; set; }
        }
    }
}
