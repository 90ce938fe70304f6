/*
 * Plain data holder for a bin's code, total count and maximum quantity.
 */
namespace Cyrivel.Api.Models
{
    public class BinModel
    {
        public decimal TotalCount { get; set; }
        public string Code { get; set; }
        public decimal MaxQty { get; set; }
    }
}
