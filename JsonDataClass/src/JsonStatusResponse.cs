/*
 * Declares a type with no members.
 */
namespace JsonDataClass
{
    public class JsonStatusResponse
    {
    }
}
