/*
 * Wrapper nesting a SupplierGoodsReceiveNoteSimple under the SupplierGoodsReceiveNote name.
 */
namespace JsonDataClass.Ocean
{
    public class JsonOceanPostCreateSupplierGoodsReceiveNoteSimple
    {
        public SupplierGoodsReceiveNoteSimple SupplierGoodsReceiveNote { get; set; }
    }
}
