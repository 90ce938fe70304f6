/*
 * Entity group code and description pair.
 */
namespace JsonDataClass.Standard
{
    public class EntityGroupsFormat
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }
}
