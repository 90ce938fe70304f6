/*
 * Packages a transaction: company and warehouse ids, a host address, order number and type, a
 * user, item masters and a raw JSON string.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonTransaction
    {
        public int CompanyId { get; set; }
        public string HostAddress { get; set; }
        public List<JsonItemMasterObj> ItemMaster { get; set; }
        public string JsonString { get; set; }
        public string OrderNo { get; set; }
        public string TransType { get; set; }
        public JsonTransactionUserMaster UserMaster { get; set; }
        public int WarehouseId { get; set; }

        public JsonTransaction()
        {
        }

        /// <summary>
        /// Assigns the model's list object itself, not a copy, so later changes made through either
        /// one show in both. A null model leaves ItemMaster null.
        /// </summary>
        public JsonTransaction(JsonModel model)
        {
            if (model != null)
            {
                ItemMaster = model.ItemMaster;
            }
        }
    }
}
