/*
 * A class with no members, so an instance carries no data.
 */
namespace JsonDataClass
{
    public class Entity
    {
    }
}
