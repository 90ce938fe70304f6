/*
 * Carries a list of item serial records together with an EPC string and a reference number.
 */
using Cyrivel.Data.Model;
using System.Collections.Generic;


namespace Cyrivel.Data.Models
{
    public class MarkSoldModel 
    {
        public MarkSoldModel()
        {
            // Items starts empty rather than null, though its public setter can still replace it
            // with null.
            this.Items = new List<a_item_serial>();    
        }

        public List<a_item_serial> Items { get; set; }

        public string EPC { get; set; }

        public string RefNo { get; set; }       
    }

}
