/*
 * Empty marker classes in which OK, NoContent and BadRequest differ only by type and carry no
 * data.
 */
namespace JsonDataClass
{
    public class ApiStatus
    {
        public class OK : ApiStatus
        {
        }

        public class NoContent : ApiStatus
        {
        }

        public class BadRequest : ApiStatus
        {
        }
    }
}
