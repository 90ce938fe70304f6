/*
 * Store info on an order, with the same fields as the inventory query's store info and coordinates
 * as ints.
 */
namespace JsonDataClass.DSR
{
    public class DSROrderStoreInfoJson
    {
        public string address { get; set; }
        public string code { get; set; }
        public int latitude { get; set; }
        public int longitude { get; set; }
    }
}
