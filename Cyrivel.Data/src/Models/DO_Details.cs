/*
 * Plain row of an SKU, its description and two integer counts, Qty and ReceivedQty, with no
 * validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class DO_Details
    {
        public string SKU { get; set; }
        
        public string Description { get; set; }
        
        public int Qty { get; set; }

        
        public int ReceivedQty { get; set; }

        
    }
}
