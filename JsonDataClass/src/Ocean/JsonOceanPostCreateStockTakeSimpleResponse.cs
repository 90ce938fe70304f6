/*
 * Empty class with no members, so an instance holds no data.
 */
namespace JsonDataClass.Ocean
{
    public class JsonOceanPostCreateStockTakeSimpleResponse
    {
    }
}
