/*
 * Result envelopes that pair a Success flag and a Message with a list of one record type, one
 * envelope per record type; JsonSyncVersion instead carries a single Version string. Each envelope
 * that has a list creates it empty in its constructor, so a new envelope can be filled with Add
 * without a null check, though the public setter still lets a caller replace it with null. Nothing
 * here ties Success to the list contents, so an envelope may report failure while holding records,
 * or success with none.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncItemTranDetail
    {
        public JsonSyncItemTranDetail()
        {
            // Created empty so records can be appended at once; every list-bearing envelope below
            // follows the same pattern.
            this.ItemTranDetails = new List<j_item_tran_detail>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }

        public List<j_item_tran_detail> ItemTranDetails { get; set; }
    }


    public class JsonSyncSystemLog
    {
        public JsonSyncSystemLog()
        {
            this.SystemLogs = new List<j_system_log>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }

        public List<j_system_log> SystemLogs { get; set; }
    }

    public class JsonSyncSkuWarehouseMap
    {
        public JsonSyncSkuWarehouseMap()
        {
            this.SkuWarehouseMaps = new List<j_sku_warehouse_map>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }

        public List<j_sku_warehouse_map> SkuWarehouseMaps { get; set; }
    }


    public class JsonSyncVersion
    {
        /// <summary>
        /// Unlike the other envelopes it holds no collection, so the constructor sets nothing and
        /// Version starts null.
        /// </summary>
        public JsonSyncVersion()
        {
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public string Version { get; set; }
    }

    public class JsonSyncItemInfo
    {
        public JsonSyncItemInfo()
        {
            this.ItemInfos = new List<j_item_info>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }

        public List<j_item_info> ItemInfos { get; set; }
    }


    /// <summary>
    /// Same shape as JsonSyncItemInfo but typed to j_item_info2, so the two envelopes are not
    /// interchangeable.
    /// </summary>
    public class JsonSyncItemInfo2
    {
        public JsonSyncItemInfo2()
        {
            this.ItemInfos = new List<j_item_info2>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }

        public List<j_item_info2> ItemInfos { get; set; }
    }


    public class JsonSyncOrderTran
    {
        public JsonSyncOrderTran()
        {
            this.OrderTrans = new List<j_order_tran>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }

        public List<j_order_tran> OrderTrans { get; set; }
    }

    public class JsonSyncOrderTranDetail
    {
        public JsonSyncOrderTranDetail()
        {
            this.OrderTranDtls = new List<j_order_tran_detail>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }

        public List<j_order_tran_detail> OrderTranDtls { get; set; }
    }

    public class JsonSyncLocalPendingData
    {
        public JsonSyncLocalPendingData()
        {
            this.PendingData = new List<j_local_pending_data>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }

        public List<j_local_pending_data> PendingData { get; set; }
    }

}
