/*
 * Wrapper nesting a SupplierGoodsReturnNoteSimple under the SupplierGoodsReturnNote name.
 */
namespace JsonDataClass.Ocean
{
    public class JsonOceanPostCreateSupplierGoodsReturnNoteSimple
    {
        public SupplierGoodsReturnNoteSimple SupplierGoodsReturnNote { get; set; }
    }
}
