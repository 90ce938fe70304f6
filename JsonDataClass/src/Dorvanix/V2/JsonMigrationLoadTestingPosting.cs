/*
 * Load test settings made of an entity id and the minimum and maximum serial quantities as ints.
 */
namespace JsonDataClass.Dorvanix.V2
{
    public class JsonMigrationLoadTestingPosting
    {
        public int EntityId { get; set; }
        public int MaxSerialQuantity { get; set; }
        public int MinSerialQuantity { get; set; }
    }
}
