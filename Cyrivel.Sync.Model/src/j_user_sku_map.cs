/*
 * Plain link row mapping a UserId to an ItemMasterId, with creator and creation date; nothing here
 * prevents duplicate pairs.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_user_sku_map
    {
        public int UserSkuMapId { get; set; }

        public int UserId { get; set; }
        public int ItemMasterId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
