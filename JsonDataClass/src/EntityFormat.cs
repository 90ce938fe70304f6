/*
 * Entity record with a code, a description and a group, plus subsidiary code and description under
 * snake_case names.
 */
namespace JsonDataClass
{
    public class EntityFormat
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public string EntityGroup { get; set; }
        public string subsidiary_code { get; set; }
        public string subsidiary_desc { get; set; }
    }
}
