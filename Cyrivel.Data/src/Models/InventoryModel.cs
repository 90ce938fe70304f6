/*
 * Holds inventory listings for a company: summary and item rows of the same Inventory type,
 * serial, pallet-layer and item-pallet listings, and three flags that enable customer-SKU,
 * outgoing and incoming information. SKUwithQty pairs an item master id with a decimal quantity.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class SKUwithQty {
        public int ItemMasterId{ get; set; }
        public decimal Qty { get; set; }
    }
    public class InventoryModel
    {

        /// <summary>
        /// Every list starts empty, so views can enumerate them straight away.
        /// </summary>
        public InventoryModel()
        {
            Summary = new List<Inventory>();
            Items = new List<Inventory>();
            this.ItemSerialsListing = new List<ItemSerialsListing>();
            this.PalletLayerListing = new List<PalletLayerListing>();
            ItemPalletListing = new List<ItemPalletsListing>();
        }

        public List<Inventory> Summary { get; set; }
        public List<Inventory> Items { get; set; }
        public List<ItemSerialsListing> ItemSerialsListing { get; set; }
        public List<PalletLayerListing> PalletLayerListing { get; set; }
        public List<ItemPalletsListing> ItemPalletListing { get; set; }
        public int CompId { get; set; }
        public bool EnableCustomerSku { get; set; }
        public bool EnableOutgoingInfo { get; set; }
        public bool EnableIncomingInfo { get; set; }
    }

}
