/*
 * Holds two lists for an in-transit view: raw a_item_serial records, and flattened rows that give
 * the original and destination warehouse as text. The constructor creates both lists empty, so a
 * page with nothing in transit loops over zero rows instead of failing on null.
 */
using System.Collections.Generic;

namespace Cyrivel.Data.Models
{
    public class ItemInTransitsModel
    {
        public ItemInTransitsModel()
        {
            this.ItemInTransits = new List<Model.a_item_serial>();
            this.ItemInTransitList = new List<ItemInTransitList>();
        }

        public List<Model.a_item_serial> ItemInTransits { get; set; }
        public List<ItemInTransitList> ItemInTransitList { get; set; }
    }

    public class ItemInTransitList
    {
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        public string SKUCode { get; set; }
        public string Description { get; set; }
        public string OriginalWarehouse { get; set; }
        public string DestinationWarehouse { get; set; }
        public string BatchNo { get; set; }
    }
}
