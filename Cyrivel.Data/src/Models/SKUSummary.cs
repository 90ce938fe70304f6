/*
 * Counts of SKUs that are in stock, out of stock, low and dead.
 */
namespace Cyrivel.Data.Models
{
    public class SKUSummary
    {
        public int InStock { get; set; }
        public int OutofStock { get; set; }
        public int LowStock { get; set; }
        public int DeadStock { get; set; }
    }
}
