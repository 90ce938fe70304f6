/*
 * Holds a zone's code and description and the entity and warehouse codes it belongs to.
 */
namespace JsonDataClass.Standard
{
    public class ZoneFormat
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public string Entity { get; set; }
        public string Warehouse { get; set; }
    }
}
