/*
 * Empty class declaring no members, so it carries no data of its own.
 */
namespace JsonDataClass
{
    public class JsonDataTable
    {
    }
}
