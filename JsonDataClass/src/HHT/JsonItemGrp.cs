/*
 * Empty class declaring no members, so it carries no data of its own.
 */
namespace JsonDataClass.HHT
{
    public class JsonItemGrp
    {
    }
}
