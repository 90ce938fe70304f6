using Cyrivel.Data.Model;
using JsonDataClass;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// The order detail that the scanned receiving detail names, matched on its DetailId. The
        /// Valrito receiving reads the product-record JSON and adds the new serial to this detail.
        /// </summary>
        public static bool isOrderDetail(this JsonItemSerialList receivingList, a_receiving_detail detail)
        {
            return receivingList.ReceivingDetail != null && detail.ReceivingDetailId == receivingList.ReceivingDetail.DetailId;
        }
    }
}
