/*
 * Two plain models: StockGroup, whose Name and Description are required and limited to 100 and 200
 * characters, and ItemModel, an item line with a whole-number order quantity.
 */
using System;
using System.ComponentModel.DataAnnotations; 
namespace Cyrivel.Data.Models
{
    public class StockGroup
    {

        public StockGroup()
        {

        }
        public int GroupId { get; set; }

        public bool IsActive { get; set; }
        [Required(ErrorMessage = "* A value is required.")]
        [MaxLength(100, ErrorMessage = "* Value cannot be more than 100 characters.")]
        public string Name { get; set; }
        [Required(ErrorMessage = "* A value is required.")]
        [MaxLength(200, ErrorMessage = "* Value cannot be more than 200 characters.")]
        public string Description { get; set; } 
        public string ImageBinStr { get; set; }
        public DateTime CreatedDate { get; set; }
        public int CompanyId { get; set; }
    }

    /// <summary>
    /// OrderQty is an int, so it cannot hold a fractional quantity.
    /// </summary>
    public class ItemModel
    {
        public string ItemCode { get; set; }
        public string Description { get; set; }
        public string Uom { get; set; }
        public string Unit { get; set; } 
        public int OrderQty { get; set; }
    }
}
