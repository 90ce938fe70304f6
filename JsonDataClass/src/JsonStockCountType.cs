/*
 * Declares a type with no members or data.
 */
namespace JsonDataClass
{
    public class JsonStockCountType
    {
    }
}
