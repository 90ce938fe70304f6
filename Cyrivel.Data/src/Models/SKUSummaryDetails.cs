/*
 * Identifies one SKU by code, description and unit of measure.
 */
namespace Cyrivel.Data.Models
{
    public class SKUSummaryDetails
    {
        public string SKU { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
    }
}
