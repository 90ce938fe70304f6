/*
 * Holds a batch of item master records as the nested ItemMasterData.Item type, together with a
 * lastTimestamp held as text rather than a date type. Each Item has a Deleted flag beside its
 * descriptive text fields. Height, Length and Width are decimals.
 */
using System.Collections.Generic;

namespace JsonDataClass.stk.JsonBody
{
    public class ItemMasterData
    {
        public List<Item> Items { get; set; }
        public string lastTimestamp { get; set; }

        public class Item
        {
            public int Id { get; set; }
            public bool Deleted { get; set; }
            public string ItemCode { get; set; }
            public string ItemName { get; set; }
            public string Category { get; set; }
            public string Brand { get; set; }
            public string Color { get; set; }
            public string Size { get; set; }
            public string UnitOfMeasurement { get; set; }
            public decimal Height { get; set; }
            public decimal Length { get; set; }
            public decimal Width { get; set; }
        }
    }
}
