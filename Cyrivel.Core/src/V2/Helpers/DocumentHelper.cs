using Cyrivel.Data.Model;
using System.Collections.Generic;
using System.Linq;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Builds the documents that are passed on to the inter-company processing.
    /// </summary>
    public static class DocumentHelper
    {
        /// <summary>
        /// The document of a receiving order: its header, and with withDetails its active lines
        /// (ordered, generated and received quantities), with withSerials the serials concerned
        /// (id, EPC, item, quantity, active); received says whether the serials were received
        /// (false for serials that were paired or un-paired only).
        /// </summary>
        public static object constructReceiving(a_company company, a_receiving receiving, IEnumerable<a_item_serial> serials, bool withDetails, bool withSerials, bool received)
        {
            return new
            {
                Company = company.Code,
                company.CompanyId,
                receiving.ReceivingId,
                receiving.ReceivingRefNo,
                receiving.DocType,
                receiving.WarehouseId,
                Received = received,
                Details = withDetails
                    ? receiving.a_receiving_detail.Where(d => d.IsActive).Select(d => new
                    {
                        d.ReceivingDetailId,
                        d.ItemMasterId,
                        d.Qty,
                        d.GeneratedQty,
                        d.ReceivedQty
                    }).ToList<object>()
                    : new List<object>(),
                Serials = withSerials && serials != null
                    ? serials.Select(s => new
                    {
                        s.ItemSerialId,
                        s.EncodedEPC,
                        s.ItemMasterId,
                        s.Qty,
                        s.IsActive
                    }).ToList<object>()
                    : new List<object>()
            };
        }
    }
}
