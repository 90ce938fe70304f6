/*
 * Plain record of one zone inside a warehouse. It carries code, description, an active flag, the
 * created, updated and deactivated audit pairs and optional layout coordinates.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Zone of a warehouse, with its optional position on a layout page.
    /// </summary>
    public class j_zone
    {
        public j_zone()
        {
        }

        public int ZoneId { get; set; }
        public int WarehouseId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        /// <summary>
        /// Both positions are nullable decimals, so a zone may be unplaced, and nothing here checks
        /// that Top and Left are set together.
        /// </summary>
        public Nullable<decimal> HtmlPositionTop { get; set; }
        public Nullable<decimal> HtmlPositionLeft { get; set; }
    }
}
