/*
 * Carries one line of a disposal order: the stock item with its code, description, plant and unit,
 * the ordered Quantity alongside a separate PickQuantity, and remarks and a status string.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Data.Models
{
    public class DisposalOrderDetailModel
    {
        public DisposalOrderDetailModel() {

        }
        public long DisposalDtlId { get; set; }
        public long DisposalId { get; set; }
        public long StockId { get; set; }
        public string StockCode { get; set; }
        public string Description { get; set; }
        public string Plant { get; set; }
        public string UOM { get; set; }
        public int Quantity { get; set; }
        public int PickQuantity { get; set; }
        public string Remarks { get; set; }
        public string Status { get; set; }
    }
}
