/*
 * Carries header changes for an existing receiving order, found by OrderNo, together with an
 * UpdateType.
 */
namespace JsonDataClass.Standard
{
    public class ReceivingUpdateOrderFormat
    {
        /// <summary>
        /// A nullable int rather than an enum, so it can be left null.
        /// </summary>
        public int? DocType { get; set; }
        public string EntityCode { get; set; }
        public string OrderNo { get; set; }
        public string RefNo { get; set; }
        public string Remark { get; set; }
        public UpdateType UpdateType { get; set; }
        public string VendorCode { get; set; }
        public string WarehouseCode { get; set; }
    }
}
