/*
 * Holds a picking warehouse's CountryId, an int that defaults to zero.
 */
namespace JsonDataClass
{
    public class JsonItemSerialListPickingWarehouse
    {
        public int CountryId { get; set; }
    }
}
