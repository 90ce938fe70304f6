/*
 * Bin lookup by tag within a warehouse, with a ground-put flag.
 */
namespace JsonDataClass
{
    public class JsonBinQuery
    {
        public string BinTag { get; set; }
        public bool IsGroundPut { get; set; }
        public string Warehouse { get; set; }
    }
}
